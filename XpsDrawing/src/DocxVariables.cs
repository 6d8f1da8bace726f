/*
 * Public fields with no methods of their own. They hold a WordprocessingDocument with its Stream
 * and an XmlTextWriter, page width and height, x and y DPI, image and object counters, a palette
 * pointer, hatch flags and ids, a scale factor and several int fields.
 */
using System.Xml;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;


class DocxVariables
{
    public int bFirstPage;
    public int bPageEmpty;
    public WordprocessingDocument Document;
    public int iImageId;
    public int iObjectId;
    public XmlTextWriter MainPartWriter;
    public uint uPageWidth;
    public uint uPageHeight;
    public int xDpi;
    public int yDpi;
    public unsafe tagRGBQUAD* pRGBPalette;
    public uint uHatchFlags;
    public int[] arrHatchIds;

    public Stream DocXFileStream;
    public int bParagraphOpened;
    public int b1stParagraph;
    public double dFactor;
    public uint uFlags;
}
