using System;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

// the script engine writes each compiled script to the working folder under the same name
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenerateXls.Tests
{
    /// <summary>
    /// Builds templates and data sets for the tests, runs a report as a caller does and reads the
    /// workbook it writes.
    /// </summary>
    static class H
    {
        public static string Dir = Path.Combine(Path.GetTempPath(), "GenerateXlsTests" + System.Diagnostics.Process.GetCurrentProcess().Id);

        // the script engine writes each compiled script to the working folder
        static H()
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
        }

        public static string File(string name)
        {
            Directory.CreateDirectory(Dir);
            return Path.Combine(Dir, name);
        }

        // a sheet: its name, then one string a row, cells split by '|', "text@comment" for a
        // cell with a comment
        public static string[] Sheet(string name, params string[] rows)
        {
            string[] s = new string[rows.Length + 1];
            s[0] = name;
            rows.CopyTo(s, 1);
            return s;
        }

        public static XSSFWorkbook Book(params string[][] sheets)
        {
            XSSFWorkbook wb = new XSSFWorkbook();
            foreach (string[] sheet in sheets)
            {
                ISheet sh = wb.CreateSheet(sheet[0]);
                IDrawing d = sh.CreateDrawingPatriarch();
                for (int r = 1; r < sheet.Length; r++)
                {
                    string[] cells = sheet[r].Split('|');
                    for (int c = 0; c < cells.Length; c++)
                    {
                        string[] vc = cells[c].Split('@');
                        if (vc[0] != "")
                            (sh.GetRow(r - 1) ?? sh.CreateRow(r - 1)).CreateCell(c).SetCellValue(vc[0]);
                        if (vc.Length > 1)
                            sh.SetCellComment(r - 1, c, d, vc[1]);
                    }
                }
            }
            return wb;
        }

        private static void SetCellComment(this ISheet sh, int row, int col, IDrawing d, string text)
        {
            IComment cm = d.CreateCellComment(d.CreateAnchor(0, 0, 0, 0, col, row, col + 2, row + 3));
            cm.String = new XSSFRichTextString(text);
            cm.SetAddress(row, col);
        }

        public static string Save(IWorkbook wb, string name)
        {
            string f = File(name);
            using (FileStream fs = System.IO.File.Create(f))
                wb.Write(fs, false);
            return f;
        }

        public static string Template(params string[][] sheets)
        {
            return Save(Book(sheets), "template.xlsx");
        }

        // a table: "Name", "Col:type,Col2" (type int, double, bytes, date; else string), rows
        public static DataTable Table(this DataSet ds, string name, string columns, params object[][] rows)
        {
            DataTable t = ds.Tables.Add(name);
            foreach (string c in columns.Split(','))
            {
                string[] nt = c.Split(':');
                Type type = typeof(string);
                if (nt.Length > 1)
                    type = nt[1] == "int" ? typeof(int) : nt[1] == "double" ? typeof(double) : nt[1] == "bytes" ? typeof(byte[]) : typeof(DateTime);
                t.Columns.Add(nt[0], type);
            }
            foreach (object[] r in rows)
                t.Rows.Add(r);
            return t;
        }

        public static string Script(string code)
        {
            string f = File("script.cs");
            System.IO.File.WriteAllText(f, "using System; using System.Data; using tellaRo;\n" + code);
            return f;
        }

        public static string ReportScript
        {
            get { return Path.Combine(ILStandardLIB.ilStandardLIB.ApplicationFolder, "ReportScript.cs"); }
        }

        public static IWorkbook Open(string file)
        {
            using (FileStream fs = System.IO.File.OpenRead(file))
                return WorkbookFactory.Create(fs);
        }

        // runs the report on the template and returns the workbook it wrote
        public static IWorkbook Run(DataSet data, string template, string script, string outName = "out.xlsx", string sheet = null, tellaRo.OnGetCellValue onGetCellValue = null)
        {
            string output = File(outName);
            tellaRo.ReportToXLS report = new tellaRo.ReportToXLS(data, template, script, onGetCellValue);
            if (sheet == null)
                report.CreateXLS(output);
            else
                report.CreateXLS(output, sheet);
            return Open(output);
        }

        // the rows of a sheet as text, "row: cell|cell|…", formulas as "=…"; empty rows left out
        public static string Rows(ISheet sh)
        {
            string s = "";
            foreach (IRow r in sh)
            {
                string line = "";
                for (int c = 0; c < r.LastCellNum; c++)
                {
                    ICell cell = r.GetCell(c);
                    line += (c == 0 ? "" : "|") + (cell == null ? "" : cell.CellType == CellType.Formula ? "=" + cell.CellFormula : cell.ToString());
                }
                if (line.Trim('|') != "")
                    s += (r.RowNum + 1) + ": " + line.TrimEnd('|') + "\n";
            }
            return s;
        }

        public static string Rows(IWorkbook wb, int sheet = 0)
        {
            return Rows(wb.GetSheetAt(sheet));
        }

        // the value of a cell, formulas calculated
        public static string Value(IWorkbook wb, int sheet, string cell)
        {
            NPOI.SS.Util.CellReference cr = new NPOI.SS.Util.CellReference(cell);
            ICell c = wb.GetSheetAt(sheet).GetRow(cr.Row).GetCell(cr.Col);
            return wb.GetCreationHelper().CreateFormulaEvaluator().Evaluate(c).FormatAsString();
        }
    }
}
