using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.IO.Packaging;

/// <summary>
/// The actions MyThreadProc runs. Each reads its arguments from Parameters in order; native
/// pointers come boxed as IntPtr. Coordinates are device units at _Dpi: the page canvas scales
/// them to 1/96 inch, and page sizes are converted the same way.
/// </summary>
partial class XPSVariables
{
    private double ToUnits(double deviceUnits)
    {
        return deviceUnits * 96.0 / _Dpi;
    }

    private double Number(int index)
    {
        return Convert.ToDouble(_parameters[index]);
    }

    private unsafe void* Pointer(int index)
    {
        return ((IntPtr)_parameters[index]).ToPointer();
    }

    /// <summary>Parameters: file name, DPI.</summary>
    private void DoInit()
    {
        string fileName = (string)_parameters[0];
        _Dpi = Convert.ToInt32(_parameters[1]);
        if (File.Exists(fileName))
        {
            File.Delete(fileName);
        }
        _xpsPackage = Package.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
        _xpsDocument = new XpsDocument(_xpsPackage);
        _packPol = new XpsPackagingPolicy(_xpsDocument);
        _serialMgr = new XpsSerializationManager(_packPol, false);
        _xpsDocumentWriter = XpsDocument.CreateXpsDocumentWriter(_xpsDocument);
        _xpsBatchWriter = (VisualsToXpsDocument)_xpsDocumentWriter.CreateVisualsCollator();
        _xpsBatchWriter.BeginBatchWrite();
        _bFirstPage = 1;
        _uPageNo = 0;
    }

    /// <summary>Parameters: page width, page height.</summary>
    private void DoStartNewpage()
    {
        if (_bFirstPage == 0)
        {
            AddPageToFixedDocument();
        }
        _bFirstPage = 0;
        _visual = new Canvas();
        _visual.RenderTransform = new ScaleTransform(96.0 / _Dpi, 96.0 / _Dpi);
        _rcPageDimensions = new Rect(0, 0, ToUnits(Number(0)), ToUnits(Number(1)));
        _uPageNo++;
        _iObjectId = 0;
        _bPageEmpty = 1;
    }

    /// <summary>Parameters: text, x, y, LOGFONTW, LOGPEN, LOGBRUSH, spacing.</summary>
    private unsafe void DoText()
    {
        WriteTextBox((char*)Pointer(0), Number(1), Number(2), (tagLOGFONTW*)Pointer(3),
                     (tagLOGPEN*)Pointer(4), (tagLOGBRUSH*)Pointer(5), (double*)Pointer(6));
        _bPageEmpty = 0;
    }

    /// <summary>
    /// Parameters: DIB bits, width, height (positive for bottom-up rows), bits per pixel, then the
    /// destination x, y, width, height. Indexed formats take their colours from _pRGBPalette.
    /// </summary>
    private unsafe void DoBitmap()
    {
        IntPtr bits = (IntPtr)_parameters[0];
        int width = Convert.ToInt32(_parameters[1]);
        int height = Convert.ToInt32(_parameters[2]);
        int bitCount = Convert.ToInt32(_parameters[3]);
        int rows = Math.Abs(height);
        int stride = ((width * bitCount + 31) / 32) * 4;
        byte[] pixels = new byte[stride * rows];
        for (int row = 0; row < rows; row++)
        {
            // A positive height means the DIB stores its bottom row first.
            int source = height > 0 ? rows - 1 - row : row;
            Marshal.Copy(IntPtr.Add(bits, source * stride), pixels, row * stride, stride);
        }

        PixelFormat format;
        BitmapPalette palette = null;
        switch (bitCount)
        {
            case 1: format = PixelFormats.Indexed1; break;
            case 4: format = PixelFormats.Indexed4; break;
            case 8: format = PixelFormats.Indexed8; break;
            case 16: format = PixelFormats.Bgr555; break;
            case 24: format = PixelFormats.Bgr24; break;
            default: format = PixelFormats.Bgr32; break;
        }
        if (bitCount <= 8)
        {
            Color[] colours = new Color[_uNumPaletteEntries];
            for (int i = 0; i < colours.Length; i++)
            {
                colours[i] = Color.FromRgb(_pRGBPalette[i].rgbRed, _pRGBPalette[i].rgbGreen, _pRGBPalette[i].rgbBlue);
            }
            palette = new BitmapPalette(colours);
        }

        Image image = new Image();
        image.Source = BitmapSource.Create(width, rows, _Dpi, _Dpi, format, palette, pixels, stride);
        image.Stretch = Stretch.Fill;
        image.Width = Number(6);
        image.Height = Number(7);
        Canvas.SetLeft(image, Number(4));
        Canvas.SetTop(image, Number(5));
        _visual.Children.Add(image);
        _iImageId++;
        _bPageEmpty = 0;
    }

