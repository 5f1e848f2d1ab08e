/*
 * Writes cells, merged regions, styles, fonts, number formats and column widths into an NPOI
 * worksheet, for both the binary .xls model (HSSF) and the .xlsx model (XSSF). GetRow and GetCell
 * fetch a row or cell, or create it if it is absent, so callers can address any coordinate without
 * checking first; the merge, span and range-border helpers build on them. The style helpers branch
 * on the runtime type name of the style or font: XSSF takes the RGB color directly, while HSSF
 * turns the color into a palette index, first by indexed-color name, then by exact palette match,
 * then by nearest palette match. Fonts are created lazily through a ref parameter, so one IFont
 * variable can be passed through several setters and stays null if nothing needed it. Many Try
 * methods catch exceptions, write them to standard error and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// Stateless static helpers; the only fields are the width-conversion constants at the end,
    /// which only pixel2WidthUnits reads.
    /// </summary>
    internal class SSFUtil
    {
        /// <summary>
        /// Span coordinates are relative, so the offsets are added to each one, and a span's last
        /// row or column is its start plus span minus one. For example, offsetRowIdx 2 with
        /// RowIndex 1 and RowSpan 3 merges rows 3 through 5. A 1x1 span makes MergeCells return
        /// without merging, but the alignment step below still runs.
        /// </summary>
        internal static void ApplySpanInfo(List<Coordinate> spanList, int offsetRowIdx, int offsetColIdx, ref ISheet workSheet)
        {
            foreach (Coordinate coordinate in spanList)
            {
                MergeCells(offsetRowIdx + coordinate.RowIndex, offsetRowIdx + coordinate.RowIndex + coordinate.RowSpan - 1, offsetColIdx + coordinate.ColIndex, offsetColIdx + coordinate.ColIndex + coordinate.ColSpan - 1, false, null, ref workSheet);
                // Only the top-left cell of a merged region is shown, so that cell's style
                // receives the vertical centering.
                GetCell(offsetRowIdx + coordinate.RowIndex, offsetColIdx + coordinate.ColIndex, ref workSheet).CellStyle.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Both bounds are inclusive. Every cell in the rectangle is fetched or created, and a null
        /// cellStyle leaves the existing styles unchanged.
        /// </summary>
        internal static void CreateCells(int startRowIdx, int endRowIdx, int startColIdx, int endColIdx, ICellStyle cellStyle, ref ISheet workSheet)
        {
            for (int rowIdx = startRowIdx; rowIdx <= endRowIdx; rowIdx++)
            {
                IRow row = GetRow(rowIdx, ref workSheet);
                for (int colIdx = startColIdx; colIdx <= endColIdx; colIdx++)
                {
                    ICell cell = GetCell(colIdx, ref row);
                    if (cellStyle != null)
                    {
                        cell.CellStyle = cellStyle;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the existing row or creates it, so a later call for the same index gets the same
        /// row back.
        /// </summary>
        internal static IRow GetRow(int rowIdx, ref ISheet workSheet)
        {
            IRow row = workSheet.GetRow(rowIdx);
            if (row == null)
            {
                row = workSheet.CreateRow(rowIdx);
            }

            return row;
        }

        /// <summary>
        /// Newly created cells are set to string type. Existing cells keep their current type and
        /// value.
        /// </summary>
        internal static ICell GetCell(int colIdx, ref IRow row)
        {
            ICell cell = row.GetCell(colIdx);
            if (cell == null)
            {
                cell = row.CreateCell(colIdx);

                cell.SetCellType(CellType.String);
            }

            return cell;
        }

        /// <summary>
        /// Same get-or-create logic as the row overload, with the row also fetched or created
        /// first, so any coordinate can be passed.
        /// </summary>
        internal static ICell GetCell(int rowIdx, int colIdx, ref ISheet workSheet)
        {
            IRow row = GetRow(rowIdx, ref workSheet);
            ICell cell = row.GetCell(colIdx);
            if (cell == null)
            {
                cell = row.CreateCell(colIdx);
                cell.SetCellType(CellType.String);
            }

            return cell;
        }

        /// <summary>
        /// Unlike GetCell, a new cell keeps the cell type it was created with instead of being
        /// forced to string.
        /// </summary>
        internal static ICell GetCellEx(int colIdx, ref IRow row)
        {
            ICell cell = row.GetCell(colIdx);
            if (cell == null)
            {
                cell = row.CreateCell(colIdx);
            }

            return cell;
        }

        /// <summary>
        /// Bounds are inclusive. When createCell is true, the rectangle is filled with cells and
        /// given cellStyle before the merge, so its cells exist and share one style.
        /// </summary>
        internal static void MergeCells(int startRowIdx, int endRowIdx, int startColIdx, int endColIdx, bool createCell, ICellStyle cellStyle, ref ISheet workSheet)
        {
            if (createCell)
            {
                CreateCells(startRowIdx, endRowIdx, startColIdx, endColIdx, cellStyle, ref workSheet);
            }

            // A single-cell range is not added as a merged region, although the cells above were
            // still created.
            if (startRowIdx == endRowIdx && startColIdx == endColIdx)
            {
                return;
            }

            // Only the top-left cell is checked. If it already belongs to a merged region, the
            // call logs and skips the merge instead of adding an overlapping region.
            if (GetCell(startRowIdx, startColIdx, ref workSheet).IsMergedCell)
            {
                Console.Error.WriteLine("{0},{1} IsMergedCell", startRowIdx, startColIdx);
                return;
            }

            CellRangeAddress rangeCell = new CellRangeAddress(startRowIdx, endRowIdx, startColIdx, endColIdx);
            workSheet.AddMergedRegion(rangeCell);
        }

        /// <summary>
        /// Works like MergeCells, and also hands the added region back through rangeCell so a
        /// caller can style its borders, for example with TrySetRangeBorderColor. On the
        /// single-cell and already-merged early returns, rangeCell keeps the value the caller
        /// passed in.
        /// </summary>
        internal static void MergeCellsEx(int startRowIdx, int endRowIdx, int startColIdx, int endColIdx, bool createCell, ICellStyle cellStyle, ref ISheet workSheet, ref CellRangeAddress rangeCell)
        {
            if (createCell)
            {
                CreateCells(startRowIdx, endRowIdx, startColIdx, endColIdx, cellStyle, ref workSheet);
            }

            if (startRowIdx == endRowIdx && startColIdx == endColIdx)
            {
                return;
            }

            GetCell(startRowIdx, startColIdx, ref workSheet);
            if (GetCell(startRowIdx, startColIdx, ref workSheet).IsMergedCell)
            {
                Console.Error.WriteLine("{0},{1} IsMergedCell", startRowIdx, startColIdx);
                return;
            }

            CellRangeAddress range = new CellRangeAddress(startRowIdx, endRowIdx, startColIdx, endColIdx);
            workSheet.AddMergedRegion(range);

            rangeCell = range;
        }

        /// <summary>
        /// Returns true only when the color is non-empty, parses, the style is one of the two known
        /// types and the fill was set. An unparsable color throws inside ColorTranslator.FromHtml,
        /// which is caught and logged, so the result is false.
        /// </summary>
        internal static bool TryFillForegroundColor(string color, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    Color colorObject = ColorTranslator.FromHtml(color);
                    // Dispatch is by runtime type name, so a style of any other class reaches the
                    // default branch and returns false before the fill pattern is touched.
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            (cellStyle as XSSFCellStyle).SetFillForegroundColor(new XSSFColor(new byte[] { colorObject.R, colorObject.G, colorObject.B }));
                            break;
                        case "HSSFCellStyle":
                            HSSFCellStyle hssfCellStyle = (cellStyle as HSSFCellStyle);
                            // HSSF cannot store arbitrary RGB, so the raw color string is first
                            // looked up as an indexed-color name. When that fails, the custom
                            // palette is searched for an exact RGB match and then for the closest
                            // one.
                            IndexedColors indexedColors = IndexedColors.ValueOf(color);
                            if (indexedColors == null)
                            {
                                HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();

                                HSSFColor hssfColor = palette.FindColor(colorObject.R, colorObject.G, colorObject.B);

                                if (hssfColor == null)
                                {
                                    hssfColor = palette.FindSimilarColor(colorObject.R, colorObject.G, colorObject.B);
                                }

                                hssfCellStyle.FillForegroundColor = hssfColor.Indexed;
                            }
                            else
                            {
                                hssfCellStyle.FillForegroundColor = indexedColors.Index;
                            }

                            break;
                        default:
                            return false;
                    }

                    // A foreground color shows only with a solid fill pattern, so the pattern is
                    // set once for either style type after the color is applied.
                    cellStyle.FillPattern = FillPattern.SolidForeground;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Chooses a format string from the data type and registers it with the workbook's
        /// data-format table. Text always becomes "@" and Date/Time always get the fixed date-time
        /// format, whatever dataFormat was passed in. Types without a case, such as Float, keep the
        /// given format or fall back to General.
        /// </summary>
        internal static bool TrySetDataFormat(DataType dataType, string dataFormat, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                switch (dataType)
                {
                    case DataType.Text:
                        dataFormat = "@";
                        break;
                    case DataType.Number:
                    case DataType.BigDecimal:
                        // An empty numeric format defaults to two decimals with thousands
                        // grouping. A given format is first passed through
                        // TryConvertNumberDataFormat; then, if it has no '%' and no '.', ".00" is
                        // appended. For example "#,###" becomes "#,0###" and then "#,0###.00".
                        if (string.IsNullOrEmpty(dataFormat))
                        {
                            dataFormat = "#,##0.00";
                        }
                        else
                        {
                            TryConvertNumberDataFormat(ref dataFormat);
                            if (!dataFormat.EndsWith("%") && !dataFormat.Contains("."))
                            {
                                if (dataFormat.EndsWith("0"))
                                {
                                    dataFormat += ".00";
                                }
                                else
                                {
                                    dataFormat += ".00";
                                }
                            }
                        }

                        break;
                    case DataType.Date:
                    case DataType.Time:
                        dataFormat = "yyyy-mm-dd hh:mm:ss"; // default Datetime format of Excel
                        break;
                    default:
                        if (string.IsNullOrEmpty(dataFormat))
                        {
                            dataFormat = "General"; // default Format of Excel
                        }

                        break;
                }

                // For every branch except a non-empty passed-in format on a type without a case,
                // dataFormat is non-empty here, so a format is assigned.
                if (!string.IsNullOrEmpty(dataFormat))
                {
                    cellStyle.DataFormat = workBook.CreateDataFormat().GetFormat(dataFormat);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                // On any failure the style is reset to General, so the style does not keep a
                // partly applied format, and false is returned.
                cellStyle.DataFormat = workBook.CreateDataFormat().GetFormat("General");

                return false;
            }
        }

        /// <summary>
        /// Only a format that contains ',' and no '.' is changed: each ',' becomes ",0", so "#,###"
        /// turns into "#,0###". The change is logged to standard output. It returns false only for
        /// an empty format, and TrySetDataFormat ignores the result.
        /// </summary>
        private static bool TryConvertNumberDataFormat(ref string dataFormat)
        {
            if (string.IsNullOrEmpty(dataFormat))
            {
                return false;
            }

            if (dataFormat.Contains(","))
            {
                if (!dataFormat.Contains("."))
                {
                    Console.WriteLine("Fix Excel BigDecimal {0} => {1}", dataFormat, dataFormat.Replace(",", ",0"));
                    dataFormat = dataFormat.Replace(",", ",0");
                }
            }

            return true;
        }

        /// <summary>
        /// Reads "text-align" and "background-color" from styleInfo. A missing alignment leaves the
        /// style's alignment unchanged.
        /// </summary>
        internal static void SetStyleInfo(StyleInfo styleInfo, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            string styles;

            styles = null;
            styles = styleInfo.GetValue("text-align");
            if (!string.IsNullOrEmpty(styles))
            {
                HorizontalAlignment alignment = HorizontalAlignment.Center; // center default
                // Parsing ignores case against the HorizontalAlignment names, so "left" gives
                // Left. A value that does not parse falls back to Center.
                if (Enum.TryParse(styles, true, out alignment))
                {
                    cellStyle.Alignment = alignment;
                }
                else
                {
                    cellStyle.Alignment = HorizontalAlignment.Center; // center default
                }
            }

            // The fill result is not checked: an empty or bad background color just leaves the
            // fill unchanged.
            TryFillForegroundColor(styleInfo.GetValue("background-color"), workBook, ref cellStyle);
        }

        /// <summary>
        /// The font is created only when a setting actually applies, so with an empty name, empty
        /// color and size 0 or 11, a null font stays null. Size 11 is skipped because TryCreateFont
        /// already gives new fonts 11 points, and 0 means no size. TrySetFontColor logs its own
        /// errors and its result is ignored here.
        /// </summary>
        internal static bool TrySetFont(string fontName, string fontColor, int fontSize, IWorkbook workBook, ref IFont font)
        {
            try
            {
                if (!string.IsNullOrEmpty(fontName))
                {
                    TryCreateFont(workBook, ref font);
                    font.FontName = fontName;
                }

                if (!string.IsNullOrEmpty(fontColor))
                {
                    TrySetFontColor(fontColor, workBook, ref font);
                }

                if (fontSize != 11 && fontSize != 0)
                {
                    TryCreateFont(workBook, ref font);
                    font.FontHeightInPoints = fontSize;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Same as TrySetFont, plus bold when fontWeight equals "bold" in any letter case. Any
        /// other weight leaves the bold flag unchanged.
        /// </summary>
        internal static bool TrySetFontEx(string fontName, string fontColor, int fontSize, string fontWeight, IWorkbook workBook, ref IFont font)
        {
            try
            {
                if (!string.IsNullOrEmpty(fontName))
                {
                    TryCreateFont(workBook, ref font);
                    font.FontName = fontName;
                }

                if (!string.IsNullOrEmpty(fontColor))
                {
                    TrySetFontColor(fontColor, workBook, ref font);
                }

                if (fontSize != 11 && fontSize != 0)
                {
                    TryCreateFont(workBook, ref font);
                    font.FontHeightInPoints = fontSize;
                }

                if (!string.IsNullOrEmpty(fontWeight) && fontWeight.ToLower().Equals("bold"))
                {
                    TryCreateFont(workBook, ref font);
                    font.IsBold = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Applies italic and bold from the parsed style map, then the color from styleInfo,
        /// creating the font only when one of them applies. Values other than "italic" and "bold"
        /// are ignored. Returns true when a font exists at the end, either passed in or created
        /// here, even if nothing was changed.
        /// </summary>
        internal static bool TrySetFontStyle(Dictionary<string, string> parsedStyle, StyleInfo styleInfo, IWorkbook workBook, ICellStyle cellStyle, ref IFont font)
        {
            string color = null;

            if (parsedStyle != null)
            {
                foreach (KeyValuePair<string, string> item in parsedStyle)
                {
                    switch (item.Key)
                    {
                        case "font-style":
                            if (item.Value.ToLower().Equals("italic"))
                            {
                                TryCreateFont(workBook, ref font);
                                font.IsItalic = true;
                            }

                            break;
                        case "font-weight":
                            if (item.Value.ToLower().Equals("bold"))
                            {
                                TryCreateFont(workBook, ref font);
                                font.IsBold = true;
                            }

                            break;
                        default:
                            break;
                    }
                }
            }

            // styleInfo has priority in cellStyle
            if (styleInfo != null)
            {
                // The color is applied after the map loop, so it is set last on the font.
                color = styleInfo.GetValue("color");
                if (!string.IsNullOrEmpty(color))
                {
                    TrySetFontColor(color, workBook, ref font);
                }
            }

            if (font != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The ref parameter lets the new font replace the caller's null variable, so later setters
        /// in the same chain reuse one font instead of adding more fonts to the workbook.
        /// </summary>
        internal static void TryCreateFont(IWorkbook workBook, ref IFont font)
        {
            if (font == null)
            {
                font = workBook.CreateFont();
                font.FontHeightInPoints = 11; // 11 default
            }
        }

        internal static bool TrySetFontColor(string color, IWorkbook workBook, ref IFont font)
        {
            // The font is created before the color is checked, so even an empty or unparsable
            // color leaves the caller with a font created in the workbook.
            TryCreateFont(workBook, ref font);

            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    Color colorObject = ColorTranslator.FromHtml(color);
                    // XSSF fonts take the RGB color directly. HSSF fonts go through the same name,
                    // then exact, then nearest palette lookup used for fills. Any other font class
                    // returns false.
                    switch (font.GetType().Name)
                    {
                        case "XSSFFont":
                            (font as XSSFFont).SetColor(new XSSFColor(new byte[] { colorObject.R, colorObject.G, colorObject.B }));
                            break;
                        case "HSSFFont":
                            HSSFFont hssfFont = (HSSFFont)font;
                            IndexedColors indexedColors = IndexedColors.ValueOf(color);
                            if (indexedColors == null)
                            {
                                HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();

                                HSSFColor hssfColor = palette.FindColor(colorObject.R, colorObject.G, colorObject.B);

                                if (hssfColor == null)
                                {
                                    hssfColor = palette.FindSimilarColor(colorObject.R, colorObject.G, colorObject.B);
                                }

                                hssfFont.Color = hssfColor.Indexed;
                            }
                            else
                            {
                                hssfFont.Color = indexedColors.Index;
                            }

                            break;
                        default:
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Gives all four borders of the style the same color. Every cell that uses this style
        /// object shows the change. Returns false for an empty color, an unknown style class or a
        /// parse failure.
        /// </summary>
        internal static bool TrySetBorderColor(string color, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    Color colorObject = ColorTranslator.FromHtml(color);
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            XSSFCellStyle xssfCellStyle = cellStyle as XSSFCellStyle;
                            XSSFColor xssfColor = new XSSFColor(new byte[] { colorObject.R, colorObject.G, colorObject.B });
                            xssfCellStyle.SetBorderColor(BorderSide.BOTTOM, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.LEFT, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.TOP, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.RIGHT, xssfColor);
                            break;
                        case "HSSFCellStyle":
                            IndexedColors indexedColors = IndexedColors.ValueOf(color);
                            short borderColor = 0;
                            if (indexedColors == null)
                            {
                                HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();

                                HSSFColor hssfColor = palette.FindColor(colorObject.R, colorObject.G, colorObject.B);

                                if (hssfColor == null)
                                {
                                    hssfColor = palette.FindSimilarColor(colorObject.R, colorObject.G, colorObject.B);
                                }

                                borderColor = hssfColor.Indexed;
                            }
                            else
                            {
                                borderColor = indexedColors.Index;
                            }

                            // The HSSF path sets the four border color index properties through
                            // the ICellStyle interface rather than the HSSF class.
                            cellStyle.LeftBorderColor = borderColor;
                            cellStyle.RightBorderColor = borderColor;
                            cellStyle.TopBorderColor = borderColor;
                            cellStyle.BottomBorderColor = borderColor;

                            break;
                        default:
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Colors the borders of a cell range, using a different method for each format. Returns
        /// true only when a non-empty color was applied.
        /// </summary>
        internal static bool TrySetRangeBorderColor(string color, CellRangeAddress range, ISheet workSheet, IWorkbook workBook, ref ICellStyle cellStyle)
        {
            try
            {
                if (!string.IsNullOrEmpty(color))
                {
                    Color colorObject = ColorTranslator.FromHtml(color);
                    switch (cellStyle.GetType().Name)
                    {
                        case "XSSFCellStyle":
                            XSSFCellStyle xssfCellStyle = cellStyle as XSSFCellStyle;
                            XSSFColor xssfColor = new XSSFColor(new byte[] { colorObject.R, colorObject.G, colorObject.B });
                            xssfCellStyle.SetBorderColor(BorderSide.BOTTOM, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.LEFT, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.TOP, xssfColor);
                            xssfCellStyle.SetBorderColor(BorderSide.RIGHT, xssfColor);
                            // For XSSF the colored style is assigned to every cell in the
                            // inclusive range, creating missing cells through GetCell. Each cell's
                            // previous style is replaced by this one style.
                            for (int rIdx = range.FirstRow; rIdx <= range.LastRow; rIdx++)
                            {
                                for (int cIdx = range.FirstColumn; cIdx <= range.LastColumn; cIdx++)
                                {
                                    GetCell(rIdx, cIdx, ref workSheet).CellStyle = xssfCellStyle;
                                }
                            }

                            break;
                        case "HSSFCellStyle":
                            IndexedColors indexedColors = IndexedColors.ValueOf(color);
                            short borderColor = 0;
                            if (indexedColors == null)
                            {
                                HSSFPalette palette = (workBook as HSSFWorkbook).GetCustomPalette();

                                HSSFColor hssfColor = palette.FindColor(colorObject.R, colorObject.G, colorObject.B);

                                if (hssfColor == null)
                                {
                                    hssfColor = palette.FindSimilarColor(colorObject.R, colorObject.G, colorObject.B);
                                }

                                borderColor = hssfColor.Indexed;
                            }
                            else
                            {
                                borderColor = indexedColors.Index;
                            }

                            // For HSSF, NPOI's RegionUtil applies the index along each edge of the
                            // region, and cellStyle itself is left unchanged.
                            RegionUtil.SetBottomBorderColor(borderColor, range, workSheet, workBook);
                            RegionUtil.SetTopBorderColor(borderColor, range, workSheet, workBook);
                            RegionUtil.SetLeftBorderColor(borderColor, range, workSheet, workBook);
                            RegionUtil.SetRightBorderColor(borderColor, range, workSheet, workBook);

                            break;
                        default:
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// The copy is a new style registered in the workbook, so editing it does not affect cells
        /// that use the source style; each call adds one more style to the workbook.
        /// </summary>
        internal static ICellStyle CloneCellStyle(IWorkbook workBook, ICellStyle cellStyle)
        {
            ICellStyle clonedStyle = workBook.CreateCellStyle();

            clonedStyle.CloneStyleFrom(cellStyle);

            return clonedStyle;
        }

        /// <summary>
        /// Width is given in pixels; zero or negative widths are ignored and return false. The
        /// sheet's type name picks the unit table for the conversion.
        /// </summary>
        internal static bool SetColumnWidth(int colIdx, int width, ref ISheet workSheet)
        {
            if (width > 0)
            {
                bool isHssf = workSheet.GetType().Name == "HSSFSheet";

                width = pixel2WidthUnits(width, isHssf);
                workSheet.SetColumnWidth(colIdx, width);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits the pixel count into whole blocks of the unit length and a remainder. Each block
        /// adds the width factor, and the remainder indexes the offset table. For XSSF with 20
        /// pixels: 20 / 8 = 2 blocks, 2 * 256 = 512, remainder 4 adds 146, giving 658. The result
        /// is cast to short, so very large pixel counts overflow.
        /// </summary>
        private static short pixel2WidthUnits(int pxs, bool isHssf)
        {
            int unitOffsetLength = isHssf ? HSSF_UNIT_OFFSET_LENGTH : XSSF_UNIT_OFFSET_LENGTH;

            return (short)(EXCEL_COLUMN_WIDTH_FACTOR * (pxs / unitOffsetLength) + UNIT_OFFSET_MAP[pxs % unitOffsetLength]);
        }

        /// <summary>
        ///     cell to cellValue convert by DataType
        /// </summary>
        internal static bool TrySetCellValue(CellInfo cellInfo, string cellValue, bool keepText, ref ICell cell)
        {
            // Null or empty values leave the cell untouched and count as success.
            if (string.IsNullOrEmpty(cellValue))
            {
                return true;
            }

            try
            {
                switch (cellInfo.DataType)
                {
                    case DataType.Text:
                        cell.SetCellValue(cellValue);
                        break;
                    case DataType.Number:
                    case DataType.Float:
                    case DataType.BigDecimal:
                        double amount;
                        // When the current culture's currency decimal separator is ',', commas
                        // become dots and the position of the first original '.' becomes ','. For
                        // example "1,234.5" becomes "1.234.5" and then "1.234,5". double.TryParse
                        // then reads it under the current culture.
                        if (System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator.Equals(","))
                        {
                            int decimalIdx = cellValue.IndexOf('.');

                            var sb = new System.Text.StringBuilder(cellValue.Replace(",", "."));
                            if (decimalIdx >= 0)
                            {
                                sb[decimalIdx] = ',';
                            }

                            cellValue = sb.ToString();
                        }

                        if (double.TryParse(cellValue, out amount))
                        {
                            // A display format containing '%' means the value is given in percent
                            // units, so "45" is stored as 0.45 and the percent format shows it as
                            // 45%.
                            if ((!string.IsNullOrEmpty(cellInfo.DisplayFormat)) && cellInfo.DisplayFormat.Contains("%"))
                            {
                                cell.SetCellValue(amount / 100.0d);
                            }
                            else
                            {
                                cell.SetCellValue(amount);
                            }
                        }
                        else if (keepText)
                        {
                            cell.SetCellValue(cellValue);
                        }
                        else if (double.TryParse(System.Text.RegularExpressions.Regex.Replace(cellValue, "[^-?0-9.]", ""), out amount)) // remove except for 0-9.-
                        {
                            if ((!string.IsNullOrEmpty(cellInfo.DisplayFormat)) && cellInfo.DisplayFormat.Contains("%"))
                            {
                                cell.SetCellValue(amount / 100.0d);
                            }
                            else
                            {
                                cell.SetCellValue(amount);
                            }
                        }
                        else
                        {
                            cell.SetCellValue(cellValue);
                        }

                        break;
                    // Date and Time values are written as text here; TrySetCellValueDate stores
                    // them as serial dates.
                    case DataType.Date:
                    case DataType.Time:
                        cell.SetCellValue(cellValue);
                        break;
                    case DataType.Boolean:
                        bool boolValue;
                        // bool.TryParse accepts only "true" or "false" in any letter case;
                        // anything else is kept as text.
                        if (bool.TryParse(cellValue, out boolValue))
                        {
                            cell.SetCellValue(boolValue);
                        }
                        else
                        {
                            cell.SetCellValue(cellValue);
                        }

                        break;
                    default:
                        cell.SetCellValue(cellValue);
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                // On an exception the raw string is still written, so the cell is not left empty,
                // and the data type, format and value are logged before returning false.
                cell.SetCellValue(cellValue);
                Console.Error.WriteLine("{0},{1},{2}", cellInfo.DataType, cellInfo.DisplayFormat, cellValue);
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Without a display format the value is parsed with DateTime.Parse under the current
        /// culture. With one, it must match that .NET format exactly under the invariant culture.
        /// The parsed DateTime is stored as an OLE Automation serial number in a numeric cell, so a
        /// date number format on the style can display it.
        /// </summary>
        internal static bool TrySetCellValueDate(CellInfo cellInfo, string cellValue, bool keepText, ref ICell cell)
        {
            if (string.IsNullOrEmpty(cellValue))
            {
                return true;
            }

            try
            {
                System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
                DateTime dateValue;
                if (string.IsNullOrEmpty(cellInfo.DisplayFormat))
                {
                    dateValue = DateTime.Parse(cellValue);
                }
                else
                {
                    dateValue = DateTime.ParseExact(cellValue, cellInfo.DisplayFormat, provider);
                }

                cell.SetCellType(CellType.Numeric);
                cell.SetCellValue(dateValue.ToOADate());

                return true;
            }
            catch (Exception ex)
            {
                // If parsing fails, the raw text is written and false is returned.
                cell.SetCellValue(cellValue);
                Console.Error.WriteLine("{0},{1},{2}", cellInfo.DataType, cellInfo.DisplayFormat, cellValue);
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        ///     Create Excel datetime format from argument value
        /// </summary>
        internal static string CreateDisplayFormat(string cellValue)
        {
            string displayFormat = cellValue.Contains(":") ? "yyyy-mm-dd hh:mm:ss" : "yyyy-mm-dd";

            string fractionFormat = "";
            int cnt, lastIdx, idx;

            fractionFormat = "";
            cnt = 0;

            // Only the first '.' is used, and everything after it is counted, so a value whose
            // separators are dots gets one digit per remaining character, digits or not.
            lastIdx = cellValue.IndexOf('.');
            if (lastIdx > -1)
            {
                cnt = cellValue.Length - (lastIdx + 1);
            }

            idx = 0;
            while (idx < cnt)
            {
                if (idx == 0)
                {
                    fractionFormat = ".";
                }

                fractionFormat += "0";

                idx++;
            }

            return (displayFormat + fractionFormat);
        }

        /// <summary>
        /// Added once for each whole block of pixels in pixel2WidthUnits.
        /// </summary>
        private static short EXCEL_COLUMN_WIDTH_FACTOR = 256;
        /// <summary>
        /// Block sizes in pixels: 7 for HSSF sheets and 8 for XSSF sheets, so a remainder is 0 to 6
        /// or 0 to 7.
        /// </summary>
        private static int HSSF_UNIT_OFFSET_LENGTH = 7;
        private static int XSSF_UNIT_OFFSET_LENGTH = 8;
        /// <summary>
        /// Indexed by the pixel remainder. Eight entries cover every XSSF remainder; HSSF
        /// remainders use the first seven.
        /// </summary>
        private static short[] UNIT_OFFSET_MAP = new short[] { 0, 36, 73, 109, 146, 182, 219, 255 };
    }
}
