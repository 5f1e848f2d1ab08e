using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.IO;

namespace Dalveren.TalriZo.OfficeExcel
{
    internal class JsonCSVExportOption
    {
        public string fileName;
        public bool openFile;

        internal JsonCSVExportOption()
        {
            this.fileName = string.Empty;
            this.openFile = true;
        }
    }

    internal class JsonCSVDataInfo
    {
        public string delim;
        public int rowIdx;
        public int colIdx;
        public int colCount;
        public List<string> value;
        public List<string> values;

        internal JsonCSVDataInfo()
        {
            this.delim = "";
            this.rowIdx = 0;
            this.colIdx = 0;
            this.colCount = 0;
            this.value = null;
            this.values = null;
        }
    }

    internal class JsonCSVExportData
    {
        public JsonCSVExportOption options;
        public List<JsonCSVDataInfo> data;
    }

    internal class JsonCSVExporter : IDisposable
    {
        private bool disposedValue = false;

        internal bool Make(JsonCSVExportData exportData, System.Text.Encoding encoding, out string filePath)
        {
            filePath = (exportData != null && exportData.options != null) ? exportData.options.fileName : null;

            if (exportData == null)
            {
                OfficeExcel.ErrorMessage = "";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }

            if (exportData.options == null)
            {
                OfficeExcel.ErrorMessage = "";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }

            if (exportData.data == null || exportData.data.Count == 0)
            {
                OfficeExcel.ErrorMessage = "";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }

            List<string> strDataList = new List<string>();

            foreach (JsonCSVDataInfo dataInfo in exportData.data)
            {
                string data = null;
                if (!MakeData(dataInfo, out data))
                {
                    return false;
                }
                strDataList.Add(data);
            }

            string strData = ComposeStrData(exportData.data, strDataList);

            if (!Save(strData, ref filePath, encoding))
            {
                return false;
            }

            return true;
        }

        private bool MakeData(JsonCSVDataInfo dataInfo, out string strData)
        {
            strData = null;
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                OfficeExcel.ErrorMessage = String.Format("The occurrence {0}", ex.Message);
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }
        }

        private string ComposeStrData(List<JsonCSVDataInfo> dataInfos, List<string> dataList)
        {
            string strData = null;

            return strData;
        }

        private bool Save(string data, ref string filePath, System.Text.Encoding encoding)
        {
            if (string.IsNullOrEmpty(data))
            {
                OfficeExcel.ErrorMessage = "";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }
            filePath = Util.GetFilePath(filePath, null);
            try
            {
                string dirPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                filePath = Util.GetNewFilePathName(filePath);
                File.WriteAllText(filePath, data, encoding);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                OfficeExcel.ErrorMessage = String.Format("The occurrence {0}", ex.Message);
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }
        }
        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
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