    /// <summary>No parameters: writes the last page and closes the document and package.</summary>
    private unsafe void DoClose()
    {
        if (_visual != null)
        {
            AddPageToFixedDocument();
        }
        _xpsBatchWriter.EndBatchWrite();
        _xpsDocument.Close();
        _xpsPackage.Close();
        if (_pRGBPalette != null)
        {
            Marshal.FreeHGlobal((IntPtr)_pRGBPalette);
            _pRGBPalette = null;
            _uNumPaletteEntries = 0;
        }
    }

    private unsafe PointCollection ReadPoints(tagPOINT* points, int count)
    {
        PointCollection collection = new PointCollection();
        for (int i = 0; i < count; i++)
        {
            collection.Add(new Point(points[i].x, points[i].y));
        }
        return collection;
    }

    private void AddShape(Shape shape)
    {
        _visual.Children.Add(shape);
        _iObjectId++;
        _bPageEmpty = 0;
    }

    /// <summary>Parameters: POINT array, count, LOGPEN.</summary>
    private unsafe void DoPolyline()
    {
        Polyline polyline = new Polyline();
        polyline.Points = ReadPoints((tagPOINT*)Pointer(0), Convert.ToInt32(_parameters[1]));
        SetPenStyle(polyline, (tagLOGPEN*)Pointer(2));
        AddShape(polyline);
    }

    /// <summary>Parameters: POINT array, count, LOGPEN, LOGBRUSH.</summary>
    private unsafe void DoPolygon()
    {
        Polygon polygon = new Polygon();
        polygon.Points = ReadPoints((tagPOINT*)Pointer(0), Convert.ToInt32(_parameters[1]));
        SetPenStyle(polygon, (tagLOGPEN*)Pointer(2));
        Rect bounds = new Rect();
        if (polygon.Points.Count > 0)
        {
            bounds = new Rect(polygon.Points[0], polygon.Points[0]);
            foreach (Point point in polygon.Points)
            {
                bounds.Union(point);
            }
        }
        SetBrushStyle(polygon, (tagLOGBRUSH*)Pointer(3), bounds.Width, bounds.Height);
        AddShape(polygon);
    }

    /// <summary>Parameters: centre POINT, x radius, y radius, LOGPEN, LOGBRUSH.</summary>
    private unsafe void DoEllipse()
    {
        WriteEllipse((tagPOINT*)Pointer(0), Convert.ToUInt32(_parameters[1]), Convert.ToUInt32(_parameters[2]),
                     (tagLOGPEN*)Pointer(3), (tagLOGBRUSH*)Pointer(4));
        _iObjectId++;
        _bPageEmpty = 0;
    }

    /// <summary>Parameters: x, y, LOGPEN. One device pixel in the pen's colour.</summary>
    private unsafe void DoVertex()
    {
        tagLOGPEN* pPen = (tagLOGPEN*)Pointer(2);
        Rectangle pixel = new Rectangle();
        pixel.Width = 1;
        pixel.Height = 1;
        uint colour = pPen != null ? pPen->lopnColor : 0;
        pixel.Fill = new SolidColorBrush(Color.FromRgb((byte)colour, (byte)(colour >> 8), (byte)(colour >> 16)));
        Canvas.SetLeft(pixel, Number(0));
        Canvas.SetTop(pixel, Number(1));
        AddShape(pixel);
    }

    /// <summary>Parameters: x1, y1, x2, y2, LOGPEN.</summary>
    private unsafe void DoLine()
    {
        Line line = new Line();
        line.X1 = Number(0);
        line.Y1 = Number(1);
        line.X2 = Number(2);
        line.Y2 = Number(3);
        SetPenStyle(line, (tagLOGPEN*)Pointer(4));
        AddShape(line);
    }

