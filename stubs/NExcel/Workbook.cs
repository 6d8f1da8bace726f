// Stand-in for NExcel, a .NET port of a Java Excel reader that no registry here serves.
// Only the members FenreRio calls; the reading is handed to ExcelDataReader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace NExcel
{
    public class Workbook
    {
        private readonly Sheet[] sheets;

        private Workbook(Sheet[] sheets)
        {
            this.sheets = sheets;
        }

        public Sheet[] Sheets
        {
            get { return sheets; }
        }

        public static Workbook getWorkbook(string path)
        {
            var sheets = new List<Sheet>();
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<string[]>();
                    while (reader.Read())
                    {
                        var row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            // Contents here is the raw cell value turned to text with the
                            // invariant culture, whereas NExcel gives the text as the cell's
                            // format displays it, so numbers and dates can read differently.
                            row[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        }
                        rows.Add(row);
                    }
                    sheets.Add(new Sheet(reader.RowCount, rows));
                } while (reader.NextResult());
            }
            return new Workbook(sheets.ToArray());
        }

        /// <summary>The file is read whole and closed by getWorkbook, so nothing is left open here.</summary>
        public void close()
        {
        }
    }

    public class Sheet
    {
        private readonly int rowCount;
        private readonly List<string[]> rows;

        internal Sheet(int rowCount, List<string[]> rows)
        {
            this.rowCount = rowCount;
            this.rows = rows;
        }

        public int Rows
        {
            get { return rowCount; }
        }

        public Cell getCell(int column, int row)
        {
            return new Cell(rows[row][column]);
        }
    }

    public class Cell
    {
        private readonly string contents;

        internal Cell(string contents)
        {
            this.contents = contents;
        }

        public string Contents
        {
            get { return contents; }
        }
    }
}
