/*
 * Turns sheets of a workbook, loaded through the base converter's LoadFile, into a single XML
 * string. TryConvert picks the sheets: either the named entries in mConvertData.sheets when
 * options.selectSheet is set, or every sheet in workbook order. Each sheet goes through
 * ConvertWorksheetToXml, which reads rows with the base ReadWorksheet and renders them with
 * ToXMLString. The sheet fragments are joined with no enclosing root element. mConvertData must be
 * supplied with SetConvertData before TryConvert reads its options, as ConvertExcelToXml does.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalveren.WGear.OfficeExcel {
    class ExcelToXmlConverter : ExcelBaseConverter, IDisposable {
        private bool disposedValue;

        /// <summary>
        /// Builds &lt;sheet&gt;&lt;row&gt;&lt;cell&gt;…&lt;/cell&gt;&lt;/row&gt;&lt;/sheet&gt; with
        /// one cell element per array entry. Each value is first stripped of XML-illegal characters
        /// and then escaped, so "A&amp;B" becomes "A&amp;amp;B". A null or empty sheetName gives a
        /// bare &lt;sheet&gt; with no attribute.
        /// </summary>
        private string ToXMLString(List<string[]> dataList, string sheetName = null) {
            StringBuilder strbuilder = new StringBuilder();
            if (String.IsNullOrEmpty(sheetName)) {
                strbuilder.Append("<sheet>");
            } else {
                strbuilder.Append("<sheet sheetname=\"" + SecurityElement.Escape(CleanInvalidXmlChars(sheetName)) + "\">");
            }
            foreach (string[] row in dataList) {
                strbuilder.Append("<row>");
                foreach (string c in row) {
                    strbuilder.Append("<cell>").Append(SecurityElement.Escape(CleanInvalidXmlChars(c))).Append("</cell>");
                }
                strbuilder.Append("</row>");
            }
            strbuilder.Append("</sheet>");
            return strbuilder.ToString();
        }

        private string CleanInvalidXmlChars(string text) {
            try {
                if (string.IsNullOrEmpty(text))
                    return text;

                string re = @"[^\x09\x0A\x0D\x20-\uD7FF\uD800-\uDFFF\uE000-\uFFFD]";
                return Regex.Replace(text, re, "");
            } catch (Exception e) {
                Console.Error.WriteLine("illegal xml string : " + text);
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return text;
            }
        }

        /// <summary>
        /// Returns false with xmlData null when reading fails or throws. ToXMLString is called
        /// without a sheet name, so the resulting &lt;sheet&gt; has no sheetname attribute.
        /// </summary>
        private bool ConvertWorksheetToXml(NPOI.SS.UserModel.ISheet workSheet, ExcelConvertSheetInfo workSheetOption, out string xmlData) {
            xmlData = null;
            try {
                List<String[]> rows = null;
                if (ReadWorksheet(workSheet, workSheetOption, out rows) == false) {
                    rows?.Clear();
                    rows = null;
                    return false;
                }
                xmlData = ToXMLString(rows);

                rows.Clear();
                rows = null;
                return true;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// strData starts null, and C# treats null + string as the string, so the first fragment
        /// simply becomes the value. If nothing converts, strData stays null. result holds only the
        /// outcome of the last sheet actually converted. Sheets skipped for an empty name or a
        /// missing index leave it untouched, so a run where every sheet is skipped returns false.
        /// </summary>
        internal bool TryConvert(string filePath, out string strData) {
            strData = null;
            try {
                bool result = false;
                if (LoadFile(filePath) == false) {
                    return false;
                }
                if(mConvertData.options.selectSheet) {
                    foreach (var item in mConvertData.sheets) {
                        if(string.IsNullOrEmpty(item.sheetName))
                            continue;

                        // GetSheetIndex returns a negative index for an unknown name, and that
                        // entry is then skipped.
                        int sheetIndex = mWorkBook.GetSheetIndex(item.sheetName);
                        Console.WriteLine("Convert-Work Sheet : " + sheetIndex + ", " + item.sheetName);
                        if (sheetIndex < 0)
                            continue;
                        string xmlData;
                        result = ConvertWorksheetToXml(mWorkBook.GetSheetAt(sheetIndex), item, out xmlData);
                        if (result) {
                            strData += xmlData;
                        }
                    }
                } else {
                    for (int i = 0; i < mWorkBook.NumberOfSheets; i++) {
                        Console.WriteLine("Convert-Work Sheet : " + i + ", " + mWorkBook.GetSheetName(i));
                        string xmlData;
                        result = ConvertWorksheetToXml(mWorkBook.GetSheetAt(i), null, out xmlData);
                        if (result) {
                            strData += xmlData;
                        }
                    }
                }
                mWorkBook.Close();
                return result;
            } catch (Exception ex) {
                OfficeExcel.ErrorMessage = "unknown Errror - " + ex.Message;
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Only sets the disposed flag, so later calls change nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
    }
}
