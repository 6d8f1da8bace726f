/*
 * Runs one unit of XPS or WPF work on a new STA thread and blocks the calling thread until that
 * work and its cleanup are done. A subclass fills in its inputs, and Run starts DoWorkAndCleanup
 * and waits on m_Event. The worker stores DoWork's code in m_nRet, or -9 if DoWork throws, then
 * shuts down its thread's Dispatcher. The ShutdownFinished handler sets the event, which releases
 * Run to return m_nRet. XpsInfo reports a page's size and the page count through caller pointers,
 * and XpsLoad renders one page to a PNG file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.IO;

abstract class XpsUtility
{
    /// <summary>
    /// Created fresh in each Run and set from the worker thread once its dispatcher has shut down.
    /// </summary>
    protected AutoResetEvent    m_Event;
    /// <summary>
    /// Starts at the constructor's default error and is read by Run only after the wait, so the
    /// worker's write is what the caller sees.
    /// </summary>
    protected Int32             m_nRet;

    #region Construct / Desctruct
    protected XpsUtility(int nDefaultError)
    {
        m_Event     = null;
        m_nRet      = nDefaultError;
    }
    #endregion

    /// <summary>
    /// Exceptions in creating or starting the thread are swallowed, and the default error is
    /// returned as it stands. WaitOne has no timeout, so Run returns only once the event is set.
    /// </summary>
    public Int32 Run()
    {
        try
        {
            m_Event = new AutoResetEvent(false);
            try
            {
                // WPF page loading and rendering need a single-threaded apartment, which is why
                // the work runs on its own STA thread and not on the caller's.
                Thread th = new Thread(this.DoWorkAndCleanup);
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
                m_Event.WaitOne();
            }
            finally
            {
                m_Event.Close();
            }
        }
        catch(Exception)
        {};
        return m_nRet;
    }

    [STAThread] 
    private void DoWorkAndCleanup()
    {
        try
        {
            // DoCleanup also runs after a thrown exception; without it, Run would wait on the
            // event forever.
            m_nRet = DoWork();
            DoCleanup();
        }
        catch(Exception)
        {
            m_nRet = -9;
            DoCleanup();
        }
    }

    protected abstract Int32 DoWork();

    protected void DoCleanup()
    {
        if (m_Event != null)
        {
            if (Dispatcher.CurrentDispatcher != null)
            {        
                // The handler is attached before InvokeShutdown so the completion signal cannot be
                // missed.
                Dispatcher.CurrentDispatcher.ShutdownFinished += 
                                            (CurrentDispatcher_ShutdownFinished);
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
            else
            {
                m_Event.Set();
            }
        }
    }

    /// <summary>
    /// Detaches itself, then releases Run. The local copy is a snapshot of the field, which is
    /// tested for null before Set is called.
    /// </summary>
    private void CurrentDispatcher_ShutdownFinished(object sender, EventArgs e)
    {
        Dispatcher.CurrentDispatcher.ShutdownFinished -= 
                               (CurrentDispatcher_ShutdownFinished);
        
        AutoResetEvent evt = m_Event;
        if (evt != null)
        {
            evt.Set();
        }
    }

    /// <summary>
    /// Private and unused, so each subclass must go through the protected constructor and supply
    /// its default error code.
    /// </summary>
    private XpsUtility()
    {
    }
}

partial class XpsInfo : XpsUtility
{
    /// <summary>
    /// Caller-owned output locations. They stay valid here because Run blocks the caller until the
    /// worker finishes.
    /// </summary>
    unsafe public Int32* m_pImageWidth;
    unsafe public Int32* m_pImageHeight;
    unsafe public Int32* m_pTotalPages;
    public String               m_pszFile;
    /// <summary>
    /// A one-based position counted across all documents in the sequence.
    /// </summary>
    public int                  m_pageNumber;

    unsafe public XpsInfo(Int32* pnWidth, Int32* pnHeight, Int32* pnTotalPages) : base(-9)
    {
        m_pImageWidth   = pnWidth;
        m_pImageHeight  = pnHeight;
        m_pTotalPages   = pnTotalPages;
    }

    /// <summary>
    /// Walks every page, loading each root to read its size. Width and height are written only for
    /// the matching page, truncated toward zero, so 816.7 gives 816. The total is written after the
    /// whole walk. An out-of-range page number leaves width and height untouched but still returns
    /// 1. A failure to open propagates to DoWorkAndCleanup, which also gives -9.
    /// </summary>
    unsafe protected override Int32 DoWork()
    {
        int pn = 0;
        XpsDocument             xpsDocument     = new XpsDocument(m_pszFile, FileAccess.Read);
        try
        {
            FixedDocumentSequence       dSeq    = xpsDocument.GetFixedDocumentSequence();
            double                      width, height;
            pn                                  = 0;
            foreach(DocumentReference refDoc in dSeq.References)
            {
                FixedDocument fixedDoc          = refDoc.GetDocument(false);
                foreach(PageContent pageContent in fixedDoc.Pages)
                {
                    FixedPage fixedPage = pageContent.GetPageRoot(false);
                    width                       = fixedPage.Width;
                    height                      = fixedPage.Height;
                    ++pn;
                    if(pn == m_pageNumber)
                    {
                        *m_pImageWidth              = (Int32)width;
                        *m_pImageHeight             = (Int32)height;
                    }
                }
            }
            *m_pTotalPages = pn;
            xpsDocument.Close();
        }
        catch(Exception)
        {
            xpsDocument.Close();
            return -9;              //  can not process xps file
        }
        return 1; // ok so far
    }
}

partial class XpsLoad : XpsUtility
{
    public String               m_pszTempFileName;
    public String               m_pszFile;
    public double               m_XResFactor;
    public double               m_YResFactor;
    public int                  m_pageNumber;

    public XpsLoad() : base(-9)
    {
    }

    /// <summary>
    /// Example: an 816 by 1056 page with both factors at 2 gives a 1632 by 2112 pixel bitmap at 192
    /// DPI, so the page's 816 units span all 1632 pixels. If no page matches m_pageNumber, no file
    /// is written and 1 is still returned.
    /// </summary>
    protected override Int32 DoWork()
    {
        XpsDocument         xpsDocument     = new XpsDocument(m_pszFile, FileAccess.Read);
        FixedDocumentSequence       dSeq    = xpsDocument.GetFixedDocumentSequence();
        Int32                       pn      = 0;
        try
        {
            foreach(DocumentReference refDoc in dSeq.References)
            {
                FixedDocument fixedDoc      = refDoc.GetDocument(false);
                foreach(PageContent pageContent in fixedDoc.Pages)
                {
                    pn++;
                    if(pn == m_pageNumber)
                    {
                        FixedPage fixedPage     = pageContent.GetPageRoot(false);
                        double width            = fixedPage.Width;
                        double height           = fixedPage.Height;
                        // Arranged at the origin with its own size so the content is laid out
                        // before Render.
                        Rect rect               = new Rect();
                        rect.Height             = height;
                        rect.Width              = width;
                        fixedPage.Arrange(rect);
                        PixelFormat format      = new PixelFormat();
                        RenderTargetBitmap bmp  = new RenderTargetBitmap((int)(m_XResFactor * width), 
                                                                         (int)(m_YResFactor * height), 
                                                                          m_XResFactor * 96, 
                                                                          m_YResFactor * 96, 
                                                                          format);
                        bmp.Render(fixedPage);
                        PngBitmapEncoder pngEncoder     = new PngBitmapEncoder();
                        pngEncoder.Frames.Add(BitmapFrame.Create(bmp));
                        // FileMode.Create replaces any existing file at the temp path.
                        FileStream stream = new FileStream(m_pszTempFileName, 
                                                           FileMode.Create, 
                                                           FileAccess.Write);
                        try
                        {
                            pngEncoder.Save(stream);
                        }
                        finally
                        {
                            stream.Close();
                        }
                    }
                }
            }
        }
        finally
        {
            xpsDocument.Close();
        }
        return 1;  // ok so far
    }
}
