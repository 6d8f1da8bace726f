/*
 * Draws text and GDI-style shapes onto a WPF Canvas and writes finished pages into an XPS
 * document. All of this WPF work runs on one dedicated STA worker thread. The constructor starts
 * that thread and waits until it is ready. After that, each request goes through CallAction: it
 * stores a MyAction, wakes the worker through _mainEvent, blocks on _threadEvent, then rethrows
 * any exception the worker caught or returns _ret. The drawing helpers turn LOGFONTW, LOGPEN and
 * LOGBRUSH data into TextBlock and Shape settings. AddPageToFixedDocument wraps the canvas in a
 * FixedPage and sends it to the batch writer with a PrintTicket.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.IO.Packaging;
using System.Printing;


partial class XPSVariables
{
    private int _bFirstPage;
    private int _bPageEmpty;
    private Package _xpsPackage;
    private XpsDocument _xpsDocument;
    private XpsDocumentWriter _xpsDocumentWriter;
    /// <summary>
    /// Canvas that WriteTextBox and WriteEllipse add children to. AddPageToFixedDocument makes it
    /// the content of a FixedPage.
    /// </summary>
    private Canvas _visual;
    /// <summary>
    /// Receives each page as a ContainerVisual together with that page's own PrintTicket.
    /// </summary>
    private VisualsToXpsDocument _xpsBatchWriter;
    private int _iImageId;
    private int _iObjectId;
    /// <summary>
    /// X and Y offset the canvas on the page and the page's arrange rectangle. Width and Height set
    /// the FixedPage size, the media size and the orientation.
    /// </summary>
    private Rect _rcPageDimensions;
    private int _Dpi;
    private unsafe tagRGBQUAD* _pRGBPalette;
    private uint _uNumPaletteEntries;
    private uint _uPageNo;
    private XpsPackagingPolicy _packPol;
    private XpsSerializationManager _serialMgr;
    /// <summary>
    /// Wakes the worker thread for one action. Because it is an AutoResetEvent, each Set releases a
    /// single WaitOne.
    /// </summary>
    private AutoResetEvent _mainEvent;
    /// <summary>
    /// Signals the other way: worker ready, action finished, or dispatcher shutdown finished.
    /// </summary>
    private AutoResetEvent _threadEvent;
    private MyAction _action;
    /// <summary>
    /// The same list instance lasts for the object's lifetime, so callers change its contents
    /// rather than replace it.
    /// </summary>
    private IList<object> _parameters = new List<object>();
    /// <summary>
    /// Set by the worker when an action throws. CallAction clears it before each call and rethrows
    /// it afterwards.
    /// </summary>
    private Exception _error = null;
    /// <summary>
    /// Reset to 1 by CallAction before each call, and that is the value it returns.
    /// </summary>
    private int _ret = 1;

    /// <summary>
    /// Returns only after the worker thread has signalled that it is running. This guarantees the
    /// worker is waiting on _mainEvent before the first CallAction.
    /// </summary>
    public unsafe XPSVariables()
    {
        _bFirstPage = 0;
        _bPageEmpty = 0;
        _xpsPackage = null;
        _xpsDocument = null;
        _xpsDocumentWriter = null;
        _visual = null;
        _xpsBatchWriter = null;
        _iImageId = 0;
        _iObjectId = 0;
        _rcPageDimensions = new Rect();
        _Dpi = 0;
        _pRGBPalette = null;
        _uNumPaletteEntries = 0;
        _uPageNo = 0;
        _packPol = null;
        _serialMgr = null;
  
        // Both events must exist before the thread starts, because MyThreadProc sets _threadEvent
        // as its first step.
        _mainEvent = new AutoResetEvent(false);
        _threadEvent = new AutoResetEvent(false);

        Thread thread = new Thread(new ThreadStart(MyThreadProc));
        // WPF elements require an STA thread. They are also bound to the thread that created them,
        // so every element here must be created and used on this worker.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        _threadEvent.WaitOne();
    }

    /// <summary>
    /// Positions the canvas and sizes the page from _rcPageDimensions, runs layout, then writes the
    /// page with a matching PrintTicket.
    /// </summary>
    void AddPageToFixedDocument()
    {
        FixedPage fixedPage = new FixedPage();
        ContainerVisual conVisual = new ContainerVisual();

        /// Position visual in the page
        FixedPage.SetLeft(_visual, _rcPageDimensions.X);
        FixedPage.SetTop(_visual, _rcPageDimensions.Y);
        // WPF lets an element have only one parent, so the canvas must not already belong to
        // another page when this runs.
        fixedPage.Children.Add(_visual);

        Size pageSize = new Size();
        // The arrange rectangle keeps the X and Y offset as well as the size.
        Rect pageRect = new Rect();
        pageSize.Width = _rcPageDimensions.Width;
        pageSize.Height = _rcPageDimensions.Height;
        pageRect.X = _rcPageDimensions.X;
        pageRect.Y = _rcPageDimensions.Y;
        pageRect.Width = _rcPageDimensions.Width;
        pageRect.Height = _rcPageDimensions.Height;

        fixedPage.Width = pageSize.Width;
        fixedPage.Height = pageSize.Height;

        // Measure, Arrange and UpdateLayout give the page and canvas their final layout before the
        // batch writer serializes them.
        fixedPage.Measure(pageSize);
        fixedPage.Arrange(pageRect);
        fixedPage.UpdateLayout();

        PrintTicket printTkt = new PrintTicket();
        // PrintTicket sizes use the same 1/96-inch units as WPF layout, so the page size is passed
        // through unchanged.
        PageMediaSize mediaSz = new PageMediaSize(pageSize.Width, pageSize.Height);
        printTkt.PageMediaSize = mediaSz;

        PageOrientation? pageOri;
        // For example, 1056 x 816 gives Landscape, while 816 x 1056 gives Portrait. A square page
        // also gives Portrait, since the test is a strict greater-than.
        if (pageSize.Width > pageSize.Height)
        {
            pageOri = PageOrientation.Landscape;
        }
        else
        {
            pageOri = PageOrientation.Portrait;
        }
        printTkt.PageOrientation = pageOri;

        // The FixedPage is written as the child of a ContainerVisual, with the ticket attached to
        // that page alone.
        conVisual.Children.Add(fixedPage);
        _xpsBatchWriter.Write(conVisual, printTkt);
    }

    /// <summary>
    /// Adds one TextBlock at (dX, dY) on the canvas. A null text pointer throws ArgumentException.
    /// A null font, pen or brush leaves that part at the TextBlock default.
    /// </summary>
    unsafe void WriteTextBox(char* pwszText, double dX, double dY, tagLOGFONTW* pFont, tagLOGPEN* pPen, tagLOGBRUSH* pBrush, double* pSpacing)
    {
        uint RGBValue;
        Color clrRGB;
        if (pwszText == null)
        {
            throw new ArgumentException();
        }

        TextBlock text = new TextBlock();
        // Reads characters up to the first null terminator.
        text.Text = new string(pwszText);
        Canvas.SetLeft(text, dX);
        Canvas.SetTop(text, dY);
        if (pFont != null)
        {
            // lfFaceName is a fixed char array; its address is read as a null-terminated string.
            FontFamily family = new FontFamily(new string((char*)&pFont->lfFaceName));
            text.FontFamily = family;
            // LOGFONT usually holds a negative (character) height; 0 keeps the default size.
            if (pFont->lfHeight != 0)
            {
                // For example, lfHeight -16 gives FontSize 16.
                text.FontSize = Math.Abs(pFont->lfHeight);
            }
            AddFontStyle(text, pFont);
        }

        if (pPen != null)
        {
            RGBValue = pPen->lopnColor;
            // COLORREF stores red in the low byte, then green, then blue. So 0x000000FF is red
            // (255,0,0) and 0x00FF0000 is blue. FromRgb makes the colour fully opaque.
            clrRGB = Color.FromRgb((byte)RGBValue, (byte)(RGBValue >> 8), (byte)(RGBValue >> 16));
            text.Foreground = new SolidColorBrush(clrRGB);
        }

        if (pBrush != null)
        {
            // The brush colour fills the area behind the text.
            RGBValue = pBrush->lbColor;
            clrRGB = Color.FromRgb((byte)RGBValue, (byte)(RGBValue >> 8), (byte)(RGBValue >> 16));
            text.Background = new SolidColorBrush(clrRGB);
        }

        _visual.Children.Add(text);
    }

    /// <summary>
    /// Only turns styles on and never resets them. The weight test is strict: 401 and 700 give
    /// Bold, while 400 or 0 leave the default weight.
    /// </summary>
    unsafe void AddFontStyle(TextBlock text, tagLOGFONTW* pFont)
    {
        if (pFont != null && text != null)
        {
            if (pFont->lfWeight > 400)
            {
                text.FontWeight = FontWeights.Bold;
            }

            if (pFont->lfItalic != 0)
            {
                text.FontStyle = FontStyles.Italic;
            }

            if (pFont->lfUnderline != 0)
            {
                text.TextDecorations = TextDecorations.Underline;
            }
        }
    }

    /// <summary>
    /// A null pen gives a shape with no outline. The pen width is taken from lopnWidth.x only; a
    /// width of 0 is one pixel, as in GDI.
    /// </summary>
    unsafe void SetPenStyle(System.Windows.Shapes.Shape shape, tagLOGPEN* pPen)
    { 
        if (pPen == null)
        {
            shape.StrokeThickness = 0;
            return;
        }

        // With a width of 3, StrokeThickness is 3.
        shape.StrokeThickness = pPen->lopnWidth.x == 0 ? 1 : pPen->lopnWidth.x;
        DoubleCollection d;

        /// Set pen color
        uint colour = pPen->lopnColor;
        SolidColorBrush brushColour = new SolidColorBrush(Color.FromRgb((byte)colour, (byte)(colour >> 8), (byte)(colour >> 16)));
        shape.Stroke = brushColour;

        /// Set line style
        d = new DoubleCollection();
        // WPF dash lengths are multiples of StrokeThickness. For example, PS_DASH with width 3
        // draws 6-unit dashes and 6-unit gaps. Style 0 and any unlisted style leave the collection
        // empty, which draws a solid line.
        switch (pPen->lopnStyle)
        {
            case 1: /// PS_DASH
                d.Add(2);
                d.Add(2);
                break;
            case 2: /// PS_DOT
                d.Add(1);
                d.Add(2);
                break;
            case 3: /// PS_DASHDOT
                d.Add(2);
                d.Add(2);
                d.Add(1);
                d.Add(2);
                break;
            case 4: /// PS_DASHDOTDOT
                d.Add(2);
                d.Add(2);
                d.Add(1);
                d.Add(2);
                d.Add(1);
                d.Add(2);
                break;
            case 5: /// PS_NULL
                // The pen colour is still set, but a thickness of 0 draws no outline.
                shape.StrokeThickness = 0;
                break;
        }
        // Assigned even when empty, so any earlier dash pattern on the shape is replaced.
        shape.StrokeDashArray = d;
    }

    /// <summary>
    /// Only BS_HATCHED uses Width and Height, to size the hatch tiles. A null brush or BS_NULL
    /// leaves Fill untouched. Every other style value, including 0 and unknown values, fills with
    /// the solid lbColor.
    /// </summary>
    unsafe void SetBrushStyle(System.Windows.Shapes.Shape shape, tagLOGBRUSH* pBrush, double Width, double Height)
    {
        if (pBrush == null)
        {
            return;
        }

        switch (pBrush->lbStyle)
        {
            case 1: /// BS_NULL
                 break;
            default: /// BS_SOLID
                 uint colour = pBrush->lbColor;
                 SolidColorBrush brushColour = new SolidColorBrush(Color.FromRgb((byte)colour, (byte)(colour >> 8), (byte)(colour >> 16)));
                 shape.Fill = brushColour;
                 break;
            case 2: /// BS_HATCHED
                 SetHatchStyle(shape, pBrush, Width, Height);
                 break;
        }
   }

    /// <summary>
    /// Builds a tiled VisualBrush. Each tile draws one polyline inside a 1 x 1 viewbox, and the
    /// viewport is Width/16 by Height/16, so every shape gets 16 tiles across and 16 down whatever
    /// its size. For example, a 160 x 80 ellipse gets 10 x 5 tiles, which stretch the pattern.
    /// </summary>
    unsafe void SetHatchStyle(System.Windows.Shapes.Shape shape, tagLOGBRUSH* pBrush, double Width, double Height)
    {
        Rect viewport = new Rect();
        Rect view = new Rect();
        Point Pt = new Point();
        StackPanel rectangleHolder;
        Polyline pl;
        PointCollection polylinePoints;

        if (pBrush == null)
        {
            return;
        }

        if (pBrush->lbStyle == 1) /// BS_NULL
        {
            return;
        }

        /// Set brush color
        uint colour = pBrush->lbColor;
        SolidColorBrush brushColour = new SolidColorBrush(Color.FromRgb((byte)colour, (byte)(colour >> 8), (byte)(colour >> 16)));
        VisualBrush vBrush = new VisualBrush();

        rectangleHolder = new StackPanel();
        // The white background makes the gaps between hatch lines white rather than transparent.
        rectangleHolder.Background = Brushes.White;
        pl = new Polyline();
        polylinePoints = new PointCollection();
        pl.Stroke = brushColour;
        // The thickness is in viewbox units and scales with the tile. A 10-unit-wide tile draws
        // lines about 1 unit thick.
        pl.StrokeThickness = 0.1;
        // Fill is set only for BS_HATCHED. If lbHatch is outside 0 to 5, an empty VisualBrush is
        // assigned and the shape shows no fill.
        if (pBrush->lbStyle == 2) /// BS_HATCHED
        {
            switch (pBrush->lbHatch)
            {
                case 0: //horizontal HS_HORIZONTAL
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0;
                    // A line across the middle of each tile; adjacent tiles join it into a
                    // continuous stripe.
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    vBrush.Visual = rectangleHolder;
                    break;
                case 1: //vertical HS_VERTICAL
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0.5;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    Pt.X = 0.5;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    vBrush.Visual = rectangleHolder;
                    break;
                case 2: //forward diagonal HS_FDIAGONAL, down from left to right
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    vBrush.Visual = rectangleHolder;
                    break;
                case 3: //backward diagonal HS_BDIAGONAL, up from left to right
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    vBrush.Visual = rectangleHolder;
                    break;
                // One polyline draws both strokes: across the tile, back to the centre, then top
                // to bottom through the centre.
                case 4: //cross HS_CROSS
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0;
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    Pt.X = 0.5;
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    Pt.X = 0.5;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    Pt.X = 0.5;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.Visual = rectangleHolder;
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    break;
                // Same retrace method as the cross: one diagonal, back to the centre, then the
                // other diagonal.
                case 5: //Diagonal Cross HS_DIAGCROSS
                    view.X = 0;
                    view.Y = 0;
                    view.Width = 1;
                    view.Height = 1;
                    viewport.X = 0.0;
                    viewport.Y = 0.0;
                    viewport.Width = Width / 16;
                    viewport.Height = Height / 16;
                    Canvas.SetTop(pl, 0);
                    Canvas.SetLeft(pl, 0);
                    Pt.X = 0;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    Pt.X = 0.5;
                    Pt.Y = 0.5;
                    polylinePoints.Add(Pt);
                    Pt.X = 1;
                    Pt.Y = 0;
                    polylinePoints.Add(Pt);
                    Pt.X = 0;
                    Pt.Y = 1;
                    polylinePoints.Add(Pt);
                    pl.Points = polylinePoints;
                    rectangleHolder.Children.Add(pl);
                    vBrush.Visual = rectangleHolder;
                    vBrush.TileMode = TileMode.Tile;
                    vBrush.Viewbox = view;
                    vBrush.Viewport = viewport;
                    vBrush.ViewboxUnits = BrushMappingMode.Absolute;
                    vBrush.ViewportUnits = BrushMappingMode.Absolute;
                    break;
            }
            shape.Fill = vBrush;
        }
  }

    /// <summary>
    /// Places an Ellipse by its Margin from the canvas origin; no Canvas.Left or Canvas.Top is set.
    /// A null centre or a zero radius throws ArgumentException.
    /// </summary>
    unsafe void WriteEllipse(tagPOINT* pCenter, uint uXRadius, uint uYRadius, tagLOGPEN* pPen, tagLOGBRUSH* pBrush)
    {
        double width, height;
        Thickness thickness;
        if (pCenter == null || uXRadius == 0 || uYRadius == 0)
        {
            throw new ArgumentException();
        }

        Ellipse e = new Ellipse();
        thickness = new Thickness();
        width = uXRadius * 2;
        height = uYRadius * 2;

        // For example, centre (100,50) with radii 30 and 20 gives margin left 70 and top 30, and a
        // size of 60 x 40.
        thickness.Left = pCenter->x - (double)uXRadius;
        thickness.Top = pCenter->y - (double)uYRadius;

        e.Margin = thickness;
        e.Width = width;
        e.Height = height;

        //Set pen style
        if (pPen != null)
        {
            // With a null pen, Stroke stays null, so the ellipse has no outline.
            SetPenStyle(e, pPen);
        }
       
         //Set brush style
        if (pBrush != null)
        {
            // The ellipse's full width and height are passed so hatch tiles scale to the ellipse.
            SetBrushStyle(e, pBrush, width, height);
        }
        
        _visual.Children.Add(e);

    }

    public AutoResetEvent MainEvent
    {
        get { return _mainEvent; }
    }

    public AutoResetEvent ThreadEvent
    {
        get { return _threadEvent; }
    }

    public MyAction Action
    {
        get { return _action; }
        set { _action = value; }
    }

    public IList<object> Parameters
    {
        // Only a getter is exposed; the list is shared between the caller's thread and the worker
        // thread.
        get { return _parameters; }
    }

    /// <summary>
    /// Blocks the calling thread until the worker has run the action. Each call assumes no other
    /// call is in progress, since all calls share _action, _error, _ret and the two events.
    /// </summary>
    public int CallAction(MyAction action)
    {
        _error = null;
        _ret = 1;

        _action = action;
        _mainEvent.Set();
        _threadEvent.WaitOne();
        if (_error != null)
        {
            // Rethrows the worker's exception on the caller's thread; the stack trace restarts at
            // this line.
            throw _error;
        }

        return _ret;
    }

    /// <summary>
    /// Worker loop: it waits for an action, runs it, stores any exception, then signals back. It
    /// runs until the close action.
    /// </summary>
    public void MyThreadProc()
    {
        // The ready signal that the constructor is waiting for.
        _threadEvent.Set();
        bool isShutdown = false;
        while (!isShutdown)
        {
            _mainEvent.WaitOne();
            try
            {
                // An action value with no case does nothing; the caller is still released and gets
                // 1.
                switch (_action)
                {
                    case MyAction.DoInitAction:
                        DoInit();
                        break;
                    case MyAction.DoStartNewpageAction:
                        DoStartNewpage();
                        break;
                    case MyAction.DoTextAction:
                        DoText();
                        break;
                    case MyAction.DoBitmapAction:
                        DoBitmap();
                        break;
                    case MyAction.DoCloseAction:
                        // The flag is set before DoClose so that, even if DoClose throws, the
                        // finally block takes the shutdown branch and the loop ends.
                        isShutdown = true;
                        DoClose();
                        break;
                    case MyAction.DoPolylineAction:
                        DoPolyline();
                        break;
                    case MyAction.DoPolygonAction:
                        DoPolygon();
                        break;
                    case MyAction.DoEllipseAction:
                        DoEllipse();
                        break;
                    case MyAction.DoVertexAction:
                        DoVertex();
                        break;
                    case MyAction.DoLineAction:
                        DoLine();
                        break;
                    case MyAction.DoRectangleAction:
                        DoRectangle();
                        break;
                    case MyAction.DoArcAction:
                        DoArc();
                        break;
                    case MyAction.DoPieAction:
                        DoPie();
                        break;
                    case MyAction.DoPaletteAction:
                        DoPalette();
                        break;
                }
            }
            catch (Exception e)
            {
                _error = e;
            }
            finally
            {
                if (!isShutdown)
                {
                    // Releases the caller waiting in CallAction.
                    _threadEvent.Set();
                }
                else
                {
                    // For the close action, _threadEvent is not set here. The caller stays blocked
                    // until the ShutdownFinished handler sets it.
                    if (Dispatcher.CurrentDispatcher != null)
                    {
                        Dispatcher.CurrentDispatcher.ShutdownFinished += new EventHandler(CurrentDispatcher_ShutdownFinished);
                        Dispatcher.CurrentDispatcher.InvokeShutdown();
                    }
                }
            }
        }
    }

    private void CurrentDispatcher_ShutdownFinished(object sender, EventArgs args)
    {
        // Unsubscribing with a new delegate works because delegates compare equal when target and
        // method match.
        Dispatcher.CurrentDispatcher.ShutdownFinished -= new EventHandler(CurrentDispatcher_ShutdownFinished);
        _threadEvent.Set();
    }


    /// <summary>
    /// Each member has an explicit value from 0 to 13; the order of the list has no effect.
    /// </summary>
    public enum MyAction
    {
        DoPaletteAction = 13,
        DoPieAction = 12,
        DoArcAction = 11,
        DoRectangleAction = 10,
        DoLineAction = 9,
        DoVertexAction = 8,
        DoEllipseAction = 7,
        DoPolygonAction = 6,
        DoPolylineAction = 5,
        DoCloseAction = 4,
        DoBitmapAction = 3,
        DoTextAction = 2,
        DoStartNewpageAction = 1,
        DoInitAction = 0
    }

}
