// Stand-in for Syncfusion.XlsIO (Syncfusion.XlsIO.Net.Core is not served): the members that the OrderService and the
// Viettel code call, written over NPOI, which reads and writes .xls. Value is a cell's raw content as text (a number in
// invariant form, "" when empty), Text its content as shown; the used range is the rectangle of the cells that hold
// values; a change made through a range's CellStyle touches that range only.
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NpoiFont = NPOI.SS.UserModel.IFont;
using NpoiWorkbook = NPOI.SS.UserModel.IWorkbook;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Excel97to2003
    }

    public enum ExcelKnownColors
    {
        Red = 10,
        Green = 17
    }

    public enum ExcelHAlign
    {
        HAlignLeft = 1,
        HAlignCenter = 2,
        HAlignRight = 3
    }

    public enum ExcelLineStyle
    {
        Thin = 1
    }

    public interface IWorkbook
    {
        IReadOnlyList<IWorksheet> Worksheets { get; }

        IStyles Styles { get; }

        string StandardFont { set; }

        void SaveAs(Stream stream);

        void Close();
    }

    public interface IStyles
    {
        IStyle Add(string name);
    }

    public interface IWorksheet
    {
        IRange Range { get; }

        IRange UsedRange { get; }

        IRange[] Columns { get; }

        void SetRowHeight(int row, double height);
    }

    public interface IRange
    {
        IRange this[string address] { get; }

        string Value { get; set; }

        [AllowNull]
        string Text { get; set; }

        double Number { set; }

        string NumberFormat { set; }

        IStyle CellStyle { get; set; }

        bool IsBlank { get; }

        IRange[] Rows { get; }

        void Merge();
    }

    public interface IStyle
    {
        IFont Font { get; }

        IBorders Borders { get; }

        ExcelHAlign HorizontalAlignment { set; }
    }

    public interface IFont
    {
        ExcelKnownColors Color { set; }
    }

    public interface IBorders
    {
        ExcelLineStyle LineStyle { set; }
    }

    public class ExcelEngine : IDisposable
    {
        public ExcelApplication Excel { get; } = new();

        /// <summary>
        /// Disposing does nothing in this stub, whereas Syncfusion's ExcelEngine releases its
        /// resources here; each workbook is released only through its own Close.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ExcelApplication
    {
        public ExcelVersion DefaultVersion { get; set; }

        public ExcelWorkbooks Workbooks { get; } = new();
    }

    public class ExcelWorkbooks
    {
        public IWorkbook Open(Stream stream) => new Workbook(WorkbookFactory.Create(stream));
    }

    internal class Workbook : IWorkbook, IStyles
    {
        private readonly Dictionary<(short, string), ICellStyle> _derivedStyles = new();

        public Workbook(NpoiWorkbook workbook)
        {
            Npoi = workbook;
            Worksheets = Enumerable.Range(0, workbook.NumberOfSheets).Select(i => (IWorksheet)new Worksheet(this, workbook.GetSheetAt(i))).ToList();
        }

        internal NpoiWorkbook Npoi { get; }

        internal DataFormatter Formatter { get; } = new(CultureInfo.InvariantCulture);

        public IReadOnlyList<IWorksheet> Worksheets { get; }

        public IStyles Styles => this;

        public string StandardFont
        {
            set => Npoi.GetFontAt(0).FontName = value;
        }

        /// <summary>
        /// The name is ignored in this stub, so the new style is not added to the workbook under
        /// that name, unlike Syncfusion, which registers a named style.
        /// </summary>
        public IStyle Add(string name) => new Style(this, Npoi.CreateCellStyle(), null);

        public void SaveAs(Stream stream) => Npoi.Write(stream, true);

        public void Close() => Npoi.Close();

        internal ICellStyle Derive(ICellStyle source, string change, Action<ICellStyle> apply)
        {
            if (!_derivedStyles.TryGetValue((source.Index, change), out ICellStyle? derived))
            {
                derived = Npoi.CreateCellStyle();
                derived.CloneStyleFrom(source);
                apply(derived);
                _derivedStyles[(source.Index, change)] = derived;
            }
            return derived;
        }

        internal NpoiFont FontWithColor(NpoiFont source, short color)
        {
            NpoiFont? font = Npoi.FindFont(source.IsBold, color, (short)source.FontHeight, source.FontName, source.IsItalic, source.IsStrikeout, source.TypeOffset, source.Underline);
            if (font == null)
            {
                font = Npoi.CreateFont();
                font.FontName = source.FontName;
                font.FontHeight = source.FontHeight;
                font.IsBold = source.IsBold;
                font.IsItalic = source.IsItalic;
                font.IsStrikeout = source.IsStrikeout;
                font.TypeOffset = source.TypeOffset;
                font.Underline = source.Underline;
                font.Color = color;
            }
            return font;
        }
    }

    internal class Worksheet : IWorksheet
    {
        public Worksheet(Workbook workbook, ISheet sheet)
        {
            Workbook = workbook;
            Npoi = sheet;
        }

        internal Workbook Workbook { get; }

        internal ISheet Npoi { get; }

        internal IEnumerable<ICell> ValueCells => Npoi.Cast<IRow>().SelectMany(row => row.Cells).Where(XlsIO.Range.HasValue);

        public IRange Range => new Range(this, new CellRangeAddress(0, 0, 0, 0));

        public IRange UsedRange
        {
            get
            {
                List<ICell> cells = ValueCells.ToList();
                return cells.Count == 0
                    ? Range
                    : new Range(this, new CellRangeAddress(cells.Min(x => x.RowIndex), cells.Max(x => x.RowIndex), cells.Min(x => x.ColumnIndex), cells.Max(x => x.ColumnIndex)));
            }
        }

        public IRange[] Columns => ((Range)UsedRange).Split(byRow: false);

        public void SetRowHeight(int row, double height)
        {
            (Npoi.GetRow(row - 1) ?? Npoi.CreateRow(row - 1)).HeightInPoints = (float)height;
        }
    }

    internal class Range : IRange
    {
        private readonly Worksheet _sheet;
        private readonly CellRangeAddress _address;

        public Range(Worksheet sheet, CellRangeAddress address)
        {
            _sheet = sheet;
            _address = address;
        }

        public IRange this[string address] => new Range(_sheet, CellRangeAddress.ValueOf(address));

        private ICell? TopLeftCell => _sheet.Npoi.GetRow(_address.FirstRow)?.GetCell(_address.FirstColumn);

        public string Value
        {
            get => TopLeftCell?.CellType switch
            {
                null or CellType.Blank => "",
                CellType.String => TopLeftCell.StringCellValue,
                CellType.Numeric => TopLeftCell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                _ => TopLeftCell.ToString() ?? ""
            };
            set => ForEachCell(cell => cell.SetCellValue(value));
        }

        [AllowNull]
        public string Text
        {
            get => _sheet.Workbook.Formatter.FormatCellValue(TopLeftCell);
            set => ForEachCell(cell => cell.SetCellValue(value));
        }

        public double Number
        {
            set => ForEachCell(cell => cell.SetCellValue(value));
        }

        public string NumberFormat
        {
            set => ((Style)CellStyle).Change($"format:{value}", style => style.DataFormat = _sheet.Workbook.Npoi.CreateDataFormat().GetFormat(value));
        }

        public IStyle CellStyle
        {
            get => new Style(_sheet.Workbook, null, this);
            set => ForEachCell(cell => cell.CellStyle = ((Style)value).WorkbookStyle);
        }

        public bool IsBlank => !_sheet.ValueCells.Any(cell => _address.IsInRange(cell.RowIndex, cell.ColumnIndex));

        public IRange[] Rows => Split(byRow: true);

        public void Merge() => _sheet.Npoi.AddMergedRegion(_address);

        internal static bool HasValue(ICell? cell) => cell != null && cell.CellType != CellType.Blank && !(cell.CellType == CellType.String && cell.StringCellValue == "");

        internal IRange[] Split(bool byRow)
        {
            return byRow
                ? Enumerable.Range(_address.FirstRow, _address.LastRow - _address.FirstRow + 1).Select(r => (IRange)new Range(_sheet, new CellRangeAddress(r, r, _address.FirstColumn, _address.LastColumn))).ToArray()
                : Enumerable.Range(_address.FirstColumn, _address.LastColumn - _address.FirstColumn + 1).Select(c => (IRange)new Range(_sheet, new CellRangeAddress(_address.FirstRow, _address.LastRow, c, c))).ToArray();
        }

        internal void ForEachCell(Action<ICell> action)
        {
            for (int r = _address.FirstRow; r <= _address.LastRow; r++)
            {
                IRow row = _sheet.Npoi.GetRow(r) ?? _sheet.Npoi.CreateRow(r);
                for (int c = _address.FirstColumn; c <= _address.LastColumn; c++)
                {
                    action(row.GetCell(c) ?? row.CreateCell(c));
                }
            }
        }
    }

    internal class Style : IStyle, IFont, IBorders
    {
        private readonly Workbook _workbook;
        private readonly Range? _range;

        public Style(Workbook workbook, ICellStyle? workbookStyle, Range? range)
        {
            _workbook = workbook;
            WorkbookStyle = workbookStyle;
            _range = range;
        }

        internal ICellStyle? WorkbookStyle { get; }

        public IFont Font => this;

        public IBorders Borders => this;

        public ExcelHAlign HorizontalAlignment
        {
            set => Change($"align:{value}", style => style.Alignment = (HorizontalAlignment)value);
        }

        public ExcelKnownColors Color
        {
            set => Change($"color:{value}", style => style.SetFont(_workbook.FontWithColor(style.GetFont(_workbook.Npoi), (short)value)));
        }

        public ExcelLineStyle LineStyle
        {
            set => Change($"border:{value}", style => style.BorderTop = style.BorderBottom = style.BorderLeft = style.BorderRight = (BorderStyle)value);
        }

        // A workbook style changes in place; a range's style gives each cell of the range a style derived from its own.
        internal void Change(string change, Action<ICellStyle> apply)
        {
            if (WorkbookStyle != null)
            {
                apply(WorkbookStyle);
            }
            else
            {
                _range!.ForEachCell(cell => cell.CellStyle = _workbook.Derive(cell.CellStyle, change, apply));
            }
        }
    }
}
