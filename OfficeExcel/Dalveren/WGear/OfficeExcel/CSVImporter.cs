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
}
