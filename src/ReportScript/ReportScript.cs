/*
 * Script callbacks for an Excel report generator that prints sheet by sheet. The host calls
 * SheetBeforePrint when a sheet starts, RegionBeforePrint for each region row to pick the template
 * rows to show, and RegionAfterPrint after it. It also calls GetVarValue to fill variable cells,
 * GetRowsToPrint to order a region's rows, and GetText to expand project text tags. Each call gets
 * a ReportScriptParams with the data set, sheet code, region name, current row index and template
 * rows, and is dispatched on the sheet code. Running totals and group state live in instance
 * fields, so they carry across calls only while the same instance is reused, as ScriptingEngine's
 * caching ExecuteMethod overload does.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using tellaRo;

namespace ReportScript
{
    /// <summary>
    /// The L02 totals and m_InterestLine are not reset by SheetBeforePrint; they start from their
    /// initializers when the instance is created and then accumulate for its lifetime.
    /// </summary>
    public class ReportScript
     {
        #region global variables

        // data for calculations by region
        private double m_ContractGEOEPcntg = 0;
        /// <summary>
        /// Both percentages are set from the A133 row on L01 and read back by GetVarValue.
        /// ContractGEOEPcntg returns the first directly, and DiscountPcntg falls back to the second
        /// when the current row has no discount of its own.
        /// </summary>
        private double m_ContractDiscountPcntg = 0;

        /// <summary>
        /// The ObjType of the last L03 group header shown; a row whose ObjType differs from it
        /// starts a new group.
        /// </summary>
        private string m_GrntType = "";
        /// <summary>
        /// Served as the GrntTypeDescr variable. A grant type outside the four known lists keeps
        /// the previous group's description.
        /// </summary>
        private string m_GrntDescr = "";
        /// <summary>
        /// Sum of BLTAmnt1+BLTAmnt5 over the RGN1 rows already printed. RegionAfterPrint_L02 adds
        /// each row only after it prints, so during a row's before-print call this still excludes
        /// that row.
        /// </summary>
        private double m_TotPrevBills = 0;
        /// <summary>
        /// Sum of BLTAmnt1+BLTAmnt5 over the non-payoff RGN1 rows up to and including the current
        /// one.
        /// </summary>
        private double m_TotBills = 0;
        /// <summary>
        /// The current row's share: m_TotBills minus m_TotPrevBills, or 0 on a payoff row. For
        /// example, earlier rows total 100 and the current row has 30 and 10, giving TotBills 140
        /// and ThisBill 40.
        /// </summary>
        private double m_ThisBill = 0;
        /// <summary>
        /// Raised by BLTAmnt6 on payoff rows and lowered by BLTAmnt3 on every other RGN1 row.
        /// </summary>
        private double m_RemainPayOff = 0;
        /// <summary>
        /// Holds -1 until the first RGN2/RGN3 row on L02, then 1 if the Interest table has any row
        /// with RTMonthLine = 1, else 0. The value picks which of RGN2 or RGN3 prints.
        /// </summary>
        private int m_InterestLine = -1;

        #endregion

        #region helper methods

        /// <summary>
        /// Splits aStr on separator, dropping empty pieces, and returns the trimmed text after the
        /// first item that starts case-insensitively with aToken= or [aToken=; it returns "" if
        /// none does. For example, ReadToken("RowCode", "x=1; RowCode=Legend;") gives "Legend". A
        /// closing ] after the value is kept.
        /// </summary>
        public string ReadToken(string aToken, string aStr, string separator = ";")
        {
            string[] items = aStr.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            string key = aToken + "=";
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                if (item.IndexOf(key, StringComparison.OrdinalIgnoreCase) == 0 || item.IndexOf("[" + key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // One extra character is removed when the item opened with '[', so the bracket
                    // goes along with the key.
                    item = item.Remove(0, key.Length + ((item[0] == '[') ? 1 : 0));
                    return item.Trim();
                }
            }
            return "";
        }

        /*
         * Read the value of a data table field
         * if dr not null then read the dr row value else
         * if fldName contains '.' ( table name ) then read the 
         *  value of the column in the single row of that table
         * else take the current RegionCurDataRow
         */
        private object Val( ReportScriptParams param, string fldName , DataRow dr = null) 
        {
            object val = null;
            if (dr != null)
                val = dr[ fldName ];
            else
            {
                int ndx = -1;
                // search for table.column syntax
                if( 0 < (ndx = fldName.IndexOf('.')) )
                {
                    // Splits at the first dot, so "Bill.BLAdvPmnt" gives table "Bill" and column
                    // "BLAdvPmnt". A name beginning with a dot has ndx 0 and takes the current-row
                    // branch instead.
                    string tableName = fldName.Substring(0, ndx);
                    string col = fldName.Substring(ndx+1, fldName.Length-(ndx+1));
                    
                    // Yields null unless the table exists with exactly one row, so an empty or
                    // multi-row table makes the typed readers return 0 or false.
                    DataTable table = param.ReportData.Tables[tableName];
                    if( table != null && table.Rows.Count == 1 )
                        val = table.Rows[0][col];
                } 
                else // keep the old syntax valid ( select the first variable value for a calc column )
                    val = param.RegionCurDataRow[ fldName ];
            }
            // do not alow vuoid string
            if( val != null && string.IsNullOrEmpty( val.ToString() ) ) val = null;
            // DBNull.Value converts to an empty string, so database nulls are returned as null
            // too.
            return val;
        }
        private double ValDouble(ReportScriptParams param, string fldName, DataRow dr = null)
        {
            object val = Val(param, fldName, dr);
            return val == null ? 0 : Convert.ToDouble(val.ToString());
        }
        /// <summary>
        /// Integer form of the same conversion; text such as "2.5" throws rather than being
        /// rounded.
        /// </summary>
        private int ValInt(ReportScriptParams param, string fldName, DataRow dr = null)
        {
            object val = Val(param, fldName, dr);
            return val == null ? 0 : Convert.ToInt32(val.ToString());
        }
        /// <summary>
        /// Convert.ToBoolean accepts only true/false text, ignoring case; null or empty gives
        /// false.
        /// </summary>
        private bool ValBool(ReportScriptParams param, string fldName, DataRow dr = null)
        {
            object val = Val(param, fldName, dr);
            return val == null ? false : Convert.ToBoolean(val.ToString());
        }
        /// <summary>
        /// Every value at or below 1e-8 counts as zero, negatives included, so a caller's !IsZero
        /// test means strictly positive.
        /// </summary>
        private bool IsZero( double v )
        {
            return v <= 0.00000001;
        }

        // set the row ti visible state , on the basis of the rowCode
        // codesToShow holds the codes of the template rows to show, empty codes are skipped
        private void SetRowsToVisible( ReportScriptParams param , string[] codesToShow)
        {
            // It only ever unhides, which is why every caller first hides all rows with
            // SetRowsVisibility(false). Each template row whose Code matches a code
            // case-insensitively is shown, so duplicated codes show several rows.
            foreach( string code in codesToShow )
                if (code != "")
                    foreach (XlsRow xlRow in param.TemplateXlsRows)
                        if (string.Compare(xlRow.Code, code, ignoreCase:true) == 0)
                            xlRow.IsHidden = false;
        }

        /// <summary>
        /// Sets the same hidden state on every template row. Callers use it to clear all rows
        /// before picking some, or to show a whole region at once.
        /// </summary>
        private void SetRowsVisibility( ReportScriptParams param , bool isVisible )
        {
            foreach (XlsRow xlRow in param.TemplateXlsRows)
                xlRow.IsHidden = ! isVisible;
        }

        private bool IsVar( ReportScriptParams param , string varName)
        {
            return string.Compare(param.VarName, varName, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        #endregion

        // methods needed by exeGenerateXLS
        public object SheetBeforePrint( ReportScriptParams param) 
        {
            /*
             * L01
             * */
            if (param.SheetCode == "L01")
            {
                // Clears the contract percentages at the start of each L01 sheet so that an
                // earlier sheet's A133 values are not served for this one.
                m_ContractGEOEPcntg = 0;
                m_ContractDiscountPcntg = 0;
            }
            /*
             * L03
             * */
            else if(param.SheetCode == "L03")
            {
                // Emptying the group type makes the first L03 row with an ObjType differ from it,
                // so that row always opens a group.
                m_GrntType = "";
                m_GrntDescr = "";
            }

            return true;
        }
        public object SheetAfterPrint( ReportScriptParams param) 
        {
            return null;
        }

        #region Regions BeforePrint

        /// <summary>
        /// MainBody rows of type A103/A112 with Flag 0 show a with-children row if ChildrenNo &gt;
        /// 0, otherwise a total row (nonzero RTQnt or RTShowAll) plus an 80 row (nonzero RTQnt80).
        /// Other types show Group when Flag is 0 and an EndGroup variant otherwise. UP and AMNTS
        /// show Header on the first row, the body row on each row and Footer on the last.
        /// </summary>
        private object RegionBeforePrint_L01(
            ReportScriptParams param
        )
        {
            if (param.RegionCurDataRow != null)
            {
                // by default we set the rows to hidden
                // one of the five rows will be visible
                SetRowsVisibility(param, false);

                // Up to three codes can be shown; unused slots stay "" and are skipped by
                // SetRowsToVisible.
                string[] visRows = new string[] { "", "", "" };
                // Select the row of the WBS to show

                if (string.Compare(param.RegionName, "MainBody") == 0)
                {
                    // Returning here leaves every row hidden, because SetRowsVisibility already
                    // ran.
                    if( param.RegionCurDataRow["ObjType"] == null )
                        return null;
                    
                    string objType = param.RegionCurDataRow["ObjType"].ToString();
                    // Flag must hold integer text. For A103/A112 a nonzero Flag sets no code, so
                    // the row prints nothing.
                    int flag = Convert.ToInt32(param.RegionCurDataRow["Flag"].ToString());

                    if (objType == "A103" || objType == "A112")
                    {
                        if (flag == 0)
                        {
                            // isWbs picks the WI codes for A103 and the Phase codes for A112.
                            bool isWbs = (objType == "A103");

                            // object with childrens
                            if (ValInt(param, "ChildrenNo") > 0)
                                visRows[0] = (isWbs ? "WIWithPhases" : "PhaseWithChildren");
                            else
                            {
                                bool rtShowAll = ValBool(param, "RTShowAll");
                                // visualize the total amount 
                                if (!IsZero(ValDouble(param, "RTQnt")) || rtShowAll)
                                    visRows[0] = (isWbs ? "WI" : "Phase");
                                // The 80 row is tested independently of the total row, so both can
                                // show for the same item.
                                if (!IsZero(ValDouble(param, "RTQnt80")))
                                    visRows[1] = (isWbs ? "WI80" : "Phase80");
                            }
                        }
                    }
                    else 
                    {
                        if (flag == 0)
                        {
                            if (objType == "A133") // get the contract GEOE and Discount percentages to be used for A189 lines
                            {
                                // Kept for later rows of the sheet; GetVarValue serves them as
                                // ContractGEOEPcntg and as the DiscountPcntg fallback.
                                m_ContractGEOEPcntg = ValDouble(param, "WPGEOEPcntg");
                                m_ContractDiscountPcntg = ValDouble(param, "WPDiscountPcntg");
                            }
                            visRows[0] = "Group";
                        }
                        else
                        {
                            // close the group visualizing the topics of the group
                            if (Convert.ToBoolean(param.RegionCurDataRow["RTGroupHasWPs"].ToString()) || objType == "A133")
                            {
                                // A closing row picks its variant from which totals are nonzero.
                                // Both nonzero gives one of two codes, chosen by WPDiscOnGEOEOnly;
                                // one alone gives EndGroup_GEOE or EndGroup_Disc; neither gives
                                // EndGroup. For example, RTGEOE 50 with RTDisc 0 gives
                                // EndGroup_GEOE. RTGroupHasWPs must hold true/false text.
                                bool rtGEOENull = IsZero(ValDouble(param, "RTGEOE"));
                                bool rtDiscNull = IsZero(ValDouble(param, "RTDisc"));

                                if (!rtGEOENull && !rtDiscNull)
                                {
                                    if (!ValBool(param, "WPDiscOnGEOEOnly") )
                                        visRows[0] = "EndGroup_GEOE_Disc"; // discount applies to the Wps and GEOE of the original price
                                    else
                                        visRows[0] = "EndGroup_GEOE_DiscOnGEOE"; // discount applies to the WPs but not to the GEOE of the original price
                                }
                                else if (!rtGEOENull & rtDiscNull)
                                    visRows[0] = "EndGroup_GEOE";
                                else if (rtGEOENull && !rtDiscNull)
                                    visRows[0] = "EndGroup_Disc";

                                else
                                    visRows[0] = "EndGroup";
                            }
                            else
                                visRows[0] = "EndGroup";
                        }
                    }
                }
                else if (string.Compare(param.RegionName, "UP") == 0 && param.RegionDataRows.Length != 0 )
                {
                    // Header only on index 0 and Footer only on the last index, so a one-row
                    // region shows all three rows.
                    if (param.RegionDataRowNo == 0)
                        visRows[0] = "Header";
                    visRows[1] = "UP";
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1)
                        visRows[2] = "Footer";
                }
                else if (string.Compare(param.RegionName, "AMNTS") == 0 && param.RegionDataRows.Length != 0 )
                {
                    if (param.RegionDataRowNo == 0)
                        visRows[0] = "Header";
                    visRows[1] = "Amnt";
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1)
                        visRows[2] = "Footer";
                }
                // set rows visibility
                SetRowsToVisible(param, visRows);
            }
            return null;
        }

        /// <summary>
        /// RGN1 lists bill lines and updates the running totals before each row prints. RGN2 and
        /// RGN3 are alternatives, and only one of them ever shows rows.
        /// </summary>
        private object RegionBeforePrint_L02(
            ReportScriptParams param
        )
        {

            if (param.RegionCurDataRow != null)
            {
                string[] arr = new string[] { "", "", "", "", ""};

                // by default we set the rows to hidden
                SetRowsVisibility(param, false);

                if (string.Compare(param.RegionName, "RGN1", ignoreCase: true) == 0)
                {
                    // Payoff line
                    if (!IsZero(ValDouble(param, "BLTAmnt6")))
                    {
                        // A payoff row is one with a nonzero BLTAmnt6. It grows the amount left to
                        // pay off and contributes nothing to this bill.
                        m_RemainPayOff = m_RemainPayOff + ValDouble(param, "BLTAmnt6");
                        // when PayOff ThisBill is 0
                        m_ThisBill = 0;
                    }
                    else
                    {
                        // For example, with earlier rows totalling 100 and this row's BLTAmnt1 30
                        // and BLTAmnt5 10, TotBills becomes 140 and ThisBill 40. TotPrevBills is
                        // still 100 because the after-print step has not run yet.
                        m_TotBills = m_TotBills + ValDouble(param, "BLTAmnt1") + ValDouble(param, "BLTAmnt5");
                        m_ThisBill = m_TotBills - m_TotPrevBills;
                        m_RemainPayOff = m_RemainPayOff - ValDouble(param, "BLTAmnt3");
                    }

                    arr[0] = "Item1";
                    if (param.RegionDataRowNo == 0)
                        arr[1] = "Header";
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1)
                        arr[2] = "Footer";
                }
                else if (string.Compare(param.RegionName, "RGN2", ignoreCase: true) == 0 || string.Compare(param.RegionName, "RGN3", ignoreCase: true) == 0)
                {
                    bool iPrint = false;
                    // geta DataTable row count
                    if (m_InterestLine == -1)
                    {
                        // Computed once and kept across sheets, since SheetBeforePrint does not
                        // reset it.
                        DataTable dataTable = param.ReportData.Tables["Interest"];
                        DataRow[] arr2 = dataTable.Select("RTMonthLine = 1");
                        m_InterestLine = arr2.Length == 0 ? 0 : 1;
                    }
                    // Any month line means RGN2 prints; otherwise RGN3 prints. The other region's
                    // rows stay hidden because arr stays empty.
                    iPrint = ( (m_InterestLine == 1 && string.Compare(param.RegionName, "RGN2", ignoreCase: true) == 0)
                        || (m_InterestLine == 0 && string.Compare(param.RegionName, "RGN3", ignoreCase: true) == 0) );
                    if( iPrint )
                    {
                        arr[0] = "Item2";
                        if (param.RegionDataRowNo == 0)
                            arr[1] = "Header";
                    }

                }
                // set rows visibility
                SetRowsToVisible(param, arr);
            }
            return null;
            
        }

        //GrntType,GrntDescr,TotRequiredGrnts,TotCollectedGrnts,TotRequiredExtraGrnts,ExtraGrntsMissing,PcntgAKE,PcntgAKYET,PcntgAKYSEA
        private object RegionBeforePrint_L03(
            ReportScriptParams param
        )
        {

            if (param.RegionCurDataRow != null)
            {
                string[] arr = new string[] { "", "", "", "", ""};
                // by default we set the rows to hidden
                SetRowsVisibility(param, false);

                // GetRowsToPrint sorts RGN1 and RGN3 by ObjType then LnNo, so rows of one grant
                // type are contiguous. That lets group starts and ends be found by comparing
                // neighbouring rows.
                if (string.Compare(param.RegionName, "RGN1", ignoreCase: true) == 0 || string.Compare(param.RegionName, "RGN3", ignoreCase: true) == 0)
                {
                    arr[0] = "Item";
                    // look for a new group
                    if (Val(param, "ObjType").ToString() != m_GrntType)
                    {
                        arr[1] = "Group";
                        // The lists are matched by substring search, so each pair of types shares
                        // one description.
                        m_GrntType = Val(param, "ObjType").ToString();
                        // Grant type description
                        if ("A120,A125".IndexOf(m_GrntType) >= 0)
                            m_GrntDescr = "Καλής εκτέλεσης";
                        else if ("A121,A126".IndexOf(m_GrntType) >= 0)
                            m_GrntDescr = "Αντικατάστασης κρατήσεων";
                        else if ("A122,A127".IndexOf(m_GrntType) >= 0)
                            m_GrntDescr = "Υλικών σε εγκεκριμένη αποθήκη";
                        else if ("A123,A128".IndexOf(m_GrntType) >= 0)
                            m_GrntDescr = "Προκαταβολών";
                    }
                    // A group closes on the last row or when the next row's ObjType differs, and
                    // the footer code depends on the region. For example, with types A120, A120,
                    // A121 the second and third rows both show an EndGroup row.
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1 || param.RegionDataRows[param.RegionDataRowNo + 1]["ObjType"].ToString() != m_GrntType)
                        arr[2] = (string.Compare(param.RegionName, "RGN1") == 0) ? "EndGroupRGN1" : "EndGroupRGN3";
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1)
                        arr[3] = "Total";
                    if (param.RegionDataRowNo == 0)
                        arr[4] = "Header";
                }
                else if (string.Compare(param.RegionName, "RGN2_1", ignoreCase: true) == 0)
                {
                    // Both requirement rows show on every RGN2_1 row; the total row shows only on
                    // the last one.
                    arr[0] = "BasicGrnt";
                    arr[1] = "ExtraGrnt";
                    if( param.RegionDataRowNo == param.RegionDataRows.Length - 1 ) 
                        arr[2] = "RqrdGrntsTotal";
                }
                else if (string.Compare(param.RegionName, "RGN2_2", ignoreCase: true) == 0)
                {
                    // The remaining regions show or hide all their rows together from one field.
                    // Their arr stays empty, so the final SetRowsToVisible changes nothing.
                    if (ValDouble(param, "PcntgAKE") > 0 || ValDouble(param, "PcntgAKYET") > 0 || ValDouble(param, "PcntgAKYSEA") > 0)
                        SetRowsVisibility(param, true);
                }
                else if (string.Compare(param.RegionName, "RGN2_3_1", ignoreCase: true) == 0)
                {
                    if (ValDouble(param, "TotAdvPmnts") > 0)
                        SetRowsVisibility(param, true);
                }
                else if (string.Compare(param.RegionName, "RGN2_3_2", ignoreCase: true) == 0)
                {
                    // RGN2_3_2 and RGN2_3_3 test the same flag oppositely, so exactly one of them
                    // shows.
                    if (ValBool(param, "CoverAdvPmntGrntFromKE"))
                        SetRowsVisibility(param, true);
                }
                else if (string.Compare(param.RegionName, "RGN2_3_3", ignoreCase: true) == 0)
                {
                    if (!ValBool(param, "CoverAdvPmntGrntFromKE"))
                        SetRowsVisibility(param, true);
                }
                // set rows visibility
                SetRowsToVisible(param, arr);
            }
            return null;
            
        }

        /// <summary>
        /// Sets whole-region visibility instead of row codes, and runs even when the region has no
        /// current row.
        /// </summary>
        private object RegionBeforePrint_L04(
            ReportScriptParams param
        )
        {
            /*
             * - no show advance payment header if Bill.BLAdvPmnt = 0 and no Pmnt.BLTAmnt6 > 0
             * */ 
            if (string.Compare(param.RegionName, "BillWithAdvPmnts", ignoreCase: true) == 0 || string.Compare(param.RegionName, "BillWithNoAdvPmnts", ignoreCase: true) == 0)
            {
                DataTable billTable = param.ReportData.Tables["Bill"];

                // The single Bill row is passed as dr, so Val never touches the null param.
                bool iPrint = !IsZero(ValDouble(null, "BLAdvPmnt", billTable.Rows[0]));

                // if the bill has no advance payments check the pay off rows
                if( !iPrint )
                {
                    DataTable pmntsTable = param.ReportData.Tables["Pmnts"];
                    // Any Pmnts row with a nonzero BLTAmnt6 also counts as having advance
                    // payments; the loop stops at the first one.
                    foreach( DataRow arow in pmntsTable.Rows)
                        if (!IsZero(ValDouble(null, "BLTAmnt6", arow)))
                        {
                            iPrint = true;
                            break;
                        }
                }
                // in the if is always submitted the BillWithAdvPmnts region i.e. this if
                if (string.Compare(param.RegionName, "BillWithAdvPmnts", ignoreCase: true) == 0)
                    param.RegionIsVisible = iPrint;
                //in the else is always submitted the BillWithNoAdvPays region i.e. this else
                else
                    param.RegionIsVisible = !iPrint;
            }
            else if (string.Compare(param.RegionName, "Deductions", ignoreCase: true) == 0)
            {
                // the deductions that appear in this region are in the BillPrntDdctnsOnFstPageSS field
                // of the current bill
                DataTable billTable = param.ReportData.Tables["Bill"];

                // The region shows only when the first-page deduction amount is above zero.
                param.RegionIsVisible = !IsZero(Convert.ToDouble(billTable.Rows[0]["BillPrntDdctnsOnFstPageSS"]));
            }
            return null;
        }

        /// <summary>
        /// Ddctns lists deductions with Header on the first row and Total on the last. Deductions
        /// shows Item2 only when the last-page deduction amount is above zero, and Amnts always
        /// shows Item3.
        /// </summary>
        private object RegionBeforePrint_L07(
            ReportScriptParams param
        )
        {
            if (param.RegionCurDataRow != null)
            {
                string[] arr = new string[] { "", "", "", "", ""};
                // by default we set the rows to hidden
                SetRowsVisibility(param, false);

                if (string.Compare(param.RegionName, "Ddctns", ignoreCase: true) == 0)
                {
                    // DEDUCTIONS
                    arr[0] = "Item1";
                    if (param.RegionDataRowNo == 0)
                        arr[1] = "Header";
                    if (param.RegionDataRowNo == param.RegionDataRows.Length - 1)
                        arr[2] = "Total";
                }
                else if (string.Compare(param.RegionName, "Deductions", ignoreCase: true) == 0)
                {
                    // deductions that appear in this region are in the BillPrntDdctnsOnLstPageSS field
                    // of the current bill
                    DataTable billTable = param.ReportData.Tables["Bill"];
                    param.RegionIsVisible = !IsZero(Convert.ToDouble(billTable.Rows[0]["BillPrntDdctnsOnLstPageSS"]));

                    if( param.RegionIsVisible )
                        arr[0] = "Item2";

                }
                else if (string.Compare(param.RegionName, "Amnts", ignoreCase: true) == 0)
                {
                    // AMOUNTS
                    arr[0] = "Item3";
                }
                // set rows visibility
                SetRowsToVisible(param, arr);
            }
            

            return null;
        }

        /// <summary>
        /// Needs no current data row, because the row to show is named by a RowCode token in the
        /// current Excel row's comment text.
        /// </summary>
        private object RegionBeforePrint_L08(
            ReportScriptParams param
        )
        {
            // by default we set the rows to hidden
            SetRowsVisibility(param, false);

            string[] arr = new string[] { "", "", "" };

            // Go to legend items.
            // Flow tokens: <Row..Code=Legend;>
            arr[0] = ReadToken("RowCode", param.XlsCurRowComments);

            // set rows visibility
            SetRowsToVisible(param, arr);

            return null;
        }


        /// <summary>
        /// Dispatches on an exact, case-sensitive sheet code; any other sheet gets null with row
        /// visibility untouched.
        /// </summary>
        public object RegionBeforePrint(
            ReportScriptParams param
        )
        {
            /*
             * Excel sheet name
             */ 
            if( param.SheetCode == "L01")
                return RegionBeforePrint_L01( param );
            if (param.SheetCode == "L02")
                return RegionBeforePrint_L02(param);
            if (param.SheetCode == "L03")
                return RegionBeforePrint_L03(param);
            if (param.SheetCode == "L04")
                return RegionBeforePrint_L04(param);
            if (param.SheetCode == "L07")
                return RegionBeforePrint_L07(param);
            if (param.SheetCode == "L08")
                return RegionBeforePrint_L08(param);

            return null;
        }
        #endregion

        #region Regions AfterPrint

        /// <summary>
        /// Adding the bill amount only after the row printed keeps m_TotPrevBills one row behind
        /// m_TotBills. Payoff rows are skipped here just as in the before-print branch, so the two
        /// totals stay in step.
        /// </summary>
        private object RegionAfterPrint_L02(
            ReportScriptParams param
        )
        {
            if( string.Compare(param.RegionName, "RGN1", ignoreCase: true) == 0 && IsZero(ValDouble(param, "BLTAmnt6")) )
                m_TotPrevBills = m_TotPrevBills + ValDouble(param, "BLTAmnt1") + ValDouble(param, "BLTAmnt5");
            return null;
        }

        public object RegionAfterPrint(
            ReportScriptParams param
        )
        {
            if( param.SheetCode == "L02")
            {
                return RegionAfterPrint_L02( param );
            }

            return null;
        }

        #endregion

        #region GetVarValue
        /*
         * L05
         * */
        private object GetVarValue_L05( ReportScriptParams param )
        {
            // For BLTAmnt variables, a row with Pos 999 and a positive Bill.BLAdvPmnt returns that
            // amount for BLTAmnt1 and 0 for the other BLTAmnt columns. Every other row returns its
            // own column.
            if (param.RegionCurDataRow != null)
            {
                //GrntDate,RgstNo,BkNo,BkOfcName,BkOfc,BkNmbr,BkName,BLTAmnt1,BLTAmnt2,BLTAmnt3,BLTAmnt4,BLTAmnt5,BLTAmnt6,PayOffDiffau
                if (param.VarName.IndexOf("BLTAmnt") == 0)
                {
                    double lineVal = 0;
                    // AdvPmnt value is stored in Bill    table
                    if (ValInt(null, "Pos", param.RegionCurDataRow) == 999 && ValDouble(param, "Bill.BLAdvPmnt") > 0)
                    {
                        // Remove(0, 7) drops the "BLTAmnt" prefix to leave the column number, so
                        // BLTAmnt1 gives 1.
                        if (Convert.ToInt32(param.VarName.Remove(0, 7)) == 1)
                            lineVal = ValDouble(param, "Bill.BLAdvPmnt");
                    }
                    else
                        lineVal = ValDouble(null, param.VarName, dr: param.RegionCurDataRow );                    
                    return lineVal;
                }
            }
            // Other variable names, and regions without a current row, return null.
            return null;
        }

        #endregion

        /// <summary>
        /// L05 is handled by GetVarValue_L05. On other sheets the variable name selects a field
        /// filled by earlier region callbacks, or a sum from GrntsSums; an unknown name returns
        /// null.
        /// </summary>
        public object GetVarValue(ReportScriptParams param)
        {
            object val = null;
            if (param.SheetCode == "L05")
            {
                val = GetVarValue_L05( param );
            }
            else
            {
                if (IsVar(param, "ContractGEOEPcntg"))
                    val = m_ContractGEOEPcntg;
                else if (IsVar(param, "DiscountPcntg"))
                {
                    // The current row's WPDiscountPcntg wins. The contract value from the A133 row
                    // is used when that is zero, missing, or there is no row.
                    double dscntPcntg = 0;
                    if (param.RegionCurDataRow != null)
                        dscntPcntg = ValDouble(param, "WPDiscountPcntg");
                    if (IsZero(dscntPcntg))
                        val = m_ContractDiscountPcntg;
                    else
                        val = dscntPcntg;
                }
                else if (IsVar(param, "GrntTypeDescr"))
                    val = m_GrntDescr;
                else if (IsVar(param, "TotRequiredGrnts"))
                {
                    // Reads the single GrntsSums row. When the guarantee is covered from KE the
                    // stored AdvPmntsGrntOnKE is returned; otherwise TotAdvPmnts - TotPayOff +
                    // AdvPmntsGrntInterest, for example 1000 - 400 + 20 = 620.
                    DataTable dataTable = param.ReportData.Tables["GrntsSums"];
                    if (dataTable != null)
                    {
                        if (ValBool(param, "GrntsSums.CoverAdvPmntGrntFromKE"))
                            val = ValDouble(param, "GrntsSums.AdvPmntsGrntOnKE");
                        else
                            val = ValDouble(param, "GrntsSums.TotAdvPmnts") - ValDouble(param, "GrntsSums.TotPayOff") + ValDouble(param, "GrntsSums.AdvPmntsGrntInterest");
                    }
                }
                else if (IsVar(param, "TotPrevBills"))
                    val = m_TotPrevBills;
                else if (IsVar(param, "TotBills"))
                    val = m_TotBills;
                else if (IsVar(param, "ThisBill"))
                    val = m_ThisBill;
                else if (IsVar(param, "RemainPayOff"))
                    val = m_RemainPayOff;
            }
            return val;
        }

        /// <summary>
        /// Returns rows sorted by LnNo, or by ObjType then LnNo for L03 RGN1/RGN3, for the listed
        /// sheet and region pairs, and null otherwise. Null is also returned when the region's
        /// table is missing. The L03 ordering is what RegionBeforePrint_L03's group detection
        /// relies on.
        /// </summary>
        public object GetRowsToPrint(
            ReportScriptParams param
        )
        {
            DataRow[] dataRows = null;

            DataTable dataTable = param.ReportData.Tables[param.RegionTableName];
            if (dataTable != null)
            {
                if (param.SheetCode == "L01")
                {
                    if (string.Compare(dataTable.TableName, "WBS", StringComparison.InvariantCultureIgnoreCase) == 0)
                        dataRows = dataTable.Select("", "LnNo");
                }
                else if (param.SheetCode == "L02")
                {
                    if (string.Compare(param.RegionName, "RGN1") == 0)
                        dataRows = dataTable.Select("", "LnNo");
                }
                else if (param.SheetCode == "L03")
                {
                    if (string.Compare(param.RegionName, "RGN1") == 0 || string.Compare(param.RegionName, "RGN3") == 0)
                        dataRows = dataTable.Select("", "ObjType,LnNo");
                }
            }

            return dataRows;
        }
        
        #region Bookmark Project texts
	    /// <summary>
	    /// Replaces each " PMTexts.&lt;code&gt;" tag that a space follows with the trimmed text
	    /// GetText finds for &lt;code&gt;, or "(Not found)", keeping the leading space. For
	    /// example, "See PMTexts.T1 here" with T1 holding "X" gives "See X here". A tag with no
	    /// closing space ends the loop unchanged.
	    /// </summary>
	    private string PrepareTextBoxLine(ReportScriptParams param, string str)
	    {
            // the text tag has the pattern " PMTexts.<code>"
            // and must end with a space
            string ttPattern = " PMTexts.";
            // from now on the text is in str and the result is in str too
            // take in account that maybe there are more texts or incomplete string to substitute
            string sToSubstitute = str;
            while(true)
            {
                // get tag start pos
                int ptn_pos = sToSubstitute.IndexOf( ttPattern, StringComparison.InvariantCultureIgnoreCase);
                // exit if there are no texts to substitute
                // Rule : no text tag , no substitution
                if (ptn_pos == -1)
                    break;
                // step ahead of space
                ptn_pos++;
                // get tag end pos
                int tag_endPos = sToSubstitute.IndexOf(" ", ptn_pos + 1);
                // if no end tag then tag string is not found then no substitution
                if (tag_endPos == -1)
                    break;
                // tag string
                string ttag = sToSubstitute.Substring(ptn_pos, tag_endPos - ptn_pos);
                // remove the tag string from the source text
                sToSubstitute = sToSubstitute.Remove(ptn_pos, tag_endPos - ptn_pos);
                // remove the tag prefigum
                ttag = ttag.Remove(0, ttag.IndexOf(".") + 1);
                // get the variable name from the request
                // save this to leave the calling class to the original state
                //  GetText uses the var name to call what function to execute
                string saveText = param.VarName;
                // value to substitute , in multiline it contain the "\n" that must be cleared
                string txt = null;
                // GetText reads its lookup key from VarName, so the code is swapped in. The
                // finally block restores the original name even if GetText throws, because the
                // caller still needs it.
                try
                {
                    // set the variable name for the sgustitution of the PMText
                    param.VarName = ttag ;
                    // get the text from the PMTEXTS of the project
                    txt = GetText( param ) as string;
                }
                finally
                {
                    // restore the previous VarName
                    param.VarName = saveText;
                }
                // if the result is non empty then substitute the tag with the result
                if (!string.IsNullOrEmpty(txt))
                {
                    // Spaces and line breaks are trimmed so that the inserted text stays within
                    // the line.
                    txt = txt.Trim(new char[] { ' ', '\n', '\r' });
                    sToSubstitute = sToSubstitute.Insert(ptn_pos, txt);
                }
                else // print BookMark in a slightly different way
                    sToSubstitute = sToSubstitute.Insert(ptn_pos, "(Not found)");
            }
            return sToSubstitute;
	    }

	    /// <summary>
	    /// Loads the bytes as RTF into a RichTextBox to get plain-text lines, expands tags in each
	    /// line and joins the results with "\n". Null or empty input gives "".
	    /// </summary>
	    private string StrFromBytes(ReportScriptParams param, byte[] buf)
	    {
            if (buf == null || buf.Length == 0)
                return "";
            System.Windows.Forms.RichTextBox richTextBox = new System.Windows.Forms.RichTextBox();
            using (MemoryStream ms = new MemoryStream(buf))
                richTextBox.LoadFile(ms, System.Windows.Forms.RichTextBoxStreamType.RichText);
            string result = "";
            foreach( var line in richTextBox.Lines)
            {
                string strOut = PrepareTextBoxLine(param, line);
                if (strOut != null)
                    result = (result == "" ? strOut : result + "\n" + strOut);
            }
            richTextBox.Dispose();
            return result;
	    }

        /// <summary>
        /// Looks up the trimmed VarName as TxtCode in ProjectTexts; when the name starts with
        /// "&lt;#", its first two and last two characters are removed first. Only a single match
        /// whose TxtVal is a byte array yields text; anything else gives null. Quotes are doubled
        /// for the Select filter, and tags inside the found text are expanded by the same path.
        /// </summary>
        public object GetText(ReportScriptParams param)
        {
            string txt = param.VarName.Trim(new char[] { ' ', '\n', '\r' });
            if (!string.IsNullOrEmpty(txt))
            {
                if (txt.IndexOf("<#") == 0)
                {
                    txt = txt.Remove(0, 2);
                    txt = txt.Remove(txt.Length - 2, 2);
                }
                DataTable pmTextTable = param.ReportData.Tables["ProjectTexts"];
                DataRow[] arr = pmTextTable.Select(string.Format("TxtCode = '{0}'", txt.Replace("'", "''")));
                if (arr.Length == 1)
                {
                    Object textVal = arr[0]["TxtVal"];
                    if (textVal != DBNull.Value && textVal is byte[])
                        return StrFromBytes(param, textVal as byte[] );
                }
            }
            return null;
        }
        #endregion

    }
}
