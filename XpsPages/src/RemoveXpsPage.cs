/*
 * Deletes one page from an XPS file in place. The pages of the first fixed document are walked in
 * order. The page whose PageNumber equals m_pageToRemove has its part deleted, and every other
 * page becomes a PageContent entry in fresh FixedDocument markup built in memory. That markup then
 * replaces the fixed document part's content, and the package is closed whether or not a step
 * throws.
 */
using System;
using System.Text;
using System.IO.Packaging;
using System.Xml;
using System.IO;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

class RemoveXpsPage : XpsUtility
{
    public string m_FileName = null;
    public int m_pageToRemove = 0;

    public RemoveXpsPage() : base(-9)
    {
    }

    protected override int DoWork()
    {
        Package package = Package.Open(m_FileName, FileMode.Open, FileAccess.ReadWrite);
        try
        {
            XpsDocument fd = new XpsDocument(package);
            IXpsFixedDocumentSequenceReader fds = fd.FixedDocumentSequenceReader;
            // Only the first fixed document in the sequence is rewritten; pages in any later
            // document are left as they are.
            IXpsFixedDocumentReader reader = fds.FixedDocuments[0];
            //
            // generate an XML document with the deleted part removed
            //
            MemoryStream ms = new MemoryStream();

            // The argument is the stream to which data is to be written
            XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);

            writer.WriteStartDocument();
            writer.WriteStartElement("FixedDocument",
                                     "http://schemas.microsoft.com/xps/2005/06");

            int i = 0;
            if (0 < reader.FixedPages.Count)
                for (; i < reader.FixedPages.Count; ++i)
                {
                    IXpsFixedPageReader page = reader.FixedPages[i];
                    // With pages numbered 1, 2 and 3 and m_pageToRemove set to 2, the rebuilt
                    // markup lists only pages 1 and 3; if no number matches, every page is listed
                    // again and no part is deleted.
                    if (m_pageToRemove == page.PageNumber)
                    {
                        package.DeletePart(page.Uri);
                    }
                    else
                    {
                        writer.WriteStartElement("PageContent");
                        writer.WriteAttributeString("Source",
                                                    page.Uri.ToString());
                        writer.WriteEndElement();
                    }
                }
        
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
            byte[] content = ms.ToArray();
            ms.Close();
            // FileMode.Create truncates the part's stream, so the old markup is fully replaced
            // rather than overwritten only at its start.
            Stream part = package.GetPart(reader.Uri).GetStream(FileMode.Create);
            part.Write(content, 0, content.Length);
            part.Close();
        }
        finally
        {
            package.Close();
        }
        return 1;
    }
}
