/*
 * Turns a list of cell blocks into one delimited text file. Make checks the input, has MakeData
 * render each block into lines, has ComposeStrData join the blocks in rowIdx order with blank-line
 * padding, and has Save write the result. Any failure sets OfficeExcel.ErrorMessage, writes it to
 * standard error and returns false, so callers must check the result. The final path of the
 * written file is passed back through the out parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using Dalveren.WGear.OfficeExcel;

namespace Dalveren.TalriZo.OfficeExcel
{
    using OfficeExcel = Dalveren.WGear.OfficeExcel.OfficeExcel;

    /// <summary>
    /// Output settings. Only fileName is read by the exporter; it becomes the starting point for
    /// the saved path.
    /// </summary>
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

    /// <summary>
    /// One block of cells. rowIdx is the line where the block starts, colIdx is the number of empty
    /// columns before it, and colCount is the row width used only when values is set.
    /// </summary>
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

    /// <summary>
    /// Input to Make: the options plus the blocks, which may be given in any rowIdx order.
    /// </summary>
    internal class JsonCSVExportData
    {
        public JsonCSVExportOption options;
        public List<JsonCSVDataInfo> data;
    }

    internal class JsonCSVExporter : IDisposable
    {
        private bool disposedValue = false;

        /// <summary>
        /// Stops at the first block that fails, so no file is written unless every block renders.
        /// filePath receives the path actually written, which may differ from options.fileName.
        /// </summary>
        internal bool Make(JsonCSVExportData exportData, System.Text.Encoding encoding, out string filePath)
        {
            // Assigned before the checks so the out parameter is set on every return path.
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

            // strDataList keeps the same index as exportData.data, which ComposeStrData relies on
            // to pair each block with its text.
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

        /// <summary>
        /// Returns true with an empty string when the block has no cells.
        /// </summary>
        private bool MakeData(JsonCSVDataInfo dataInfo, out string strData)
        {
            strData = null;
            try
            {
                // value: 한 줄, values: colCount 개씩 끊은 여러 줄. colIdx 만큼 앞을 비운다.
                string delim = string.IsNullOrEmpty(dataInfo.delim) ? "," : dataInfo.delim;
                // When both lists are set, values wins and value is ignored.
                List<string> cells = dataInfo.values ?? dataInfo.value ?? new List<string>();
                // Example: 5 values with colCount 2 give rows of 2, 2 and 1 cells. A value list,
                // or values with colCount of zero or less, becomes a single row; Math.Max keeps
                // the step at least 1, so the loop below ends.
                int colCount = (dataInfo.values != null && dataInfo.colCount > 0) ? dataInfo.colCount : Math.Max(1, cells.Count);
                // Repeats delim colIdx times, so colIdx 2 with "," gives ",," and the first cell
                // lands in the third column.
                string prefix = new StringBuilder().Insert(0, delim, Math.Max(0, dataInfo.colIdx)).ToString();

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < cells.Count; i += colCount)
                {
                    List<string> row = new List<string>();
                    for (int j = i; j < Math.Min(i + colCount, cells.Count); j++)
                    {
                        string cell = cells[j] ?? string.Empty;
                        // CSV-style quoting: the cell a"b becomes "a""b", and a cell holding the
                        // delimiter or a line break is wrapped in quotes so it stays one field.
                        if (cell.Contains(delim) || cell.Contains("\"") || cell.Contains("\n") || cell.Contains("\r"))
                        {
                            cell = "\"" + cell.Replace("\"", "\"\"") + "\"";
                        }
                        row.Add(cell);
                    }
                    builder.Append(prefix).Append(string.Join(delim, row)).Append(Environment.NewLine);
                }
                strData = builder.ToString();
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

        /// <summary>
        /// lineIdx counts the lines already emitted and is used to work out how much padding each
        /// block needs.
        /// </summary>
        private string ComposeStrData(List<JsonCSVDataInfo> dataInfos, List<string> dataList)
        {
            // rowIdx 순서로 잇고, 앞 블록이 끝난 줄과 rowIdx 사이는 빈 줄로 채운다.
            StringBuilder builder = new StringBuilder();
            int lineIdx = 0;
            List<int> order = new List<int>();
            for (int i = 0; i < dataInfos.Count; i++)
            {
                order.Add(i);
            }
            // Ties on rowIdx keep their input order, so equal-row blocks are appended one after
            // another.
            order.Sort((x, y) => dataInfos[x].rowIdx != dataInfos[y].rowIdx ? dataInfos[x].rowIdx.CompareTo(dataInfos[y].rowIdx) : x.CompareTo(y));

            foreach (int i in order)
            {
                // Example: a 2-line block at rowIdx 0 leaves lineIdx at 2, so a block at rowIdx 4
                // gets two blank lines first. A rowIdx at or below lineIdx adds no padding.
                for (; lineIdx < dataInfos[i].rowIdx; lineIdx++)
                {
                    builder.Append(Environment.NewLine);
                }
                builder.Append(dataList[i]);
                // Splitting on NewLine yields one more piece than there are line breaks, so this
                // adds the block's line count.
                lineIdx += dataList[i].Split(new string[] { Environment.NewLine }, StringSplitOptions.None).Length - 1;
            }

            string strData = builder.ToString();

            return strData;
        }

        /// <summary>
        /// Empty data, for example when every block had no cells, fails before any path or
        /// directory work.
        /// </summary>
        private bool Save(string data, ref string filePath, System.Text.Encoding encoding)
        {
            if (string.IsNullOrEmpty(data))
            {
                OfficeExcel.ErrorMessage = "";
                Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                return false;
            }
            // filePath is reassigned here and again below; because it is passed by ref, Make's
            // caller sees the final value.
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
        /// <summary>
        /// Only records that disposal happened; the exporter holds no resources that need
        /// releasing.
        /// </summary>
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
