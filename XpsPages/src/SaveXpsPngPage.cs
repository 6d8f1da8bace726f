/*
 * Wraps one bitmap file as a single-page XPS file. The image is loaded into a WPF Image, and the
 * page and image are sized from the pixel dimensions, either scaled by the given DPI or taken
 * directly as 1/96-inch units. The Image is placed on a FixedPage that an XpsDocumentWriter writes
 * into a newly created document. That document is closed even on failure.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Xps.Serialization;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;


class SaveXpsPngPage : XpsUtility
{
    public string m_fileName = null;
    public string m_imageFile = null;
    public int m_imageWidth = 0;
    public int m_imageHeight = 0;
    public int m_xDPI = 0;
    public int m_yDPI = 0;
    public int m_bUseImageDPI = 0;

    public SaveXpsPngPage() : base(-9)
    {
    }

    protected override int DoWork()
    {
        BitmapImage bitmap = new BitmapImage();
        bitmap.BeginInit();
        // The Uri constructor needs a string it can parse, such as an absolute path; a relative
        // file name throws here, before the output file is touched.
        bitmap.UriSource = new Uri(m_imageFile);
        bitmap.EndInit();
        Image xpsImage = new Image();
        xpsImage.Source = bitmap;

        if (File.Exists(m_fileName))
        File.Delete(m_fileName);
        XpsDocument xpsDoc = new XpsDocument(m_fileName, FileAccess.ReadWrite);
        try
        {
            XpsDocumentWriter xpsDw = XpsDocument.CreateXpsDocumentWriter(xpsDoc); 

            FixedPage fixedPage = new FixedPage();
            if (m_bUseImageDPI != 0)
            {
                // A zero DPI counts as 150, as in XpsSaveJpgPage.
                if (m_xDPI == 0)
                    m_xDPI = 150;
                if (m_yDPI == 0)
                    m_yDPI = 150;
                // convert in PIXELS and use image DPI
                fixedPage.Width = (double)m_imageWidth / m_xDPI * 96;
                fixedPage.Height = (double)m_imageHeight / m_yDPI * 96;            
                xpsImage.Width = fixedPage.Width;
                xpsImage.Height = fixedPage.Height;
            }
            else // convert pixel to PIXELS-1/96
            {
                fixedPage.Width = m_imageWidth;
                fixedPage.Height = m_imageHeight;

                xpsImage.Width = m_imageWidth;
                xpsImage.Height = m_imageHeight;
                }
        
            // scale the image to full page
            xpsImage.Stretch = Stretch.Fill;

            fixedPage.Children.Add(xpsImage);
            xpsImage.Stretch = Stretch.Fill;

            xpsDw.Write(fixedPage);
        }
        finally
        {
            xpsDoc.Close();
        }

		return 1;
    }
}
