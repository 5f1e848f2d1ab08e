using System.Collections.Generic;
using NPOI.SS.UserModel;

namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// grid json 셀의 값 형식.
    /// </summary>
    internal enum JsonCellType
    {
        None,
        General,
        Text,
        Number,
        Date,
        Fomula
    }

    /// <summary>
    /// grid json 셀의 스타일.
    /// </summary>
    internal class JsonCellStyle
    {
        public bool wrapText;
        public string borderLine;
        public string borderLeft;
        public string borderRight;
        public string borderTop;
        public string borderBottom;
        public string borderColor;
        public string borderLeftColor;
        public string borderRightColor;
        public string borderTopColor;
        public string borderBottomColor;
        public string dataFormat;
        public string alignment;
        public string verticalAlignment;
        public string backgroundColor;
        public string fontName;
        public int fontSize;
        public string fontColor;
        public bool isItalic;
        public bool isBold;
        public FontUnderlineType fontUnderline;
    }

    /// <summary>
    /// 이름으로 공유하는 스타일(styles).
    /// </summary>
    internal class JsonStyleInfo : JsonCellStyle
    {
        public JsonCellType cellType;
    }

    /// <summary>
    /// grid json 셀 하나.
    /// </summary>
    internal class JsonCellInfo
    {
        public int row;
        public int col;
        public int rowSpan = 1;
        public int colSpan = 1;
        public string value;
        public JsonCellType cellType;
        public JsonCellStyle style;
        public string styleName;
    }

    internal class JsonExcelExportOption
    {
        public string fileName;
        public bool showDialog;
        public string dialogFilter;
        public bool openFile;
        public string sheetName;
        public string templateFileName;
    }

    /// <summary>
    /// ExportFromJson에 입력되는 grid json.
    /// </summary>
    internal class JsonExcelExportData
    {
        public JsonExcelExportOption options;
        public Dictionary<string, JsonStyleInfo> styles;
        public List<JsonCellInfo> cells;

        internal void Initialize()
        {
            if (options == null)
            {
                options = new JsonExcelExportOption();
            }
            if (string.IsNullOrEmpty(options.fileName))
            {
                options.fileName = "export.xlsx";
            }
            if (string.IsNullOrEmpty(options.dialogFilter))
            {
                options.dialogFilter = "Excel (*.xlsx)|*.xlsx|Excel 97 - 2003 (*.xls)|*.xls";
            }
            if (string.IsNullOrEmpty(options.sheetName))
            {
                options.sheetName = "Sheet1";
            }
            if (styles == null)
            {
                styles = new Dictionary<string, JsonStyleInfo>();
            }
            if (cells == null)
            {
                cells = new List<JsonCellInfo>();
            }
        }
    }
}
