using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Dalveren.WGear.OfficeExcel;

namespace Dalveren.TalriZo.OfficeExcel
{
    using OfficeExcel = Dalveren.WGear.OfficeExcel.OfficeExcel;

    /// <summary>
    /// grid json(셀 값, 형식, 스타일, 병합)을 .xlsx/.xls 파일로 만든다. templateFileName이 있으면 그 파일 위에 쓴다.
    /// </summary>
    internal class JsonExcelExporter : IDisposable
    {
        private IWorkbook mWorkBook;
        private bool disposedValue = false;

        internal bool Make(JsonExcelExportData exportData, ref string filePath)
        {
            try
            {
                filePath = Util.GetFilePath(filePath, null);
                if (string.IsNullOrEmpty(Path.GetExtension(filePath)))
                {
                    filePath += ".xlsx";
                }

                if (!string.IsNullOrEmpty(exportData.options.templateFileName))
                {
                    if (!ConvertExcelUtil.TryParseExcelFile(Util.GetFilePath(exportData.options.templateFileName, null), ref mWorkBook))
                    {
                        return false;
                    }
                }
                else if (Path.GetExtension(filePath).ToUpper() == Constants.EXT_XLS)
                {
                    mWorkBook = new HSSFWorkbook();
                }
                else
                {
                    mWorkBook = new XSSFWorkbook();
                }

                ISheet workSheet = mWorkBook.GetSheet(exportData.options.sheetName) ?? mWorkBook.CreateSheet(exportData.options.sheetName);
                Dictionary<string, ICellStyle> cellStyles = new Dictionary<string, ICellStyle>();

                foreach (JsonCellInfo cellInfo in exportData.cells)
                {
                    IRow row = SSFUtil.GetRow(cellInfo.row, ref workSheet);
                    ICell cell = SSFUtil.GetCellEx(cellInfo.col, ref row);
                    JsonCellType cellType = cellInfo.cellType;
                    string dataFormat = cellInfo.style?.dataFormat;

                    if (!string.IsNullOrEmpty(cellInfo.styleName) && exportData.styles.ContainsKey(cellInfo.styleName))
                    {
                        JsonStyleInfo styleInfo = exportData.styles[cellInfo.styleName];
                        if (!cellStyles.ContainsKey(cellInfo.styleName))
                        {
                            cellStyles.Add(cellInfo.styleName, JsonSSFUtil.UpdateCellStyle(styleInfo, cell.CellStyle, ref mWorkBook));
                        }
                        cell.CellStyle = cellStyles[cellInfo.styleName];
                        if (cellType == JsonCellType.None)
                        {
                            cellType = styleInfo.cellType;
                        }
                        dataFormat = dataFormat ?? styleInfo.dataFormat;
                    }
                    else if (cellInfo.style != null)
                    {
                        cell.CellStyle = JsonSSFUtil.UpdateCellStyle(cellInfo, cell.CellStyle, ref mWorkBook);
                    }
                    else if (cell.CellStyle.Index == 0)
                    {
                        // 기본 스타일을 공유하지 않도록 형식마다 스타일을 만든다.
                        string key = "#" + cellType;
                        if (!cellStyles.ContainsKey(key))
                        {
                            cellStyles.Add(key, mWorkBook.CreateCellStyle());
                        }
                        cell.CellStyle = cellStyles[key];
                    }

                    JsonSSFUtil.TrySetCellValue(cellInfo.value, cellType, dataFormat, mWorkBook, ref cell);

                    if (cellInfo.rowSpan > 1 || cellInfo.colSpan > 1)
                    {
                        SSFUtil.MergeCells(cellInfo.row, cellInfo.row + cellInfo.rowSpan - 1, cellInfo.col, cellInfo.col + cellInfo.colSpan - 1, true, cell.CellStyle, ref workSheet);
                    }
                }

                string dirPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                filePath = Util.GetNewFilePathName(filePath);
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    mWorkBook.Write(fs);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                OfficeExcel.ErrorMessage = String.Format("The occurrence {0}", ex.Message);
                return false;
            }
        }

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                mWorkBook?.Close();
                mWorkBook = null;
                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
