/*
 * Fills an Excel report from a template workbook and a DataSet through FlexCel: template text
 * between "<#" and "#>" names dataset fields, values from other sheet rows, filtered sums, cell
 * references, script variables or commands. Column 1 marks Region/EndRegion blocks, each written
 * once, once per table row, or once per matching row of an earlier-built sheet. Row comments in
 * the output carry "name=value" tokens that later filters and lookups read back, and cell comments
 * control naming and hiding. An optional compiled script is called through ExecScriptFunc at fixed
 * hooks with one shared ReportScriptParams object. Per sheet, deferred sums and region moves or
 * copies run after all regions are written; cells that failed to set are retried at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;

using FlexCel.Core;
using FlexCel.XlsAdapter;

//Referencias
using ILVSLib;
using ILStandardLIB;
//Referencias

namespace tellaRo
{
    /// <summary>
    /// Each instance holds one template, one DataSet and one optional script; the per-sheet lists
    /// are rebuilt by BuildSheet, while m_BookProblemCells collects failures across the whole book.
    /// </summary>
    public class ReportToXLS
    {
        /// <summary>
        /// Every tag is the text between these delimiters, so a cell "&lt;#Orders.Total#&gt;"
        /// carries the tag "Orders.Total".
        /// </summary>
        private static string TagOpeningChars = "<#";
        private static string TagClosingChars = "#>";

        /// <summary>
        /// Tag read from column 2 of a region's start-marker row; only the exact value "true" turns
        /// on deletion of output rows that come out empty.
        /// </summary>
        private static string DelEmptyRows = "DelEmptyRows";
        /// <summary>
        /// Start and end markers, matched in column 1 of the template; EndRegion must match
        /// exactly, Region may also carry "=name".
        /// </summary>
        private static string RegionStart = "Region";
        private static string RegionEnd = "EndRegion";
        /// <summary>
        /// Tags on column 2 of the start-marker row: Table repeats the region per DataSet row,
        /// SheetTable repeats it per matching row of another sheet.
        /// </summary>
        private static string ReportTableName = "Table";
        private static string SheetTable = "SheetTable";

        /// <summary>
        /// Function names recognized at the start of cell text, matched without regard to case and
        /// always followed by "(".
        /// </summary>
        private static string FSum = "FSum";
        private static string FCellValue = "FCellValue";
        private static string FCellRef = "FCellRef";
        private static string FCommand = "FCommand";
        private static string FX = "FX";
        private static string FIMG = "FIMG";
        private static string FTXT = "FTXT";

        private static string OpeningParenthesis = "(";
        private static string ClosingParenthesis = ")";

        /// <summary>
        /// Tag names read from cell and row comments, plus the RegionMove/RegionCopy command
        /// keywords and the HiddenCells region-name prefix.
        /// </summary>
        private static string CellName = "CellName";
        private static string HiddenCell = "HiddenCell";
        private static string RegionMove = "RegionMove";
        private static string RegionCopy = "RegionCopy";
        private static string SheetCode = "SheetCode";
        private static string RowCode = "RowCode";
        private static string HiddenCells = "HiddenCells";

        /// <summary>
        /// Index 0 (CurRow) reads tokens from the comment of the row doing the filtering, index 1
        /// (AnyRow) from the candidate row being tested, as chosen in GetRowValue.
        /// </summary>
        private static string[] RowTags = new string[] { "CurRow", "AnyRow" };

        private DataSet m_Data;
        private ExcelFile m_XlsTemplate;
        private ExcelFile m_XlsUtil;
        private ReportScriptParams m_ReportScriptParams;
        private string m_XlsTemplateFilename;

        /// <summary>
        /// Format index for the ";;;" hidden format; -1 means not yet added to a workbook.
        /// </summary>
        private int m_HiddenCellFormat = -1;

        private ScriptingEngine.ScriptingEngine m_SE = null;
        private System.Reflection.Assembly m_ScriptAssembly = null;
        /// <summary>
        /// Regions written on the current sheet with their output rows, used as targets of
        /// RegionMove/RegionCopy.
        /// </summary>
        private List<xlsRegion> m_Regions = null;
        /// <summary>
        /// Cells holding FSum text that could not be computed while rows were still being written;
        /// DoSheetSums fills them after the sheet is complete.
        /// </summary>
        private List<XlsCell> m_SheetSumCells = null;
        private List<XlsCell> m_BookProblemCells = null;
        private List<xlsRegionAction> m_RegionActions = null;
        /// <summary>
        /// Entry 0 is the sheet being built; CopyReferenceSheet pushes and pops one more entry
        /// while it repeats a region over another sheet.
        /// </summary>
        private List<xlsSheetTable> m_SheetTables = null;

        private OnGetCellValue m_OnGetCellValue = null;

        #region constructor

        /// <summary>
        /// The template name gets ".xlsx" unless it already ends with it (any case), so "report"
        /// opens "report.xlsx" and "a.xls" opens "a.xls.xlsx".
        /// </summary>
        public ReportToXLS(DataSet tables, string xlsTemplateFilename, string scriptFilename, OnGetCellValue onGetCellValue)
        {
            m_Data = tables;
            m_OnGetCellValue = onGetCellValue;
            m_XlsTemplateFilename = xlsTemplateFilename + (xlsTemplateFilename.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase) ? "" : ".xlsx");
            Init(scriptFilename);
        }

        #endregion

        /// <summary>
        /// True when any command-line argument equals "DebugXls" exactly; it keeps hidden cells
        /// visible and leaves the token comments in the saved file.
        /// </summary>
        private bool DebugXls
        {
            get
            {
                return Environment.GetCommandLineArgs().Contains("DebugXls");
            }
        }

        private XlsFile OpenXls(string fileName, bool createNew)
        {
            XlsFile result = new XlsFile(true);
            if (createNew)
                result.NewFile(1);
            else
                result.Open(fileName);
            return result;
        }

        /// <summary>
        /// Opens the template once for the instance's lifetime; when a script file is given, its
        /// source is compiled, errors go to ilLIB.MessageException and warnings to ilLIB.MsgBox.
        /// </summary>
        private void Init(string scriptFilename)
        {
            m_ReportScriptParams = new ReportScriptParams(m_Data);
            m_XlsTemplate = OpenXls(m_XlsTemplateFilename, false);

            if (!string.IsNullOrEmpty(scriptFilename))
            {
                m_SE = new ScriptingEngine.ScriptingEngine();
                m_ScriptAssembly = m_SE.GetAssembly(ilStandardLIB.StreamToStr(ilLIB.StreamFromFile(scriptFilename)));
                if (m_SE.CompilationScriptErrors != "")
                    ilLIB.MessageException(m_SE.CompilationScriptErrors);
                if (m_SE.CompilationScriptWarnings != "")
                    ilLIB.MsgBox(m_SE.CompilationScriptWarnings);
            }

            m_BookProblemCells = new List<XlsCell>();
        }

        /// <summary>
        /// Every hook goes through here with the same params object; without a script each hook
        /// returns null, which callers treat as "use the default behaviour".
        /// </summary>
        private object ExecScriptFunc(string funcName)
        {
            if (m_SE == null)
                return null;
            return m_SE.ExecuteMethod(m_ScriptAssembly, funcName, m_ReportScriptParams);
        }

        /// <summary>
        /// Scratch one-sheet workbook created on first use; RowIsValid writes a formula into its A1
        /// and recalculates it to evaluate a filter.
        /// </summary>
        private ExcelFile XlsUtil
        {
            get
            {
                if (m_XlsUtil == null)
                    m_XlsUtil = new XlsFile(1, false);
                return m_XlsUtil;
            }
        }

        /// <summary>
        /// Static, so every instance shares one resource table of FlexCel function names;
        /// IsExcelFunc looks names up in it.
        /// </summary>
        private static System.Resources.ResourceManager m_FlexCelRm = null;
        private System.Resources.ResourceManager FlexCelRm
        {
            get
            {
                if (m_FlexCelRm == null)
                    m_FlexCelRm = new System.Resources.ResourceManager("FlexCel.Core.FunctionNames", System.Reflection.Assembly.GetAssembly(typeof(ExcelFile)));
                return m_FlexCelRm;
            }
        }

        /// <summary>
        /// The ";;;" number format displays nothing for positive, negative and zero values; the
        /// format is added to the first workbook passed in and its index is reused afterwards.
        /// </summary>
        private int HiddenCellFormat(ExcelFile xls)
        {
            if (m_HiddenCellFormat == -1)
            {
                TFlxFormat f = xls.GetDefaultFormat;
                f.Format = ";;;";
                m_HiddenCellFormat = xls.AddFormat(f);
            }
            return m_HiddenCellFormat;
        }

        /// <summary>
        /// Returns the inner text only when the whole string is wrapped in "&lt;#...#&gt;":
        /// "&lt;#T.F#&gt;" gives "T.F", anything else gives "".
        /// </summary>
        private string ValInTags(string val)
        {
            if (val.StartsWith(TagOpeningChars) && val.EndsWith(TagClosingChars))
                return val.Substring(TagOpeningChars.Length, val.Length - ((TagOpeningChars + TagClosingChars).Length));
            return "";
        }

        /// <summary>
        /// Null or empty input gives "" without calling ReadToken; otherwise the tag is looked up
        /// as "&lt;#"+tagName up to "#&gt;".
        /// </summary>
        private string GetTagValue(string str, string tagName)
        {
            if (string.IsNullOrEmpty(str))
                return "";
            return ilLIB.ReadToken(TagOpeningChars + tagName, str, TagClosingChars);
        }

        /// <summary>
        /// A null result, from a missing table or column, is what makes GetValue try the sheet
        /// tables instead of the DataSet.
        /// </summary>
        private Type GetFieldType(string tableName, string fieldName)
        {
            DataTable t = m_Data.Tables[tableName];
            if (t == null)
                return null;
            else if (t.Columns[fieldName] == null)
                return null;
            return t.Columns[fieldName].DataType;
        }

        /// <summary>
        /// Case-insensitive, first match wins; null when no sheet table has that name.
        /// </summary>
        private xlsSheetTable GetSheetTable(string tableName)
        {
            for (int i = 0; i < m_SheetTables.Count; i++)
                if (string.Compare(m_SheetTables[i].TableName, tableName, true) == 0)
                    return m_SheetTables[i];
            return null;
        }

        /// <summary>
        /// Switches sheet only when sheetNo is positive and differs from the active one, and
        /// restores it in finally even if reading the comment throws; returns the trimmed comment
        /// or "".
        /// </summary>
        private string GetCellComments(ExcelFile xls, int row, int col, int sheetNo = 0)
        {
            int cur = 0;
            try
            {
                if ((sheetNo > 0) && (xls.ActiveSheet != sheetNo))
                {
                    cur = xls.ActiveSheet;
                    xls.ActiveSheet = sheetNo;
                }

                TRichString shapedText = xls.GetComment(row, col);
                if ((shapedText != null) && !string.IsNullOrEmpty(shapedText.Value))
                    return shapedText.Value.Trim();
            }
            finally
            {
                if (cur > 0)
                    xls.ActiveSheet = cur;
            }
            return "";
        }

        /// <summary>
        /// Row tokens live in the comment of column 1, which SetCellsValues writes for every output
        /// row.
        /// </summary>
        private string GetRowComments(ExcelFile xls, int row, int sheetNo = 0)
        {
            return GetCellComments(xls, row, 1, sheetNo);
        }

        /// <summary>
        /// Needs a dot after the first character, as in "Inv.Qty": the part before it names a sheet
        /// table, and the part left in fieldName is read as a ";" token from the comment of that
        /// table's current row on its own sheet. Null means "not found", which callers use to try
        /// other sources.
        /// </summary>
        private string GetSheetTableFieldValue(ExcelFile xls, string fieldName)
        {
            if (fieldName.IndexOf(".") <= 0)
                return null;

            string val = null;
            xlsSheetTable st = GetSheetTable(ilStandardLIB.StrUpToToken(ref fieldName, "."));
            if (st != null)
            {
                string comments = GetRowComments(xls, st.CurRow, st.SheetId);
                if (!string.IsNullOrEmpty(comments) && ilLIB.TokenExists(fieldName, comments, ";"))
                    val = ilLIB.ReadToken(fieldName, comments, ";");
            }
            return val;
        }

        /// <summary>
        /// Tries in order: a sheet-table value, an integer literal, a text already in double
        /// quotes, then CurRow(x)/AnyRow(x) read from the matching row's comment. A non-numeric
        /// result is wrapped in double quotes so it lands in the filter formula as a string
        /// literal; null means the parameter could not be resolved.
        /// </summary>
        private string GetRowValue(ExcelFile xls, string str, int curRow, int row)
        {
            string val = GetSheetTableFieldValue(xls, str);
            if (val == null)
                if (ilLIB.IsInteger(str))
                    val = str;
                else if (str[0] == '\"' && str[str.Length - 1] == '\"')
                    val = str;
                else
                {
                    for (int i = 0; i < RowTags.Length; i++)
                    {
                        if (str.IndexOf(RowTags[i] + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            // Strips "CurRow(" or "AnyRow(" and the closing ")", leaving just the
                            // token name; the loop only stops early when the token is actually
                            // found.
                            str = str.Remove(0, (RowTags[i] + OpeningParenthesis).Length);
                            str = str.Remove(str.Length - ClosingParenthesis.Length, ClosingParenthesis.Length);
                            string comments = GetRowComments(xls, i == 0 ? curRow : row, 0);
                            if (!string.IsNullOrEmpty(comments) && ilLIB.TokenExists(str, comments, ";"))
                            {
                                val = ilLIB.ReadToken(str, comments, ";");
                                break;
                            }
                        }
                    }
                }
            if (val != null)
                if (!ilLIB.IsNumeric(val))
                    val = "\"" + val + "\"";
            return val;
        }

        /// <summary>
        /// A name counts as an Excel function when the upper-cased name has a non-empty entry in
        /// FlexCel's function-name resources.
        /// </summary>
        private bool IsExcelFunc(string name)
        {
            return !string.IsNullOrEmpty(FlexCelRm.GetString(name.ToUpper()));
        }

        /// <summary>
        /// Wrapping the list and the name in ";" makes this a whole-word, case-insensitive match,
        /// so "fsum" matches but "Sum" does not.
        /// </summary>
        private bool IsTemplateFunc(string name)
        {
            return string.Format(";{0};{1};{2};", FSum, FCellValue, FCellRef).IndexOf(";" + name + ";", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collects the names a formula needs substituted, skipping text inside double quotes and
        /// digit-led numbers. An Excel function call is not collected itself: its arguments are
        /// scanned recursively and hasExcelFunc is set. A template function call such as
        /// "FSum(...)" is kept whole as one item. Otherwise a name runs over letters, digits, '.',
        /// '_' and balanced parentheses, so "Inv.Qty*2" yields "Inv.Qty" and "AnyRow(Qty)&gt;5"
        /// yields "AnyRow(Qty)".
        /// </summary>
        private void GetFormulaParams(string formula, List<string> prms, ref bool hasExcelFunc)
        {
            int i = 0;
            bool inString = false;
            while (i < formula.Length)
            {
                string item = "";
                if (!inString && ilLIB.IsASCIILetter(formula[i]))
                { // Es la posible inicio de alguna variable.
                    int parenthesisCount = 0;
                    int j = i + 1;
                    for (; j < formula.Length; j++)
                    {
                        char c = formula[j];
                        if (c == '(' && IsExcelFunc(formula.Substring(i, j - i)))
                        { // Función de excel
                            hasExcelFunc = true;
                            int cnt = 0;
                            // Skips the "(" and finds the matching ")" by depth count; only a
                            // balanced call has its argument text scanned.
                            j++;
                            int li = j;
                            while (j < formula.Length)
                            {
                                c = formula[j];
                                if (c == '(')
                                    cnt++;
                                else if (c == ')')
                                {
                                    if (cnt == 0)
                                    {
                                        break;
                                    }
                                    cnt--;
                                }
                                j++;
                            }
                            if (cnt == 0)
                                GetFormulaParams(formula.Substring(li, j - li), prms, ref hasExcelFunc);
                            break;
                        }
                        else if (c == '(' && IsTemplateFunc(formula.Substring(i, j - i)))
                        { // Función de template
                            int cnt = 0;
                            // Same depth scan as for Excel functions, but the call text including
                            // its closing ")" becomes a single item.
                            j++;
                            while (j < formula.Length)
                            {
                                c = formula[j];
                                if (c == '(')
                                    cnt++;
                                else if (c == ')')
                                {
                                    if (cnt == 0)
                                    {
                                        break;
                                    }
                                    cnt--;
                                }
                                j++;
                            }
                            if (cnt == 0)
                                item = formula.Substring(i, j - i + 1);
                            break;
                        }

                        // At the last character the name ends there; that character is kept only
                        // if it is itself part of a name.
                        bool breakVal = (j + 1 == formula.Length);
                        bool isVal = ilLIB.IsASCIILetter(c) || char.IsDigit(c) || "._(".IndexOf(c) >= 0 || (c == ')' && parenthesisCount > 0);
                        if (breakVal || !isVal)
                        {
                            item = formula.Substring(i, j - i + ((breakVal && isVal) ? 1 : 0));
                            break;
                        }
                        else if (c == '(')
                            parenthesisCount++;
                        else if (c == ')')
                            parenthesisCount--;
                    }
                    // Parameters are kept longest first, so that replacing them never corrupts a
                    // longer name that starts with a shorter one, such as "T.A" and "T.AB".
                    if ((item != "") && (prms.IndexOf(item) < 0))
                    {
                        int pos = prms.FindIndex(p => p.Length < item.Length);
                        prms.Insert(pos < 0 ? prms.Count : pos, item);
                    }
                    // Resumes after the character that ended the name, since that character is not
                    // part of any name.
                    i = j + 1;
                }
                else
                {
                    if (formula[i] == '\"')
                        inString = !inString;
                    i++;
                }
            }
        }

        /// <summary>
        /// Empty input becomes "=0"; ";" is turned into ",", so template formulas may use ";"
        /// between arguments, and a leading "=" is dropped before one is added back, so "IF(x;1;0)"
        /// becomes "=IF(x,1,0)".
        /// </summary>
        private TFormula PrepareXlsFormula(string formula)
        {
            string f = formula;
            if (string.IsNullOrEmpty(f))
                f = "0";
            else
            {
                f = f.Replace(';', ',');
                if (f[0] == '=')
                    f = f.Remove(0, 1);
            }
            return new TFormula("=" + f);
        }


        /// <summary>
        /// Wraps the filter as IF(filter;1;0), swaps in each parameter's row value longest name
        /// first, and evaluates it in XlsUtil's A1. Any unresolved parameter rejects the row. If
        /// the comment of the row being tested gives 7 for Qty, "AnyRow(Qty)&gt;5" becomes
        /// "=IF(7&gt;5,1,0)", which yields 1.
        /// </summary>
        private bool RowIsValid(ExcelFile xls, int curRow, int row, List<string> prms, string formula)
        {
            formula = string.Format("IF({0};1;0)", formula);
            if (prms != null)
            {
                for (int i = 0; i < prms.Count; i++)
                {
                    string s = GetRowValue(xls, prms[i], curRow, row);
                    if (s == null)
                        return false;
                    formula = formula.Replace(prms[i], s);
                }
            }
            XlsUtil.SetCellValue(1, 1, PrepareXlsFormula(formula));
            XlsUtil.Recalc(true);
            return XlsUtil.GetCellValue(1, 1).ToString() == "1";
        }

        /// <summary>
        /// Tests every row of the sheet table's sheet (by default entry 0, the sheet being built)
        /// and returns matching rows as compact ranges: matches on rows 2, 3, 4 and 7 give "2:4;7".
        /// Each row is made the table's CurRow while it is tested so "Table.Field" lookups read
        /// that row; the active sheet and CurRow are restored in finally.
        /// </summary>
        private string GetRowsOnFilter(ExcelFile xls, string filter, int curRow, bool excludeCurRow, xlsSheetTable st = null)
        {
            int cur = 0;
            int curRowOrig = 0;
            try
            {
                if (st == null)
                    st = m_SheetTables[0];

                if (xls.ActiveSheet != st.SheetId)
                {
                    cur = xls.ActiveSheet;
                    xls.ActiveSheet = st.SheetId;
                }

                bool hasExcelFunc = false;
                List<string> prms = new List<string>();
                GetFormulaParams(filter, prms, ref hasExcelFunc);

                string str = "";
                int oIni = 0;
                int oFin = 0;

                curRowOrig = st.CurRow;
                for (int i = 1; i <= xls.RowCount; i++)
                {
                    st.CurRow = i;
                    if (!(i == curRow && excludeCurRow) && RowIsValid(xls, curRow, i, prms, filter))
                    {
                        // A gap since the last match closes the open run: after 2..4 a match on 7
                        // appends "2:4" and starts a new run at 7.
                        if (oIni > 0 && oFin >= oIni && oFin + 1 != i)
                        {
                            str += (str == "" ? "" : ";") + (oIni == oFin ? oIni.ToString() : string.Format("{0}:{1}", oIni, oFin));
                            oIni = 0;
                        }

                        if (oIni == 0)
                            oIni = i;
                        oFin = i;
                    }
                }

                // Flushes the run still open after the last row, which is why single-row results
                // like "7" appear.
                if (oIni > 0 && oFin >= oIni)
                    str += (str == "" ? "" : ";") + (oIni == oFin ? oIni.ToString() : string.Format("{0}:{1}", oIni, oFin));
                return str;
            }
            finally
            {
                if (cur > 0)
                    xls.ActiveSheet = cur;
                st.CurRow = curRowOrig;
            }
        }

        /// <summary>
        /// Uses val, or when it is empty the trimmed text of the cell, and strips "&lt;#...#&gt;".
        /// With thisTypeOnly the whole text must be "valType(...)" and only the argument text is
        /// returned ("FSum(x&gt;0;D)" gives "x&gt;0;D"), otherwise "". Without it the full text is
        /// returned whenever "valType(" appears anywhere, otherwise null. An empty cell or
        /// non-positive coordinates give null.
        /// </summary>
        private string GetValSpec(ExcelFile xls, int row, int col, string valType, string val, bool thisTypeOnly)
        {
            string res = val;
            if (string.IsNullOrEmpty(res))
            {
                if ((row <= 0) || (col <= 0))
                    return null;
                object curVal = xls.GetCellValue(row, col);
                if ((curVal == null) || ((res = curVal.ToString().Trim()) == ""))
                    return null;
            }

            string vIt = ValInTags(res);
            if (vIt != "")
                res = vIt;

            if (thisTypeOnly)
            {
                    if (res.StartsWith(valType + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) && res.EndsWith(ClosingParenthesis, StringComparison.InvariantCultureIgnoreCase))
                        res = res.Substring((valType + OpeningParenthesis).Length, res.Length - ((valType + OpeningParenthesis).Length + ClosingParenthesis.Length));
                    else
                        res = "";
            }
            else
            {
                if (string.IsNullOrEmpty(res) || (res.IndexOf(valType + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) < 0))
                    res = null;
            }
            return res;
        }

        /// <summary>
        /// Turns "FSum(filter;column)" into a SUM over that column on rows matching the filter,
        /// excluding the row holding the formula. With column D and matches "2:4;7" the result is
        /// "=SUM(D2:D4,D7)"; no match gives "=0", and text that is not FSum gives null.
        /// </summary>
        private TFormula IsSumOnFilter(ExcelFile xls, int row, int col, string val)
        {
            string val1 = GetValSpec(xls, row, col, FSum, val, true);
            if (!string.IsNullOrEmpty(val1))
            {
                // The text after the last ";" is the column and everything before it is the
                // filter. Reversing lets StrUpToToken split at the last ";" even when the filter
                // itself contains ";"; both parts are reversed back.
                string val2 = ilLIB.ReverseString(val1);
                // The reversed text up to its first ";" is the column, reversed back; what remains
                // is the filter.
                string cell = ilLIB.ReverseString(ilStandardLIB.StrUpToToken(ref val2, ";"));
                val2 = ilLIB.ReverseString(val2);

                string r = GetRowsOnFilter(xls, val2, row, true);
                if (r != "")
                {
                    string f = "";
                    while (r != "")
                    {
                        string rp = ilStandardLIB.StrUpToToken(ref r, ";");
                        // A range "2:4" gets the column after the colon, becoming "2:D4", so
                        // prefixing the column yields "D2:D4".
                        if (rp.IndexOf(":") > 0)
                            rp = rp.Insert(rp.IndexOf(":") + 1, cell);
                        f += (f == "" ? "" : ",") + cell + rp;
                    }
                    return PrepareXlsFormula("SUM" + OpeningParenthesis + f + ClosingParenthesis);
                }
                return PrepareXlsFormula(null);
            }
            return null;
        }

        /// <summary>
        /// Accepts only "CellName=name" (prefix compared without case) and returns the name when
        /// the workbook already has a named range of that name, otherwise "".
        /// </summary>
        private string IsNamedCell(ExcelFile xls, string name)
        {
            string nn = name;
            if (string.Compare(ilStandardLIB.StrUpToToken(ref nn, "="), CellName, true) != 0)
                return "";
            TXlsNamedRange r = xls.GetNamedRange(nn, 0);
            return r != null ? nn : "";
        }

        /// <summary>
        /// Handles "FCellValue(filter;prefix;default)": when the filter matches rows (the current
        /// one included), the prefix is joined to the row list, so prefix "B" and a single match on
        /// row 5 give "=B5". Otherwise a "CellName=..." argument resolving to an existing name is
        /// used, and finally the third part as a plain formula.
        /// </summary>
        private TFormula IsCellValue(ExcelFile xls, int row, int col, string val)
        {
            string val1 = GetValSpec(xls, row, col, FCellValue, val, true);
            if (val1 != "")
            {
                string val2 = val1;
                string cell = ilStandardLIB.StrUpToToken(ref val1, ";");
                string cellName = ilStandardLIB.StrUpToToken(ref val1, ";");
                string val3 = val1;

                string r = GetRowsOnFilter(xls, cell, row, false);
                if (r != "")
                    return PrepareXlsFormula(cellName + r);

                // Si es un nombre de celda.
                if ((r = IsNamedCell(xls, val2)) != "")
                    return PrepareXlsFormula(r);

                if (val3 != "")
                    return PrepareXlsFormula(val3);
            }
            return null;
        }

        /// <summary>
        /// Reads a public property of the workbook object by name through reflection while the
        /// given sheet is active, so values such as RowCount or ActiveSheetByName can be taken from
        /// another sheet; the active sheet is restored in finally.
        /// </summary>
        private object GetSheetProp(ExcelFile xls, string propName, int sheetNo = 0)
        {
            int cur = 0;
            try
            {
                if ((sheetNo > 0) && (xls.ActiveSheet != sheetNo))
                {
                    cur = xls.ActiveSheet;
                    xls.ActiveSheet = sheetNo;
                }

                System.Reflection.PropertyInfo pi = xls.GetType().GetProperty(propName);
                if (pi == null)
                    ilLIB.ThrowExceptionSNH(string.Format("XLS property not found ({0})", propName));
                return pi.GetValue(xls, null);
            }
            finally
            {
                if (cur > 0)
                    xls.ActiveSheet = cur;
            }
        }

        /// <summary>
        /// Handles "FCellRef(sheetTable;column;filter)" for a sheet table already registered:
        /// without a filter it uses that table's current row, otherwise every matching row of its
        /// sheet. Ranges are expanded cell by cell into a sum, so sheet "Inv", column C and rows
        /// "2:3;5" give "='Inv'!C2+'Inv'!C3+'Inv'!C5".
        /// </summary>
        private TFormula IsCellReference(ExcelFile xls, int row, int col, string val)
        {
            string val1 = GetValSpec(xls, row, col, FCellRef, val, true);
            if (val1 != "")
            {
                string val2 = ilStandardLIB.StrUpToToken(ref val1, ";");
                xlsSheetTable st = GetSheetTable(val2);
                if (st == null)
                    return null;

                string cell = ilStandardLIB.StrUpToToken(ref val1, ";");

                string r = "";
                if (val1 == "")
                    r = st.CurRow.ToString();
                else
                    r = GetRowsOnFilter(xls, val1, 0, false, st);
                if (r != "" && cell != "")
                {
                    string f = "";
                    string sheetName = GetSheetProp(xls, "ActiveSheetByName", st.SheetId).ToString();
                    while (r != "")
                    {
                        string rp = ilStandardLIB.StrUpToToken(ref r, ";");
                        if (rp.IndexOf(":") > 0)
                        {
                            int i = Convert.ToInt32(ilStandardLIB.StrUpToToken(ref rp, ":"));
                            int j = Convert.ToInt32(rp);
                            for (int rw = i; rw <= j; rw++)
                                f += (f == "" ? "" : "+") + string.Format("'{0}'!{1}{2}", sheetName, cell, rw);
                        }
                        else
                            f += (f == "" ? "" : "+") + string.Format("'{0}'!{1}{2}", sheetName, cell, rp);
                    }
                    return new TFormula("=" + f);
                }
            }
            return null;
        }

        /// <summary>
        /// Hands the variable name, tags stripped when present, to the script's GetVarValue through
        /// VarName and clears VarName afterwards so later hooks do not see it; null without a
        /// script.
        /// </summary>
        private object GetLocalVarValue(string varName)
        {
            try
            {
                m_ReportScriptParams.VarName = ValInTags(varName);
                if (m_ReportScriptParams.VarName == "")
                    m_ReportScriptParams.VarName = varName;
                return ExecScriptFunc("GetVarValue");
            }
            finally
            {
                m_ReportScriptParams.VarName = "";
            }
        }

        /// <summary>
        /// "FCommand(RegionMove;name)" or "FCommand(RegionCopy;name)" only records the action at
        /// this cell and returns "" so the cell is cleared; the move or copy runs in
        /// DoRegionActions once the sheet's regions and their output rows are known.
        /// </summary>
        private object GetCommand(ExcelFile xls, int row, int col)
        {
            string val = GetValSpec(xls, row, col, FCommand, "", true);
            if (val != "")
            {
                string val1 = ilStandardLIB.StrUpToToken(ref val, ";");
                string val2 = ilStandardLIB.StrUpToToken(ref val, ";");

                if (string.Compare(val1, RegionMove, true) == 0 || string.Compare(val1, RegionCopy, true) == 0)
                {
                    m_RegionActions.Add(new xlsRegionAction(val2, val1, new XlsCell(xls.ActiveSheet, row, col, null)));
                    return "";
                }
            }
            return null;
        }


        /// <summary>
        /// Resolves a tag to a cell value. "Table.Field(criteria)" reads the DataSet: the passed
        /// row if it belongs to that table, else the single row matching criteria, else the table's
        /// only row. Otherwise a dotted name is looked up in the sheet tables. Only for a real cell
        /// (row and column both positive) are FX, FSum, FCellValue, FCellRef, script variables and
        /// commands tried, in that order. Null means nothing resolved.
        /// </summary>
        private object GetValue(ExcelFile xls, int row, int col, string templateVal, DataRow dataRow, bool doCalc)
        {
            object res = null;

            if (templateVal.IndexOf('.') > 0)
            {
                //-------- Valor en el Dataset.
                string tmpVal1 = templateVal.Trim(new char[] { ' ', '\n', '\r' });

                // "Orders.Total(Id=5)" splits into table "Orders", field "Total" and, after
                // dropping the trailing ")", the criteria "Id=5" for DataTable.Select.
                string dataSetTableName = ilStandardLIB.StrUpToToken(ref tmpVal1, ".");
                string fieldName = ilStandardLIB.StrUpToToken(ref tmpVal1, "(");
                string criteria = tmpVal1;
                if (criteria != "")
                    criteria = criteria.Remove(criteria.Length - 1, 1);

                Type fieldType = GetFieldType(dataSetTableName, fieldName);
                if (fieldType != null)
                {
                    DataRow dr = dataRow;
                    if ((dr == null) || (string.Compare(dr.Table.TableName, dataSetTableName, true) != 0))
                    {
                        dr = null;
                        DataTable tbl = m_Data.Tables[dataSetTableName];
                        if (criteria != "")
                        {
                            // Zero or several matching rows leave dr null, so the value is not
                            // taken from the DataSet and the search continues below.
                            DataRow[] drs = tbl.Select(criteria);
                            if (drs.Length == 1)
                                dr = drs[0];
                        }
                        else if (tbl.Rows.Count == 1)
                            dr = tbl.Rows[0];
                    }

                    if (dr != null)
                    {
                        res = dr[fieldName];
                        if ((res != DBNull.Value) && (!string.IsNullOrEmpty(res.ToString())))
                        {
                            string s = res.ToString();
                            // Double and Int32 fields are parsed from their text, and DateTime
                            // values become an OLE Automation date number so Excel shows them as
                            // dates with the cell's format.
                            if (fieldType.Name == "Double")
                                res = ilLIB.s2d(s);
                            else if (fieldType.Name == "Int32")
                                res = Convert.ToInt32(s);
                            else if (res is DateTime)
                                res = Convert.ToDateTime(res).ToOADate();
                        }
                        else
                        {
                            // An empty or DBNull numeric field becomes 0 rather than a blank cell.
                            if (fieldType.Name == "Double")
                                res = 0;
                            else if (fieldType.Name == "Int32")
                                res = 0;
                            else if (res is DateTime)
                                res = "";
                        }
                    }
                }

                else // Si no es de la tabla de datos, es de una de las hojas.
                    res = GetSheetTableFieldValue(xls, templateVal);
            }
            if (res != null)
                return res;

            // Row-comment tokens are evaluated with column 0, so they can only take DataSet or
            // sheet-table values.
            if (row * col > 0)
            {
                bool isFX = false;
                res = IsFuncX(xls, row, col, templateVal, dataRow, false, ref isFX);
                if (isFX)
                    return res; // No sigo la búsqueda de resultado ya que fue una <#Fx(FuncionExcel)#>
                if (res == null)
                {
                    // While rows are still being written an FSum cannot be computed, so its cell
                    // is recorded and its text kept; DoSheetSums calls back with doCalc true
                    // later.
                    if (doCalc)
                        res = IsSumOnFilter(xls, row, col, templateVal);
                    else
                        if (!string.IsNullOrEmpty(GetValSpec(xls, row, col, FSum, templateVal, false)))
                        {
                            m_SheetSumCells.Add(new XlsCell(xls.ActiveSheet, row, col, null));
                            res = templateVal;
                        }
                }
                if (res == null)
                    res = IsCellValue(xls, row, col, templateVal);
                if (res == null)
                    res = IsCellReference(xls, row, col, templateVal);
                if (res == null)
                    res = GetLocalVarValue(templateVal);
                if (res == null)
                    res = GetCommand(xls, row, col);
            }

            return res;
        }

        private bool HasOperator(string formula)
        {
            string[] OP = new string[] { "+", "-", "/", "*" }; // no va el '=',
            foreach (string s in OP)
                if (formula.IndexOf(s) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Handles "FX(expression)": numbers are normalized with Num2Calc, each parameter is
        /// resolved through GetValue and substituted as text. isFX is set as soon as FX is present,
        /// so GetValue stops searching even when the result is null.
        /// </summary>
        private object IsFuncX(ExcelFile xls, int row, int col, string val, DataRow dataRow, bool doCalc, ref bool isFX)
        {
            string val1 = GetValSpec(xls, row, col, FX, val, true);
            if (string.IsNullOrEmpty(val1))
            {
                isFX = false;
                return null;
            }

            isFX = true;
            
            // Cuando es una referencia de fila relativa necesito que tenga el text.
            bool hasExcelFunc = false;
            List<string> prms = new List<string>();

            val1 = ilLIB.Num2Calc(val1);
            GetFormulaParams(val1, prms, ref hasExcelFunc);

            // An expression with no names is already a plain formula.
            if (prms.Count == 0)
                return PrepareXlsFormula(val1);

            bool formula = false;
            bool expNum = false;
            bool ok = true;
            for (int i = 0; i < prms.Count; i++)
            {
                object t = GetValue(xls, row, col, prms[i], dataRow, doCalc);
                if (t != null)
                {
                    string s;
                    if (t is TFormula)
                    {
                        // A formula parameter is inlined without its leading "=".
                        s = (t as TFormula).Text.Remove(0, 1);
                        formula = true;
                    }
                    else if (ilLIB.IsNumber(t))
                        s = ilLIB.Num2Calc(t.ToString());
                    else
                    {
                        expNum = true;
                        s = t.ToString();
                        // Inside an Excel function a text value must become a quoted string
                        // literal to keep the formula valid.
                        if (hasExcelFunc)
                            s = "\"" + s + "\"";
                    }
                    val1 = val1.Replace(prms[i], s);
                }
                else
                    ok = false;
            }

            // A still-unresolved FSum keeps the cell as FX text; DoSheetSums later reads that text
            // back from the cell and evaluates it with doCalc true.
            if (val1.IndexOf(FSum, StringComparison.InvariantCultureIgnoreCase) >= 0)
                return FX + OpeningParenthesis + val1 + ClosingParenthesis;
            else if ((hasExcelFunc || formula) || (prms.Count > 1) || (!expNum && HasOperator(val1)))
                return PrepareXlsFormula(val1);
            else if (ilLIB.IsNumeric(ilLIB.Num2View(val1)))
                return Convert.ToDouble(ilLIB.Num2View(val1));
            return ok ? val1 : null;
        }

        /// <summary>
        /// The cell's own comment drives two extras: a CellName tag creates a one-cell named range,
        /// and HiddenCell=true or a HiddenCells region (unless DebugXls) applies the hidden format.
        /// A value FlexCel refuses is recorded for HandleProblemCells when storeErrors is set; a
        /// null value only applies the hidden format. Returns true on every path.
        /// </summary>
        private bool SetCellValue(ExcelFile xls, int row, int col, object value, bool storeErrors = true)
        {
            string comments = GetCellComments(xls, row, col, 0);
            string cn = GetTagValue(comments, CellName);
            if (cn != "")
                xls.SetNamedRange(new TXlsNamedRange(cn, 0, xls.ActiveSheet, row, col, row, col, 0));
            int f = -1;
            if (string.Compare(GetTagValue(comments, HiddenCell), "true", true) == 0 || (m_ReportScriptParams.RegionIsHidden && !DebugXls))
                f = HiddenCellFormat(xls);
            if (value != null)
            {
                try
                {
                    xls.SetCellValue(row, col, value, f);
                }
                catch
                {
                    if (storeErrors)
                        m_BookProblemCells.Add(new XlsCell(xls.ActiveSheet, row, col, value)); // no se puede ingresar valores numéricos directamente. Si no funciona lo tomo como formula.
                }
            }
            else if (f != -1)
                xls.SetCellFormat(row, col, f);
            return true;
        }

        /// <summary>
        /// Writes "" through SetCellValue so a cleared cell still gets its name and hidden format.
        /// </summary>
        private void ClearCell(ExcelFile xls, int row, int col)
        {
            SetCellValue(xls, row, col, "");
        }

        /// <summary>
        /// Asks the callback for a Bitmap sized from the cell (row height divided by 15, column
        /// width divided by ExcelMetrics.ColMult); without one, value is read as image bytes, and
        /// bytes that fail to decode add no image. The image is named "Img" plus the row, keeps its
        /// aspect ratio, sits slightly inset, and does not move or resize with the cells.
        /// </summary>
        private void SetCellImage(ExcelFile xls, DataRow dr, int row, int col, object value)
        {
            ClearCell(xls, row, col);
            System.Drawing.Bitmap img = null;
            if (m_OnGetCellValue != null)
            {
                CellValueInfo ci = new CellValueInfo()
                {
                    CellValueType = CellValueType.cvtImage,
                    HeightInPixels = (int)(Math.Truncate(((double)xls.GetRowHeight(row)) / 15)),
                    WidthInPixels = (int)Math.Truncate((double)xls.GetColWidth(col) / ExcelMetrics.ColMult(xls)),
                    TableRow = dr
                };
                m_OnGetCellValue(ci);
                img = ci.value as System.Drawing.Bitmap;
            }
            bool fromBytes = img == null;
            if (fromBytes)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream((byte[])value))
                    {
                        ms.Position = 0;
                        using (System.Drawing.Image fromStream = System.Drawing.Image.FromStream(ms))
                            img = new System.Drawing.Bitmap(fromStream);
                    }
                }
                catch
                {
                    img = null;
                }
            }
            if (img != null)
            {
                xls.AddImage(row, col, img);
                // ImageCount is the index of the image just added, since AddImage appends it last.
                TImageProperties p = xls.GetImageProperties(xls.ImageCount);
                p.ShapeName = "Img" + row.ToString();
                p.LockAspectRatio = true;
                p.Anchor.AnchorType = TFlxAnchorType.DontMoveAndDontResize;
                p.Anchor.Dx1 = 10;
                p.Anchor.Dy1 = 5;
                xls.SetImageProperties(xls.ImageCount, p);
                // Only the bitmap decoded here is disposed; a callback bitmap is left to whoever
                // supplied it.
                if (fromBytes)
                    img.Dispose();
            } 
        }

        /// <summary>
        /// Fills output rows startRow..endRow, whose template rows start at fstRowInTemplate. Each
        /// row becomes CurRow of sheet table 0, its template row comment's "&lt;#name=expr#&gt;"
        /// tokens are evaluated and written to the output row's column-1 comment, then each cell is
        /// resolved. Returns true when any cell got a non-empty value, which WriteRegion uses for
        /// DelEmptyRows.
        /// </summary>
        private bool SetCellsValues(ExcelFile xls, int fstRowInTemplate, int startRow, int endRow, int colCount, DataRow dr, ref int rgnColCount)
        {
            bool nonEmptyCell = false;
            for (int i = startRow; i <= endRow; i++)
            {
                m_SheetTables[0].CurRow = i;

                string rowComments = GetRowComments(m_XlsTemplate, fstRowInTemplate + (i - startRow), 0);
                string ss = "";
                while (!string.IsNullOrEmpty(rowComments))
                {
                    // Takes one "<#name=expr#>" token at a time: with Orders.Id resolving to 42,
                    // "<#Code=Orders.Id#>" is stored as "Code=42", and an unresolved expression is
                    // stored as its own text.
                    string s2 = ilStandardLIB.StrUpToToken(ref rowComments, TagClosingChars);
                    s2 = s2.Remove(0, TagOpeningChars.Length);
                    string s1 = ilStandardLIB.StrUpToToken(ref s2, "=");
                    object ov = GetValue(xls, i, 0, s2, dr, false);
                    ss += string.Format("{0}{1}={2}", ss == "" ? "" : ";", s1, ov != null ? ov.ToString() : s2);
                }
                if (ss != "")
                    xls.SetComment(i, 1, ss);
                for (int j = 1; j <= colCount; j++)
                {
                    object curVal = xls.GetCellValue(i, j);
                    bool canClear = true;

                    // The rightmost non-empty column is measured on the copied template content,
                    // before substitution, and becomes the region width used by
                    // RegionMove/RegionCopy.
                    if (curVal != null && (!string.IsNullOrEmpty(curVal.ToString()) || (curVal is TFormula && !string.IsNullOrEmpty((curVal as TFormula).Text))))
                        rgnColCount = Math.Max(rgnColCount, j);

                    string s;
                    if (curVal == null || (s = curVal.ToString().Trim()) == "")
                        curVal = null;
                    else
                    {
                        string s1;
                        // Only "<#...#>", FX(, FIMG( and FTXT( content is kept; any other content,
                        // plain text included, resolves to null and the cell is cleared below.
                        if ((s1 = ValInTags(s)) != "")
                            curVal = GetValue(xls, i, j, s1, dr, false);
                        else 
                            if (s.IndexOf(FX + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) == 0)
                            curVal = GetValue(xls, i, j, s, dr, false);
                        else
                            if (s.IndexOf(FIMG + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // Image and literal-text cells write themselves, so the generic
                                // clear-and-set below must not overwrite them.
                                canClear = false;
                                s1 = GetValSpec(xls, i, j, FIMG, s, true);
                                curVal = GetValue(xls, i, j, s1, dr, false);
                                SetCellImage(xls, dr, i, j, curVal); 
                            }
                        else
                            if (s.IndexOf(FTXT + OpeningParenthesis, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                canClear = false;
                                curVal = GetValSpec(xls, i, j, FTXT, s, true);
                                SetCellValue(xls, i, j, curVal);
                            }
                        else 
                            curVal = null;
                    }

                    if (canClear)
                    {
                        bool ok = (curVal != null) && !string.IsNullOrEmpty(curVal.ToString());
                        if (!ok)
                            ClearCell(xls, i, j);
                        nonEmptyCell |= ok;
                        SetCellValue(xls, i, j, curVal);
                    }
                }
            }
            return nonEmptyCell;
        }

        /// <summary>
        /// Each rectangle's text is handed to the script's GetText as VarName, and a non-null
        /// result replaces that rectangle's text by shape name; a shape that fails is skipped.
        /// </summary>
        private void SetTextBoxValues(ExcelFile xls, DataRow dataRow)
        {
            for (int i = 1; i <= xls.ObjectCount; i++)
            {
                try
                {
                    TShapeProperties shp = xls.GetObjectPropertiesByShapeId(xls.GetObjectShapeId(i), true);
                    if (shp.ShapeType == TShapeType.Rectangle)
                    {
                        m_ReportScriptParams.VarName = (string)shp.Text;
                        object val = ExecScriptFunc("GetText");
                        if (val != null)
                            xls.SetObjectText(-1, "@" + shp.ShapeName, new TRichString(val.ToString()));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Inserts template rows at firstRow, pushing existing rows down; template row i lands on
        /// output row i+firstRow-startRowInTemplate. Heights are copied unless the region asked for
        /// WrapText.
        /// </summary>
        private void CopyRows(ExcelFile xls, int startRowInTemplate, int endRowInTemplate, int colCount, int firstRow, bool setHeight)
        {
            xls.InsertAndCopyRange(new TXlsCellRange(startRowInTemplate, 1, endRowInTemplate, colCount), firstRow, 1, 1, TFlxInsertMode.ShiftRowDown, TRangeCopyMode.All, m_XlsTemplate, m_XlsTemplate.ActiveSheet);
            if (setHeight)
                for (int i = startRowInTemplate; i <= endRowInTemplate; i++)
                    xls.SetRowHeight(i + firstRow - startRowInTemplate, m_XlsTemplate.GetRowHeight(i));
        }

        /// <summary>
        /// Deletes from the last entry backwards so the earlier row numbers stay valid; 0 entries
        /// are skipped. Each deletion also lowers lastRow and moves recorded sum cells at or below
        /// that row up by one.
        /// </summary>
        private void DeleteNonVisibleRows(ExcelFile xls, int[] rowsToDel, ref int lastRow)
        {
            for (int i = rowsToDel.Length - 1; i >= 0; i--)
                if (rowsToDel[i] > 0)
                {
                    xls.DeleteRange(new TXlsCellRange(rowsToDel[i], 1, rowsToDel[i], xls.ColCount), TFlxInsertMode.ShiftRowDown);
                    lastRow--;
                    foreach (XlsCell c in m_SheetSumCells)
                        if (c.Row >= rowsToDel[i])
                            c.Row--;
                }
        }

        /// <summary>
        /// Writes one instance of a region after output row lastRow and advances it. A standard
        /// region (no table, no reference sheet) is copied and filled as one block; otherwise rows
        /// are copied one at a time so single rows can be dropped. The script hooks
        /// RegionBeforePrint (which may hide the region) and RegionAfterPrint run around it.
        /// </summary>
        private void WriteRegion(ExcelFile xls, int startRowInTemplate, int endRowInTemplate, int colCount, bool delEmptyRows, ref int lastRow, ref int rgnColCount)
        {
            // lastRow es la fila actual del xls.
            bool firstRow = (lastRow == 0);

            // The WrapText tag sits on the comment of the region's start-marker row; "1" keeps
            // default row heights instead of copying the template's.
            string wtStr = GetTagValue(GetRowComments(m_XlsTemplate, startRowInTemplate - 1, 0), "WrapText");
            bool setRowHeight = wtStr != "1";

            if (startRowInTemplate == 0)
                return;

            m_ReportScriptParams.TemplateXlsRows.Clear();

            m_ReportScriptParams.RegionIsVisible = true;
            bool stdRegion = (m_ReportScriptParams.RegionTableName == "") && (m_ReportScriptParams.RegionReferenceSheetCode == "");
            if (!stdRegion)
            {
                // Row codes are loaded before RegionBeforePrint so the script can mark individual
                // rows hidden.
                for (int i = startRowInTemplate; i <= endRowInTemplate; i++)
                    m_ReportScriptParams.TemplateXlsRows.Add(new XlsRow( GetTagValue(GetRowComments(m_XlsTemplate, i, 0), RowCode) ));
            }

            ExecScriptFunc("RegionBeforePrint");
            if (m_ReportScriptParams.RegionIsVisible)
            {
                if (stdRegion)
                {
                    int sr = lastRow + 1;
                    // With lastRow 10 and template rows 5..7, the block goes to 11..13 and lastRow
                    // becomes 13.
                    lastRow = sr + endRowInTemplate - startRowInTemplate;
                    CopyRows(xls, startRowInTemplate, endRowInTemplate, colCount, sr, setRowHeight);
                    SetCellsValues(xls, startRowInTemplate, sr, lastRow, colCount, m_ReportScriptParams.RegionCurDataRow, ref rgnColCount);
                    SetTextBoxValues(xls, m_ReportScriptParams.RegionCurDataRow);
                }
                else
                {
                    int[] rtd = new int[m_ReportScriptParams.TemplateXlsRows.Count];
                    for (int i = startRowInTemplate; i <= endRowInTemplate; i++)
                    {
                        lastRow++;
                        CopyRows(xls, i, i, colCount, lastRow, setRowHeight);

                        int ind = i - startRowInTemplate;

                        object cellVal = xls.GetCellValue(lastRow, 1);
                        // Rows marked hidden by the script, rows whose column A starts with ">>",
                        // and with DelEmptyRows rows that came out empty are queued for deletion
                        // once the whole block is written.
                        if (m_ReportScriptParams.TemplateXlsRows[ind].IsHidden || (cellVal != null && cellVal.ToString().Trim().StartsWith(">>")))
                            rtd[ind] = lastRow;
                        else
                            if (!SetCellsValues(xls, i, lastRow, lastRow, colCount, m_ReportScriptParams.RegionCurDataRow, ref rgnColCount) && delEmptyRows)
                            rtd[ind] = lastRow;
                        else
                            rtd[ind] = 0;
                    }

                    DeleteNonVisibleRows(xls, rtd, ref lastRow);
                }
            }

            ExecScriptFunc("RegionAfterPrint");

            // The first output row of the sheet gets the SheetCode in front of its row tokens,
            // which GetSheetByCode later uses to find the sheet by code.
            if (firstRow && (lastRow > 0))
                xls.SetComment(1, 1, string.Format("{0}={1};", SheetCode, m_ReportScriptParams.SheetCode) + GetRowComments(xls, 1, 0));
        }

        /// <summary>
        /// Scans column 1 of the template from templateRow for "&lt;#Region#&gt;" or
        /// "&lt;#Region=...#&gt;" and the next "&lt;#EndRegion#&gt;", returning the rows between
        /// them; templateRow is left after the end marker or past the last row. Markers with no
        /// rows between them return false, and the caller's loop goes on. The Table tag on column 2
        /// of the start row wins over SheetTable.
        /// </summary>
        private bool GetRegion(ExcelFile xls, ref int templateRow, ref int startingRow, ref int endingRow, ref string tableName, ref string sheetTable, ref string regionName)
        {
            startingRow = 0;
            endingRow = 0;

            while ((endingRow == 0) && (templateRow <= m_XlsTemplate.RowCount))
            {
                object cellValue = m_XlsTemplate.GetCellValue(templateRow, 1);
                if (cellValue != null)
                {
                    string val = cellValue.ToString();
                    if ((startingRow == 0) && ((string.Compare(val, TagOpeningChars + RegionStart + TagClosingChars, true) == 0) || 
                        (val.EndsWith(TagClosingChars) && val.IndexOf('=') == (TagOpeningChars + RegionStart).Length)))
                    {
                        regionName = GetTagValue(val, RegionStart);
                        startingRow = templateRow + 1;
                    }
                    else
                        if ((startingRow > 0) && (string.Compare(val, TagOpeningChars + RegionEnd + TagClosingChars, true) == 0))
                           endingRow = templateRow - 1;
                }
                templateRow++;
            }
            if ((startingRow > 0) && (endingRow > 0) && (startingRow <= endingRow))
            {
                object r1Val = m_XlsTemplate.GetCellValue(startingRow - 1, 2);
                if (r1Val != null)
                {
                    tableName = GetTagValue(r1Val.ToString(), ReportTableName);
                    if (tableName == "")
                        sheetTable = GetTagValue(r1Val.ToString(), SheetTable);
                }

                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Case-insensitive, first match wins; null when the name was never recorded on this sheet.
        /// </summary>
        private xlsRegion GetRegion(string rgnName)
        {
            foreach (xlsRegion r in m_Regions)
                if (string.Compare(rgnName, r.Name, true) == 0)
                    return r;
            return null;
        }

        /// <summary>
        /// Copies the recorded output rows (columns 1..ColumnsNo) to the command cell on the same
        /// sheet without shifting any cells.
        /// </summary>
        private void CopyRegion(ExcelFile xls, xlsRegion rgn, xlsRegionAction ra)
        {
            xls.InsertAndCopyRange(new TXlsCellRange(rgn.FirstRow, 1, rgn.LastRow, rgn.ColumnsNo), ra.Cell.Row, ra.Cell.Col, 1, TFlxInsertMode.NoneDown, TRangeCopyMode.All, xls, xls.ActiveSheet);
        }
        
        /// <summary>
        /// Clears the rows across all columns in place; rows below do not move up.
        /// </summary>
        private void DeleteRegion(ExcelFile xls, xlsRegion rgn)
        {
            xls.DeleteRange(new TXlsCellRange(rgn.FirstRow, 1, rgn.LastRow, xls.ColCount), TFlxInsertMode.NoneDown);
        }

        private void MoveRegion(ExcelFile xls, xlsRegion rgn, xlsRegionAction ra)
        {
            // After the move the source rows are also cleared in full, across every column of the
            // sheet.
            xls.MoveRange(new TXlsCellRange(rgn.FirstRow, 1, rgn.LastRow, rgn.ColumnsNo), ra.Cell.Row, ra.Cell.Col, TFlxInsertMode.ShiftColRight);
            DeleteRegion(xls, rgn);
        }

        /// <summary>
        /// Runs after every region is written, so filters see all rows and their comments. Passing
        /// null makes FX and FSum read the text stored in each recorded cell; FX is tried first,
        /// then FSum.
        /// </summary>
        private void DoSheetSums(ExcelFile xls)
        {
            bool isFX = false;
            foreach (XlsCell xc in m_SheetSumCells)
                SetCellValue(xls, xc.Row, xc.Col, IsFuncX(xls, xc.Row, xc.Col, null, null, true, ref isFX) ?? IsSumOnFilter(xls, xc.Row, xc.Col, null));
        }

        /// <summary>
        /// Actions run in the order their commands were met; a command naming an unrecorded region
        /// does nothing.
        /// </summary>
        private void DoRegionActions(ExcelFile xls)
        {
            foreach (xlsRegionAction ra in m_RegionActions)
            {
                xlsRegion r = GetRegion(ra.RgnName);
                if (r != null)
                    if (string.Compare(ra.Action, RegionMove, true) == 0)
                        MoveRegion(xls, r, ra);
                    else
                        if (string.Compare(ra.Action, RegionCopy, true) == 0)
                            CopyRegion(xls, r, ra);
            }
        }

        private void SetColumnsWidth(ExcelFile xls, int colCount)
        {
            for (int i = 1; i <= colCount; i++)
                xls.SetColWidth(i, m_XlsTemplate.GetColWidth(i));
        }

        /// <summary>
        /// Replaces any existing output file with a copy of the template, keeping its sheets and
        /// formatting, then clears every cell of every sheet and saves at once, so building starts
        /// on empty sheets in template order.
        /// </summary>
        private ExcelFile PrepareExcel(string xlsFilename)
        {
            if (File.Exists(xlsFilename))
                File.Delete(xlsFilename);
            File.Copy(m_XlsTemplateFilename, xlsFilename);
            ExcelFile xls = OpenXls(xlsFilename, false);
            for (int i = 1; i <= m_XlsTemplate.SheetCount; i++)
            {
                xls.ActiveSheet = i;
                xls.DeleteRange(TXlsCellRange.FullRange(), TFlxInsertMode.ShiftRangeDown);
                xls.DeleteRange(TXlsCellRange.FullRange(), TFlxInsertMode.ShiftRangeRight);
            }
            SaveXLS(xls, xlsFilename);

            return xls;
        }

        /// <summary>
        /// Only sheets already built carry the SheetCode token in their row-1 comment, so a code is
        /// found only on sheets earlier in the build order; 0 means not found. The active sheet is
        /// restored in finally.
        /// </summary>
        private int GetSheetByCode(ExcelFile xls, string sheetCode)
        {
            int cur = xls.ActiveSheet;
            try
            {
                for (int i = 1; i <= xls.SheetCount; i++)
                {
                    xls.ActiveSheet = i;
                    if (string.Compare(ilLIB.ReadToken(SheetCode, GetRowComments(xls, 1, 0), ";"), sheetCode, true) == 0)
                        return i;
                }
            }
            finally
            {
                xls.ActiveSheet = cur;
            }
            return 0;
        }

        /// <summary>
        /// Matches a template sheet by exact name or by the text before the first "_": "Sales_2"
        /// also matches the first sheet whose name starts with "Sales". When none matches, the
        /// message goes to ilLIB.MessageException and -1 is returned.
        /// </summary>
        private int GetActiveSheet(string sheetName)
        {
            string searchSheetName = sheetName.IndexOf("_") > 0 ? sheetName.Substring(0, sheetName.IndexOf("_")) : sheetName;
            for (int i = 1; i <= m_XlsTemplate.SheetCount; i++)
            {
                m_XlsTemplate.ActiveSheet = i;
                if ((string.Compare(m_XlsTemplate.ActiveSheetByName, sheetName, true) == 0) || (m_XlsTemplate.ActiveSheetByName.IndexOf(searchSheetName, 0, StringComparison.InvariantCultureIgnoreCase) == 0))
                    return m_XlsTemplate.ActiveSheet;
            }
            ilLIB.MessageException(string.Format("Sheet {0} not found", sheetName));
            return -1;
        }

        /// <summary>
        /// Sheet 1 is selected first so the file opens on it; the format follows the extension:
        /// .xlsx, .xlsm, otherwise the binary .xls format.
        /// </summary>
        private void SaveXLS(ExcelFile xls, string xlsFilename)
        {
            xls.ActiveSheet = 1;
            if (xlsFilename.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
                xls.Save(xlsFilename, FlexCel.Core.TFileFormats.Xlsx);
            else if (xlsFilename.EndsWith(".xlsm", StringComparison.InvariantCultureIgnoreCase))
                xls.Save(xlsFilename, FlexCel.Core.TFileFormats.Xlsm);
            else
                xls.Save(xlsFilename, FlexCel.Core.TFileFormats.Xls);
        }

        /// <summary>
        /// Repeats a region once per data row: the script's GetRowsToPrint may return the rows,
        /// otherwise every row of the table is used. A table missing from the DataSet writes
        /// nothing. The finally block resets the region state so later regions on the sheet are
        /// treated as standard again.
        /// </summary>
        private void TableToXLS(ExcelFile xls, string tableName, int regionStartingRow, int regionEndingRow, int colCount, ref int lastRow, ref int rgnColCount)
        {
            DataTable tbl = m_Data.Tables[tableName];
            if (tbl == null)
                return;
            
            try
            {
                m_ReportScriptParams.RegionTableName = tableName;
                bool delEmptyRows = false;
                object r1Val = m_XlsTemplate.GetCellValue(regionStartingRow - 1, 2);
                if (r1Val != null)
                    delEmptyRows = string.Compare(GetTagValue(r1Val.ToString(), DelEmptyRows), "true") == 0;

                object dr = ExecScriptFunc("GetRowsToPrint");
                m_ReportScriptParams.RegionDataRows = dr == null ? tbl.Select() : dr as DataRow[];
                for (int i = 0; i < m_ReportScriptParams.RegionDataRows.Length; i++)
                {
                    m_ReportScriptParams.RegionDataRowNo = i;
                    WriteRegion(xls, regionStartingRow, regionEndingRow, colCount, delEmptyRows, ref lastRow, ref rgnColCount); // normal
                }
            }
            finally
            {
                m_ReportScriptParams.RegionDataRows = null;
                m_ReportScriptParams.RegionDataRowNo = -1;
                m_ReportScriptParams.RegionTableName = "";
            }

        }

        /// <summary>
        /// Parses "Table(SheetCode;filter)", for example "Items(INV;Items.Qty&gt;0)" into table
        /// "Items", code "INV" and filter "Items.Qty&gt;0". A temporary sheet table points
        /// "Items.Field" lookups at the current row of the sheet built with that code, and the
        /// region is written once per row there that passes the filter. The table is popped in
        /// finally.
        /// </summary>
        private void CopyReferenceSheet(ExcelFile xls, string sheetTable, int regionStartingRow, int regionEndingRow, int colCount, ref int lastRow, ref int rgnColCount)
        {
            // Drops the final ")" so the remaining text splits cleanly at "(" and ";".
            sheetTable = sheetTable.Remove(sheetTable.Length - 1, 1);
            string tbl = ilStandardLIB.StrUpToToken(ref sheetTable, "(");
            string sCode = ilStandardLIB.StrUpToToken(ref sheetTable, ";");
            string filter = sheetTable;

            int sheetNo = GetSheetByCode(xls, sCode);
            if (sheetNo == 0)
                return;

            try
            {
                xlsSheetTable st = new xlsSheetTable(tbl, sCode, sheetNo, filter);
                m_SheetTables.Add(st);
                m_ReportScriptParams.RegionReferenceSheetCode = sCode;

                bool hasExcelFunc = false;
                List<string> prms = new List<string>();
                GetFormulaParams(filter, prms, ref hasExcelFunc);

                int rc = (int)GetSheetProp(xls, "RowCount", sheetNo);

                for (int i = 1; i <= rc; i++)
                {
                    st.CurRow = i;
                    if (RowIsValid(xls, i, 0, prms, filter))
                    {
                        m_ReportScriptParams.XlsCurRowComments = GetRowComments(xls, i, sheetNo);
                        WriteRegion(xls, regionStartingRow, regionEndingRow, colCount, false, ref lastRow, ref rgnColCount);
                    }
                }
            }
            finally
            {
                m_ReportScriptParams.RegionReferenceSheetCode = "";
                m_SheetTables.RemoveAt(m_SheetTables.Count - 1);
            }
        }

        /// <summary>
        /// Removes every comment, including the token comments written during building; DebugXls
        /// keeps them for inspection.
        /// </summary>
        private void ClearComments(ExcelFile xls)
        {
            if (DebugXls)
                return;
            for (int i = 1; i <= xls.SheetCount; i++)
            {
                xls.ActiveSheet = i;
                for (int j = 1; j <= xls.RowCount; j++)
                    for (int k = 1; k <= xls.ColCount; k++)
                        xls.SetComment(j, k, "");
            }
        }

        /// <summary>
        /// Builds one sheet: output and template share the sheet index because the output is a copy
        /// of the template. Column widths are set before SheetBeforePrint, which can skip the rest
        /// of the sheet by returning false. Regions are written top to bottom with reg as the last
        /// written output row, then sums, region actions and SheetAfterPrint run.
        /// </summary>
        private void BuildSheet(ExcelFile xls, int activeSheet)
        {
            xls.ActiveSheet = activeSheet;
            m_XlsTemplate.ActiveSheet = activeSheet;
            
            m_ReportScriptParams.SheetCode = GetTagValue(GetRowComments(m_XlsTemplate, 1, 0), SheetCode);

            int colCount = m_XlsTemplate.ColCount;
            SetColumnsWidth(xls, colCount);

            object execRes = ExecScriptFunc("SheetBeforePrint");
            if ((execRes != null) && !Convert.ToBoolean(execRes))
                return;

            m_SheetSumCells = new List<XlsCell>();
            m_Regions = new List<xlsRegion>();
            m_RegionActions = new List<xlsRegionAction>();
            m_SheetTables = new List<xlsSheetTable>();
            
            // Entry 0 names the sheet being built by its own SheetCode, so "SheetCode.Field" reads
            // tokens of the row currently being filled.
            m_SheetTables.Add(new xlsSheetTable(m_ReportScriptParams.SheetCode, m_ReportScriptParams.SheetCode, xls.ActiveSheet, ""));

            int reg = 0;
            int rt = 1;
            while (rt <= m_XlsTemplate.RowCount)
            {
                int rS = 0;
                int rE = 0;
                string tn = "";
                string sTT = "";
                string rn = "";
                if (GetRegion(m_XlsTemplate, ref rt, ref rS, ref rE, ref tn, ref sTT, ref rn))
                {
                    m_ReportScriptParams.RegionName = rn;
                    // A region whose name starts with HiddenCells gets every written cell hidden,
                    // unless DebugXls is set.
                    m_ReportScriptParams.RegionIsHidden = (rn.IndexOf(HiddenCells, StringComparison.InvariantCultureIgnoreCase) == 0);
                    int regionStart = reg + 1;
                    int rgnColCount = 0;
                    if (tn == "" && sTT == "")
                        WriteRegion(xls, rS, rE, colCount, false, ref reg, ref rgnColCount);
                    else
                        if (tn != "")
                        TableToXLS(xls, tn, rS, rE, colCount, ref reg, ref rgnColCount);
                    else
                            if (sTT != "")
                        CopyReferenceSheet(xls, sTT, rS, rE, colCount, ref reg, ref rgnColCount);
                    // A region is recorded for RegionMove/RegionCopy only when it produced at
                    // least two output rows (reg above regionStart) and some non-empty column.
                    if ((reg > regionStart) && (rgnColCount > 0))
                    {
                        xlsRegion r = new xlsRegion();
                        r.Name = m_ReportScriptParams.RegionName;
                        r.FirstRow = regionStart;
                        r.LastRow = reg;
                        r.ColumnsNo = rgnColCount;
                        m_Regions.Add(r);
                    }
                }
            }
            m_ReportScriptParams.RegionName = "";
            m_ReportScriptParams.RegionIsHidden = false;
            DoSheetSums(xls);
            DoRegionActions(xls);

            ExecScriptFunc("SheetAfterPrint");
        }

        /// <summary>
        /// Retries each failed cell on its own sheet with storeErrors off, so a second failure is
        /// dropped rather than recorded again.
        /// </summary>
        private void HandleProblemCells(ExcelFile xls)
        {
            foreach (XlsCell xc in m_BookProblemCells)
            {
                xls.ActiveSheet = xc.SheetId;
                SetCellValue(xls, xc.Row, xc.Col, xc.Value, false);
            }
        }

        /// <summary>
        /// Builds just the one template sheet matched by name; the other sheets stay cleared, and
        /// comments are kept.
        /// </summary>
        public void CreateXLS(string xlsFilename, string sheetName)
        {
            ExcelFile xls = PrepareExcel(xlsFilename);

            int activeSheet = GetActiveSheet(sheetName);
            BuildSheet(xls, activeSheet);

            HandleProblemCells(xls);
            
            SaveXLS(xls, xlsFilename);
        }

        /// <summary>
        /// Builds every sheet in order, which is the order GetSheetByCode depends on, then retries
        /// failed cells and removes the token comments before saving.
        /// </summary>
        public void CreateXLS(string xlsFilename)
        {
            ExcelFile xls = PrepareExcel(xlsFilename);

            for (int i = 1; i <= xls.SheetCount; i++)
                BuildSheet(xls, i);

            HandleProblemCells(xls);

            ClearComments(xls);

            SaveXLS(xls, xlsFilename);
        }
    }
}
