/*
 * Plain data holders for spreadsheet content: a named table tied to a sheet with a row filter and
 * a row cursor, a cell addressed by sheet, row and column, named regions with row bounds and a
 * column count, region actions bound to a cell, and rows with a hidden flag. Two delegates set
 * callback shapes: one takes a CellValueInfo, the other returns string data for an untyped
 * parameter. Constructors here only store their arguments or set defaults.
 */
using System;
using System.Windows.Forms;
using FlexCel.Core;
using ScriptingEngine;
using System.Data.Odbc;

namespace tellaRo {
    public class xlsSheetTable {
        public string TableName { get; set; }
        public string SheetCode { get; set; }
        public int SheetId { get; set; }
        public string RowsFilter { get; set; }
        /// <summary>
        /// Row cursor, set to 0 by the constructor.
        /// </summary>
        public int CurRow { get; set; }

        public xlsSheetTable(string tableName, string sheetCode, int sheetId, string rowsFilter) {
            TableName = tableName;
            SheetCode = sheetCode;
            SheetId = sheetId;
            RowsFilter = rowsFilter;
            CurRow = 0;
        }
    }

    public class XlsCell {
        public int SheetId { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        /// <summary>
        /// Typed as object, so any value type is boxed here.
        /// </summary>
        public object Value { get; set; }

        public XlsCell(int sheetId, int row, int col, object val) {
            SheetId = sheetId;
            Row = row;
            Col = col;
            Value = val;
        }
    }

    /// <summary>
    /// cvtNone is 0, so it is the value a field of this enum takes by default.
    /// </summary>
    public enum CellValueType { cvtNone, cvtImage };

    public delegate void OnGetCellValue(CellValueInfo cvInfo);

    public class xlsRegionAction {
        public string RgnName { get; set; }
        public string Action { get; set; }
        public XlsCell Cell { get; set; }

        public xlsRegionAction(string rgnName, string action, XlsCell cell) {
            RgnName = rgnName;
            Action = action;
            Cell = cell;
        }
    }

    public class xlsRegion {
        public string Name { get; set; }
        public int FirstRow { get; set; }
        public int LastRow { get; set; }
        public int ColumnsNo { get; set; }

        /// <summary>
        /// Leaves Name null and the row and column counts at 0 until set.
        /// </summary>
        public xlsRegion() {}
    }

    public class XlsRow {
        public XlsRow(string code) {
            Code = code;
            // New rows start visible.
            IsHidden = false;
        }

        public string Code { get; set; }
        public bool IsHidden { get; set; }
  }
}

namespace ScriptingEngine {
    public delegate string GetData(object methodParams);
}
