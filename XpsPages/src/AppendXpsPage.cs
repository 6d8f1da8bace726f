/*
 * Merges two XPS files into a new one at the target path. Each path is held as a null-terminated
 * character pointer and is turned into a string. Each input path is handed to
 * Module1.AddXPSDocuments so that it adds to one shared FixedDocumentSequence. That sequence is
 * then written into a package created fresh at the target. Any input documents the helper returns
 * stay open until the write finishes.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Windows.Documents;
using System.Windows;
using System.IO;

class AppendXpsPage : XpsUtility
{
    public unsafe char * m_targetDocument=null;
    public unsafe char * m_leadDocument = null;
    public unsafe char * m_sourceDocument = null;

    public AppendXpsPage() : base(-9)
    {
    }

    protected override unsafe int DoWork()
    {
        if (File.Exists(new String(m_targetDocument)))
        File.Delete(new String(m_targetDocument));


        List<string> filesToAppend = new List<string>();

        // The helper is called in list order, so the source path goes first and the lead path
        // second; swapping these two lines changes the order the inputs are added.
        filesToAppend.Add(new String(m_sourceDocument));
        filesToAppend.Add(new String(m_leadDocument));

        FixedDocumentSequence xps;
        XpsDocument destination;
        List<XpsDocument> sources = new List<XpsDocument>();
        Package p = System.IO.Packaging.Package.Open(new String(m_targetDocument), FileMode.Create);
        destination = new XpsDocument(p);
        try
        {
            xps = new FixedDocumentSequence();
            foreach (var file in filesToAppend)
            {
                XpsDocument source = Module1.AddXPSDocuments(file, xps);
                // A null return adds nothing to close later, and the loop simply moves on to the
                // next file.
                if (source != null)
                    sources.Add(source);
            }

            XpsDocumentWriter dp = XpsDocument.CreateXpsDocumentWriter(destination);
            dp.Write(xps);
        }
        finally
        {
            // The destination is closed before the package it wraps, so its parts are flushed before
            // the file closes; the sources stay open until the sequence is written.
            destination.Close();
            p.Close();
            foreach (XpsDocument source in sources)
                source.Close();
        }
		return 1;
    }
}
