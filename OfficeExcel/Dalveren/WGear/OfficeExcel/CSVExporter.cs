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
}
