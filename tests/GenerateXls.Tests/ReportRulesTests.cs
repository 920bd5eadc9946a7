/*
 * Checks ReportToXLS rules on small tables: FSum cell lists after rows are dropped, substitution
 * of names that begin longer names, and typed, null and criteria-picked field values.
 */
using System;
using System.Data;
using NPOI.SS.UserModel;
using Xunit;

namespace GenerateXls.Tests
{
    public class ReportRulesTests
    {
        [Fact]
        public void SumsFollowDroppedRowsAndJoinRowRuns()
        {
            DataSet ds = new DataSet();
            ds.Table("T", "Grp,Qty:int", new object[] { "A", 3 }, new object[] { "B", 2 }, new object[] { "A", 5 });
            string tpl = H.Template(H.Sheet("S", "<#Region#>", "|FTXT(Qty)", "<#EndRegion#>",
                "<#Region=R#>|<#Table=T#><#DelEmptyRows=true#>", "|<#T.Missing#>", "@<#G=T.Grp#>|<#T.Qty#>|FX(FSum(CurRow(G)=AnyRow(G);B))", "<#EndRegion#>",
                "<#Region#>", "|FX(FSum(AnyRow(G)<>\"\";B))|<#FSum(AnyRow(G)<>\"\";B)#>|FX(FSum(AnyRow(G)<>\"\";AB))", "<#EndRegion#>"));
            IWorkbook wb = H.Run(ds, tpl, null);
            // The Missing rows drop, so the data sits in rows 2 to 4 and FSum uses those numbers.
            // A row leaves its own cell out, giving SUM(B4) for row 2 and =0 for group B, and the
            // footer joins the adjacent rows into B2:B4, also for column AB.
            Assert.Equal("1: |Qty\n2: |3|=SUM(B4)\n3: |2|=0\n4: |5|=SUM(B2)\n5: |=SUM(B2:B4)|=SUM(B2:B4)|=SUM(AB2:AB4)\n", H.Rows(wb, 0));
        }

        [Fact]
        public void NamesThatBeginLongerNamesAreReplacedLongestFirst()
        {
            DataSet ds = new DataSet();
            ds.Table("T", "Qty:int,Qty2:int", new object[] { 1, 10 }, new object[] { 4, 2 }, new object[] { 5, 7 });
            string tpl = H.Template(H.Sheet("S", "@<#SheetCode=S#>", "<#Region=R#>|<#Table=T#>", "@<#Q=T.Qty#><#QQ=T.Qty2#>|FX(T.Qty-T.Qty2)", "<#EndRegion#>",
                "<#Region#>", "|<#FSum(S.Q<S.QQ;B)#>", "<#EndRegion#>"));
            // Replacing T.Qty first would turn row 1's T.Qty2 into 12 instead of 10. Q<QQ holds
            // only for rows 1 and 3, which are listed as B1,B3.
            Assert.Equal("1: |=1-10\n2: |=4-2\n3: |=5-7\n4: |=SUM(B1,B3)\n", H.Rows(H.Run(ds, tpl, null), 0));
        }

        [Fact]
        public void FieldValuesAreTypedAndCriteriaPickOneRow()
        {
            DataSet ds = new DataSet();
            ds.Table("D", "N:int,X:double,When:date,Name", new object[] { 1, DBNull.Value, new DateTime(2026, 1, 2), "a" }, new object[] { 2, 2.5, DBNull.Value, "b" });
            string tpl = H.Template(H.Sheet("S", "<#Region=R#>|<#Table=D#>", "|<#D.N#>|<#D.X#>|<#D.When#>|<#D.Name(N=2)#>", "<#EndRegion#>",
                "<#Region#>", "|<#D.Name(N>0)#>|<#D.Name#>|<#D.Name(N=2)#>", "<#EndRegion#>"));
            ISheet sh = H.Run(ds, tpl, null).GetSheetAt(0);
            // A null double gives 0, but a null date gives an empty cell. N>0 matches two rows,
            // and D.Name outside the table region has no row, so both come out empty.
            Assert.Equal("1: |1|0|46024|a\n2: |2|2.5||b\n3: |||b\n", H.Rows(sh));
            Assert.Equal(CellType.Numeric, sh.GetRow(0).GetCell(1).CellType);
        }
    }
}
