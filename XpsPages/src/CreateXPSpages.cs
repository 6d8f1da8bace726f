/*
 * Builds a new XPS file at the target path by opening a package in create mode and wrapping it in
 * an XpsDocument. A batch-mode visuals collator is handed to Module1.AddXPSDocument together with
 * the lead path, the original path and a page number.
 */
using System;
using System.Windows.Xps.Packaging;
using System.Windows.Documents.Serialization;
using System.IO.Packaging;
using System.IO;
using System.Windows;
using System.Windows.Xps;


class CreateXPSpages:XpsUtility
{
    public unsafe char *m_targetDocument = null;
    public unsafe char* m_leadDocument = null;
    public unsafe char* m_origDocument = null;
    public int m_pageNumber = 0;

    public CreateXPSpages() : base(-9)
    {
    }

    protected override unsafe int DoWork()
    {
        Package target;
		target = Package.Open(new String(m_targetDocument), FileMode.Create,FileAccess.ReadWrite);
        XpsDocument xpsDoc = new XpsDocument(target);
        XpsDocumentWriter documentWriter = XpsDocument.CreateXpsDocumentWriter(xpsDoc);

        // BeginBatchWrite and EndBatchWrite must be called for
        // efficient serialization of separate calls to Write
        SerializerWriterCollator visualsCollator = documentWriter.CreateVisualsCollator();
        visualsCollator.BeginBatchWrite();

        Module1.AddXPSDocument(m_leadDocument, m_origDocument, m_pageNumber, visualsCollator);

        visualsCollator.EndBatchWrite();
        // The document is closed before its package, and only after EndBatchWrite, so the batched
        // output is complete before the file closes.
        xpsDoc.Close();
        target.Close();

		return 1;
    }

}
