/*
 * Reads the grid area of a worksheet into rows of text. TrySetOption must succeed first, since
 * TryParseData takes its bounds, trimming and the removed, hidden and fixed-value column lists
 * from mOptions. MakeGridViewXml supplies the layout that gives the footer height and per-cell
 * date formats. TryParseData builds one string array per row in range and passes the list to
 * ImportUtil for optional reordering and conversion to a single string. GetExcelType identifies
 * the workbook format from its leading bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using NPOI;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.Util;
using NPOI.HSSF;

using Dalveren.Common;
using OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class SSFImporter
    {
        protected ImportGridViewXmlInfo mGridViewXmlInfo;
        protected ExcelImportOptions mOptions;
        protected IWorkbook mWorkBook;

        #region constructor

        internal SSFImporter()
        {
            mGridViewXmlInfo = new ImportGridViewXmlInfo();
        }

        #endregion

        #region public method

        internal bool MakeGridViewXml(string gridStyle)
        {
            return mGridViewXmlInfo.SetData(gridStyle);
        }

        internal bool TrySetOption(string options)
        {
            try
            {
                // Any exception from the conversion is logged and reported as false.
                return ExcelImportOptions.TryConvert(options, out mOptions);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);

                return false;
            }
        }

        #endregion

        #region protected method

        /// <summary>
        /// Returns one of two format strings, or an empty string when the bytes match neither
        /// format.
        /// </summary>
        protected string GetExcelType(Byte[] header)
        {
            try
            {
                MemoryStream ms = new MemoryStream(header);
                // NPOI's header checks run first, and if either throws, the manual comparison
                // below still runs.
                bool isXmlExcel = POIXMLDocument.HasOOXMLHeader(new BufferedStream(ms));
                bool isBiffExcel = POIFSFileSystem.HasPOIFSHeader(new BufferedStream(ms));
                ms.Dispose();

                if (isXmlExcel) return StringDecryptor.D("");
                if (isBiffExcel) return StringDecryptor.D("");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
            }            

            // Fallback: the first five bytes are compared with each row of this table in turn.
            byte[,] excelHeader = new byte[,]{
                {208, 207,  17, 224, 161}, //xls
                { 80,  75,   3,   4,  20} //xlsx
            };

            int index = -1;
            try
            {
                // The inner loop stops at the first differing byte, and index is set only when all
                // five bytes of a row match. A header shorter than five bytes throws and yields
                // index -2, which gives an empty string.
                for (int j = 0; j < 2; j++)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        if (header[i] != excelHeader[j, i])
                        {
                            break;
                        }

                        if (i == 4)
                        {
                            index = j;
                        }
                    }

                    if (index >= 0)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                index = -2;
            }

            switch (index)
            {
                case 0:
                    return StringDecryptor.D("");
                case 1:
                    return StringDecryptor.D("");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reads rows startRow to endRow inclusive and columns startCol to startCol + columnNum -
        /// 1; any exception is logged and reported as false.
        /// </summary>
        protected bool TryParseData(ISheet workSheet, out string excelData)
        {
            // excelData stays null whenever false is returned.
            excelData = null;

            try
            {
                // Without a prior successful TrySetOption, mOptions is null, so the first access
                // throws and the method returns false.
                int r = 0, c = 0;
                int startCol = GetStartColumnIndex();
                int endCol = GetEndColumnIndex();
                int startRow = GetStartRowIndex();
                int endRow = GetEndRowIndex(workSheet);
                
                List<int> removedColumns = null;
                // The 'as' casts yield null when an option has another type, which turns that
                // column rule off.
                if (mOptions.ConvertedValues.ContainsKey(StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"))) removedColumns = mOptions.ConvertedValues[StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'")] as List<int>;
                
                int hiddenCount = 0;
                List<int> hiddenColumn = null;
                if (mOptions.ConvertedValues.ContainsKey(StringDecryptor.D("Ûý#dÿ!\u00A0Qh¢Có'"))) hiddenColumn = mOptions.ConvertedValues[StringDecryptor.D("Ûý#dÿ!\u00A0Qh¢Có'")] as List<int>;

                int exMergeRowCount = 0;
                Dictionary<int, string> exMergeRowCell = null;
                if (mOptions.ConvertedValues.ContainsKey(StringDecryptor.D("Úú4eè;\u00A0Qh¢Có'"))) exMergeRowCell = mOptions.ConvertedValues[StringDecryptor.D("Úú4eè;\u00A0Qh¢Có'")] as Dictionary<int, string>;

                int removedCount = 0;
                IRow row = null;
                ICell cell = null;
                List<string[]> excelDataList = new List<string[]>();
                string[] rowData = null;
                int colIndex = 0;

                BodyInfo bodyInfo = mGridViewXmlInfo.GetBodyInfo();

                for (r = startRow; r <= endRow; r++)
                {
                    row = SSFUtil.GetRow(r, ref workSheet);
                    // The counters restart on each row, since they shift sheet column indexes only
                    // within one row.
                    hiddenCount = 0;
                    exMergeRowCount = 0;
                    removedCount = 0;

                    // Each row gets exactly columnNum slots. Removed columns fill no slot, so each
                    // removed column in range leaves a trailing slot null.
                    rowData = new string[mOptions.columnNum];
                    colIndex = 0;

                    for (c = startCol; c < startCol + mOptions.columnNum; c++)
                    {
                        if (removedColumns != null && removedColumns.Contains(c))
                        {
                            removedCount++;
                            continue;
                        }

                        // Hidden columns give empty text unless mOptions.hidden is set, in which
                        // case they are read like other columns.
                        if (hiddenColumn != null && hiddenColumn.Contains(c) && !mOptions.hidden)
                        {
                            hiddenCount++;
                            rowData[colIndex] = string.Empty;
                            colIndex++;
                            continue;
                        }

                        // Only reached when gridEndCol is below startCol + columnNum; otherwise
                        // endCol lies one past the last column read.
                        if (c > endCol)
                        {
                            rowData[colIndex] = string.Empty;
                            colIndex++;
                            continue;
                        }
                        
                        // Columns listed here take their text from the options instead of the
                        // sheet.
                        if (exMergeRowCell != null && exMergeRowCell.ContainsKey(c))
                        {
                            exMergeRowCount++;
                            if (mOptions.trim.HasValue && mOptions.trim.Value)
                                rowData[colIndex] = exMergeRowCell[c].Trim();
                            else
                                rowData[colIndex] = exMergeRowCell[c];
                            colIndex++;
                            continue;
                        }

                        // Hidden and listed columns are taken as absent from the sheet, so later
                        // sheet indexes shift left by their count. E.g. with startCol 0 and hidden
                        // column 1, grid column 2 reads sheet column 1. Removed columns cause no
                        // shift.
                        cell = row.GetCell(c - exMergeRowCount - hiddenCount);
                        if (cell == null)
                        {
                            rowData[colIndex] = string.Empty;
                        }
                        else
                        {
                            switch (cell.CellType)
                            {
                                case CellType.Numeric:
                                    if (DateUtil.IsCellDateFormatted(cell))
                                    {
                                        // The body layout repeats every RowCount rows, so with
                                        // RowCount 2, data rows 0, 2 and 4 use layout row 0. The
                                        // column index is c - startCol, the grid column, not the
                                        // output slot. A zero RowCount throws and the method
                                        // returns false.
                                        rowData[colIndex] = cell.DateCellValue.ToString(bodyInfo.CellInfoList[(r - startRow) % bodyInfo.RowCount, c - startCol].excelDateFormat);
                                    }
                                    else
                                    {
                                        rowData[colIndex] = cell.NumericCellValue.ToString();
                                    }
                                    break;
                                case CellType.String:
                                    // Environment.NewLine and two more sequences are replaced in
                                    // order before the optional trim.
                                    rowData[colIndex] = cell.StringCellValue.Replace(Environment.NewLine, StringDecryptor.D("")).Replace(StringDecryptor.D("¹"), StringDecryptor.D("ïú")).Replace(StringDecryptor.D("ï"), StringDecryptor.D("ïÈ"));
                                    if (mOptions.trim.HasValue && mOptions.trim.Value)
                                        rowData[colIndex] = rowData[colIndex].Trim();
                                    break;
                                case CellType.Boolean:
                                    rowData[colIndex] = cell.BooleanCellValue.ToString();
                                    break;
                                case CellType.Blank:
                                    rowData[colIndex] = string.Empty;
                                    break;
                                case CellType.Formula:
                                    // Formulas use their cached result. A cached type other than
                                    // numeric, boolean or string writes nothing, leaving the slot
                                    // null rather than empty.
                                    switch (cell.CachedFormulaResultType)
                                    {
                                        case CellType.Numeric:
                                            if (DateUtil.IsCellDateFormatted(cell))
                                            {
                                                rowData[colIndex] = cell.DateCellValue.ToString(bodyInfo.CellInfoList[(r - startRow) % bodyInfo.RowCount, c - startCol].excelDateFormat);
                                            }
                                            else
                                            {
                                                rowData[colIndex] = cell.NumericCellValue.ToString();
                                            }
                                            break;
                                        case CellType.Boolean:
                                            rowData[colIndex] = cell.BooleanCellValue.ToString();
                                            break;
                                        case CellType.String:
                                            rowData[colIndex] = cell.StringCellValue.Replace(Environment.NewLine, StringDecryptor.D("")).Replace(StringDecryptor.D("¹"), StringDecryptor.D("ïú")).Replace(StringDecryptor.D("ï"), StringDecryptor.D("ïÈ"));
                                            if (mOptions.trim.HasValue && mOptions.trim.Value)
                                                rowData[colIndex] = rowData[colIndex].Trim();
                                            break;
                                        default:
                                            break;
                                    }
                                    break;
                                default:
                                    // Error and other cell types become empty text.
                                    rowData[colIndex] = string.Empty;
                                    break;
                            }
                        }
                            
                        colIndex++;
                    }

                    excelDataList.Add(rowData);
                }

                // Reordering is applied only when the options carry a column order list.
                if (mOptions.ConvertedValues.ContainsKey(StringDecryptor.D("Ðû+u÷!¬L`²\\")))
                    ImportUtil.TrySetColumnOrder(mOptions.ConvertedValues[StringDecryptor.D("Ðû+u÷!¬L`²\\")] as List<int>, mOptions.columnNum, ref excelDataList);

                excelData = ImportUtil.ToString(excelDataList);
                excelDataList.Clear();
                excelDataList = null;

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);

                return false;
            }
        }

        protected int GetStartRowIndex()
        {
            int result = 0;
            result = mOptions.gridStartRow;

            // E.g. gridStartRow 2 with two header rows gives 4.
            if (mOptions.header)
            {
                result += mOptions.headerRows;
            }

            return result;
        }

        protected int GetStartColumnIndex()
        {
            return mOptions.gridStartCol;
        }

        protected int GetEndRowIndex(ISheet workSheet)
        {
            int result = 0;
            // LastRowNum is the zero-based index of the last row, and endRow is inclusive, so
            // LastRowNum 20 with a two-row footer reads up to row 18.
            result = workSheet.LastRowNum;

            if (mOptions.footer)
            {
                result -= mGridViewXmlInfo.GetFooterRowSize();
            }

            return result;
        }

        protected int GetEndColumnIndex()
        {
            // endCol never exceeds startCol + columnNum. E.g. gridStartCol 1, columnNum 5 and
            // gridEndCol 3 give 3, so columns 4 and 5 come back empty.
            if (mOptions.gridEndCol < 0)
            {
                return mOptions.gridStartCol + mOptions.columnNum;
            }
            else
            {
                return Math.Min(mOptions.gridEndCol, mOptions.gridStartCol + mOptions.columnNum);
            }
        }
        
        #endregion
    }
}
