// Stand-in for FlexCel (FlexCel.Core): the types the report generator calls, with only the
// members it uses. XlsFile (FlexCel.XlsAdapter) does the work through NPOI.
using System.Drawing;

namespace FlexCel.Core
{
    public enum TFileFormats { Xls, Xlsx, Xlsm }
    public enum TFlxInsertMode { ShiftRangeDown, ShiftRowDown, ShiftRangeRight, ShiftColRight, NoneDown }
    public enum TRangeCopyMode { All }
    public enum TShapeType { Other, Rectangle }
    public enum TFlxAnchorType { MoveAndResize, DontMoveAndDontResize }

    /// <summary>
    /// A workbook: rows, columns, sheets and image or object indexes are 1-based.
    /// </summary>
    public abstract class ExcelFile
    {
        public abstract int ActiveSheet { get; set; }
        public abstract string ActiveSheetByName { get; }
        public abstract int SheetCount { get; }
        public abstract int RowCount { get; }
        public abstract int ColCount { get; }

        public abstract object GetCellValue(int row, int col);
        public void SetCellValue(int row, int col, object value) { SetCellValue(row, col, value, -1); }
        public abstract void SetCellValue(int row, int col, object value, int xf);
        public abstract void SetCellFormat(int row, int col, int xf);
        public abstract TFlxFormat GetDefaultFormat { get; }
        public abstract int AddFormat(TFlxFormat format);

        public abstract TRichString GetComment(int row, int col);
        public abstract void SetComment(int row, int col, string text);
        public abstract void SetNamedRange(TXlsNamedRange range);
        public abstract TXlsNamedRange GetNamedRange(string name, int sheetIndex);

        public abstract void InsertAndCopyRange(TXlsCellRange source, int row, int col, int count, TFlxInsertMode mode, TRangeCopyMode copyMode, ExcelFile sourceFile, int sourceSheet);
        public abstract void DeleteRange(TXlsCellRange range, TFlxInsertMode mode);
        public abstract void MoveRange(TXlsCellRange range, int row, int col, TFlxInsertMode mode);

        public abstract int GetColWidth(int col);
        public abstract void SetColWidth(int col, int width);
        public abstract int GetRowHeight(int row);
        public abstract void SetRowHeight(int row, int height);

        public abstract void AddImage(int row, int col, Image image);
        public abstract int ImageCount { get; }
        public abstract TImageProperties GetImageProperties(int imageIndex);
        public abstract void SetImageProperties(int imageIndex, TImageProperties properties);

        public abstract int ObjectCount { get; }
        public abstract long GetObjectShapeId(int objectIndex);
        public abstract TShapeProperties GetObjectPropertiesByShapeId(long shapeId, bool getText);
        public abstract void SetObjectText(int objectIndex, string objectPath, TRichString text);

        public abstract void Recalc(bool forced);
        public abstract void Save(string fileName, TFileFormats fileFormat);
    }

    public class TFormula
    {
        private object m_Result;

        public TFormula(string text) { Text = text; }
        internal TFormula(string text, object result) { Text = text; m_Result = result; }

        public string Text { get; private set; }

        // the calculated value; a formula not calculated yet shows its text
        public override string ToString() { return m_Result != null ? m_Result.ToString() : Text; }
    }

    public class TRichString
    {
        public TRichString(string value) { Value = value; }
        public string Value { get; private set; }
        public static explicit operator string(TRichString s) { return s == null ? null : s.Value; }
        public override string ToString() { return Value; }
    }

    public class TXlsCellRange
    {
        public TXlsCellRange(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; private set; }
        public int Left { get; private set; }
        public int Bottom { get; private set; }
        public int Right { get; private set; }

        public static TXlsCellRange FullRange() { return new TXlsCellRange(1, 1, 1048576, 16384); }
    }

    public class TXlsNamedRange : TXlsCellRange
    {
        // nameSheetIndex 0 is a workbook name; rangeSheet is the sheet the cells are on
        public TXlsNamedRange(string name, int nameSheetIndex, int rangeSheet, int top, int left, int bottom, int right, int optionFlags)
            : base(top, left, bottom, right)
        {
            // nameSheetIndex and optionFlags are dropped here, so the object can't report them,
            // while FlexCel's TXlsNamedRange keeps both as properties.
            Name = name;
            RangeSheet = rangeSheet;
        }

        public string Name { get; private set; }
        public int RangeSheet { get; private set; }
    }

    public class TFlxFormat
    {
        public string Format { get; set; }
    }

    public class TClientAnchor
    {
        public TFlxAnchorType AnchorType { get; set; }
        // offsets in pixels inside the anchor cell
        public int Dx1 { get; set; }
        public int Dy1 { get; set; }
    }

    public class TImageProperties
    {
        public string ShapeName { get; set; }
        public bool LockAspectRatio { get; set; }
        public TClientAnchor Anchor { get; set; }
    }

    public class TShapeProperties
    {
        public TShapeType ShapeType { get; set; }
        public TRichString Text { get; set; }
        public string ShapeName { get; set; }
    }

    /// <summary>
    /// ColMult ignores its workbook and returns a fixed 256/7, about 36.57, while FlexCel works the
    /// ratio out from the workbook's default font.
    /// </summary>
    public static class ExcelMetrics
    {
        // column width units (1/256 of a character) per pixel, for a 7 pixel wide character
        public static double ColMult(ExcelFile xls) { return 256.0 / 7; }
    }
}
