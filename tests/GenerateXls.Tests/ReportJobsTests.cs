/*
 * Runs tellaRo.ReportToXLS on small in-memory templates built with H.Template and H.Sheet, then
 * checks the resulting workbooks through their row text, formulas, comments, styles, names and
 * pictures. Items supplies the shared three-row table T, and RateScript supplies the script hooks
 * that two tests use. Each expected string holds the traced result of one run.
 */
using System;
using System.Data;
using NPOI.SS.UserModel;
using Xunit;

namespace GenerateXls.Tests
{
    public class ReportJobsTests
    {
        /// <summary>
        /// Rows of T are pen/A/3/1.5, ink/B/2/4.0 and cap/A/5/2.0. The tests rely on ink being the
        /// only row with Qty 2, on pen and cap sharing group A, and on pen being the only row
        /// priced under 2.
        /// </summary>
        private static DataSet Items()
        {
            DataSet ds = new DataSet();
            ds.Table("T", "Name,Grp,Qty:int,Price:double", new object[] { "pen", "A", 3, 1.5 }, new object[] { "ink", "B", 2, 4.0 }, new object[] { "cap", "A", 5, 2.0 });
            return ds;
        }

        [Fact]
        public void BuildsEveryTemplateSheetAndClearsComments()
        {
            string tpl = H.Template(
                H.Sheet("One", "<#Region=Head#>@<#SheetCode=S1#>", "|FTXT(Items)|static", "<#EndRegion#>",
                    "<#Region=Lines#>|<#Table=T#>", "@<#Kind=T.Name#>|<#T.Name#>|<#T.Qty#>|<#T.Price#>", "<#EndRegion#>"),
                H.Sheet("Two", "<#Region#>", "|<#T.Name(Qty=2)#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(Items(), tpl, null);
            // Row 1 is expected to hold only the FTXT text and not the plain static cell, and the
            // 4.0 price shows as 4.
            Assert.Equal("1: |Items\n2: |pen|3|1.5\n3: |ink|2|4\n4: |cap|5|2\n", H.Rows(wb, 0));
            Assert.Equal("1: |ink\n", H.Rows(wb, 1));
            // Sheet One's rows carry @-suffixed tags, yet no cell comments are expected to remain
            // on the built sheet.
            Assert.Empty(wb.GetSheetAt(0).GetCellComments());
        }

        [Fact]
        public void BuildsOneSheetChosenByNameOrPrefix()
        {
            string tpl = H.Template(H.Sheet("Sheet", "<#Region#>", "|FTXT(first)", "<#EndRegion#>"),
                H.Sheet("Other", "<#Region#>", "|FTXT(second)", "<#EndRegion#>"));
            // Other is a prefix of Other_2, so only that sheet is built. Sheet stays in the
            // workbook but gets no rows, and a name matching no sheet throws the exact message
            // below.
            IWorkbook wb = H.Run(Items(), tpl, null, sheet: "Other_2");
            Assert.Equal("", H.Rows(wb, 0));
            Assert.Equal("1: |second\n", H.Rows(wb, 1));
            Exception e = Assert.ThrowsAny<Exception>(() => H.Run(Items(), tpl, null, sheet: "Missing"));
            Assert.Equal("Sheet Missing not found", e.Message);
        }

        [Fact]
        public void TableRegionDropsHiddenMarkedAndEmptyRows()
        {
            // Hides the Cheap template row when the current data row is priced under 2. Pen (1.5)
            // loses it, while cap (2.0) keeps it because the comparison is strict.
            string script = H.Script(@"namespace S1 { public class S {
                public object RegionBeforePrint(ReportScriptParams p) {
                    foreach (XlsRow r in p.TemplateXlsRows) r.IsHidden = r.Code == ""Cheap"" && (double)p.RegionCurDataRow[""Price""] < 2;
                    return null; } } }");
            string tpl = H.Template(H.Sheet("S", "<#Region=R#>|<#Table=T#><#DelEmptyRows=true#>",
                "@<#RowCode=Cheap#>|<#T.Name#>", ">>note|<#T.Name#>", "@<#G=T.Grp#><#Q=T.Qty#>|<#T.Qty#>", "|<#T.Missing#>", "|<#T.Note#>", "<#EndRegion#>"));
            DataSet ds = Items();
            ds.Tables["T"].Columns.Add("Note");
            ds.Tables["T"].Rows[1]["Note"] = "refill";
            IWorkbook wb = H.Run(ds, tpl, script, sheet: "S");
            // Traced: pen keeps only its Qty row; ink gives ink, 2 and refill; cap gives cap and
            // 5. The >>note row is expected for no data row, and the Missing row and the empty
            // Note rows drop under DelEmptyRows.
            Assert.Equal("1: |3\n2: |ink\n3: |2\n4: |refill\n5: |cap\n6: |5\n", H.Rows(wb, 0));
            // Row index 2 is ink's Qty row. Its comment holds the tags filled from that data row,
            // Grp B and Qty 2, joined by ';'.
            Assert.Equal("G=B;Q=2", wb.GetSheetAt(0).GetCellComment(new NPOI.SS.Util.CellAddress(2, 0)).String.String);
        }

        private const string RateScript = @"namespace S2 { public class S {
            public object GetVarValue(ReportScriptParams p) { return p.VarName == ""Rate"" ? (object)3.0 : null; }
            public object SheetBeforePrint(ReportScriptParams p) { return p.SheetCode != ""skip""; } } }";

