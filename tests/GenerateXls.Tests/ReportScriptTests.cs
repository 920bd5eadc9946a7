/*
 * Runs H.ReportScript over one template sheet per sheet code and checks which template rows and
 * regions survive, the order of the data rows, and the figures filled into script variables.
 * Because each row built through R names its code in column A, the expected strings read as the
 * sequence of row codes chosen. L08 rebuilds the L07 layout as its reference sheet. GetText uses a
 * workbook with a drawn rectangle, made through H.Book and H.Save, as the template.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace GenerateXls.Tests
{
    /// <summary>
    /// The shipped ReportScript.cs run through the library, one test per sheet code it handles.
    /// </summary>
    public class ReportScriptTests
    {
        // adds rows given as "Col=value Col2=value" (missing columns stay DBNull)
        private static DataTable Add(DataTable t, params string[] rows)
        {
            foreach (string r in rows)
            {
                DataRow dr = t.NewRow();
                // Each space-separated piece must hold '=': a piece without one fails at kv[1],
                // text after a second '=' is lost, and values cannot contain spaces. Values are
                // assigned as strings and converted to the column's type, so an unparsable number
                // throws.
                foreach (string[] kv in r.Split(' ').Select(s => s.Split('=')))
                    dr[kv[0]] = kv[1];
                t.Rows.Add(dr);
            }
            return t;
        }

        // a template row showing its RowCode in column A, then the given cells
        private static string R(string code, string cells = "")
        {
            // For example, R("UP", "|<#Prices.Price#>") gives
            // FTXT(UP)@<#RowCode=UP#>|<#Prices.Price#>.
            return "FTXT(" + code + ")@<#RowCode=" + code + "#>" + cells;
        }

        [Fact]
        public void L01_WorkItemsGroupsAndEndsByLnNo()
        {
            DataSet ds = new DataSet();
            // The WBS rows are given out of LnNo order, starting with LnNo 12, yet the output is
            // expected in LnNo order.
            Add(ds.Table("WBS", "LnNo:int,ObjType,Flag:int,ChildrenNo:int,RTShowAll,RTQnt:double,RTQnt80:double,WPGEOEPcntg:double,WPDiscountPcntg:double,RTGroupHasWPs,RTGEOE:double,RTDisc:double,WPDiscOnGEOEOnly"),
                "LnNo=12 ObjType=A133 Flag=1 RTGroupHasWPs=false RTGEOE=10", "LnNo=2 ObjType=A103 Flag=0 ChildrenNo=2",
                "LnNo=1 ObjType=A133 Flag=0 WPGEOEPcntg=18 WPDiscountPcntg=10", "LnNo=3 ObjType=A112 Flag=0 ChildrenNo=1",
                "LnNo=4 ObjType=A112 Flag=0 RTQnt=5 RTQnt80=2", "LnNo=5 ObjType=A112 Flag=0 RTShowAll=false RTQnt=0",
                "LnNo=6 ObjType=A103 Flag=0 RTShowAll=true RTQnt80=3 WPDiscountPcntg=5",
                "LnNo=7 ObjType=A110 Flag=1 RTGroupHasWPs=true RTGEOE=10 RTDisc=4",
                "LnNo=8 ObjType=A110 Flag=1 RTGroupHasWPs=true RTGEOE=10 RTDisc=4 WPDiscOnGEOEOnly=true",
                "LnNo=9 ObjType=A110 Flag=1 RTGroupHasWPs=true RTGEOE=10", "LnNo=10 ObjType=A110 Flag=1 RTGroupHasWPs=true RTDisc=4",
                "LnNo=11 ObjType=A110 Flag=1 RTGroupHasWPs=false RTGEOE=10");
            Add(ds.Table("Prices", "Price:double"), "Price=7", "Price=8");
            Add(ds.Table("Amnts", "Amnt:double"), "Amnt=9");
            string[] codes = { "Group", "WIWithPhases", "WI", "WI80", "PhaseWithChildren", "Phase", "Phase80", "EndGroup", "EndGroup_GEOE", "EndGroup_Disc", "EndGroup_GEOE_Disc", "EndGroup_GEOE_DiscOnGEOE" };
            // MainBody offers one template row per entry in codes, each showing LnNo and the two
            // percentage variables. UP and AMNTS wrap their items in Header and Footer rows.
            string[] rows = new[] { "<#Region=MainBody#>@<#SheetCode=L01#>|<#Table=WBS#>" }
                .Concat(codes.Select(c => R(c, "|<#WBS.LnNo#>|<#ContractGEOEPcntg#>|<#DiscountPcntg#>"))).Concat(new[] { "<#EndRegion#>",
                "<#Region=UP#>|<#Table=Prices#>", R("Header"), R("UP", "|<#Prices.Price#>"), R("Footer"), "<#EndRegion#>",
                "<#Region=AMNTS#>|<#Table=Amnts#>", R("Header"), R("Amnt", "|<#Amnts.Amnt#>"), R("Footer"), "<#EndRegion#>",
                "<#Region=Vars#>", "FTXT(Vars)|<#ContractGEOEPcntg#>|<#DiscountPcntg#>", "<#EndRegion#>" }).ToArray();
            IWorkbook wb = H.Run(ds, H.Template(H.Sheet("L01", rows)), H.ReportScript);
            // Traced: LnNo 4 prints both Phase and Phase80 (RTQnt 5, RTQnt80 2) and LnNo 6 prints
            // both WI and WI80, while LnNo 5, with RTShowAll false and RTQnt 0, prints nothing.
            // The 18 and 10 come from LnNo 1's WPGEOEPcntg and WPDiscountPcntg, and only LnNo 6's
            // own 5 replaces the discount on its rows. Having both RTGEOE and RTDisc gives
            // EndGroup_GEOE_Disc, WPDiscOnGEOEOnly turns that into EndGroup_GEOE_DiscOnGEOE, and
            // LnNo 11, with RTGroupHasWPs false, gets plain EndGroup.
            Assert.Equal("1: Group|1|18|10\n2: WIWithPhases|2|18|10\n3: PhaseWithChildren|3|18|10\n4: Phase|4|18|10\n5: Phase80|4|18|10\n" +
                "6: WI|6|18|5\n7: WI80|6|18|5\n8: EndGroup_GEOE_Disc|7|18|10\n9: EndGroup_GEOE_DiscOnGEOE|8|18|10\n10: EndGroup_GEOE|9|18|10\n" +
                "11: EndGroup_Disc|10|18|10\n12: EndGroup|11|18|10\n13: EndGroup_GEOE|12|18|10\n" +
                "14: Header\n15: UP|7\n16: UP|8\n17: Footer\n18: Header\n19: Amnt|9\n20: Footer\n21: Vars|18|10\n", H.Rows(wb, 0));
        }

        [Fact]
        public void L02_BillsRunningTotalsAndInterestRegion()
        {
            DataSet ds = new DataSet();
            Add(ds.Table("Bills", "LnNo:int,BLTAmnt1:double,BLTAmnt3:double,BLTAmnt5:double,BLTAmnt6:double"),
                "LnNo=3 BLTAmnt1=50 BLTAmnt3=30", "LnNo=1 BLTAmnt6=500", "LnNo=2 BLTAmnt1=100 BLTAmnt3=20 BLTAmnt5=10");
            DataTable interest = Add(ds.Table("Interest", "Month,RTMonthLine:int"), "Month=Jan RTMonthLine=1", "Month=Feb RTMonthLine=0");
            string tpl = H.Template(H.Sheet("L02", "<#Region=RGN1#>@<#SheetCode=L02#>|<#Table=Bills#>", R("Header"),
                R("Item1", "|<#Bills.LnNo#>|<#ThisBill#>|<#TotBills#>|<#TotPrevBills#>|<#RemainPayOff#>"), R("Footer", "|<#TotBills#>"), "<#EndRegion#>",
                "<#Region=RGN2#>|<#Table=Interest#>", "FTXT(Monthly)@<#RowCode=Header#>", R("Item2", "|<#Interest.Month#>"), "<#EndRegion#>",
                "<#Region=RGN3#>|<#Table=Interest#>", "FTXT(Whole)@<#RowCode=Header#>", R("Item2", "|<#Interest.Month#>"), "<#EndRegion#>"));
            // Rows print in LnNo order. The figures match ThisBill = BLTAmnt1 + BLTAmnt5 (100 + 10
            // = 110 for LnNo 2), TotBills as the running sum, TotPrevBills as the sum before the
            // row, and RemainPayOff as BLTAmnt6's 500 less each BLTAmnt3 (480, then 450).
            string bills = "1: Header\n2: Item1|1|0|0|0|500\n3: Item1|2|110|110|0|480\n4: Item1|3|50|160|110|450\n5: Footer|160\n";
            Assert.Equal(bills + "6: Monthly\n7: Item2|Jan\n8: Item2|Feb\n", H.Rows(H.Run(ds, tpl, H.ReportScript), 0));
            // Jan's RTMonthLine of 1 keeps only the Monthly region. Once it is set to 0, no row
            // has 1 and only the Whole region prints.
            interest.Rows[0]["RTMonthLine"] = 0;
            Assert.Equal(bills + "6: Whole\n7: Item2|Jan\n8: Item2|Feb\n", H.Rows(H.Run(ds, tpl, H.ReportScript), 0));
        }

        [Fact]
        public void L03_GuaranteeGroupsTotalsAndRequiredGuarantees()
        {
            DataSet ds = new DataSet();
            Add(ds.Table("Grnts", "ObjType,LnNo:int"), "ObjType=A121 LnNo=1", "ObjType=A120 LnNo=2", "ObjType=A120 LnNo=1");
            Add(ds.Table("Grnts3", "ObjType,LnNo:int"), "ObjType=A123 LnNo=1");
            Add(ds.Table("GrntsSums", "CoverAdvPmntGrntFromKE,AdvPmntsGrntOnKE:double,TotAdvPmnts:double,TotPayOff:double,AdvPmntsGrntInterest:double"),
                "CoverAdvPmntGrntFromKE=false AdvPmntsGrntOnKE=999 TotAdvPmnts=1000 TotPayOff=300 AdvPmntsGrntInterest=50");
            // g builds one guarantee region over table t: Header, Group, Item, both end-group rows
            // and Total.
            Func<string, string, string[]> g = (marker, t) => new[] { marker + "|<#Table=" + t + "#>", R("Header"), R("Group", "|<#GrntTypeDescr#>"),
                R("Item", "|<#" + t + ".LnNo#>"), R("EndGroupRGN1"), R("EndGroupRGN3"), R("Total"), "<#EndRegion#>" };
            string[] rows = g("<#Region=RGN1#>@<#SheetCode=L03#>", "Grnts").Concat(g("<#Region=RGN3#>", "Grnts3")).Concat(new[] { "<#Region=RGN2_3_2#>|<#Table=GrntsSums#>", "FTXT(FromKE)|<#TotRequiredGrnts#>", "<#EndRegion#>",
                "<#Region=RGN2_3_3#>|<#Table=GrntsSums#>", "FTXT(NotFromKE)|<#TotRequiredGrnts#>", "<#EndRegion#>" }).ToArray();
            IWorkbook wb = H.Run(ds, H.Template(H.Sheet("L03", rows)), H.ReportScript);
            // Grnts rows are grouped by ObjType, with the A120 group first and its items in LnNo
            // order, and each region closes its groups with its own end-group row.
            // CoverAdvPmntGrntFromKE false keeps only RGN2_3_3, and its 750 equals TotAdvPmnts
            // 1000 less TotPayOff 300 plus interest 50.
            Assert.Equal("1: Header\n2: Group|Καλής εκτέλεσης\n3: Item|1\n4: Item|2\n5: EndGroupRGN1\n6: Group|Αντικατάστασης κρατήσεων\n7: Item|1\n" +
                "8: EndGroupRGN1\n9: Total\n10: Header\n11: Group|Προκαταβολών\n12: Item|1\n13: EndGroupRGN3\n14: Total\n15: NotFromKE|750\n", H.Rows(wb, 0));
        }

        [Fact]
        public void L04_AdvancePaymentAndDeductionRegionsFollowBillAndPayOffs()
        {
            string tpl = H.Template(H.Sheet("L04", "<#Region=BillWithAdvPmnts#>@<#SheetCode=L04#>", "FTXT(WithAdv)", "<#EndRegion#>",
                "<#Region=BillWithNoAdvPmnts#>", "FTXT(NoAdv)", "<#EndRegion#>", "<#Region=Deductions#>", "FTXT(Deductions)|<#Bill.BillPrntDdctnsOnFstPageSS#>", "<#EndRegion#>",
                "<#Region=End#>", "FTXT(End)", "<#EndRegion#>"));
            // run varies the bill's advance, the second Pmnts row's BLTAmnt6, and the first-page
            // deductions amount.
            Func<int, int, int, string> run = (adv, payOff, fstPage) =>
            {
                DataSet ds = new DataSet();
                Add(ds.Table("Bill", "BLAdvPmnt:double,BillPrntDdctnsOnFstPageSS:double"), "BLAdvPmnt=" + adv + " BillPrntDdctnsOnFstPageSS=" + fstPage);
                Add(ds.Table("Pmnts", "BLTAmnt6:double"), "BLTAmnt6=0", "BLTAmnt6=" + payOff);
                return H.Rows(H.Run(ds, tpl, H.ReportScript), 0);
            };
            // An advance or a non-zero pay-off keeps BillWithAdvPmnts, and otherwise
            // BillWithNoAdvPmnts prints. Deductions prints with a first-page amount of 7 but not
            // with 0.
            Assert.Equal("1: WithAdv\n2: Deductions|7\n3: End\n", run(300, 0, 7));
            Assert.Equal("1: WithAdv\n2: End\n", run(0, 40, 0));
            Assert.Equal("1: NoAdv\n2: End\n", run(0, 0, 0));
        }

        [Fact]
        public void L07_DeductionsRegionFollowsLastPageAmount()
        {
            string tpl = H.Template(H.Sheet("L07", "<#Region=Ddctns#>@<#SheetCode=L07#>|<#Table=Ddctns#>", R("Header"), R("Item1", "|<#Ddctns.Name#>"), R("Total"), "<#EndRegion#>",
                "<#Region=Deductions#>|<#Table=Bill#>", R("Item2", "|<#Bill.BillPrntDdctnsOnLstPageSS#>"), R("Other"), "<#EndRegion#>",
                "<#Region=Amnts#>|<#Table=Amnts#>", R("Other"), R("Item3", "|<#Amnts.Amnt#>"), "<#EndRegion#>"));
            Func<int, string> run = lstPage =>
            {
                DataSet ds = new DataSet();
                Add(ds.Table("Ddctns", "Name"), "Name=Tax", "Name=Fee");
                Add(ds.Table("Bill", "BillPrntDdctnsOnLstPageSS:double"), "BillPrntDdctnsOnLstPageSS=" + lstPage);
                Add(ds.Table("Amnts", "Amnt:double"), "Amnt=9");
                return H.Rows(H.Run(ds, tpl, H.ReportScript), 0);
            };
            string ddctns = "1: Header\n2: Item1|Tax\n3: Item1|Fee\n4: Total\n";
            // The Other rows never print. The Deductions region prints Item2 with the last-page
            // amount 25 and drops entirely when that amount is 0.
            Assert.Equal(ddctns + "5: Item2|25\n6: Item3|9\n", run(25));
            Assert.Equal(ddctns + "5: Item3|9\n", run(0));
        }

        [Fact]
        public void L05_BLTAmntVariablesAndAdvancePaymentLine()
        {
            DataSet ds = new DataSet();
            Add(ds.Table("Pmnts", "Pos:int,BLTAmnt1:double,BLTAmnt2:double"), "Pos=1 BLTAmnt1=10 BLTAmnt2=20", "Pos=2 BLTAmnt1=15", "Pos=999 BLTAmnt1=5 BLTAmnt2=6");
            Add(ds.Table("Bill", "BLAdvPmnt:double"), "BLAdvPmnt=300");
            string tpl = H.Template(H.Sheet("L05", "<#Region=Lines#>@<#SheetCode=L05#>|<#Table=Pmnts#>", "FTXT(Line)|<#Pmnts.Pos#>|<#BLTAmnt1#>|<#BLTAmnt2#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(ds, tpl, H.ReportScript);
            // Pos 2's null BLTAmnt2 shows 0. The Pos 999 line is expected to show the bill's
            // advance of 300 instead of its BLTAmnt1 of 5, and 0 instead of its BLTAmnt2 of 6.
            Assert.Equal("1: Line|1|10|20\n2: Line|2|15|0\n3: Line|999|300|0\n", H.Rows(wb, 0));
        }

        [Fact]
        public void L08_LegendRowsFollowRowCodesOfReferenceSheet()
        {
            DataSet ds = new DataSet();
            Add(ds.Table("Ddctns", "Name"), "Name=Tax", "Name=Fee");
            // L08 reads sheet code L07 with the always-true criterion 1=1, so every L07 output row
            // picks the legend row with the same RowCode. Item1 matches twice, and the Item2
            // legend row matches none.
            string tpl = H.Template(
                H.Sheet("L07", "<#Region=Ddctns#>@<#SheetCode=L07#>|<#Table=Ddctns#>", R("Header"), R("Item1", "|<#Ddctns.Name#>"), R("Total"), "<#EndRegion#>"),
                H.Sheet("L08", "<#Region=Legend#>@<#SheetCode=L08#>|<#SheetTable=L(L07;1=1)#>", "FTXT(Header legend)@<#RowCode=Header#>",
                    "FTXT(Item legend)@<#RowCode=Item1#>", "FTXT(Unused)@<#RowCode=Item2#>", "FTXT(Total legend)@<#RowCode=Total#>", "<#EndRegion#>"));
            IWorkbook wb = H.Run(ds, tpl, H.ReportScript);
            Assert.Equal("1: Header\n2: Item1|Tax\n3: Item1|Fee\n4: Total\n", H.Rows(wb, 0));
            // output row 1 of L07 carries RowCode=Header too, so the first legend row is the Header one
            Assert.Equal("1: Header legend\n2: Item legend\n3: Item legend\n4: Total legend\n", H.Rows(wb, 1));
        }

        [Fact]
        public void GetText_RectangleGetsProjectTextWithTagsReplaced()
        {
            // Wraps plain text in a minimal RTF document; the \par inside it is expected to become
            // a line break.
            Func<string, byte[]> rtf = s => Encoding.ASCII.GetBytes(@"{\rtf1\ansi " + s + "}");
            DataSet ds = new DataSet();
            ds.Table("ProjectTexts", "TxtCode,TxtVal:bytes", new object[] { "PT01", rtf(@"First line PMTexts.PT02 end\par Second PMTexts.PT09 x") },
                new object[] { "PT02", rtf("inner") });
            XSSFWorkbook wb = H.Book(H.Sheet("Texts", "<#Region=Body#>", "FTXT(Body)", "<#EndRegion#>"));
            XSSFSimpleShape shape = ((XSSFDrawing)wb.GetSheetAt(0).CreateDrawingPatriarch()).CreateSimpleShape(new XSSFClientAnchor(0, 0, 0, 0, 3, 3, 6, 8));
            shape.ShapeType = (int)ST_ShapeType.rect;
            // The rectangle's text PT01 names the ProjectTexts row whose text replaces it.
            shape.SetText("PT01");
            IWorkbook output = H.Run(ds, H.Save(wb, "template.xlsx"), H.ReportScript);
            XSSFSimpleShape outShape = ((XSSFSheet)output.GetSheetAt(0)).GetDrawingPatriarch().GetShapes().OfType<XSSFSimpleShape>().Single();
            // PMTexts.PT02 is replaced by PT02's text, inner, and PMTexts.PT09, which has no row,
            // by (Not found).
            Assert.Equal("First line inner end\nSecond (Not found) x", outShape.Text);
        }
    }
}
