/*
 * Holds the settings for one cell: display format, NPOI cell style, data type, column order and
 * id, request info and a date format.
 */
using NPOI.SS.UserModel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// 셀 구조에 대한 내부 클래스.
    /// </summary>
    internal class CellInfo
    {
        internal string DisplayFormat = string.Empty;
        internal ICellStyle CellStyle;
        internal DataType DataType;

        internal int ColOrder = -1;
        internal string col_id = string.Empty;

        internal RequestInfo RequestInfo;

        internal string excelDateFormat;
    }
}
