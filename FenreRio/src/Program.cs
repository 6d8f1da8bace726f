/*
 * Converts a spreadsheet of document and revision numbers into an XML file beside it. Main checks
 * for a single existing path argument and reads the two column indices from settings. It then
 * collects entries from the first sheet until it meets a blank cell. Finally it writes the entries
 * between PDF_Group tags into a file with the same base name and an .xml extension. Failures while
 * reading or writing are logged rather than thrown, and an opened workbook is closed in every
 * case.
 */
using System;
using System.Collections.Generic;
using NExcel;

namespace FenreRio
{
    class Program
    {
        static void Main(string[] args)
        {
            Logging log = new Logging();
            log.Log(LoggingType.LogInfo, "FenreRio (part of the Bulk PDF Extract Process) begins");
            if( args.Length < 1)
            {
                log.Log(LoggingType.LogError, "This program requires one argument, the full path file name of the Excel file to convert.");
                return; 
            }
            if (!System.IO.File.Exists(args[0]))
            {
                log.Log(LoggingType.LogError, "The file " + args[0] + " could not be found at the location specified");
                return;
            }
            int docColumn;
            // A setting that is missing or not an integer falls back to column 0 for documents and
            // column 1 for revisions. getCell takes the column first and the row second.
            bool docColumnstatus = int.TryParse(Properties.Settings.Default.DocumentColumnIndex, out docColumn);
            if (!docColumnstatus)
            {
                docColumn = 0;
            }
            int revColumn;
            bool revColumnStatus = int.TryParse(Properties.Settings.Default.RevisionColumnIndex, out revColumn);
            if (!revColumnStatus)
            {
                revColumn = 1;
            }
            Workbook workbook = null;
            List<DocumentAndRevision> entries = new List<DocumentAndRevision>();
            try
            {
                workbook = Workbook.getWorkbook(args[0]);
                Sheet firstSheet = workbook.Sheets[0];  // assume the first Worksheet contains the data
                int numrows = firstSheet.Rows;

                // Row 0 is skipped as a header. The loop stops at the first row whose document or
                // revision cell is empty, so rows after a gap are never read.
                for (int n = 1; n < numrows; n++)
                { // row 0 is header, so start at 1
                    Cell documentCell = firstSheet.getCell(docColumn, n);
                    if (documentCell.Contents == null || documentCell.Contents.Length < 1)
                    {// we've processed all excel rows, stop
                        break;
                    }
                    Cell revisionCell = firstSheet.getCell(revColumn, n);
                    if (revisionCell.Contents == null || revisionCell.Contents.Length < 1)
                    {
                        break;
                    }
                    DocumentAndRevision dar = new DocumentAndRevision(documentCell.Contents, revisionCell.Contents);
                    entries.Add(dar);
                }

                // The extension is swapped by cutting at the last dot, so C:\data\list.xls becomes
                // C:\data\list.xml. A path with no dot makes Substring throw, and the catch below
                // logs it.
                string xmlFileName = args[0].Substring(0, args[0].LastIndexOf('.')) + ".xml";
                // Create overwrites any existing XML file of that name.
                using (System.IO.FileStream sw = new System.IO.FileStream(xmlFileName, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(sw))
                {
                    // The XML declaration and the opening root tag share the first line.
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<PDF_Group>");
                    for (int i = 0; i < entries.Count; i++)
                    {
                        DocumentAndRevision dar = entries[i];
                        log.Log(LoggingType.LogInfo, "Writing document and revision [" + dar.DocNumber + ":" + dar.RevisionNumber + "] to XML file " + xmlFileName );
                        // Each collected entry has non-empty cells, so getAsXML yields an element
                        // here rather than an empty line.
                        writer.WriteLine(dar.getAsXML());
                    }

                    writer.WriteLine("</PDF_Group>");
                    writer.Flush();
                    writer.Close();
                    sw.Close();
                }
            }
            catch (Exception exc)
            {
                log.Log(LoggingType.LogError, "Error while executing program: " + exc.Message);
            }
            finally
            {
                // workbook stays null when getWorkbook itself fails, so close runs only for a
                // workbook that was actually opened.
                if (workbook != null)
                {
                    workbook.close();
                }
            }
            log.Log(LoggingType.LogInfo, "FenreRio (part of the Bulk PDF Extract Process) ends");
        }
    }
}
