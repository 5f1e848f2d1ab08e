using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.XSSF.UserModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class ExpressionInfo
    {
        private const string MIN = "MIN";
        private const string SUM = "SUM";
        private const string MAX = "MAX";
        private const string AVG = "AVG";

        private string[] patterns = new string[]
        {
            @"SUM\(['']([a-zA-Z0-9_]+)['']\)",
            @"MAX\(['']([a-zA-Z0-9_]+)['']\)",
            @"MIN\(['']([a-zA-Z0-9_]+)['']\)",
            @"AVG\(['']([a-zA-Z0-9_]+)['']\)",
        };
        private string[] operators = new string[]
        {
            SUM,
            MIN,
            MAX,
            AVG
        };

        internal int RowIdx;

        internal int ColIdx;

        internal List<string> PostfixList = new List<string>();

        internal Dictionary<string, Coordinate> IDCoordinateList = new Dictionary<string, Coordinate>();

        private int BodyRowCount;

        internal ExpressionInfo(int rowIdx, int colIdx, List<string> postfixList, int bodyRowCount)
        {
            RowIdx = rowIdx;
            ColIdx = colIdx;
            PostfixList.AddRange(postfixList);
            BodyRowCount = bodyRowCount;

            string id = null;
            foreach (var spostfix in PostfixList)
            {
                if (TryGetID(spostfix, out id))
                {
                    IDCoordinateList[id] = null;
                }
            }
        }

        internal ExpressionInfo(ExpressionInfo info)
        {
            RowIdx = info.RowIdx;
            ColIdx = info.ColIdx;
            PostfixList.AddRange(info.PostfixList);
            BodyRowCount = info.BodyRowCount;
            foreach (var pair in info.IDCoordinateList)
            {
                IDCoordinateList.Add(pair.Key, pair.Value);
            }
        }

        internal static ExpressionInfo Create(ExpressionInfo info)
        {
            return new ExpressionInfo(info);
        }

        private bool TryGetID(string expression, out string id)
        {
            try
            {
                id = string.Empty;
                expression = expression.Replace("OfficeExcel.GridView.", "");

                foreach (string spattern in patterns)
                {
                    foreach (Match smatch in Regex.Matches(expression, spattern, RegexOptions.IgnoreCase))
                    {
                        id = smatch.Groups[1].Value.Trim('\'');
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                id = null;
                return false;
            }
        }

        internal bool TryCalculate(List<object[,]> bodyDataList, int startDataRowIdx, int endDataRowIdx, int targetColumnRowIdx, int targetColumnColIdx, out decimal result)
        {
            result = 0;
            string id = null;
            try
            {
                if (PostfixList != null && PostfixList.Count > 0)
                {
                    for (int i = 0; i < PostfixList.Count; i++)
                    {
                        if (TryGetID(PostfixList[i], out id))
                        {
                            if (TryOperate(PostfixList[i], startDataRowIdx, endDataRowIdx, IDCoordinateList[id].RowIndex, IDCoordinateList[id].ColIndex, bodyDataList, out result))
                            {
                                PostfixList[i] = result.ToString();
                            }
                        }
                    }

                    result = PostfixNotation.Calculate(PostfixList);

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        private bool TryOperate(string expression, int startDataRowIdx, int endDataRowIdx, int targetColumnRowIdx, int targetColumnColIdx, List<object[,]> bodyData, out decimal result)
        {
            try
            {
                result = 0;
                int i = 0;
                decimal value = 0;
                bool success = false;

                foreach (string soperator in operators)
                {
                    if (expression.ToUpper().Contains(soperator))
                    {
                        switch (soperator)
                        {
                            case SUM:
                                {
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            result += value;
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case MIN:
                                {
                                    result = decimal.MaxValue;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            if (result > value)
                                            {
                                                result = value;
                                            }
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case MAX:
                                {
                                    result = decimal.MinValue;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            if (result < value)
                                            {
                                                result = value;
                                            }
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case AVG:
                                {
                                    int cnt = 0;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            result += value;
                                            cnt++;
                                            success = true;
                                        }
                                    }

                                    if (cnt > 0)
                                    {
                                        result = result / cnt;
                                    }
                                }
                                break;
                        }

                        break;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                result = 0;
                return false;
            }
        }
    }
    
    internal class HSSFExporter : BaseExporter
    {
        internal HSSFExporter() { mWorkBook = new HSSFWorkbook(); }
        internal HSSFExporter(System.IO.Stream s) { mWorkBook = new HSSFWorkbook(s); }
    }
    
    internal class HSSFValue
    {
        internal const int PixelWidth = 36;
    }

    internal class ImportValue
    {
        internal const string DefaultDateFormat = "yyyy-MM-dd";
    }

    internal class ImportUtil
    {
        internal static string ComposeData(string data)
        {
            StringBuilder jsonBuilder = new StringBuilder();
            jsonBuilder.AppendLine(@"var gridData =");
            jsonBuilder.AppendLine(@"{");
            jsonBuilder.AppendLine(@"	""body_data"":");
            jsonBuilder.AppendLine(@"	[");

            jsonBuilder.Append(@"		{");
            jsonBuilder.Append(@"			""data_type"" : ""U"",");
            jsonBuilder.Append(@"			""data"" : """);
            jsonBuilder.Append(data);
            jsonBuilder.Append(@""",");
            jsonBuilder.Append(@"			""type_info"" : """"");
            jsonBuilder.AppendLine(@"		}");

            jsonBuilder.AppendLine(@"	]");
            jsonBuilder.AppendLine(@"};");

            return jsonBuilder.ToString();
        }

        internal static bool TrySetColumnOrder(List<int> columnOrder, int columnNum, ref List<string[]> dataList)
        {
            try
            {
                if (columnOrder == null)
                {
                    return true;
                }

                if (columnOrder.Count != columnNum)
                {
                    Console.Error.WriteLine("wrong move order info. number of columns. move : {0}, columns : {1}", columnOrder.Count, columnNum);
                    return false;
                }

                string[] temp = new string[columnNum];
                int i = 0;

                foreach (string[] sdata in dataList)
                {
                    Array.Copy(sdata, temp, columnNum);

                    i = 0;
                    foreach (int io in columnOrder)
                    {
                        sdata[i] = temp[io];
                        i++;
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

        internal static string ToString(List<string[]> dataList)
        {
            StringBuilder builder = new StringBuilder();

            foreach (string[] scol in dataList)
            {
                foreach (string srecord in scol)
                {
                    builder.AppendFormat("^^{0}^", srecord);
                }
            }

            if (builder.Length > 0)
            {
                builder.Remove(builder.Length - 1, 1);
            }

            return builder.ToString().Replace(@"\", @"\\");
        }

        internal static string WebSquareBase64Decode(string base64Text)
        {
            Dictionary<int, int> valueMap = new Dictionary<int, int>();

            for (int i = 0; i < "=".Length; i++)
            {
                valueMap.Add((int)"="[i], i);
            }

            List<int> codes = new List<int>();
            int index = 0;

            base64Text = base64Text.Replace("\r", "");
            base64Text = base64Text.Replace("\n", "");
            base64Text = base64Text.Replace(" ", "");

            int length = base64Text.Length * 3 / 4 / 2;

            for (; index < base64Text.Length; index += 8)
            {
                try
                {
                    codes.Add(valueMap[base64Text[index]] << 10 | valueMap[base64Text[index + 1]] << 4 | valueMap[base64Text[index + 2]] >> 2);
                    codes.Add((valueMap[base64Text[index + 2]] & 3) << 14 | valueMap[base64Text[index + 3]] << 8 | valueMap[base64Text[index + 4]] << 2 | valueMap[base64Text[index + 5]] >> 4);
                    codes.Add((valueMap[base64Text[index + 5]] & 15) << 12 | valueMap[base64Text[index + 6]] << 6 | valueMap[base64Text[index + 7]]);
                }
                catch
                {
                    codes.Add(0);
                }
            }

            codes = codes.GetRange(1, length - 1);

            List<char> chars = new List<char>();

            foreach (int s in codes)
            {
                chars.Add(Convert.ToChar(s));
            }

            return new string(chars.ToArray());
        }
    }
    
    internal class CSVImporter : IDisposable
    {
        private ImportGridViewXmlInfo mGridViewXmlInfo;
        private CSVImportOptions mOptions;

        internal CSVImporter()
        {
            mGridViewXmlInfo = new ImportGridViewXmlInfo();
        }

        internal bool MakeGridViewXml(string gridStyle)
        { 
            return mGridViewXmlInfo.SetData(gridStyle); 
        }

        internal bool TrySetOption(string options)
        {
            try
            {
                return CSVImportOptions.TryConvert(options, out mOptions);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        internal string GetData(byte[] csvData, Encoding encoding)
        {
            try
            {
                int dataRowIdx = mOptions.gridStartRow;

                if (mOptions.header)
                {
                    dataRowIdx += mOptions.headerRows;
                }

                string parsed = null;

                if (TryParseData(encoding.GetString(csvData).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries), dataRowIdx, out parsed))
                {
                    return ImportUtil.ComposeData(parsed);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return null;
            }
        }

        private bool TryParseData(string[] csvData, int startRowIdx, out string parsed)
        {
            parsed = null;
            try
            {
                int i = 0;
                int j = 0;

                // 숨김 컬럼 인덱스
                List<int> hiddens = null;
                if (mOptions.ConvertedValues.ContainsKey(CSVImportOptions.COLUMN_HIDDENS))
                {
                    hiddens = new List<int>((mOptions.ConvertedValues[CSVImportOptions.COLUMN_HIDDENS]) as List<int>);
                }

                List<int> ignores = null;
                if (mOptions.ConvertedValues.ContainsKey(CSVImportOptions.COLUMN_IGNORE))
                {
                    ignores = mOptions.ConvertedValues[CSVImportOptions.COLUMN_IGNORE] as List<int>;
                }

                int skipCount = 0;
                List<string[]> dataList = new List<string[]>();
                string[] columns = null;
                string[] filtered = null;
                int fcnt = 0;

                for (i = startRowIdx; i < csvData.Length; i++)
                {
                    columns = csvData[i].Split(new string[] { mOptions.delim }, StringSplitOptions.None);

                    skipCount = 0;
                    filtered = new string[mOptions.columnNum];
                    fcnt = 0;

                    for (j = 0; j < columns.Length; j++)
                    {
                        if (ignores != null && ignores.Contains(j) && !mOptions.hidden)
                        {
                            filtered[fcnt] = string.Empty;
                            fcnt++;
                            skipCount++;
                        }
                        else
                        {
                            if (hiddens != null && hiddens.Contains(j))
                            {
                                // do nothing
                            }
                            else
                            {
                                filtered[fcnt] = columns[j - skipCount];
                                fcnt++;
                            }
                        }
                    }

                    dataList.Add(filtered);
                }

                if (mOptions.ConvertedValues.ContainsKey(CSVImportOptions.COLUMN_MOVE))
                {
                    ImportUtil.TrySetColumnOrder(mOptions.ConvertedValues[CSVImportOptions.COLUMN_MOVE] as List<int>, mOptions.columnNum, ref dataList);
                }

                parsed = ImportUtil.ToString(dataList).Replace("\"", "\\\"");
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (mGridViewXmlInfo != null)
                {
                    mGridViewXmlInfo.Dispose();
                    mGridViewXmlInfo = null;
                }

                if (mOptions != null)
                {
                    mOptions.Dispose();
                    mOptions = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
    
    internal class CSVExporter : IDisposable
    {
        private CSVExportGridXmlInfo mGridXmlInfo;
        private CSVExportOptions mOptions;
        private string strData;

        internal CSVExporter()
        {
            mGridXmlInfo = new CSVExportGridXmlInfo();
        }

        internal bool MakeXmlInfo(string xmlData)
        {
            if (!mGridXmlInfo.SetData(xmlData))
            {
                return false;
            }

            if (!mGridXmlInfo.TryParseExportOptions(out mOptions))
            {
                Console.Error.WriteLine("fail to parse options");
                return false;
            }

            return true;
        }

        internal bool SaveFileDialog(ref string filePath)
        {
            if (mOptions.showDialog)
            {
                filePath = Util.SaveFileDialog(mOptions.fileName, mOptions.dialogFilter);
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }
            }

            return true;
        }

        internal bool Make()
        {
            try
            {
                string[,] header = null;
                int colCount = 0;

                if (!MakeHeader(out header, out colCount))
                {
                    Console.Error.WriteLine("fail to parse header grid xml");
                    return false;
                }

                string[,] body = null;

                if (!MakeBody(colCount, out body))
                {
                    Console.Error.WriteLine("fail to parse body grid xml");
                    return false;
                }

                MakeString(header, body, colCount);
                header = null;
                body = null;

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        private bool MakeHeader(out string[,] headerData, out int colCount)
        {
            headerData = null;
            colCount = 0;

            try
            {
                XmlNode info = mGridXmlInfo.GetHeaderInfo();
                if (info == null)
                {
                    return false;
                }

                // header grid xml 파싱
                GridNode parsed = null;

                if (!GridNode.TryParse(info, out parsed))
                {
                    return false;
                }

                int rowCount = parsed.ChildNodes.Count;

                foreach (var scell in parsed.ChildNodes.First().ChildNodes)
                {
                    colCount++;
                    colCount = colCount + (scell.Attribute.colSpan - 1);
                }

                if (mOptions.header == 1)
                {
                    headerData = new string[rowCount, colCount];
                    int i = 0;
                    int j = 0;

                    foreach (var srow in parsed.ChildNodes)
                    {
                        j = 0;
                        foreach (var scell in srow.ChildNodes)
                        {
                            // 값 쓰기
                            headerData[i, j] = scell.Attribute.value;

                            for (int k = i; k < i + scell.Attribute.rowSpan; k++)
                            {
                                for (int l = j; l < j + scell.Attribute.colSpan; l++)
                                {
                                    if (k != i || l != j)
                                    {
                                        // 병합 영역
                                        headerData[k, l] = headerData[i, j];
                                    }
                                }
                            }

                            j = j + scell.Attribute.colSpan - 1;
                            j++;
                        }

                        i++;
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

        private bool MakeBody(int colCount, out string[,] bodyData)
        {
            bodyData = null;

            try
            {
                JArray bodyArray = mGridXmlInfo.GetJArrayData("body_data", true, "");
                if (bodyArray == null || bodyArray.Count == 0)
                {
                    return true;
                }

                int bodyRowCount = bodyArray.Count / colCount;
                bodyData = new string[bodyRowCount, colCount];
                int i = 0;
                int j = 0;

                for (i = 0; i < bodyRowCount; i++)
                {
                    for (j = 0; j < colCount; j++)
                    {
                        if (bodyArray[(i * colCount) + j] == null)
                        {
                            bodyData[i, j] = "";
                        }
                        else if (mOptions.removeNewLine == 1)
                        {
                            bodyData[i, j] = bodyArray[(i * colCount) + j].ToString().Replace(Environment.NewLine, "").Replace("\r", "");
                        }
                        else
                        {
                            string temp = bodyArray[(i * colCount) + j].ToString();
                            if (temp.Contains("\r") || temp.Contains(Environment.NewLine))
                            {
                                temp = "\"" + temp + "\"";
                            }

                            bodyData[i, j] = temp;
                        }
                    }
                }

                bodyArray.Clear();
                bodyArray = null;

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        private void MakeString(string[,] headerData, string[,] bodyData, int colCount)
        {
            XmlNode info = mGridXmlInfo.GetBodyInfo();
            if (info == null)
            {
                Console.Error.WriteLine("grid xml is missing");
                return;
            }

            GridNode parsed = null;
            if (!GridNode.TryParse(info, out parsed))
            {
                Console.Error.WriteLine("wrong grid xml");
                return;
            }

            int rowCount = 0;
            int i = 0;
            int j = 0;

            List<int> columnHiddens = new List<int>();
            if (mOptions.ConvertedValues.ContainsKey(CSVExportOptions.COLUMN_HIDDENS))
            {
                columnHiddens.AddRange(mOptions.ConvertedValues[CSVExportOptions.COLUMN_HIDDENS] as List<int>);
            }

            if (mOptions.checkButton == 0 && parsed.HasChildNodes)
            {
                foreach (var sRow in parsed.ChildNodes)
                {
                    if (sRow.HasChildNodes)
                    {
                        j = 0;
                        foreach (var sCell in sRow.ChildNodes)
                        {
                            if (ExportUtil.IsButtonComponent(sCell.Attribute.inputType))
                            {
                                columnHiddens.Add(j);
                            }

                            j++;
                        }
                    }
                }
            }

            columnHiddens = columnHiddens.Distinct().ToList();

            List<string[]> dataList = new List<string[]>();
            int columnNum = colCount - columnHiddens.Count;
            string[] columns = null;
            int colidx = 0;

            if (headerData != null)
            {
                rowCount = headerData.GetLength(0);

                for (i = 0; i < rowCount; i++)
                {
                    columns = new string[columnNum];
                    colidx = 0;

                    j = 0;

                    for (j = 0; j < colCount; j++)
                    {
                        if (!columnHiddens.Contains(j))
                        {
                            if (mOptions.opencsv)
                            {
                                columns[colidx] = "\"" + headerData[i, j] + "\"";
                            }
                            else
                            {
                                columns[colidx] = headerData[i, j];
                            }

                            colidx++;
                        }
                    }

                    dataList.Add(columns);
                }
            }

            if (bodyData != null)
            {
                rowCount = bodyData.GetLength(0);

                for (i = 0; i < rowCount; i++)
                {
                    columns = new string[columnNum];
                    colidx = 0;

                    j = 0;

                    for (j = 0; j < colCount; j++)
                    {
                        if (!columnHiddens.Contains(j))
                        {
                            if (mOptions.opencsv)
                            {
                                columns[colidx] = "\"" + bodyData[i, j] + "\"";
                            }
                            else
                            {
                                columns[colidx] = bodyData[i, j];
                            }

                            colidx++;
                        }
                    }

                    dataList.Add(columns);
                }
            }

            if (mOptions.columnMove && mOptions.ConvertedValues.ContainsKey(CSVExportOptions.COLUMN_MOVE))
            {
                ExportUtil.TrySetColumnOrder(mOptions.ConvertedValues[CSVExportOptions.COLUMN_MOVE] as List<int>, columnNum, ref dataList);
            }

            strData = ExportUtil.ToString(dataList, mOptions.delim);
        }

        internal bool Save(ref string filePath, Encoding encoding)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = mOptions.fileName;
                filePath = Util.GetFilePath(filePath, null);
            }

            string path = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            filePath = Util.GetNewFilePathName(filePath);

            File.WriteAllText(filePath, strData, encoding);

            return true;
        }

        internal bool IsOpenFile()
        {
            return mOptions.openFile;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (mGridXmlInfo != null)
                {
                    mGridXmlInfo = null;
                }

                if (mOptions != null)
                {
                    mOptions.Dispose();
                    mOptions = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
    
    internal class Constants
    {
        // OfficeExcel file extensions
        internal const string EXT_CSV = ".CSV";
        internal const string EXT_XLS = ".XLS";
        internal const string EXT_XLSX = ".XLSX";
        internal const string EXT_CELL = ".CELL";

        // grid xml items' value
        internal const string DECIMAL = "decimal";
        internal const string DECIMAL_AUTO = "auto";

        // directories
        internal const string DownloadDir = "Downloads";

        // result data tag

        internal const string RESULT = "result";
        internal const string MESSAGE = "message";
        internal const string PATH = "path";
        internal const string SIZE = "size";

        // encoding
        internal const string CSVDefaultEncoding = "UTF-8";

        // import options (json) keys
        internal const string ExcelImport_NoDialog = "noDialog";
        internal const string ExcelImport_Path = "path";

        internal const string BOLD = "bold";

        internal const string DefaultMacroSheetName = "data";

        internal const string Reg_VBAWarnings = "VBAWarnings";
        internal const string Reg_ExcelSecurity = @"Software\Microsoft\Office\{0}\Excel\Security";
    }
}
