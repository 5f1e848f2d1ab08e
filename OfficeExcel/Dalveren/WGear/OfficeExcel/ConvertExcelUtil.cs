/*
 * Works out whether a file is a legacy binary (POIFS) spreadsheet or an OOXML one from its first
 * bytes, then opens it as the matching NPOI workbook. GetExcelType first uses NPOI's own header
 * checks. If they give no answer, it compares the bytes against a fixed signature table.
 * TryParseExcelFile reads eight header bytes, classifies them and opens the file again for the
 * workbook. ReadExcelSheetNames relies on TryParseExcelFile to get its workbook. Failures are
 * written to console error output and to the shared OfficeExcel.ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeExcel;
using NPOI;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.POIFS.FileSystem;

namespace Dalveren.WGear.OfficeExcel
{
    internal class ConvertExcelUtil
    {
        /// <summary>
        /// Returns "OOXML", "POIFS File System" or an empty string. TryParseExcelFile compares
        /// these strings literally, so the two methods must use the same text.
        /// </summary>
        internal static string GetExcelType(byte[] header)
        {
            try
            {
                var memoryStream = new MemoryStream(header);

                var isOOXML = POIXMLDocument.HasOOXMLHeader(new BufferedStream(memoryStream));
                var isPOIFS = POIFSFileSystem.HasPOIFSHeader(new BufferedStream(memoryStream));

                memoryStream.Dispose();

                if (isOOXML)
                {
                    return "OOXML";
                }
                if (isPOIFS)
                {
                    return "POIFS File System";
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }

            // This is the fallback signature table. The switch below maps row 0 to "POIFS File
            // System" and row 1 to "OOXML", and only the first five bytes are compared.
            byte[,] headers = new byte[2, 5] { { 0xD0, 0xCF, 0x11, 0xE0, 0xA1 }, { 0x50, 0x4B, 0x03, 0x04, 0x14 } };
            // -1 means no row matched. -2 means the comparison threw, for example because the
            // header is shorter than five bytes. Both values fall through to the empty-string
            // default.
            int headerIndex = -1;

            try
            {
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 5; j++)
                    {
                        // The first byte that differs abandons the current row, so headerIndex is
                        // set only when all five bytes match and j reaches 4.
                        if (header[j] != headers[i, j])
                        {
                            break;
                        }
                        if (j == 4)
                            headerIndex = i;
                    }

                    if (headerIndex >= 0)
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                headerIndex = -2;
            }

            switch (headerIndex)
            {
                case 0:
                    return "POIFS File System";
                case 1:
                    return "OOXML";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Excel 파일을 오픈해서 IWorkbook에 할당한다.
        /// </summary>
        /// <param name="workBook">할당할 대상 IWorkbook 객체 변수</param>
        /// <returns>성공 여부 반환</returns>
        internal static bool TryParseExcelFile(string filePath, ref IWorkbook workBook)
        {
            // On success the caller's workBook variable holds the opened workbook. On any failure
            // the method returns false and OfficeExcel.ErrorMessage explains why.
            try
            {
                string headerType = string.Empty;
                FileInfo fInfo = new FileInfo(filePath);

                byte[] header = new byte[8];

                // FileShare.ReadWrite allows the file to be opened even while another process has
                // it open for writing.
                using (FileStream fs = fInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Read(header, 0, 8);

                    headerType = GetExcelType(header);
                }

                // A new stream is opened here because the using block above already disposed the
                // header stream. HSSFWorkbook handles POIFS files and XSSFWorkbook handles OOXML
                // files.
                if (headerType == "POIFS File System")
                    workBook = new HSSFWorkbook(fInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                else if (headerType == "OOXML")
                    workBook = new XSSFWorkbook(fInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                else
                {
                    Console.Error.WriteLine($"지원하지 않는 엑셀 파일 타입 byte header : {headerType} ~~~");
                    // Logs the raw header as lowercase hex with no dashes; for example, bytes
                    // 0A-1B become "0a1b".
                    Console.Error.WriteLine("File Header One Liner : {0}", BitConverter.ToString(header).ToLower().Replace("-", ""));
                    OfficeExcel.ErrorMessage = $"지원하지 않는 엑셀 파일 타입 byte header : {headerType} ~~~";
                    Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                OfficeExcel.ErrorMessage = $"[Excel Exception Error] :: 엑셀 파일 읽는 도중 오류가 발생 하였습니다. {ex.Message}";

                return false;
            }
        }

        /// <summary>
        /// Returns the sheet names in workbook index order, closing the workbook on success.
        /// Returns null if the file cannot be opened or read.
        /// </summary>
        internal static string[] ReadExcelSheetNames(string filePath)
        {
            try
            {
                IWorkbook wb = null;

                if (!TryParseExcelFile(filePath, ref wb))
                {
                    // Replaces the more specific message that TryParseExcelFile already stored
                    // with a generic one.
                    OfficeExcel.ErrorMessage = $"[Excel Error] :: 엑셀 파일 읽기를 실패 하였습니다. 문제를 확인하세요.";
                    Console.Error.WriteLine(OfficeExcel.ErrorMessage);

                    return null;
                }

                List<string> sheetNameList = new List<string>();

                for (int i = 0; i < wb.NumberOfSheets; i++)
                {
                    Console.WriteLine("Sheet Index[{0}] : {1}", i, wb.GetSheetName(i));

                    sheetNameList.Add(wb.GetSheetName(i));
                }

                wb.Close();

                return sheetNameList.ToArray();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                OfficeExcel.ErrorMessage = $"[Excel Exception Error] :: 엑셀 파일을 오픈하는 도중 오류가 발생 하였습니다.";

                return null;
            }
        }
    }
}