    /// <summary>Parameters: left, top, right, bottom, LOGPEN, LOGBRUSH.</summary>
    private unsafe void DoRectangle()
    {
        Rect box = new Rect(new Point(Number(0), Number(1)), new Point(Number(2), Number(3)));
        Rectangle rectangle = new Rectangle();
        rectangle.Width = box.Width;
        rectangle.Height = box.Height;
        Canvas.SetLeft(rectangle, box.X);
        Canvas.SetTop(rectangle, box.Y);
        SetPenStyle(rectangle, (tagLOGPEN*)Pointer(4));
        SetBrushStyle(rectangle, (tagLOGBRUSH*)Pointer(5), box.Width, box.Height);
        AddShape(rectangle);
    }

    /// <summary>
    /// Builds the arc of the ellipse in the box given by Parameters 0-3 (left, top, right, bottom)
    /// from the radial through Parameters 4-5 to the radial through Parameters 6-7, counter-clockwise
    /// on the page as GDI draws it. When the two radials are the same the whole ellipse is drawn, as
    /// two half arcs. A pie starts at the centre and is closed back to it.
    /// </summary>
    private PathGeometry ArcGeometry(bool pie)
    {
        Rect box = new Rect(new Point(Number(0), Number(1)), new Point(Number(2), Number(3)));
        Point centre = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        double rx = box.Width / 2, ry = box.Height / 2;
        // Angles are measured counter-clockwise as seen on the page, whose y axis points down.
        double start = Math.Atan2(-(Number(5) - centre.Y) * rx, (Number(4) - centre.X) * ry);
        double end = Math.Atan2(-(Number(7) - centre.Y) * rx, (Number(6) - centre.X) * ry);
        double sweep = end - start;
        if (sweep <= 0)
        {
            sweep += 2 * Math.PI;
        }
        Point startPoint = new Point(centre.X + rx * Math.Cos(start), centre.Y - ry * Math.Sin(start));
        Point endPoint = new Point(centre.X + rx * Math.Cos(end), centre.Y - ry * Math.Sin(end));

        PathFigure figure = new PathFigure();
        figure.StartPoint = pie ? centre : startPoint;
        if (pie)
        {
            figure.Segments.Add(new LineSegment(startPoint, true));
        }
        if (sweep >= 2 * Math.PI)
        {
            // One ArcSegment that ends on its own start point draws nothing: go through the opposite point.
            Point opposite = new Point(centre.X - rx * Math.Cos(start), centre.Y + ry * Math.Sin(start));
            figure.Segments.Add(new ArcSegment(opposite, new Size(rx, ry), 0, false, SweepDirection.Counterclockwise, true));
        }
        figure.Segments.Add(new ArcSegment(endPoint, new Size(rx, ry), 0, sweep > Math.PI, SweepDirection.Counterclockwise, true));
        figure.IsClosed = pie;
        figure.IsFilled = pie;
        PathGeometry geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>Parameters: left, top, right, bottom, xStart, yStart, xEnd, yEnd, LOGPEN.</summary>
    private unsafe void DoArc()
    {
        System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
        path.Data = ArcGeometry(false);
        SetPenStyle(path, (tagLOGPEN*)Pointer(8));
        AddShape(path);
    }

    /// <summary>Parameters: as DoArc, then LOGBRUSH.</summary>
    private unsafe void DoPie()
    {
        System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
        path.Data = ArcGeometry(true);
        SetPenStyle(path, (tagLOGPEN*)Pointer(8));
        SetBrushStyle(path, (tagLOGBRUSH*)Pointer(9), Math.Abs(Number(2) - Number(0)), Math.Abs(Number(3) - Number(1)));
        AddShape(path);
    }

    /// <summary>Parameters: RGBQUAD array, entry count. The entries are copied into memory this object owns.</summary>
    private unsafe void DoPalette()
    {
        tagRGBQUAD* entries = (tagRGBQUAD*)Pointer(0);
        uint count = Convert.ToUInt32(_parameters[1]);
        if (_pRGBPalette != null)
        {
            Marshal.FreeHGlobal((IntPtr)_pRGBPalette);
        }
        _pRGBPalette = (tagRGBQUAD*)Marshal.AllocHGlobal((int)(count * sizeof(tagRGBQUAD)));
        for (uint i = 0; i < count; i++)
        {
            _pRGBPalette[i] = entries[i];
        }
        _uNumPaletteEntries = count;
    }
}
