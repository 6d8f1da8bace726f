/*
 * Builds a one-page XPS file around a JPEG by hand. A sequence, a document, a page and a JPEG
 * image part are added in turn. The image file's bytes go into the image part through
 * Module1.WriteStream, and Module1.WritePageContent writes the page markup from the pixel size,
 * the DPI and the DPI flag.
 */
using System.IO;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;

class XpsSaveJpgPage : XpsUtility
{
    public string m_fileName = null;
    public string m_imageFile = null;
    public int m_imageWidth = 0;
    public int m_imageHeight = 0;
    public int m_xDPI = 0;
    public int m_yDPI = 0;
    public int m_bUseImageDPI = 0;

    public XpsSaveJpgPage() : base(-9)
    {
    }

    protected override int DoWork()
    {
        if (File.Exists(m_fileName))
        File.Delete(m_fileName);

        XpsDocument document = new XpsDocument(m_fileName, FileAccess.ReadWrite);
        XpsImage image = null;
        try
        {
            IXpsFixedDocumentSequenceWriter sequenceWriter = document.AddFixedDocumentSequence();
            IXpsFixedDocumentWriter fixedDocumentWriter = sequenceWriter.AddFixedDocument();
            IXpsFixedPageWriter fixedPageWriter = fixedDocumentWriter.AddFixedPage();
            image = fixedPageWriter.AddImage(XpsImageType.JpegImageType);
            // write the image contents to the fixed page writer's stream
            
            if (m_xDPI == 0)
                m_xDPI = 150;

            if (m_yDPI == 0)
                m_yDPI = 150;

            Module1.WriteStream(image.GetStream(), m_imageFile);
            // Both DPI values are nonzero by this call, since zeros were replaced by 150 just
            // above.
            Module1.WritePageContent(fixedPageWriter.XmlWriter, image, m_imageWidth, m_imageHeight, m_xDPI, m_yDPI, m_bUseImageDPI);

            // Commits run from the image outward to the sequence, so each part is finished before
            // the writer that added it is committed.
            image.Commit();
            fixedPageWriter.Commit();
            fixedDocumentWriter.Commit();
            sequenceWriter.Commit();
        }
        finally
        {
            document.Close();
            if (null != image)  ((System.IDisposable)image).Dispose();
        }
        return 1;
    }
}
