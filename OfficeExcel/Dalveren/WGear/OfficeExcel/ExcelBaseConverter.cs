/*
 * Turns worksheets of an NPOI workbook into rows of strings, limited by row and column bounds set
 * for each sheet. A caller checks and stores the settings with SetConvertData, opens the workbook
 * into mWorkBook with LoadFile, and reads sheets with ReadWorksheet. ReleaseData then closes the
 * workbook and clears the settings. The Get...Index helpers treat a null option or a negative
 * limit as "no limit" and fall back to the sheet's or row's own extent. Errors go to console error
 * output, and setup failures also set OfficeExcel.ErrorMessage.
 */
using System;
using System.Collections.Generic;
using OfficeExcel;
using NPOI.SS.UserModel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// 엑셀을 완전히 변환하는 클래스
    /// - .NET ADO.NET 을 포함하지 않음
    /// </summary>
    internal class ExcelBaseConverter
    {
        /// <summary>
        /// Set by LoadFile and closed by ReleaseData. It is null before loading and after release.
        /// </summary>
        protected IWorkbook mWorkBook;

        /// <summary>
        /// Assigned only when SetConvertData accepts the settings.
        /// </summary>
        protected ExcelConvertData mConvertData;

        /// <summary>
        /// 읽은 시트의 데이터를 엑셀 변환 데이터 구조 에 집어 넣는다.
        /// </summary>
        /// <param name="workSheet"></param>
        /// <param name="workSheetOption"></param>
        /// <returns></returns>
        protected bool ReadWorksheet(ISheet workSheet, ExcelConvertSheetInfo workSheetOption, out List<string[]> excel_data_list)
        {
            // Created before the try block so the out parameter is always assigned. If an
            // exception occurs, the list keeps the rows read before it.
            excel_data_list = new List<string[]>();

            try
            {
                int iRowIdx = 0, iColIdx = 0;

                // The start column is fixed for the whole sheet. The end column and width are
                // recomputed for each row because rows can have different LastCellNum values.
                int iBeginColIdx = GetStartColumnIndex(workSheetOption);
                int iEndColIdx = 0;
                int iStartRowIndex = GetStartRowIndex(workSheetOption);
                int iEndRowIndex = GetEndRowIndex(workSheet, workSheetOption);
                int columnCount = 0;

                IRow irow = null;
                ICell icell = null;

                string[] columns = null;

                int arrayIndex = 0;

                // Row bounds are inclusive, so a start of 0 and an end of 3 read four rows.
                for (iRowIdx = iStartRowIndex; iRowIdx <= iEndRowIndex; iRowIdx++)
                {
                    irow = SSFUtil.GetRow(iRowIdx, ref workSheet);

                    iEndColIdx = GetEndColumnIndex(irow, workSheetOption);

                    columnCount = GetColumnCount(irow, workSheetOption);

                    // Each row gets its own array sized by GetColumnCount, so rows from one sheet
                    // can have different lengths. A row with no cells gives an empty array.
                    columns = new string[columnCount];

                    arrayIndex = 0;

                    for (iColIdx = iBeginColIdx; iColIdx < iBeginColIdx + columnCount; iColIdx++)
                    {
                        if (iColIdx > iEndColIdx)
                        {
                            columns[arrayIndex] = string.Empty;
                            arrayIndex++;
                            continue;
                        }

                        // GetCell returns null for a cell that was never created, and that null
                        // becomes an empty string.
                        icell = irow.GetCell(iColIdx);

                        if (icell == null)
                        {
                            columns[arrayIndex] = string.Empty;
                        }
                        else
                        {
                            switch (icell.CellType)
                            {
                                case CellType.Numeric:
                                    // Numbers use the current culture's default double formatting,
                                    // so date-formatted cells appear as their numeric serial
                                    // value.
                                    columns[arrayIndex] = icell.NumericCellValue.ToString();

                                    break;
                                case CellType.String:
                                    // Line breaks become spaces so each value stays on one line.
                                    // Environment.NewLine is replaced first, so where it is CRLF,
                                    // a CRLF pair becomes one space instead of two.
                                    columns[arrayIndex] = icell.StringCellValue.Replace(Environment.NewLine, " ").Replace("\n", " ").Replace("\r", " ");

                                    break;
                                case CellType.Boolean:
                                    columns[arrayIndex] = icell.BooleanCellValue.ToString();

                                    break;
                                case CellType.Blank:
                                    columns[arrayIndex] = string.Empty;

                                    break;
                                case CellType.Formula:
                                    // Formula cells use the value cached at the last calculation.
                                    // String results keep their line breaks. Other cached types,
                                    // such as errors, leave the slot at its default null.
                                    switch (icell.CachedFormulaResultType)
                                    {
                                        case CellType.Numeric:
                                            columns[arrayIndex] = icell.NumericCellValue.ToString();

                                            break;
                                        case CellType.Boolean:
                                            columns[arrayIndex] = icell.BooleanCellValue.ToString();

                                            break;
                                        case CellType.String:
                                            columns[arrayIndex] = icell.StringCellValue;

                                            break;

                                        default:
                                            break;
                                    }

                                    break;

                                default:

                                    columns[arrayIndex] = string.Empty;

                                    break;
                            }
                        }

                        arrayIndex++;
                    }

                    excel_data_list.Add(columns);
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
        /// 작업할 첫 행 인덱스를 찾아냅니다.
        /// </summary>
        /// <param name="option">설정 객체</param>
        /// <returns>첫 행</returns>
        protected int GetStartRowIndex(ExcelConvertSheetInfo option)
        {
            // Null settings or a negative startRow mean reading from row 0.
            if (option == null)
            {
                return 0;
            }
            if (option.startRow < 0)
            {
                return 0;
            }

            return option.startRow;
        }

        /// <summary>
        /// 작업할 첫 열 인덱스를 찾아냅니다.
        /// </summary>
        /// <param name="option">설정 객체</param>
        /// <returns>첫 열</returns>
        protected int GetStartColumnIndex(ExcelConvertSheetInfo option)
        {
            // Follows the same rule as GetStartRowIndex, applied to startColumn.
            if (option == null)
            {
                return 0;
            }
            if (option.startColumn < 0)
            {
                return 0;
            }

            return option.startColumn;
        }

        /// <summary>
        /// 작업할 마지막 행 인덱스를 찾아냅니다.
        /// </summary>
        /// <param name="workSheet">작업할 시트</param>
        /// <param name="option">설정 객체</param>
        /// <returns>마지막 행</returns>
        protected int GetEndRowIndex(ISheet workSheet, ExcelConvertSheetInfo option)
        {
            // LastRowNum is the zero-based index of the last row, and any endRow beyond it is
            // clamped. For example, endRow 100 with LastRowNum 20 gives 20.
            if (option == null)
            {
                return workSheet.LastRowNum;
            }
            if (option.endRow < 0)
            {
                return workSheet.LastRowNum;
            }

            return Math.Min(option.endRow, workSheet.LastRowNum);
        }

        /// <summary>
        /// 작업할 마지막 열 인덱스를 찾아냅니다.
        /// </summary>
        /// <param name="row">작업할 열</param>
        /// <param name="option">설정 객체</param>
        /// <returns>마지막 열</returns>
        protected int GetEndColumnIndex(IRow row, ExcelConvertSheetInfo option)
        {
            // LastCellNum is one past the last cell index, or -1 for a row with no cells. A
            // non-negative endColumn is clamped to it; for example, LastCellNum 10 and endColumn 5
            // give 5.
            if (option == null)
            {
                return row.LastCellNum;
            }
            if (option.endColumn < 0)
            {
                return row.LastCellNum;
            }
            if (row.LastCellNum < 0)
            {
                return option.endColumn;
            }

            return Math.Min(row.LastCellNum, option.endColumn);
        }

        /// <summary>
        /// 설정 객체를 사용해서 컬럼 갯수 찾기
        /// </summary>
        /// <param name="row">작업할 열</param>
        /// <param name="sheetInfo">설정 객체</param>
        /// <returns>마지막 열</returns>
        protected int GetColumnCount(IRow row, ExcelConvertSheetInfo sheetInfo)
        {
            // The width is the smaller of endColumn - startColumn and LastCellNum - startColumn,
            // with a floor of 0, so endColumn works as an exclusive bound. For example,
            // startColumn 2, endColumn 5 and LastCellNum 10 give min(3, 8) = 3, which reads
            // columns 2 to 4. With endColumn -1 and LastCellNum 4, the result is min(2, 2) = 2.
            int beginColIdx = 0, endColIdx = row.LastCellNum;

            if (sheetInfo != null)
            {
                if (sheetInfo.startColumn > -1)
                {
                    beginColIdx = sheetInfo.startColumn;
                }

                if (sheetInfo.endColumn > -1)
                {
                    endColIdx = sheetInfo.endColumn;
                }
            }

            // A row with no cells reports -1 and gives zero columns.
            if (row.LastCellNum < 0)
            {
                return 0;
            }

            // Math.Max stops a startColumn beyond the row's last cell from producing a negative
            // array size.
            return Math.Max(0, Math.Min(endColIdx - beginColIdx, (row.LastCellNum - beginColIdx)));
        }

        /// <summary>
        /// Has an empty body, so calling it changes no state.
        /// </summary>
        internal void Initialize()
        {
        }

        /// <summary>
        /// 엑셀 읽기 해제
        /// </summary>
        internal void ReleaseData()
        {
            // Closes the workbook if one was loaded, then drops the workbook and the stored
            // options and sheet list.
            mWorkBook?.Close();

            mWorkBook = null;

            mConvertData.options = null;
            mConvertData.sheets?.Clear();
            mConvertData.sheets = null;
        }

        /// <summary>
        /// 엑셀 변환 레이아웃 찾기
        /// </summary>
        /// <param name="convertData"></param>
        /// <returns></returns>
        internal bool SetConvertData(ExcelConvertData convertData)
        {
            // Checks run in order. The first failure sets OfficeExcel.ErrorMessage and returns
            // false, and any settings stored earlier stay unchanged.
            if (convertData == null)
            {
                OfficeExcel.ErrorMessage = $"[Excel Error] :: 엑셀 변환 Option을 읽어 들이는데 실패하였습니다.";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                return false;
            }
            if (convertData.options == null)
            {
                OfficeExcel.ErrorMessage = $"[Excel Error] :: 엑셀 변환 Option이 Null 입니다.";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                return false;
            }
            // When selectSheet is set, at least one sheet entry is required and every entry must
            // name its worksheet.
            if (convertData.options.selectSheet)
            {
                if (convertData.sheets == null || convertData.sheets.Count == 0)
                {
                    OfficeExcel.ErrorMessage = $"[Excel Error] :: 변환 시트 Option이 Null 입니다.";
                    Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                    return false;
                }

                foreach (var si in convertData.sheets)
                {
                    if (string.IsNullOrEmpty(si.sheetName))
                    {
                        OfficeExcel.ErrorMessage = $"[Excel Error] :: 변환 시트 Option SheetName(WorkSheet Name)이 정의되지 않았습니다.";
                        Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                        return false;
                    }
                }
            }

            mConvertData = convertData;

            return true;
        }

        internal bool LoadFile(string filePath)
        {
            try
            {
                // TryParseExcelFile writes the opened workbook straight into mWorkBook by ref. It
                // catches its own exceptions, so this handler only covers anything thrown outside
                // it.
                return ConvertExcelUtil.TryParseExcelFile(filePath, ref mWorkBook);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                OfficeExcel.ErrorMessage = $"[Excel Error] :: 엑셀 파일 읽는 도중 오류가 발생 하였습니다. {ex.Message}";

                return false;
            }
        }
    }
}
