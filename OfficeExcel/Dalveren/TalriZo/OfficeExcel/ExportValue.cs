/*
 * Holds shared export defaults: the header, subtotal and footer colors and the font size that
 * ExcelExportOptions copies into its fields when constructed, plus Excel number, date and text
 * format strings.
 */
using NPOI.HSSF.Util;
using StringDecryptor = OfficeExcel.StringDecryptor;

namespace Dalveren.TalriZo.OfficeExcel
{
    class ExportValue
    {
        public ExportValue()
        {

        }

        /// <summary>
        /// These colors are mutable static fields, so a change affects only ExcelExportOptions
        /// instances created afterwards.
        /// </summary>
        internal static string HeaderColor = StringDecryptor.D("");
        internal static string SubtotalColor = StringDecryptor.D("");
        internal static string FooterColor = StringDecryptor.D("");

        internal const int DefaultFontSize = 11;
        internal const string DefaultNumberFormat = "0_ ";
        internal const string GeneralFormat = "General";
        internal const string TextFormat = "text";
        internal const string DefaultDateFormat = "yyyy/mm/dd";
    }
}
