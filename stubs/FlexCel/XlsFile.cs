// Stand-in for FlexCel (FlexCel.XlsAdapter): XlsFile keeps the workbook in NPOI and hands each
// call to it. Only the members the report generator calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using FlexCel.Core;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace FlexCel.XlsAdapter
{
    public class XlsFile : ExcelFile
    {
        // a cell read from a range, relative to the range's first cell
        private class CellCopy
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public object Value { get; set; }
            public ICellStyle Style { get; set; }
            public string Comment { get; set; }
        }

        private IWorkbook m_Book;
        private int m_ActiveSheet;
        // the cell comments of each sheet by (row, col); NPOI reads every comment of a sheet to
        // remove one row, so they are kept here and handed to NPOI when the file is saved
        private List<Dictionary<Tuple<int, int>, string>> m_Comments;
        // ColCount of the active sheet, -1 once cells are added; removing cells leaves it as it
        // was, which the callers (row deletes, comment clearing) take as the sheet's width
        private int m_ColCount = -1;
        // styles of other workbooks already copied into this one
        private Dictionary<Tuple<IWorkbook, short>, ICellStyle> m_CopiedStyles = new Dictionary<Tuple<IWorkbook, short>, ICellStyle>();

        /// <summary>
        /// allowOverwritingFiles is ignored by both constructors and Save replaces any existing
        /// file, whereas FlexCel throws on saving over an existing file when it is false.
        /// </summary>
        public XlsFile(bool allowOverwritingFiles) {}

        public XlsFile(int sheetCount, bool allowOverwritingFiles)
        {
            NewFile(sheetCount);
        }

        public void NewFile(int sheetCount)
        {
            m_Book = new XSSFWorkbook();
            for (int i = 1; i <= sheetCount; i++)
                m_Book.CreateSheet("Sheet" + i);
            LoadComments();
        }

        /// <summary>
        /// An .xls file opens here as an HSSF workbook, on which saving as Xlsx or Xlsm and the
        /// image and shape members throw at their XSSF casts, while FlexCel reads and writes either
        /// format.
        /// </summary>
        public void Open(string fileName)
        {
            // read whole, so that the same file can be saved over
            using (FileStream fs = File.OpenRead(fileName))
                m_Book = WorkbookFactory.Create(fs);
            LoadComments();
        }

        private void LoadComments()
        {
            ActiveSheet = 1;
            m_Comments = new List<Dictionary<Tuple<int, int>, string>>();
            foreach (ISheet sheet in m_Book)
            {
                Dictionary<Tuple<int, int>, string> comments = new Dictionary<Tuple<int, int>, string>();
                foreach (KeyValuePair<CellAddress, IComment> c in sheet.GetCellComments())
                    comments[Tuple.Create(c.Key.Row + 1, c.Key.Column + 1)] = c.Value.String.String;
                m_Comments.Add(comments);
            }
        }

        // NPOI's comments made equal to the kept ones
        private void SaveComments()
        {
            for (int i = 0; i < m_Comments.Count; i++)
            {
                ISheet sheet = m_Book.GetSheetAt(i);
                Dictionary<CellAddress, IComment> saved = sheet.GetCellComments();
                foreach (CellAddress a in saved.Keys)
                    if (!m_Comments[i].ContainsKey(Tuple.Create(a.Row + 1, a.Column + 1)))
                        Cell(sheet, a.Row + 1, a.Column + 1, true).RemoveCellComment();
                foreach (KeyValuePair<Tuple<int, int>, string> c in m_Comments[i])
                {
                    IComment comment;
                    if (!saved.TryGetValue(new CellAddress(c.Key.Item1 - 1, c.Key.Item2 - 1), out comment))
                    {
                        IDrawing d = sheet.CreateDrawingPatriarch();
                        comment = d.CreateCellComment(d.CreateAnchor(0, 0, 0, 0, c.Key.Item2 - 1, c.Key.Item1 - 1, c.Key.Item2 + 1, c.Key.Item1 + 2));
                        Cell(sheet, c.Key.Item1, c.Key.Item2, true).CellComment = comment;
                    }
                    comment.String = m_Book.GetCreationHelper().CreateRichTextString(c.Value);
                }
            }
        }

        private ISheet Sheet { get { return m_Book.GetSheetAt(m_ActiveSheet - 1); } }
        private Dictionary<Tuple<int, int>, string> Comments { get { return m_Comments[m_ActiveSheet - 1]; } }

        public override int ActiveSheet { get { return m_ActiveSheet; } set { m_ActiveSheet = value; m_ColCount = -1; } }
        public override string ActiveSheetByName { get { return Sheet.SheetName; } }
        public override int SheetCount { get { return m_Book.NumberOfSheets; } }
        public override int RowCount { get { return Sheet.PhysicalNumberOfRows == 0 ? 0 : Sheet.LastRowNum + 1; } }

        public override int ColCount
        {
            get
            {
                if (m_ColCount < 0)
                {
                    m_ColCount = 0;
                    foreach (IRow r in Sheet)
                        m_ColCount = Math.Max(m_ColCount, r.LastCellNum);
                }
                return m_ColCount;
            }
        }

        private ICell Cell(ISheet sheet, int row, int col, bool create)
        {
            IRow r = sheet.GetRow(row - 1);
            if (r == null && create)
                r = sheet.CreateRow(row - 1);
            if (r == null)
                return null;
            ICell c = r.GetCell(col - 1);
            if (c != null || !create)
                return c;
            m_ColCount = -1;
            return r.CreateCell(col - 1);
        }

        private static object CellValue(ICell cell)
        {
            if (cell == null)
                return null;
            if (cell.CellType == CellType.Formula)
                return new TFormula("=" + cell.CellFormula, CellValue(cell, cell.CachedFormulaResultType));
            return CellValue(cell, cell.CellType);
        }

        private static object CellValue(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                case CellType.Error: return FormulaError.ForInt(cell.ErrorCellValue).String;
            }
            return null;
        }

        // null, DBNull and "" leave the cell empty; a value of no other type throws and leaves
        // the cell as it was
        private static void SetCell(ICell cell, object value)
        {
            if (value is DBNull)
                value = null;
            bool isNumber = value != null && !(value is string || value is bool || value is TFormula);
            double number = isNumber ? Convert.ToDouble(value) : 0;
            cell.SetBlank();
            if (value is TFormula)
                cell.SetCellFormula((value as TFormula).Text.Substring(1));
            else if (value is string && (string)value != "")
                cell.SetCellValue((string)value);
            else if (value is bool)
                cell.SetCellValue((bool)value);
            else if (isNumber)
                cell.SetCellValue(number);
        }

        public override object GetCellValue(int row, int col)
        {
            return CellValue(Cell(Sheet, row, col, false));
        }

        public override void SetCellValue(int row, int col, object value, int xf)
        {
            ICell cell = Cell(Sheet, row, col, true);
            SetCell(cell, value);
            if (xf >= 0)
                cell.CellStyle = m_Book.GetCellStyleAt(xf);
        }

        public override void SetCellFormat(int row, int col, int xf)
        {
            Cell(Sheet, row, col, true).CellStyle = m_Book.GetCellStyleAt(xf);
        }

        public override TFlxFormat GetDefaultFormat
        {
            get { return new TFlxFormat() { Format = m_Book.GetCellStyleAt(0).GetDataFormatString() }; }
        }

        public override int AddFormat(TFlxFormat format)
        {
            ICellStyle style = m_Book.CreateCellStyle();
            style.CloneStyleFrom(m_Book.GetCellStyleAt(0));
            style.DataFormat = m_Book.CreateDataFormat().GetFormat(format.Format);
            return style.Index;
        }

        public override TRichString GetComment(int row, int col)
        {
            string text;
            return Comments.TryGetValue(Tuple.Create(row, col), out text) ? new TRichString(text) : null;
        }

        public override void SetComment(int row, int col, string text)
        {
            if (string.IsNullOrEmpty(text))
                Comments.Remove(Tuple.Create(row, col));
            else
                Comments[Tuple.Create(row, col)] = text;
        }

        public override void SetNamedRange(TXlsNamedRange range)
        {
            IName name = m_Book.GetName(range.Name);
            if (name == null)
            {
                name = m_Book.CreateName();
                name.NameName = range.Name;
            }
            name.RefersToFormula = new CellRangeAddress(range.Top - 1, range.Bottom - 1, range.Left - 1, range.Right - 1).FormatAsString(m_Book.GetSheetName(range.RangeSheet - 1), true);
        }

        public override TXlsNamedRange GetNamedRange(string name, int sheetIndex)
        {
            IName n = m_Book.GetName(name);
            if (n == null)
                return null;
            AreaReference a = new AreaReference(n.RefersToFormula, m_Book.SpreadsheetVersion);
            return new TXlsNamedRange(name, sheetIndex, m_Book.GetSheetIndex(a.FirstCell.SheetName) + 1,
                a.FirstCell.Row + 1, a.FirstCell.Col + 1, a.LastCell.Row + 1, a.LastCell.Col + 1, 0);
        }

        private static bool InRange(TXlsCellRange range, int row, int col)
        {
            return row >= range.Top && row <= range.Bottom && col >= range.Left && col <= range.Right;
        }

        // the cells and the comments of a range
        private List<CellCopy> ReadRange(int sheetIndex, TXlsCellRange range)
        {
            ISheet sheet = m_Book.GetSheetAt(sheetIndex - 1);
            List<CellCopy> cells = new List<CellCopy>();
            for (int r = range.Top; r <= Math.Min(range.Bottom, sheet.LastRowNum + 1); r++)
            {
                IRow row = sheet.GetRow(r - 1);
                if (row != null)
                    foreach (ICell c in row.Cells)
                        if (InRange(range, r, c.ColumnIndex + 1))
                            cells.Add(new CellCopy() { Row = r - range.Top, Col = c.ColumnIndex + 1 - range.Left, Value = CellValue(c), Style = c.CellStyle });
            }
            foreach (KeyValuePair<Tuple<int, int>, string> c in m_Comments[sheetIndex - 1])
                if (InRange(range, c.Key.Item1, c.Key.Item2))
                    cells.Add(new CellCopy() { Row = c.Key.Item1 - range.Top, Col = c.Key.Item2 - range.Left, Comment = c.Value });
            return cells;
        }

        private ICellStyle CopiedStyle(ICellStyle style, IWorkbook from)
        {
            if (from == m_Book)
                return style;
            Tuple<IWorkbook, short> key = Tuple.Create(from, style.Index);
            if (!m_CopiedStyles.ContainsKey(key))
            {
                ICellStyle copy = m_Book.CreateCellStyle();
                copy.CloneStyleFrom(style);
                m_CopiedStyles[key] = copy;
            }
            return m_CopiedStyles[key];
        }

        private void WriteRange(List<CellCopy> cells, IWorkbook from, int row, int col)
        {
            foreach (CellCopy c in cells)
                if (c.Comment != null)
                    SetComment(row + c.Row, col + c.Col, c.Comment);
                else
                {
                    ICell cell = Cell(Sheet, row + c.Row, col + c.Col, true);
                    SetCell(cell, c.Value);
                    cell.CellStyle = CopiedStyle(c.Style, from);
                }
        }

        // empties the cells of the range, without moving others
        private void ClearRange(TXlsCellRange range)
        {
            foreach (Tuple<int, int> c in new List<Tuple<int, int>>(Comments.Keys))
                if (InRange(range, c.Item1, c.Item2))
                    Comments.Remove(c);
            for (int r = Math.Min(range.Bottom, Sheet.LastRowNum + 1); r >= range.Top; r--)
            {
                IRow row = Sheet.GetRow(r - 1);
                if (row == null)
                    continue;
                foreach (ICell c in new List<ICell>(row.Cells))
                    if (InRange(range, r, c.ColumnIndex + 1))
                        row.RemoveCell(c);
                if (row.PhysicalNumberOfCells == 0)
                    Sheet.RemoveRow(row);
            }
        }

        // moves the rows from the first one down to the last by offset rows, with their heights
        private void ShiftRows(int first, int offset)
        {
            TXlsCellRange range = new TXlsCellRange(first, 1, Sheet.LastRowNum + 1, TXlsCellRange.FullRange().Right);
            if (Sheet.PhysicalNumberOfRows == 0 || range.Top > range.Bottom)
                return;
            List<CellCopy> cells = ReadRange(m_ActiveSheet, range);
            Dictionary<int, int> heights = new Dictionary<int, int>();
            foreach (IRow r in Sheet)
                if (r.RowNum + 1 >= first)
                    heights[r.RowNum + 1 + offset] = r.Height;
            ClearRange(range);
            WriteRange(cells, m_Book, first + offset, 1);
            foreach (KeyValuePair<int, int> h in heights)
                SetRowHeight(h.Key, h.Value);
        }

        /// <summary>
        /// Only ShiftRowDown makes room, by moving whole rows; with ShiftRangeDown, ShiftRangeRight
        /// or ShiftColRight nothing moves and the copies overwrite the cells at the target, while
        /// FlexCel inserts cells for those modes. copyMode is ignored.
        /// </summary>
        public override void InsertAndCopyRange(TXlsCellRange source, int row, int col, int count, TFlxInsertMode mode, TRangeCopyMode copyMode, ExcelFile sourceFile, int sourceSheet)
        {
            XlsFile from = (XlsFile)sourceFile;
            // read first: the source may be this sheet
            List<CellCopy> cells = from.ReadRange(sourceSheet, source);
            int rows = source.Bottom - source.Top + 1;
            if (mode == TFlxInsertMode.ShiftRowDown)
                ShiftRows(row, rows * count);
            for (int i = 0; i < count; i++)
                WriteRange(cells, from.m_Book, row + i * rows, col);
        }

        /// <summary>
        /// With ShiftRangeDown, ShiftRangeRight or ShiftColRight the range is only cleared, while
        /// FlexCel also moves the neighbouring cells into the gap.
        /// </summary>
        public override void DeleteRange(TXlsCellRange range, TFlxInsertMode mode)
        {
            ClearRange(range);
            // ShiftRowDown moves the rows below the range up; NoneDown only clears the range
            if (mode == TFlxInsertMode.ShiftRowDown)
                ShiftRows(range.Bottom + 1, range.Top - range.Bottom - 1);
        }

        public override void MoveRange(TXlsCellRange range, int row, int col, TFlxInsertMode mode)
        {
            List<CellCopy> cells = ReadRange(m_ActiveSheet, range);
            ClearRange(range);
            WriteRange(cells, m_Book, row, col);
        }

        public override int GetColWidth(int col) { return (int)Sheet.GetColumnWidth(col - 1); }
        public override void SetColWidth(int col, int width) { Sheet.SetColumnWidth(col - 1, width); }

        public override int GetRowHeight(int row)
        {
            IRow r = Sheet.GetRow(row - 1);
            return r != null ? r.Height : Sheet.DefaultRowHeight;
        }

        public override void SetRowHeight(int row, int height)
        {
            (Sheet.GetRow(row - 1) ?? Sheet.CreateRow(row - 1)).Height = (short)height;
        }

        private List<XSSFShape> Objects
        {
            get
            {
                XSSFDrawing d = ((XSSFSheet)Sheet).GetDrawingPatriarch();
                return d == null ? new List<XSSFShape>() : d.GetShapes();
            }
        }

        private List<XSSFPicture> Images
        {
            get { return Objects.FindAll(s => s is XSSFPicture).ConvertAll(s => (XSSFPicture)s); }
        }

        public override void AddImage(int row, int col, Image image)
        {
            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            int pictureIndex = m_Book.AddPicture(ms.ToArray(), PictureType.PNG);
            IDrawing d = Sheet.CreateDrawingPatriarch();
            d.CreatePicture(d.CreateAnchor(0, 0, 0, 0, col - 1, row - 1, col, row), pictureIndex).Resize();
        }

        public override int ImageCount { get { return Images.Count; } }

        public override TImageProperties GetImageProperties(int imageIndex)
        {
            XSSFPicture p = Images[imageIndex - 1];
            CT_TwoCellAnchor a = (CT_TwoCellAnchor)p.cellanchor;
            return new TImageProperties()
            {
                ShapeName = p.Name,
                LockAspectRatio = p.GetCTPicture().nvPicPr.cNvPicPr.picLocks.noChangeAspect,
                Anchor = new TClientAnchor()
                {
                    AnchorType = a.editAs == ST_EditAs.absolute ? TFlxAnchorType.DontMoveAndDontResize : TFlxAnchorType.MoveAndResize,
                    Dx1 = (int)(a.from.colOff / XSSFShape.EMU_PER_PIXEL),
                    Dy1 = (int)(a.from.rowOff / XSSFShape.EMU_PER_PIXEL)
                }
            };
        }

        public override void SetImageProperties(int imageIndex, TImageProperties properties)
        {
            XSSFPicture p = Images[imageIndex - 1];
            CT_TwoCellAnchor a = (CT_TwoCellAnchor)p.cellanchor;
            p.GetCTPicture().nvPicPr.cNvPr.name = properties.ShapeName;
            p.GetCTPicture().nvPicPr.cNvPicPr.picLocks.noChangeAspect = properties.LockAspectRatio;
            a.editAs = properties.Anchor.AnchorType == TFlxAnchorType.DontMoveAndDontResize ? ST_EditAs.absolute : ST_EditAs.twoCell;
            a.editAsSpecified = true;
            // the image keeps its size
            long dx = properties.Anchor.Dx1 * XSSFShape.EMU_PER_PIXEL - a.from.colOff;
            long dy = properties.Anchor.Dy1 * XSSFShape.EMU_PER_PIXEL - a.from.rowOff;
            a.from.colOff += dx;
            a.to.colOff += dx;
            a.from.rowOff += dy;
            a.to.rowOff += dy;
        }

        public override int ObjectCount { get { return Objects.Count; } }
        public override long GetObjectShapeId(int objectIndex) { return Objects[objectIndex - 1].ID; }

        public override TShapeProperties GetObjectPropertiesByShapeId(long shapeId, bool getText)
        {
            XSSFShape s = Objects.Find(o => o.ID == shapeId);
            XSSFSimpleShape shape = s as XSSFSimpleShape;
            return new TShapeProperties()
            {
                ShapeType = (shape != null && shape.ShapeType == (int)NPOI.OpenXmlFormats.Dml.ST_ShapeType.rect) ? TShapeType.Rectangle : TShapeType.Other,
                Text = new TRichString(shape != null ? shape.Text : null),
                ShapeName = s.Name
            };
        }

        // objectPath "@Name" names the shape
        public override void SetObjectText(int objectIndex, string objectPath, TRichString text)
        {
            ((XSSFSimpleShape)Objects.Find(o => "@" + o.Name == objectPath)).SetText(text.Value);
        }

        public override void Recalc(bool forced)
        {
            m_Book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        }

        // a BIFF8 copy: sheet names, defined names, values, formulas, column widths and row heights
        private IWorkbook ToXls()
        {
            HSSFWorkbook xls = new HSSFWorkbook();
            foreach (ISheet from in m_Book)
                xls.CreateSheet(from.SheetName);
            // built-in names (print areas and the like) are left out
            foreach (IName from in m_Book.GetAllNames().Where(n => !n.NameName.StartsWith("_xlnm.")))
            {
                IName name = xls.CreateName();
                name.NameName = from.NameName;
                name.SheetIndex = from.SheetIndex;
                name.RefersToFormula = from.RefersToFormula;
            }
            foreach (ISheet from in m_Book)
            {
                ISheet to = xls.GetSheet(from.SheetName);
                int cols = 0;
                foreach (IRow r in from)
                {
                    IRow row = to.CreateRow(r.RowNum);
                    row.Height = r.Height;
                    foreach (ICell c in r)
                        SetCell(row.CreateCell(c.ColumnIndex), CellValue(c));
                    cols = Math.Max(cols, r.LastCellNum);
                }
                for (int c = 0; c < cols; c++)
                    to.SetColumnWidth(c, from.GetColumnWidth(c));
            }
            return xls;
        }

        public override void Save(string fileName, TFileFormats fileFormat)
        {
            IWorkbook book = m_Book;
            // Xls output keeps only what ToXls copies, so cell styles and number formats,
            // comments, images and shapes are lost, while FlexCel writes them to .xls too.
            if (fileFormat == TFileFormats.Xls)
                book = ToXls();
            else
            {
                SaveComments();
                ((XSSFWorkbook)m_Book).WorkbookType = fileFormat == TFileFormats.Xlsm ? XSSFWorkbookType.XLSM : XSSFWorkbookType.XLSX;
            }
            using (FileStream fs = File.Create(fileName))
                book.Write(fs, false);
        }
    }
}
