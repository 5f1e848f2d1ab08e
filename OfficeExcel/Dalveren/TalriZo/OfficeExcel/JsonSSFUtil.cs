/*
 * Turns JSON-described cell values and style requests into NPOI cell contents and ICellStyle
 * objects, for both .xlsx (XSSF) and .xls (HSSF) workbooks. TrySetCellValue writes a value
 * according to its JsonCellType and attaches a number format. It does so through a per-workbook
 * cache of cloned styles, keyed by the original style index and the format index. UpdateCellStyle
 * first checks whether the cell's current style already satisfies the request, then scans every
 * workbook style with IsMatchCellStyle, and only when none matches does it clone the original and
 * apply the request with TrySetCellStyle. Properties the JSON leaves out are taken from the
 * original style both when matching and when cloning, so a later identical request can match the
 * style made earlier. Colours arrive as HTML strings; XSSF styles compare and store raw RGB bytes,
 * while HSSF styles map them to palette indexes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel.Helpers;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel.Charts;
using NPOI.POIFS.FileSystem;
using NPOI.HSSF.Util;
using Dalveren.WGear.OfficeExcel;

namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// Every member is static, and the only state is the FormatStyles cache, which is keyed by
    /// workbook so cloned styles are never shared between workbooks.
    /// </summary>
    class JsonSSFUtil
    {
        // 워크북마다, 셀 스타일에 형식만 바꿔 만든 스타일 ("스타일 index:형식" 키)
        private static readonly ConditionalWeakTable<IWorkbook, Dictionary<string, ICellStyle>> FormatStyles = new ConditionalWeakTable<IWorkbook, Dictionary<string, ICellStyle>>();

        /// <summary>
        /// Writes value into cell according to type and then, if value is not empty, attaches a
        /// number format. dataFormat is a local copy. General, Text, Date and any unlisted type
        /// clear it, so no format is applied. Number falls back to "#,##0.00" when no format is
        /// given. None and Fomula keep the caller's format. The method returns true on every path,
        /// and exceptions from NPOI or from parsing are not caught here.
        /// </summary>
        internal static bool TrySetCellValue(string value, JsonCellType type, string dataFormat, IWorkbook workBook, ref ICell cell)
        {
            switch (type)
            {
                // Unlisted types behave like General and Text: a non-empty value is stored as a
                // string and any requested format is dropped.
                default:
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            cell.SetCellValue(value);
                            dataFormat = "";
                        }
                    }
                    break;
                case JsonCellType.None:
                    {
                        // Keep the existing Cell type
                        if (!string.IsNullOrEmpty(value))
                        {
                            // A numeric cell stays numeric only if the text parses as a double.
                            // For example, "12.5" under a culture that uses '.' as the decimal
                            // point stores 12.5, while "abc" is stored as a string value instead.
                            if (cell.CellType == CellType.Numeric)
                            {
                                if (NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator.Equals(""))
                                {
                                    int pointIndex = value.IndexOf('.');
                                    StringBuilder builder = new StringBuilder(value.Replace("", ""));
                                    if (pointIndex >= 0)
                                        builder[pointIndex] = ',';
                                    value = builder.ToString();
                                }

                                double doubleValue = 0;
                                if (double.TryParse(value, out doubleValue))
                                    cell.SetCellValue(doubleValue);
                                else
                                    cell.SetCellValue(value);
                            }
                            else
                            {
                                // Any other existing cell type receives the text as a string.
                                cell.SetCellValue(value);
                            }
                        }
                    }
                    break;
                case JsonCellType.General:
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            cell.SetCellValue(value);
                            dataFormat = "";
                        }
                    }
                    break;
                case JsonCellType.Text:
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            cell.SetCellValue(value);
                            dataFormat = "";
                        }
                    }
                    break;
                // Number always writes something: an empty value becomes 0, and text that does not
                // parse is kept as a string rather than dropped.
                case JsonCellType.Number:
                    {
                        if (NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator.Equals(""))
                        {
                            int pointIndex = value.IndexOf('.');
                            StringBuilder builder = new StringBuilder(value.Replace("", ""));
                            if (pointIndex >= 0)
                                builder[pointIndex] = ',';
                            value = builder.ToString();
                        }

                        // double.TryParse uses the current culture, so the same text can parse
                        // differently on machines with different regional settings.
                        double doubleValue = 0;
                        if (double.TryParse(value, out doubleValue))
                        {
                            cell.SetCellValue(doubleValue);
                        }
                        else if (string.IsNullOrEmpty(value))
                        {
                            cell.SetCellValue(0d);
                        }
                        else
                        {
                            cell.SetCellValue(value);
                        }

                        // The default format shows thousands separators and two decimals, so
                        // 1234.5 displays as 1,234.50 in an en-US style locale.
                        if (string.IsNullOrEmpty(dataFormat))
                            dataFormat = "#,##0.00";
                    }
                    break;
                // Dates are stored as the raw string, not as a date serial number, and no date
                // format is attached.
                case JsonCellType.Date:
                    {
                        cell.SetCellValue(value);
                        dataFormat = "";
                    }
                    break;
                // The value is handed to NPOI as formula text, and any dataFormat supplied by the
                // caller is kept and applied below.
                case JsonCellType.Fomula:
                    {
                        cell.SetCellFormula(value);
                    }
                    break;
            }

            // An empty value leaves the cell's style untouched, so absent JSON values never create
            // styles.
            if (string.IsNullOrEmpty(value))
            {
                return true; // Keep the existing value
            }
            else
            {
                // A cell without a style gets a fresh workbook style, so the format step below has
                // something to compare and clone from.
                if (cell.CellStyle == null)
                    cell.CellStyle = workBook.CreateCellStyle();

                if (!string.IsNullOrEmpty(dataFormat))
                {
                    // 스타일은 다른 셀과 공유될 수 있으므로 바꾸지 않고, 형식만 다른 스타일을 이 셀에 쓴다.
                    short format = workBook.CreateDataFormat().GetFormat(dataFormat);
                    // Skipping when the format already matches avoids creating cloned styles for
                    // cells that are already correct.
                    if (cell.CellStyle.DataFormat != format)
                    {
                        Dictionary<string, ICellStyle> formatStyles = FormatStyles.GetOrCreateValue(workBook);
                        // For example, style index 5 with format index 164 gives the key "5:164".
                        // Every later cell that uses style 5 and needs format 164 is pointed at
                        // that same clone instead of getting a new style.
                        string key = cell.CellStyle.Index + ":" + format;
                        if (!formatStyles.ContainsKey(key))
                        {
                            // The clone is registered in the workbook, so the workbook's style
                            // count grows by one for each new key.
                            ICellStyle formatStyle = workBook.CreateCellStyle();
                            formatStyle.CloneStyleFrom(cell.CellStyle);
                            formatStyle.DataFormat = format;
                            formatStyles.Add(key, formatStyle);
                        }
                        cell.CellStyle = formatStyles[key];
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Converts the cell's stored type with SetCellType and may write a format code straight
        /// onto the cell's current style object. This differs from TrySetCellValue, which clones
        /// the style, so every cell sharing that style object sees the new format. A format is
        /// applied only for Fomula, for None, and for Number when the caller passes one; Text,
        /// Date, General and unlisted types clear it. Any exception is written to the console and
        /// swallowed, so the result is always true.
        /// </summary>
        internal static bool TrySetCellType(JsonCellType type, string dataFormat, IWorkbook workBook, ref ICell cell)
        {
            try
            {
                switch (type)
                {
                    case JsonCellType.Text:
                        {
                            cell.SetCellType(CellType.String);
                            dataFormat = "";
                        }
                        break;
                    case JsonCellType.Number:
                        {
                            cell.SetCellType(CellType.Numeric);
                            if (string.IsNullOrEmpty(dataFormat))
                                dataFormat = "";
                        }
                        break;
                    // Date and General leave the stored cell type as it is and only drop the
                    // format.
                    case JsonCellType.Date:
                        {
                            dataFormat = "";
                        }
                        break;
                    case JsonCellType.General:
                        {
                            dataFormat = "";
                        }
                        break;
                    case JsonCellType.Fomula:
                        {
                            cell.SetCellType(CellType.Formula);
                        }
                        break;
                    // None keeps both the cell type and the caller's format.
                    case JsonCellType.None:
                        break;
                    default:
                        {
                            dataFormat = "";
                        }
                        break;
                }

                if (!string.IsNullOrEmpty(dataFormat))
                    cell.CellStyle.DataFormat = workBook.CreateDataFormat().GetFormat(dataFormat);
            }
            catch (Exception e)
            {
                // Errors go to standard output here, while the other methods in this class log to
                // standard error.
                Console.WriteLine("### OfficeExcel.JsonSSFUtil.TrySetCellType(), ERROR [" + e.Message + "]");
            }

            return true;
        }

        /// <summary>
        /// Returns true for every type. The assignments change only the local dataFormat parameter,
        /// so neither the cell nor the workbook is touched.
        /// </summary>
        internal static bool TrySetDataFormat(string value, JsonCellType type, string dataFormat, IWorkbook workBook, ref ICell cell)
        {
            switch (type)
            {
                default:
                    {
                        dataFormat = "";
                    }
                    break;
                case JsonCellType.General:
                    {
                        dataFormat = "";
                    }
                    break;
                case JsonCellType.Text:
                    {
                        dataFormat = "";
                    }
                    break;
                case JsonCellType.Number:
                    {
                        dataFormat = "";
                    }
                    break;
                case JsonCellType.Date:
                    {
                        dataFormat = "";
                    }
                    break;
                case JsonCellType.Fomula:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Builds a brand-new style from the workbook's defaults rather than from any existing cell
        /// style, so properties the JSON omits take default values. Each call adds a style to the
        /// workbook even when an identical one already exists; UpdateCellStyle is the path that
        /// reuses styles.
        /// </summary>
        internal static ICellStyle GetCellStyle(JsonCellInfo cellInfo, ref IWorkbook workBook)
        {
            if (cellInfo.style == null)
                return null;

            ICellStyle cellStyle = workBook.CreateCellStyle();
            TrySetCellStyle(cellInfo.style, cellInfo.cellType, ref cellStyle, ref workBook);
            return cellStyle;
        }

        /// <summary>
        /// Resolves the style a cell should end up with in three steps of increasing cost. It keeps
        /// the original if it already satisfies the request, otherwise reuses the first workbook
        /// style that does, and otherwise clones the original and applies the request. In the first
        /// check orgCellStyle is passed as both the baseline and the candidate, so unspecified
        /// properties compare equal to themselves and only the requested ones decide the result. A
        /// null cellInfo or style returns the original unchanged.
        /// </summary>
        internal static ICellStyle UpdateCellStyle(JsonCellInfo cellInfo, ICellStyle orgCellStyle, ref IWorkbook workBook)
        {
            if (cellInfo == null || cellInfo.style == null)
                return orgCellStyle;
            else if (IsMatchCellStyle(cellInfo.style, cellInfo.cellType, orgCellStyle, orgCellStyle, workBook))
                return orgCellStyle; // 업데이트 할 필요 없다

            ICellStyle existCellStyle = null; // 현재 워크북에 있는 ICellStyle

            // 현재 셀의 스타일과 다를 경우만 변경한다
            if (TryFindMatchingCellStyle(cellInfo.style, cellInfo.cellType, orgCellStyle, workBook, ref existCellStyle))
            {
                return existCellStyle;
            }
            else
            {
                // Cloning first keeps every property the JSON leaves out, and TrySetCellStyle then
                // overwrites only the requested ones. The new style stays in the workbook, where
                // TryFindMatchingCellStyle can find it on a later call.
                ICellStyle newCellStyle = workBook.CreateCellStyle();
                newCellStyle.CloneStyleFrom(orgCellStyle);
                TrySetCellStyle(cellInfo.style, cellInfo.cellType, ref newCellStyle, ref workBook);
                return newCellStyle;
            }
        }

        /// <summary>
        /// Works like the JsonCellInfo overload, except that the cell type driving the default
        /// alignment comes from the style info itself; styleInfo is passed wherever a JsonCellStyle
        /// is expected.
        /// </summary>
        internal static ICellStyle GetCellStyle(JsonStyleInfo styleInfo, ref IWorkbook workBook)
        {
            if (styleInfo == null)
                return null;

            ICellStyle cellStyle = workBook.CreateCellStyle();
            TrySetCellStyle(styleInfo, styleInfo.cellType, ref cellStyle, ref workBook);
            return cellStyle;
        }

        /// <summary>
        /// Mirrors the JsonCellInfo overload step for step, taking the cell type from styleInfo;
        /// only a null styleInfo is short-circuited.
        /// </summary>
        internal static ICellStyle UpdateCellStyle(JsonStyleInfo styleInfo, ICellStyle orgCellStyle, ref IWorkbook workBook)
        {
            if (styleInfo == null)
                return orgCellStyle;
            else if (IsMatchCellStyle(styleInfo, styleInfo.cellType, orgCellStyle, orgCellStyle, workBook))
                return orgCellStyle; // 업데이트 할 필요 없다

            ICellStyle existCellStyle = null; // 현재 워크북에 있는 ICellStyle

            // 현재 셀의 스타일과 다를 경우만 변경한다

            if (TryFindMatchingCellStyle(styleInfo, styleInfo.cellType, orgCellStyle, workBook, ref existCellStyle))
            {
                return existCellStyle;
            }
            else
            {
                ICellStyle newCellStyle = workBook.CreateCellStyle();
                newCellStyle.CloneStyleFrom(orgCellStyle);
                TrySetCellStyle(styleInfo, styleInfo.cellType, ref newCellStyle, ref workBook);
                return newCellStyle;
            }
        }

        /// <summary>
        /// Scans every style index from 0 upward and returns the first match, so when several
        /// equivalent styles exist the lowest index wins. Each call costs one IsMatchCellStyle per
        /// workbook style, and each of those can include font and format lookups.
        /// </summary>
        private static bool TryFindMatchingCellStyle(JsonCellStyle style, JsonCellType cellType, ICellStyle orgCellStyle, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            int styleCount = workBook.NumCellStyles;
            for (short i = 0; i < styleCount; i++)
            {
                if (IsMatchCellStyle(style, cellType, orgCellStyle, workBook.GetCellStyleAt(i), workBook))
                {
                    cellStyle = workBook.GetCellStyleAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether cellStyle is exactly what applying style to orgCellStyle would produce.
        /// For each property the JSON leaves empty, cellStyle must equal orgCellStyle; for each
        /// property it sets, cellStyle must equal the parsed value. It returns false at the first
        /// difference found.
        /// </summary>
        private static bool IsMatchCellStyle(JsonCellStyle style, JsonCellType cellType,
            ICellStyle orgCellStyle, ICellStyle cellStyle, IWorkbook workBook)
        {
            // wrapText is a plain bool with no unset state, so it is compared directly and the
            // original's value never serves as the baseline.
            if (cellStyle.WrapText != style.wrapText)
                return false;

            BorderStyle borderStyle = BorderStyle.None;
            // A parseable borderLine applies to all four sides and overrides the per-side fields,
            // the same precedence TrySetCellStyle uses. Enum.TryParse ignores case here and also
            // accepts numeric strings.
            if (Enum.TryParse(style.borderLine, true, out borderStyle))
            {
                if (cellStyle.BorderLeft != borderStyle)
                    return false;
                if (cellStyle.BorderRight != borderStyle)
                    return false;
                if (cellStyle.BorderTop != borderStyle)
                    return false;
                if (cellStyle.BorderBottom != borderStyle)
                    return false;
            }
            else
            {
                // For the per-side fields, an empty value means keep the original side, so the
                // candidate must match orgCellStyle on that side.
                if (string.IsNullOrEmpty(style.borderLeft))
                {
                    if (orgCellStyle.BorderLeft != cellStyle.BorderLeft)
                        return false;
                }
                else
                {
                    BorderStyle bs = BorderStyle.None;
                    // A side name that does not parse leaves bs at the enum's default value, and
                    // that default is what the candidate is then compared with.
                    Enum.TryParse(style.borderLeft, true, out bs);
                    if (cellStyle.BorderLeft != bs)
                        return false;
                }
                if (string.IsNullOrEmpty(style.borderRight))
                {
                    if (orgCellStyle.BorderRight != cellStyle.BorderRight)
                        return false;
                }
                else
                {
                    BorderStyle bs = BorderStyle.None;
                    Enum.TryParse(style.borderRight, true, out bs);
                    if (cellStyle.BorderRight != bs)
                        return false;
                }
                if (string.IsNullOrEmpty(style.borderTop))
                {
                    if (orgCellStyle.BorderTop != cellStyle.BorderTop)
                        return false;
                }
                else
                {
                    BorderStyle bs = BorderStyle.None;
                    Enum.TryParse(style.borderTop, true, out bs);
                    if (cellStyle.BorderTop != bs)
                        return false;
                }
                if (string.IsNullOrEmpty(style.borderBottom))
                {
                    if (orgCellStyle.BorderBottom != cellStyle.BorderBottom)
                        return false;
                }
                else
                {
                    BorderStyle bs = BorderStyle.None;
                    Enum.TryParse(style.borderBottom, true, out bs);
                    if (cellStyle.BorderBottom != bs)
                        return false;
                }
            }

            // A per-side colour takes precedence over borderColor. When both are empty,
            // EqualsBorderColor accepts any colour, so border colours are never compared with the
            // original.
            if (!EqualsBorderColor(string.IsNullOrEmpty(style.borderLeftColor) ? style.borderColor : style.borderLeftColor, BorderSide.LEFT, cellStyle, workBook))
                return false;
            if (!EqualsBorderColor(string.IsNullOrEmpty(style.borderRightColor) ? style.borderColor : style.borderRightColor, BorderSide.RIGHT, cellStyle, workBook))
                return false;
            if (!EqualsBorderColor(string.IsNullOrEmpty(style.borderTopColor) ? style.borderColor : style.borderTopColor, BorderSide.TOP, cellStyle, workBook))
                return false;
            if (!EqualsBorderColor(string.IsNullOrEmpty(style.borderBottomColor) ? style.borderColor : style.borderBottomColor, BorderSide.BOTTOM, cellStyle, workBook))
                return false;

            // GetFormat returns the index for the format string, and NPOI adds the string to the
            // workbook's format table if it is not there yet, so matching alone can register new
            // formats.
            if (!string.IsNullOrEmpty(style.dataFormat))
            {
                if (cellStyle.DataFormat != workBook.CreateDataFormat().GetFormat(style.dataFormat))
                    return false;
            }
            else
            {
                if (orgCellStyle.DataFormat != cellStyle.DataFormat)
                    return false;
            }

            // Alignment is derived in the same order TrySetCellStyle applies it: the original
            // value, then Number to Right or Text to Left, then any explicit alignment. For
            // example, a Number cell with no alignment given must be right-aligned even if the
            // original was centred.
            HorizontalAlignment alignment = orgCellStyle.Alignment;
            if (cellType == JsonCellType.Number)
            {
                alignment = HorizontalAlignment.Right;
            }
            else if (cellType == JsonCellType.Text)
            {
                alignment = HorizontalAlignment.Left;
            }
            if (!string.IsNullOrEmpty(style.alignment))
            {
                Enum.TryParse(style.alignment, true, out alignment);
            }
            if (alignment != cellStyle.Alignment)
                return false;

            // Vertical alignment has no type-based default; only an explicit value replaces the
            // original's.
            VerticalAlignment vAlignment = orgCellStyle.VerticalAlignment;
            if (!string.IsNullOrEmpty(style.verticalAlignment))
            {
                Enum.TryParse(style.verticalAlignment, true, out vAlignment);
            }
            if (vAlignment != cellStyle.VerticalAlignment)
                return false;

            // Background colour is checked only when one is given, by comparing RGB against the
            // candidate's fill foreground colour.
            if (!EqualsBackgroundColor(style.backgroundColor, cellStyle.FillForegroundColorColor))
                return false;

            if (!EqualsFont(style, orgCellStyle, cellStyle, workBook))
                return false;

            return true;
        }

        /// <summary>
        /// Compares one side's border colour with an HTML colour string. An empty string counts as
        /// a match, and so does any style type other than XSSF or HSSF. XSSF compares the first
        /// three bytes of the stored RGB value. HSSF resolves the string to a palette index the
        /// same way TrySetBorderColor does and compares indexes. Any exception, including one from
        /// an unparseable colour string, is logged and reported as a mismatch, which makes
        /// UpdateCellStyle fall through to creating a new style.
        /// </summary>
        private static bool EqualsBorderColor(string color, BorderSide borderSide, ICellStyle cellStyle, IWorkbook workBook)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    System.Drawing.Color systemColor = System.Drawing.ColorTranslator.FromHtml(color);
                    // Dispatch is on the runtime type name, so only those exact class names are
                    // recognised.
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            {
                                byte[] rgb = (cellStyle as XSSFCellStyle).GetBorderColor(borderSide).RGB;
                                if (systemColor.R != rgb[0])
                                    return false;
                                if (systemColor.G != rgb[1])
                                    return false;
                                if (systemColor.B != rgb[2])
                                    return false;
                            }
                            break;
                        case "HSSFCellStyle":
                            {
                                // IndexedColors.ValueOf is tried first, so a string that names one
                                // of its colours maps straight to that index. Otherwise the RGB
                                // value from FromHtml is looked up in the workbook's custom
                                // palette, first exactly and then by nearest colour.
                                IndexedColors indexedColors = IndexedColors.ValueOf(color);
                                short colorValue = 0;
                                if (indexedColors == null)
                                {
                                    HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();
                                    HSSFColor originalColor = palette.FindColor(systemColor.R, systemColor.G, systemColor.B);
                                    if (originalColor == null) // If exact color not found in custom or base palette
                                    {
                                        originalColor = palette.FindSimilarColor(systemColor.R, systemColor.G, systemColor.B); // Find closest match
                                    }
                                    colorValue = originalColor.Indexed;
                                }
                                else
                                {
                                    colorValue = indexedColors.Index;
                                }

                                // Returns the comparison for the requested side directly; for any
                                // other side value the method falls through to return true.
                                switch (borderSide)
                                {
                                    case BorderSide.LEFT:
                                        {
                                            return cellStyle.LeftBorderColor == colorValue;
                                        }
                                    case BorderSide.RIGHT:
                                        {
                                            return cellStyle.RightBorderColor == colorValue;
                                        }
                                    case BorderSide.TOP:
                                        {
                                            return cellStyle.TopBorderColor == colorValue;
                                        }
                                    case BorderSide.BOTTOM:
                                        {
                                            return cellStyle.BottomBorderColor == colorValue;
                                        }
                                }
                            }
                            break;
                        default:
                            break;

                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }


        /// <summary>
        /// Compares the candidate style's font with the requested font settings. The original
        /// style's font, or workbook font 0 if the original has none, is the baseline for name and
        /// size. Italic, bold and underline have no unset state and are compared exactly, so a
        /// request without bold matches only non-bold fonts. If the candidate has no font, no
        /// comparison is made. Exceptions are logged and count as a mismatch.
        /// </summary>
        private static bool EqualsFont(JsonCellStyle style, ICellStyle orgCellStyle, ICellStyle cellStyle, IWorkbook workBook)
        {
            try
            {
                IFont orgFont = orgCellStyle.GetFont(workBook);
                if (orgFont == null)
                    orgFont = workBook.GetFontAt(0);

                IFont font = cellStyle.GetFont(workBook);
                if (font != null)
                {
                    if (string.IsNullOrEmpty(style.fontName))
                    {
                        if (font.FontName != orgFont.FontName)
                            return false;
                    }
                    else if (font.FontName != style.fontName)
                        return false;

                    // A positive fontSize is the target, while zero or a negative value means keep
                    // the original size. For example, fontSize 0 with an 11-point original font
                    // requires 11 points.
                    if (font.FontHeightInPoints != (style.fontSize > 0 ? style.fontSize : orgFont.FontHeightInPoints))
                        return false;
                    if (font.IsItalic != style.isItalic)
                        return false;
                    if (font.IsBold != style.isBold)
                        return false;

                    if (!string.IsNullOrEmpty(style.fontColor))
                    {
                        System.Drawing.Color systemColor = System.Drawing.ColorTranslator.FromHtml(style.fontColor);

                        // XSSF fonts compare stored RGB bytes, and HSSF fonts compare palette
                        // indexes resolved as in EqualsBorderColor.
                        switch (font.GetType().Name)
                        {
                            case "XSSFFont":
                                {
                                    XSSFColor xssFontColor = (font as XSSFFont).GetXSSFColor();
                                    if (xssFontColor.RGB[0] != systemColor.R
                                        || xssFontColor.RGB[1] != systemColor.G
                                        || xssFontColor.RGB[2] != systemColor.B)
                                    {
                                        return false;
                                    }
                                }
                                break;
                            case "HSSFFont":
                                {
                                    HSSFFont hssFont = font as HSSFFont;
                                    IndexedColors indexedColors = IndexedColors.ValueOf(style.fontColor);
                                    if (indexedColors == null)
                                    {
                                        HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();
                                        HSSFColor originalColor = palette.FindColor(systemColor.R, systemColor.G, systemColor.B);
                                        if (originalColor == null) // If exact color not found in custom or base palette
                                        {
                                            originalColor = palette.FindSimilarColor(systemColor.R, systemColor.G, systemColor.B); // Find closest match
                                        }
                                        if (hssFont.Color != originalColor.Indexed)
                                            return false;
                                    }
                                    else
                                    {
                                        if (hssFont.Color != indexedColors.Index)
                                            return false;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    if (font.Underline != style.fontUnderline)
                        return false;
                }

                if (!string.IsNullOrEmpty(style.fontColor))
                {
                    SSFUtil.TrySetFontColor(style.fontColor, workBook, ref font);
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }


        /// <summary>
        /// An empty colour matches anything. Otherwise the string is parsed with
        /// ColorTranslator.FromHtml, so "#FF0000" gives R 255, G 0 and B 0, and each byte must
        /// equal the matching one of the first three RGB bytes of icolor. Any failure, such as an
        /// unparseable string, is logged and treated as a mismatch.
        /// </summary>
        private static bool EqualsBackgroundColor(string color, IColor icolor)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    System.Drawing.Color systemColor = System.Drawing.ColorTranslator.FromHtml(color);
                    if (systemColor.R != icolor.RGB[0])
                        return false;
                    if (systemColor.G != icolor.RGB[1])
                        return false;
                    if (systemColor.B != icolor.RGB[2])
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Writes the requested settings onto cellStyle in place and leaves every property the JSON
        /// omits as it was, which is why UpdateCellStyle clones the original before calling it. It
        /// returns false only for a null style. Unparseable alignment or border names are logged
        /// and skipped.
        /// </summary>
        private static bool TrySetCellStyle(JsonCellStyle style, JsonCellType cellType, ref ICellStyle cellStyle, ref IWorkbook workBook)
        {
            if (style == null)
                return false;

            if (cellStyle == null)
                cellStyle = workBook.CreateCellStyle();

            // wrapText is always written, so a request without it turns wrapping off, even on a
            // cloned style that had wrapping on.
            cellStyle.WrapText = style.wrapText;

            // borderLine wins when it parses; the per-side values are used only when it is empty
            // or unparseable.
            if (!TrySetBorderLine(style.borderLine, ref cellStyle))
            {
                TrySetBorderLine(style.borderLeft, BorderSide.LEFT, ref cellStyle);
                TrySetBorderLine(style.borderRight, BorderSide.RIGHT, ref cellStyle);
                TrySetBorderLine(style.borderTop, BorderSide.TOP, ref cellStyle);
                TrySetBorderLine(style.borderBottom, BorderSide.BOTTOM, ref cellStyle);
            }

            // The shared colour is set before the per-side colours so that a specific side colour
            // overrides it; in the reverse order borderColor would overwrite them.
            if (!string.IsNullOrEmpty(style.borderColor))
            {
                TrySetBorderColor(style.borderColor, workBook, ref cellStyle);
            }
            if (!string.IsNullOrEmpty(style.borderLeftColor))
            {
                TrySetBorderColor(style.borderLeftColor, BorderSide.LEFT, workBook, ref cellStyle);
            }
            if (!string.IsNullOrEmpty(style.borderRightColor))
            {
                TrySetBorderColor(style.borderRightColor, BorderSide.RIGHT, workBook, ref cellStyle);
            }
            if (!string.IsNullOrEmpty(style.borderTopColor))
            {
                TrySetBorderColor(style.borderTopColor, BorderSide.TOP, workBook, ref cellStyle);
            }
            if (!string.IsNullOrEmpty(style.borderBottomColor))
            {
                TrySetBorderColor(style.borderBottomColor, BorderSide.BOTTOM, workBook, ref cellStyle);
            }

            // 숫자는 오른쪽 정렬
            if (cellType == JsonCellType.Number)
            {
                cellStyle.Alignment = HorizontalAlignment.Right;
            }
            else if (cellType == JsonCellType.Text)
            {
                cellStyle.Alignment = HorizontalAlignment.Left;
            }
            // An explicit alignment overrides the type default. An unparseable one is logged, and
            // the type default, or the existing alignment, stays in place.
            if (!string.IsNullOrEmpty(style.alignment))
            {
                HorizontalAlignment hAlignment = HorizontalAlignment.Left;
                if (Enum.TryParse(style.alignment, true, out hAlignment))
                {
                    cellStyle.Alignment = hAlignment;
                }
                else
                {
                    Console.Error.WriteLine("### OfficeExcel.JsonSSFUtil.TrySetCellStyle(), ERROR HorizontalAlignment = [{0}]", style.alignment);
                }
            }

            if (!string.IsNullOrEmpty(style.verticalAlignment))
            {
                // The style's vertical alignment changes only when parsing succeeds.
                VerticalAlignment vAlignment = VerticalAlignment.None;
                if (Enum.TryParse(style.verticalAlignment, true, out vAlignment))
                {
                    cellStyle.VerticalAlignment = vAlignment;
                }
                else
                {
                    Console.Error.WriteLine("### OfficeExcel.JsonSSFUtil.TrySetCellStyle(), ERROR VerticalAlignment = [{0}]", style.verticalAlignment);
                }
            }

            // The background colour is passed through even when it is empty; how an empty value is
            // handled lies in SSFUtil.TryFillForegroundColor.
            SSFUtil.TryFillForegroundColor(style.backgroundColor, workBook, ref cellStyle);

            // font starts as null, and TrySetFont supplies one only when a font property is
            // requested. If font is still null afterwards, the style keeps the font it already
            // had, for example the cloned original's.
            IFont font = null;
            TrySetFont(style, workBook, ref font);

            if (font != null)
            {
                cellStyle.SetFont(font);
            }

            return true;
        }

        /// <summary>
        /// Every requested property except colour calls SSFUtil.TryCreateFont on the same ref font
        /// before writing to it, and properties that are not requested are not written at all.
        /// Italic and bold are written together when either one is true, so asking only for bold
        /// also sets italic to false. An exception is logged and returns false, leaving font with
        /// whatever was written before the failure.
        /// </summary>
        private static bool TrySetFont(JsonCellStyle style, IWorkbook workBook, ref IFont font)
        {
            try
            {
                if (!string.IsNullOrEmpty(style.fontName))
                {
                    SSFUtil.TryCreateFont(workBook, ref font);
                    font.FontName = style.fontName;
                }

                if (style.fontSize > 0)
                {
                    SSFUtil.TryCreateFont(workBook, ref font);
                    font.FontHeightInPoints = style.fontSize;
                }

                if (!string.IsNullOrEmpty(style.fontColor))
                {
                    SSFUtil.TrySetFontColor(style.fontColor, workBook, ref font);
                }

                if (style.isItalic || style.isBold)
                {
                    SSFUtil.TryCreateFont(workBook, ref font);
                    font.IsItalic = style.isItalic;
                    font.IsBold = style.isBold;
                }

                // FontUnderlineType.None counts as not requested, so this method never explicitly
                // removes an underline.
                if (style.fontUnderline != FontUnderlineType.None)
                {
                    SSFUtil.TryCreateFont(workBook, ref font);
                    font.Underline = style.fontUnderline;
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Parses a border name case-insensitively and writes it to one side. It returns false for
        /// an empty or unparseable name, logging the unparseable case, and true otherwise, even
        /// when borderSide is none of the four handled sides.
        /// </summary>
        private static bool TrySetBorderLine(string borderLine, BorderSide borderSide, ref ICellStyle cellStyle)
        {
            if (string.IsNullOrEmpty(borderLine))
                return false;

            BorderStyle bs = BorderStyle.None;
            if (!Enum.TryParse(borderLine, true, out bs))
            {
                Console.Error.WriteLine("### OfficeExcel.JsonSSFUtil.TrySetBorderLine(), ERROR BorderStyle == [{0}], BorderSide == [{1}]", borderLine, borderSide);
                return false;
            }

            switch (borderSide)
            {
                case BorderSide.LEFT:
                    {
                        cellStyle.BorderLeft = bs;
                    }
                    break;
                case BorderSide.RIGHT:
                    {
                        cellStyle.BorderRight = bs;
                    }
                    break;
                case BorderSide.TOP:
                    {
                        cellStyle.BorderTop = bs;
                    }
                    break;
                case BorderSide.BOTTOM:
                    {
                        cellStyle.BorderBottom = bs;
                    }
                    break;
                default:
                    break;

            }

            return true;
        }

        /// <summary>
        /// Applies one border style to all four sides. The false result for an empty or unparseable
        /// name is what tells TrySetCellStyle to fall back to the per-side fields.
        /// </summary>
        private static bool TrySetBorderLine(string borderLine, ref ICellStyle cellStyle)
        {
            if (string.IsNullOrEmpty(borderLine))
                return false;

            BorderStyle bs = BorderStyle.None;
            if (!Enum.TryParse(borderLine, true, out bs))
            {
                Console.Error.WriteLine("### OfficeExcel.JsonSSFUtil.TrySetBorderLine(), ERROR BorderStyle == [{0}]", borderLine);
                return false;
            }

            cellStyle.BorderLeft = bs;
            cellStyle.BorderRight = bs;
            cellStyle.BorderTop = bs;
            cellStyle.BorderBottom = bs;

            return true;
        }


        /// <summary>
        /// Sets one side's border colour from an HTML colour string. XSSF styles get the parsed RGB
        /// bytes, so "#008000" becomes {0, 128, 0}. HSSF styles get a palette index, taken from
        /// IndexedColors by name or else from the workbook's custom palette by exact and then
        /// nearest RGB match. It returns true only when a colour was given and the style is one of
        /// these two types; an empty string, another style type or any exception returns false.
        /// </summary>
        private static bool TrySetBorderColor(string color, BorderSide borderSide, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    System.Drawing.Color systemColor = System.Drawing.ColorTranslator.FromHtml(color);
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            {
                                (cellStyle as XSSFCellStyle).SetBorderColor(borderSide,
                                    new XSSFColor(new byte[] { systemColor.R, systemColor.G, systemColor.B }));
                            }
                            break;
                        case "HSSFCellStyle":
                            {
                                IndexedColors indexedColors = IndexedColors.ValueOf(color);
                                short colorValue = 0;
                                if (indexedColors == null)
                                {
                                    // HSSF colours are indexes into the workbook's palette, which
                                    // is why the workbook itself is needed for this lookup.
                                    HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();
                                    HSSFColor originalColor = palette.FindColor(systemColor.R, systemColor.G, systemColor.B);
                                    if (originalColor == null) // If exact color not found in custom or base palette
                                    {
                                        originalColor = palette.FindSimilarColor(systemColor.R, systemColor.G, systemColor.B); // Find closest match
                                    }
                                    colorValue = originalColor.Indexed;
                                }
                                else
                                {
                                    colorValue = indexedColors.Index;
                                }

                                switch (borderSide)
                                {
                                    case BorderSide.LEFT:
                                        {
                                            cellStyle.LeftBorderColor = colorValue;
                                        }
                                        break;
                                    case BorderSide.RIGHT:
                                        {
                                            cellStyle.RightBorderColor = colorValue;
                                        }
                                        break;
                                    case BorderSide.TOP:
                                        {
                                            cellStyle.TopBorderColor = colorValue;
                                        }
                                        break;
                                    case BorderSide.BOTTOM:
                                        {
                                            cellStyle.BottomBorderColor = colorValue;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                        default:
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Uses the same colour resolution as the per-side overload but applies it to all four
        /// sides at once. TrySetCellStyle calls it before the per-side colours so that those can
        /// override it.
        /// </summary>
        private static bool TrySetBorderColor(string color, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    System.Drawing.Color systemColor = System.Drawing.ColorTranslator.FromHtml(color);
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            {
                                XSSFCellStyle style = (cellStyle as XSSFCellStyle);
                                XSSFColor bc = new XSSFColor(new byte[] { systemColor.R, systemColor.G, systemColor.B });
                                style.SetBorderColor(BorderSide.LEFT, bc);
                                style.SetBorderColor(BorderSide.RIGHT, bc);
                                style.SetBorderColor(BorderSide.TOP, bc);
                                style.SetBorderColor(BorderSide.BOTTOM, bc);
                            }
                            break;
                        case "HSSFCellStyle":
                            {
                                IndexedColors indexedColors = IndexedColors.ValueOf(color);
                                short colorValue = 0;
                                if (indexedColors == null)
                                {
                                    HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();
                                    HSSFColor originalColor = palette.FindColor(systemColor.R, systemColor.G, systemColor.B);
                                    if (originalColor == null) // If exact color not found in custom or base palette
                                    {
                                        originalColor = palette.FindSimilarColor(systemColor.R, systemColor.G, systemColor.B); // Find closest match
                                    }
                                    colorValue = originalColor.Indexed;
                                }
                                else
                                {
                                    colorValue = indexedColors.Index;
                                }

                                cellStyle.LeftBorderColor = colorValue;
                                cellStyle.RightBorderColor = colorValue;
                                cellStyle.TopBorderColor = colorValue;
                                cellStyle.BottomBorderColor = colorValue;
                            }
                            break;
                        default:
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
            }

            return false;
        }
    }
}
