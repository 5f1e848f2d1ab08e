using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// .xlsx/.xls 데이터(첫 시트)를 grid data 문자열로 만든다.
    /// </summary>
    internal class ExcelImporter : SSFImporter, IDisposable
    {
        internal bool LoadData(byte[] excelData, out string xmlData)
        {
            xmlData = null;
            try
            {
                if (!string.IsNullOrEmpty(mOptions.pwd) && !InteropExcel.TryCreateTempFileWithoutPassword(mOptions.pwd, excelData, out excelData))
                {
                    return false;
                }

                string excelType = ConvertExcelUtil.GetExcelType(excelData);
                using (MemoryStream ms = new MemoryStream(excelData))
                {
                    if (excelType == "OOXML")
                    {
                        mWorkBook = new XSSFWorkbook(ms);
                    }
                    else if (excelType == "POIFS File System")
                    {
                        mWorkBook = new HSSFWorkbook(ms);
                    }
                    else
                    {
                        OfficeExcel.ErrorMessage = "unsupported excel data : " + excelType;
                        Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                        return false;
                    }
                }

                return TryMakeGridData(out xmlData);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        internal bool LoadFile(string filePath, out string xmlData)
        {
            xmlData = null;
            if (!string.IsNullOrEmpty(mOptions.pwd) && !InteropExcel.TryCreateTempFileWithoutPassword(mOptions.pwd, filePath, out filePath))
            {
                return false;
            }

            if (!ConvertExcelUtil.TryParseExcelFile(filePath, ref mWorkBook))
            {
                return false;
            }

            return TryMakeGridData(out xmlData);
        }

        private bool TryMakeGridData(out string xmlData)
        {
            xmlData = null;
            string excelData = null;
            if (!TryParseData(mWorkBook.GetSheetAt(0), out excelData))
            {
                return false;
            }

            xmlData = ImportUtil.ComposeData(excelData);
            return true;
        }

        public void Dispose()
        {
            mWorkBook?.Close();
            mWorkBook = null;
            mGridViewXmlInfo?.Dispose();
            mGridViewXmlInfo = null;
            mOptions?.Dispose();
            mOptions = null;
        }
    }
}
