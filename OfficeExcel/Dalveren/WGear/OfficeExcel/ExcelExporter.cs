using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// grid xml을 .xlsx(XSSFExporter) 또는 .xls(HSSFExporter) 파일로 만든다. grid 하나가 시트 하나.
    /// </summary>
    internal class ExcelExporter : IDisposable
    {
        private Dictionary<string, ExcelExportData> mExportDataList;
        private ExcelExportOptions mOptions;

        internal bool Initialize(string xmlValue, string options)
        {
            if (!ExportUtil.TryParseXmlValue(xmlValue, out mExportDataList))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(options))
            {
                JObject jobject = JObject.Parse(options);
                foreach (ExcelExportData exportData in mExportDataList.Values)
                {
                    exportData.Options.Update(jobject);
                }
            }

            mOptions = mExportDataList.Values.First().Options;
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

        internal bool Make(ref string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = Util.GetFilePath(mOptions.fileName, null);
                }
                if (string.IsNullOrEmpty(Path.GetExtension(filePath)))
                {
                    filePath += ".xlsx";
                }

                string path = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                filePath = Util.GetNewFilePathName(filePath);

                BaseExporter exporter = Path.GetExtension(filePath).ToUpper() == Constants.EXT_XLS ? (BaseExporter)new HSSFExporter() : new XSSFExporter();
                foreach (ExcelExportData exportData in mExportDataList.Values)
                {
                    if (!exporter.TryMakeSheet(exportData))
                    {
                        return false;
                    }
                }
                exporter.Save(filePath);

                ExcelExportData first = mExportDataList.Values.First();
                if (mOptions.useMacro || !string.IsNullOrEmpty(mOptions.pwd))
                {
                    if (!InteropExcel.TrySetOptions(first, filePath))
                    {
                        OfficeExcel.ErrorMessage = "fail to set password or macro options with Excel";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                OfficeExcel.ErrorMessage = e.Message;
                return false;
            }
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
                if (mExportDataList != null)
                {
                    foreach (ExcelExportData exportData in mExportDataList.Values)
                    {
                        exportData.Dispose();
                    }
                    mExportDataList = null;
                }
                mOptions = null;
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