        [Fact]
        public void FormulasTakeFieldsVariablesExcelFunctionsAndFilteredSums()
        {
            string tpl = H.Template(H.Sheet("S", "<#Region#>", "|FTXT(Name)", "<#EndRegion#>",
                "<#Region=Lines#>|<#Table=T#>", "@<#G=T.Grp#>|<#T.Name#>|<#T.Qty#>|FX(T.Qty*T.Price)|FX(ROUND(T.Price/Rate;1))", "<#EndRegion#>",
                "<#Region#>", "@<#G=A#>|FTXT(A)|FX(FSum(CurRow(G)=AnyRow(G);C))|FX(Rate*2)", "<#EndRegion#>"));
            IWorkbook wb = H.Run(Items(), tpl, H.Script(RateScript));
            // Field names become the row's values and Rate becomes 3, with ';' written as ','. The
            // footer's G is A, so FSum lists pen's C2 and cap's C4, and C5 is expected to evaluate
            // to 3 + 5 = 8.
            Assert.Equal("1: |Name\n2: |pen|3|=3*1.5|=ROUND(1.5/3,1)\n3: |ink|2|=2*4|=ROUND(4/3,1)\n4: |cap|5|=5*2|=ROUND(2/3,1)\n5: |A|=SUM(C2,C4)|=3*2\n", H.Rows(wb, 0));
            Assert.Equal("8", H.Value(wb, 0, "C5"));
        }

