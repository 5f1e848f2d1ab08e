/*
 * Plain data holders filled from the JSON request of the Excel-to-XML conversion. ExcelConvertData
 * pairs one options object with a list of per-sheet ranges. Any field the JSON leaves out keeps
 * the value its constructor sets.
 */
using System;
using System.Collections.Generic;

namespace Dalveren.WGear.OfficeExcel {
    class ExcelConvertOptions {
        public string fileName;
        public bool showDialog;
        public string dialogFilter;
        public bool selectSheet;

        /// <summary>
        /// Defaults: no file name, no dialog, an .xlsx-only dialog filter, and every sheet
        /// converted instead of only the listed ones.
        /// </summary>
        internal ExcelConvertOptions() {
            fileName = String.Empty;
            showDialog = false;
            dialogFilter = "Excel documents (*.xlsx)|*.xlsx";
            selectSheet = false;
        }
    }

    class ExcelConvertSheetInfo {
        public string sheetName;
        public int startRow;
        public int endRow;
        public int startColumn;
        public int endColumn;

        /// <summary>
        /// Starts at row and column 0, with both end values at -1. How those values bound the read
        /// is decided by the worksheet reader that receives this object.
        /// </summary>
        internal ExcelConvertSheetInfo() {
            sheetName = String.Empty;
            startRow = 0;
            endRow = -1;
            startColumn = 0;
            endColumn = -1;
        }
    }

    class ExcelConvertData {
        public ExcelConvertOptions options;
        public List<ExcelConvertSheetInfo> sheets;

        /// <summary>
        /// Both members start null, so a JSON body without "options" or "sheets" leaves them null.
        /// Code that reads options.fileName or loops over sheets then throws.
        /// </summary>
        internal ExcelConvertData() {
            options = null;
            sheets = null;
        }
    }
}
