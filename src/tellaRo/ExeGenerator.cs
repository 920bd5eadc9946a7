using System.Linq;
using System.Collections.Generic;
using System.Data;

using FlexCel.Core;
using FlexCel.XlsAdapter;

using ILStandardLIB;
using ILVSLib;
using ScriptingEngine;


/*
 * rel 6.2.018
 * 
 * - Building ReportScriptParams object using static information, visible by all the regions.
 * the information carred by the ReportScriptPars at every region is the ScriptData object.
 * The formulas are implemented all in C#.
 */ 
namespace tellaRo
{
    /*
     * CellValueInfo holds information to set the value of an Excel cell
     * The value of the cell can be
     *  - the value of a table column
     *  - the value of a variable
     *  - return value of a formula
     */
    public class CellValueInfo
    {
        //row of the DB table ( set only if the value of the cell comes from DB )
        public DataRow TableRow { get; set; }
        // cell value
        public object value { get; set; }

        // cell data type ( Fixed value , from DB table column , from variable, from formula )
        public CellValueType CellValueType { get; set; }
        // width and height in pixels of the picture to insert
        public int HeightInPixels { get; set; }
        public int WidthInPixels { get; set; }
        public CellValueInfo() {}
    }

    /// <summary>
    /// Parameter object passed to every script call; the data set and template rows stay shared
    /// while region fields and the row index are reset as each region is printed.
    /// </summary>
    public class ReportScriptParams 
    {
        #region Static region data

        // Report data tables
        public DataSet ReportData { get; set; }

        // Name of the sheet being printed
        public string SheetCode { get; set; }

        // Name and table of the region being printed
        public string RegionName { get; set; }
        public string RegionTableName { get; set; }
        public string RegionReferenceSheetCode { get; set; }
        // Data rows of the region data table
        public DataRow[] RegionDataRows { get; set; }

        /// <summary>
        /// Written by region scripts (see the L04 and L07 handlers) to show or drop the whole
        /// region.
        /// </summary>
        public bool RegionIsVisible { get; set; }
        
        public bool RegionIsHidden { get; set; }

        #endregion

        #region dynamic region data in loop 

        // current row no. in DataSet
        public int RegionDataRowNo { get; set; }
        // current DataTable row
        public DataRow RegionCurDataRow
        {
            get
            {
                // Returns null before the first row (index -1), past the last row, or when the
                // region has no rows, so callers must null-check before reading columns.
                if( RegionDataRows != null && RegionDataRowNo >= 0 && RegionDataRowNo < RegionDataRows.Length)
                    return RegionDataRows[ RegionDataRowNo ];   
                return null;
            }
        }
        // current Excel Row comments
        public string XlsCurRowComments { get; set; }
        #endregion
        
        // the rows of the template
        public List<XlsRow> TemplateXlsRows { get; set; }

        // Variable requested by a value cell 
        public string VarName { get; set; }

        // The name of the cell in the sheet ( to make the debug easy )
        public string CellName { get; set; }

        /// <summary>
        /// The row index starts at -1 so RegionCurDataRow is null until the caller positions it on
        /// a row; names and comments start empty rather than null.
        /// </summary>
        public ReportScriptParams (DataSet data) 
        {
            ReportData = data;
            TemplateXlsRows = new List<XlsRow>();
            RegionDataRows = null;
            RegionDataRowNo = -1;
            RegionTableName = "";
            RegionReferenceSheetCode = "";
            XlsCurRowComments = "";
        }
    }
}