        [Fact]
        public void CellValuesAndReferencesAcrossSheets()
        {
            string tpl = H.Template(
                H.Sheet("L1", "<#Region#>@<#SheetCode=C1#>", "|FTXT(Name)", "<#EndRegion#>",
                    "<#Region=Lines#>|<#Table=T#>", "@<#Code=T.Name#>|<#T.Name#>|<#T.Qty#>", "<#EndRegion#>",
                    "<#Region#>", "|<#T.Qty(Name='ink')#>@<#CellName=InkQty#>|<#FCellValue(AnyRow(Code)=\"cap\";C;0)#>|<#FCellValue(AnyRow(Code)=\"none\";C;7)#>|<#FCellValue(CellName=InkQty)#>", "<#EndRegion#>"),
                H.Sheet("L2", "<#Region=Ref#>|<#SheetTable=L(C1;L.Code<>\"ink\")#>", "|<#L.Code#>|<#FCellRef(L;C)#>|<#FCellRef(L;C;L.Code<>\"\")#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(Items(), tpl, null);
            // A split limit of 5 leaves row 5 as the fifth piece. B5 is ink's Qty 2, and the cap
            // lookup gives =C4. No row has Code none, so the default 7 is used, and the CellName
            // lookup refers to the name InkQty, which points at B5 on L1.
            Assert.Equal("5: |2|=C4|=7|=InkQty\n", H.Rows(wb, 0).Split(new[] { "\n" }, 5, StringSplitOptions.None)[4]);
            Assert.Equal("'L1'!$B$5", wb.GetName("InkQty").RefersToFormula);
            // The SheetTable filter leaves pen and cap, and FCellRef(L;C) points at that row's C
            // cell on L1. The three-argument form instead sums C over every L1 row with a Code,
            // including ink's C3, which the filter dropped.
            Assert.Equal("1: |pen|='L1'!C2|='L1'!C2+'L1'!C3+'L1'!C4\n2: |cap|='L1'!C4|='L1'!C2+'L1'!C3+'L1'!C4\n", H.Rows(wb, 1));
        }

        [Fact]
        public void RegionCommandsCopyAndMoveRegions()
        {
            string tpl = H.Template(H.Sheet("S", "<#Region=Src#>", "|FTXT(a)|FTXT(b)", "|FTXT(c)|FTXT(d)", "<#EndRegion#>",
                "<#Region#>", "|FTXT(x)|<#FCommand(RegionCopy;Src)#>", "<#EndRegion#>",
                "<#Region#>", "|FTXT(y)", "|<#FCommand(RegionMove;Src)#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(Items(), tpl, null);
            // The copy puts Src's column A on the command's column C, so a and b land in D and E,
            // and its second row shares output row 4 with y. The move fills rows 5 and 6 from
            // column B, and nothing is expected in rows 1 and 2.
            Assert.Equal("3: |x||a|b\n4: |y||c|d\n5: ||a|b\n6: ||c|d\n", H.Rows(wb, 0));
        }

        [Fact]
        public void HiddenCellsGetAnEmptyFormat()
        {
            string tpl = H.Template(H.Sheet("S", "<#Region#>", "|<#T.Name(Qty=2)#>@<#HiddenCell=true#>|<#T.Qty(Qty=2)#>", "<#EndRegion#>",
                "<#Region=HiddenCells1#>", "|FTXT(secret)", "<#EndRegion#>"));
            ISheet sh = H.Run(Items(), tpl, null).GetSheetAt(0);
            Assert.Equal("1: |ink|2\n2: |secret\n", H.Rows(sh));
            // The ';;;' format has empty positive, negative, zero and text sections, so any value
            // shows nothing. The HiddenCell tag on B1 leaves C1 visible, while the HiddenCells1
            // region is expected to hide its cells without any tag.
            Assert.Equal(";;;", sh.GetRow(0).GetCell(1).CellStyle.GetDataFormatString());
            Assert.NotEqual(";;;", sh.GetRow(0).GetCell(2).CellStyle.GetDataFormatString());
            Assert.Equal(";;;", sh.GetRow(1).GetCell(1).CellStyle.GetDataFormatString());
        }

        private static byte[] Png()
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            new System.Drawing.Bitmap(4, 4).Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        [Fact]
        public void ImagesComeFromTheCallbackOrTheFieldBytes()
        {
            DataSet ds = new DataSet();
            ds.Table("P", "Name,Img:bytes", new object[] { "bytes", Png() }, new object[] { "callback", DBNull.Value });
            tellaRo.CellValueInfo asked = null;
            // asked keeps only the last request. The callback draws a bitmap of the asked pixel
            // size for the callback row and sets null for the bytes row, whose picture is expected
            // to come from its Img field.
            tellaRo.OnGetCellValue cb = ci => { asked = ci; ci.value = (string)ci.TableRow["Name"] == "callback" ? new System.Drawing.Bitmap(ci.WidthInPixels, ci.HeightInPixels) : null; };
            string tpl = H.Template(H.Sheet("S", "<#Region=R#>|<#Table=P#>", "|<#P.Name#>|FIMG(P.Img)", "<#EndRegion#>"));
            IWorkbook wb = H.Run(ds, tpl, null, onGetCellValue: cb);
            Assert.Equal(tellaRo.CellValueType.cvtImage, asked.CellValueType);
            Assert.Equal("1: |bytes\n2: |callback\n", H.Rows(wb, 0));
            var pictures = ((NPOI.XSSF.UserModel.XSSFSheet)wb.GetSheetAt(0)).GetDrawingPatriarch().GetShapes().ConvertAll(p => (NPOI.XSSF.UserModel.XSSFPicture)p);
            Assert.Equal(new[] { "Img1", "Img2" }, pictures.ConvertAll(p => p.Name));
            Assert.Equal(new[] { 0, 1 }, pictures.ConvertAll(p => p.ClientAnchor.Row1));
            Assert.Equal(NPOI.OpenXmlFormats.Dml.Spreadsheet.ST_EditAs.absolute, ((NPOI.OpenXmlFormats.Dml.Spreadsheet.CT_TwoCellAnchor)pictures[0].cellanchor).editAs);
        }

        [Fact]
        public void ScriptHooksSkipSheetsAndGiveVariables()
        {
            // Sheet A's code is skip, so it stays empty. On B, Rate gives 3, and Unknown, answered
            // with null, leaves its cell empty.
            string tpl = H.Template(H.Sheet("A", "<#Region#>@<#SheetCode=skip#>", "|FTXT(no)", "<#EndRegion#>"),
                H.Sheet("B", "<#Region#>@<#SheetCode=keep#>", "|<#Rate#>|<#Unknown#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(Items(), tpl, H.Script(RateScript));
            Assert.Equal("", H.Rows(wb, 0));
            Assert.Equal("1: |3\n", H.Rows(wb, 1));
        }

        [Fact]
        public void ScriptThatDoesNotCompileStopsTheReport()
        {
            string tpl = H.Template(H.Sheet("S", "<#Region#>", "|FTXT(x)", "<#EndRegion#>"));
            // The type error in F surfaces from the constructor, so no report object is created.
            Exception e = Assert.ThrowsAny<Exception>(() => new tellaRo.ReportToXLS(Items(), tpl, H.Script("namespace Bad { public class S { public int F() { return \"x\"; } } }"), null));
            Assert.Contains("Cannot implicitly convert type `string' to `int'", e.Message);
        }

        [Theory]
        [InlineData("out.xlsx", "XSSFWorkbook", false)]
        [InlineData("out.xlsm", "XSSFWorkbook", true)]
        [InlineData("out.xls", "HSSFWorkbook", false)]
        public void SavesInTheFormatOfTheFileName(string name, string kind, bool macros)
        {
            string tpl = H.Template(H.Sheet("Sheet", "<#Region=Lines#>|<#Table=T#>", "|<#T.Name#>|<#T.Qty#>|FX(T.Qty*2)", "<#EndRegion#>",
                "<#Region#>", "|<#T.Qty(Name='ink')#>@<#CellName=InkQty#>|<#FCellValue(CellName=InkQty)#>", "<#EndRegion#>"));
            // The extension picks the workbook class: .xlsx and .xlsm give XSSF, macro-enabled
            // only for .xlsm, and .xls gives HSSF. The InkQty name and the =InkQty formula must
            // survive in each format.
            IWorkbook wb = H.Run(Items(), tpl, null, name);
            Assert.Equal(kind, wb.GetType().Name);
            Assert.Equal(macros, wb is NPOI.XSSF.UserModel.XSSFWorkbook && ((NPOI.XSSF.UserModel.XSSFWorkbook)wb).IsMacroEnabled());
            Assert.Equal("Sheet", wb.GetSheetName(0));
            Assert.Equal("1: |pen|3|=3*2\n2: |ink|2|=2*2\n3: |cap|5|=5*2\n4: |2|=InkQty\n", H.Rows(wb, 0));
        }
    }
}
