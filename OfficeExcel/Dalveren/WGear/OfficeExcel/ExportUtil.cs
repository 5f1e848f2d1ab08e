using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class ExportUtil
    {
        /// <summary>
        /// export grid xml(vector/data 마다 하나의 grid)을 파싱한다. key는 vectorkey.
        /// </summary>
        internal static bool TryParseXmlValue(string xmlValue, out Dictionary<string, ExcelExportData> dict)
        {
            dict = new Dictionary<string, ExcelExportData>();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(Util.RemoveComments(xmlValue));

                XmlNodeList gridList = xmlDoc.SelectNodes(XmlNodeName.vector_data);
                foreach (XmlNode gridData in gridList)
                {
                    string key = gridData.Attributes[AttributeName.vectorkey]?.Value ?? dict.Count.ToString();
                    ExcelExportData exportData = new ExcelExportData(key);
                    if (!exportData.Initialize(gridData))
                    {
                        return false;
                    }
                    dict.Add(key, exportData);
                }

                return dict.Count > 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        internal static bool IsButtonComponent(string inputType)
        {
            switch ((inputType ?? string.Empty).ToLower())
            {
                case "checkbox":
                case "radio":
                case "button":
                    return true;
                default:
                    return false;
            }
        }

        internal static bool TrySetColumnOrder(List<int> columnOrder, int columnNum, ref List<string[]> dataList)
        {
            return ImportUtil.TrySetColumnOrder(columnOrder, columnNum, ref dataList);
        }

        internal static string ToString(List<string[]> dataList, string delim)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string[] srow in dataList)
            {
                builder.Append(string.Join(delim, srow)).Append(Environment.NewLine);
            }

            return builder.ToString();
        }

        internal static void SetForegroundWindow(Process process)
        {
            process.WaitForInputIdle(3000);
            if (User32.IsIconic(process.MainWindowHandle))
            {
                User32.ShowWindow(process.MainWindowHandle, User32.SW_RESTORE);
            }
            User32.SetForegroundWindow(process.MainWindowHandle);
        }

        /// <summary>
        /// (rowIdx, colIdx)가 병합 영역 안에 있는지 여부.
        /// </summary>
        internal static bool InSpanRange(List<Coordinate> spanList, int rowIdx, int colIdx)
        {
            foreach (Coordinate c in spanList)
            {
                if (rowIdx >= c.RowIndex && rowIdx < c.RowIndex + c.RowSpan && colIdx >= c.ColIndex && colIdx < c.ColIndex + c.ColSpan)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// (rowIdx, colIdx)가 병합 영역 안의 값이 없는 셀(첫 셀 제외)인지 여부.
        /// </summary>
        internal static bool InSpanRangeWithoutValue(List<Coordinate> spanList, int rowIdx, int colIdx)
        {
            return InSpanRange(spanList, rowIdx, colIdx) && !IsFirstInSpanRange(spanList, rowIdx, colIdx, out Coordinate first);
        }

        internal static bool IsFirstInSpanRange(List<Coordinate> spanList, int rowIdx, int colIdx, out Coordinate coordinate)
        {
            coordinate = spanList.Find(c => c.Equals(rowIdx, colIdx));
            return coordinate != null;
        }

        /// <summary>
        /// 셀의 colSpan, rowSpan이 있으면 병합 영역을 spanList에 추가하고 colSpanIdx에 추가로 차지하는 열 수를 넣는다.
        /// </summary>
        internal static bool TryParseSpanInfo(GridNodeAttribute attribute, int rowIdx, int colIdx, ref List<Coordinate> spanList, ref int colSpanIdx)
        {
            if (attribute.colSpan <= 1 && attribute.rowSpan <= 1)
            {
                return false;
            }

            spanList.Add(new Coordinate(rowIdx, colIdx, attribute.rowSpan, attribute.colSpan));
            colSpanIdx = attribute.colSpan - 1;
            return true;
        }
    }
}
