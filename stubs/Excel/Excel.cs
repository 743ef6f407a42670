// Stand-in for Microsoft Excel and its interop assembly, which these machines lack. It keeps the
// cell values set through it and saves the sheet as plain text: a line a row, the cells of a row
// separated by tabs. It holds only the members that SerialPortCom.saveToExcel calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public class Application
    {
        // Each Application stands for a running spreadsheet process, until it is quit.
        public static int Running { get; private set; }

        public Application()
        {
            Running++;
        }

        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
            Running--;
        }
    }

    public class Workbooks
    {
        public Workbook Add(object template)
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        private string fileName;

        public Dictionary<int, Worksheet> Sheets { get; } = new Dictionary<int, Worksheet> { { 1, new Worksheet() } };

        public void SaveAs(object fileName, object fileFormat, object password, object writeResPassword, object readOnlyRecommended, object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution, object addToMru, object textCodepage, object textVisualLayout, object local)
        {
            this.fileName = (string)fileName;
            Save();
        }

        public void Save()
        {
            var cells = Sheets[1].cells;
            int rows = cells.Keys.Select(k => k.Item1).DefaultIfEmpty(0).Max();
            int columns = cells.Keys.Select(k => k.Item2).DefaultIfEmpty(0).Max();
            File.WriteAllLines(fileName, Enumerable.Range(1, rows).Select(r => string.Join("\t", Enumerable.Range(1, columns).Select(c => cells.GetValueOrDefault((r, c))))));
        }

        public void Close()
        {
        }
    }

    public class Worksheet
    {
        // Excel's sheets are 16384 columns wide.
        private const int Width = 16384;

        internal readonly Dictionary<(int, int), object> cells = new Dictionary<(int, int), object>();

        public string Name { get; set; }

        public Range Cells
        {
            get { return new Range(this, 1, 1, Width); }
        }

        public Range Columns
        {
            get { return new Range(this, 1, 1, Width); }
        }
    }

    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int row;
        private readonly int column;
        private readonly int width;

        internal Range(Worksheet sheet, int row, int column, int width)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.width = width;
        }

        // One index counts across the range's columns, then down its rows; the result is one cell.
        public Range this[int index]
        {
            get { return new Range(sheet, row + (index - 1) / width, column + (index - 1) % width, 1); }
        }

        public object Value
        {
            set { sheet.cells[(row, column)] = value; }
        }

        public double ColumnWidth { get; set; }
    }
}
