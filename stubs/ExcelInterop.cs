// Stand-in for Microsoft.Office.Interop.Excel (Excel's COM automation, Windows only), with only
// the members btn_xuat_excel_Click calls. It writes a real .xlsx through ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Quit does nothing in this stub, unlike Excel, where it closes the Excel application
        /// itself.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Add()
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        readonly XLWorkbook _book = new XLWorkbook();

        public object ActiveSheet { get; }

        public Workbook()
        {
            ActiveSheet = new Worksheet(_book.AddWorksheet("Sheet1"));
        }

        public void SaveAs(string fileName)
        {
            _book.SaveAs(fileName);
        }

        public void Close()
        {
            _book.Dispose();
        }
    }

    public class Worksheet
    {
        readonly IXLWorksheet _sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
            Cells = new Range(sheet);
        }

        public string Name
        {
            get => _sheet.Name;
            set => _sheet.Name = value;
        }

        public Range Cells { get; }

        public Range Columns => Cells;
    }

    public class Range
    {
        readonly IXLWorksheet _sheet;

        internal Range(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public object this[int row, int column]
        {
            set => _sheet.Cell(row, column).Value = XLCellValue.FromObject(value);
        }

        public void AutoFit()
        {
            _sheet.Columns().AdjustToContents();
        }
    }
}
