namespace Dalveren.WGear.OfficeExcel
{
    internal class Constants
    {
        // OfficeExcel file extensions
        internal const string EXT_CSV = ".CSV";
        internal const string EXT_XLS = ".XLS";
        internal const string EXT_XLSX = ".XLSX";
        internal const string EXT_CELL = ".CELL";

        // grid xml items' value
        internal const string DECIMAL = "decimal";
        internal const string DECIMAL_AUTO = "auto";

        // directories
        internal const string DownloadDir = "Downloads";

        // result data tag

        internal const string RESULT = "result";
        internal const string MESSAGE = "message";
        internal const string PATH = "path";
        internal const string SIZE = "size";

        // encoding
        internal const string CSVDefaultEncoding = "UTF-8";

        // import options (json) keys
        internal const string ExcelImport_NoDialog = "noDialog";
        internal const string ExcelImport_Path = "path";

        internal const string BOLD = "bold";

        internal const string DefaultMacroSheetName = "data";

        internal const string Reg_VBAWarnings = "VBAWarnings";
        internal const string Reg_ExcelSecurity = @"Software\Microsoft\Office\{0}\Excel\Security";
    }
}
