using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// XSSFExporter(.xlsx), HSSFExporter(.xls)가 만든 workbook에 grid(header, body, subtotal, footer)를 쓴다.
    /// </summary>
    internal class BaseExporter
    {
        protected IWorkbook mWorkBook;

        internal BaseExporter()
        {
        }

        internal bool TryMakeSheet(ExcelExportData exportData)
        {
            try
            {
                ExcelExportOptions options = exportData.Options;
                string sheetName = WorkbookUtil.CreateSafeSheetName(string.IsNullOrEmpty(options.sheetName) ? exportData.Key : options.sheetName);
                if (mWorkBook.GetSheet(sheetName) != null)
                {
                    sheetName = sheetName + "_" + mWorkBook.NumberOfSheets;
                }
                ISheet workSheet = mWorkBook.CreateSheet(sheetName);
                ICellStyle baseCellStyle = mWorkBook.CreateCellStyle();

                int rowIdx = options.stRowIndex;
                if (exportData.Header != null)
                {
                    rowIdx += WriteGrid(exportData.Header, null, exportData.StyleData.GetStyleInfoList(StyleData.HEADER), options.headerColor, options.headerFontName, options.headerFontColor, options.headerFontSize, baseCellStyle, options, rowIdx, true, ref workSheet);
                }
                if (exportData.Body != null)
                {
                    rowIdx += WriteBody(exportData, baseCellStyle, rowIdx, ref workSheet);
                }
                if (exportData.Footer != null)
                {
                    rowIdx += WriteGrid(exportData.Footer, exportData.FooterData, exportData.StyleData.GetStyleInfoList(StyleData.FOOTER), options.footerColor, options.footerFontName, options.footerFontColor, options.footerFontSize, baseCellStyle, options, rowIdx, false, ref workSheet);
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                global::Dalveren.WGear.OfficeExcel.OfficeExcel.ErrorMessage = e.Message;
                return false;
            }
        }

        internal void Save(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                mWorkBook.Write(fs);
            }
            mWorkBook.Close();
        }

        /// <summary>
        /// grid의 row/셀을 좌표에 배치한다. 병합 영역은 spanList에 더한다.
        /// </summary>
        internal static List<KeyValuePair<Coordinate, GridNode>> Layout(GridNode grid, List<Coordinate> spanList)
        {
            List<KeyValuePair<Coordinate, GridNode>> cells = new List<KeyValuePair<Coordinate, GridNode>>();
            int rowIdx = 0;
            foreach (GridNode rowNode in grid.ChildNodes)
            {
                int colIdx = 0;
                foreach (GridNode cell in rowNode.ChildNodes)
                {
                    while (ExportUtil.InSpanRange(spanList, rowIdx, colIdx))
                    {
                        colIdx++;
                    }
                    cells.Add(new KeyValuePair<Coordinate, GridNode>(new Coordinate(rowIdx, colIdx), cell));

                    int colSpanIdx = 0;
                    ExportUtil.TryParseSpanInfo(cell.Attribute, rowIdx, colIdx, ref spanList, ref colSpanIdx);
                    colIdx += colSpanIdx + 1;
                }
                rowIdx++;
            }

            return cells;
        }

        private CellInfo MakeCellInfo(GridNode cell, string color, string fontName, string fontColor, int fontSize, ICellStyle baseCellStyle, bool useDataFormat, HorizontalAlignment hAlign)
        {
            CellInfo cellInfo = new CellInfo();
            cellInfo.col_id = cell.Attribute.id ?? string.Empty;
            cellInfo.CellStyle = SSFUtil.CloneCellStyle(mWorkBook, baseCellStyle);

            if (!string.IsNullOrEmpty(cell.Attribute.textAlign))
            {
                Enum.TryParse(cell.Attribute.textAlign, true, out hAlign);
            }
            cellInfo.CellStyle.Alignment = hAlign;
            SSFUtil.TryFillForegroundColor(color, mWorkBook, ref cellInfo.CellStyle);

            IFont font = null;
            SSFUtil.TrySetFont(fontName, fontColor, fontSize, mWorkBook, ref font);
            if (font != null)
            {
                cellInfo.CellStyle.SetFont(font);
            }

            DataType dataType = DataType.General;
            if (!string.IsNullOrEmpty(cell.Attribute.dataType) && Enum.TryParse(cell.Attribute.dataType, true, out dataType))
            {
                cellInfo.DataType = dataType;
            }
            cellInfo.DisplayFormat = cell.Attribute.displayFormat ?? string.Empty;
            if (!string.IsNullOrEmpty(cellInfo.DisplayFormat) || useDataFormat || cellInfo.DataType == DataType.Date || cellInfo.DataType == DataType.Time)
            {
                SSFUtil.TrySetDataFormat(cellInfo.DataType, cellInfo.DisplayFormat, mWorkBook, ref cellInfo.CellStyle);
            }

            return cellInfo;
        }

        private void WriteValue(CellInfo cellInfo, string value, int rowSpan, int colSpan, bool keepText, int rowIdx, int colIdx, ref ISheet workSheet)
        {
            IRow row = SSFUtil.GetRow(rowIdx, ref workSheet);
            ICell cell = SSFUtil.GetCellEx(colIdx, ref row);
            cell.CellStyle = cellInfo.CellStyle;
            SSFUtil.CreateCells(rowIdx, rowIdx + rowSpan - 1, colIdx, colIdx + colSpan - 1, cellInfo.CellStyle, ref workSheet);

            if (cellInfo.DataType == DataType.Date || cellInfo.DataType == DataType.Time)
            {
                SSFUtil.TrySetCellValueDate(cellInfo, value, keepText, ref cell);
            }
            else
            {
                SSFUtil.TrySetCellValue(cellInfo, value, keepText, ref cell);
            }
        }

        /// <summary>
        /// header, footer: 셀 값은 values(있으면 차례로) 또는 셀의 value 속성.
        /// </summary>
        private int WriteGrid(GridNode grid, JArray values, Dictionary<string, StyleInfo> styleInfoList, string color, string fontName, string fontColor, int fontSize, ICellStyle baseCellStyle, ExcelExportOptions options, int rowIdx, bool isHeader, ref ISheet workSheet)
        {
            List<Coordinate> spanList = new List<Coordinate>();
            int valueIdx = 0;

            foreach (KeyValuePair<Coordinate, GridNode> pair in Layout(grid, spanList))
            {
                GridNodeAttribute attribute = pair.Value.Attribute;
                CellInfo cellInfo = MakeCellInfo(pair.Value, color, fontName, fontColor, fontSize, baseCellStyle, false, HorizontalAlignment.Center);
                if (styleInfoList != null && attribute.id != null && styleInfoList.ContainsKey(attribute.id))
                {
                    SSFUtil.SetStyleInfo(styleInfoList[attribute.id], mWorkBook, ref cellInfo.CellStyle);
                }

                string value = attribute.value;
                if (values != null && valueIdx < values.Count)
                {
                    value = values[valueIdx++].ToString();
                }

                int colIdx = options.stColIndex + pair.Key.ColIndex;
                WriteValue(cellInfo, value, attribute.rowSpan, attribute.colSpan, options.keepText, rowIdx + pair.Key.RowIndex, colIdx, ref workSheet);
                if (isHeader && attribute.colSpan == 1)
                {
                    SSFUtil.SetColumnWidth(colIdx, attribute.width, ref workSheet);
                }
            }
            SSFUtil.ApplySpanInfo(spanList, rowIdx, options.stColIndex, ref workSheet);

            return grid.ChildNodes.Count;
        }

        /// <summary>
        /// gBody 한 벌(record)마다 data를 차례로 채우고, subTotal을 targetColumnID 값이 바뀌는 곳(없으면 맨 끝)에 넣는다.
        /// </summary>
        private int WriteBody(ExcelExportData exportData, ICellStyle baseCellStyle, int rowIdx, ref ISheet workSheet)
        {
            ExcelExportOptions options = exportData.Options;
            List<Coordinate> spanList = new List<Coordinate>();
            List<KeyValuePair<Coordinate, GridNode>> cells = Layout(exportData.Body, spanList);
            if (cells.Count == 0)
            {
                return 0;
            }

            int bodyRowCount = exportData.Body.ChildNodes.Count;
            int colCount = cells.Max(p => p.Key.ColIndex + p.Value.Attribute.colSpan);
            CellInfo[] cellInfoList = cells.Select(p => MakeCellInfo(p.Value, options.bodyColor, options.bodyFontName, options.bodyFontColor, options.bodyFontSize, baseCellStyle, options.useDataFormat, HorizontalAlignment.General)).ToArray();

            JArray bodyArray = exportData.BodyData ?? new JArray();
            int recordCount = bodyArray.Count / cells.Count;
            List<object[,]> bodyDataList = new List<object[,]>();
            for (int i = 0; i < recordCount; i++)
            {
                object[,] record = new object[bodyRowCount, colCount];
                for (int j = 0; j < cells.Count; j++)
                {
                    record[cells[j].Key.RowIndex, cells[j].Key.ColIndex] = bodyArray[i * cells.Count + j].ToString();
                }
                bodyDataList.Add(record);
            }

            using (SubTotal subTotal = new SubTotal())
            {
                for (int i = 0; i < exportData.SubTotals.Count; i++)
                {
                    SubTotalInfo info = new SubTotalInfo(i, bodyRowCount);
                    info.GridAttributeNode = exportData.SubTotals[i];
                    info.targetColumnID = exportData.SubTotals[i].Attribute.targetColumnID ?? string.Empty;
                    info.TargetColumnIDCoordinate = cells.FirstOrDefault(p => p.Value.Attribute.id == info.targetColumnID && info.targetColumnID != string.Empty).Key;

                    ICellStyle subTotalCellStyle = SSFUtil.CloneCellStyle(mWorkBook, baseCellStyle);
                    SSFUtil.TryFillForegroundColor(options.subTotalColor, mWorkBook, ref subTotalCellStyle);
                    info.TryParseInfo(exportData, subTotalCellStyle, mWorkBook);
                    subTotal.ParsedSubTotalInfoList.Add(info.targetColumnID + "_" + i, info);
                }
                foreach (KeyValuePair<Coordinate, GridNode> pair in cells)
                {
                    if (!string.IsNullOrEmpty(pair.Value.Attribute.id))
                    {
                        subTotal.TrySetExpressionInfo(pair.Value.Attribute.id, pair.Key.RowIndex, pair.Key.ColIndex);
                    }
                }

                foreach (SubTotalInfo info in subTotal.ParsedSubTotalInfoList.Values)
                {
                    Coordinate target = info.TargetColumnIDCoordinate;
                    int startIdx = 0;
                    for (int i = 0; i < recordCount; i++)
                    {
                        if (i < recordCount - 1 && (target == null || Equals(bodyDataList[i][target.RowIndex, target.ColIndex], bodyDataList[i + 1][target.RowIndex, target.ColIndex])))
                        {
                            continue;
                        }
                        subTotal.RealSubTotalInfoList.Add(SubTotalInfo.Create(info, startIdx, i));
                        startIdx = i + 1;
                    }
                }
                subTotal.Sort();

                int subTotalDataIdx = 0;
                foreach (SubTotalInfo info in subTotal.RealSubTotalInfoList)
                {
                    if (exportData.SubTotalData != null)
                    {
                        info.TrySetSubTotalData(exportData.SubTotalData, ref subTotalDataIdx);
                    }
                    else
                    {
                        info.TryCalculate(bodyDataList);
                    }
                }

                int outRowIdx = rowIdx;
                int realIdx = 0;
                for (int i = 0; i < recordCount; i++)
                {
                    for (int j = 0; j < cells.Count; j++)
                    {
                        Coordinate pos = cells[j].Key;
                        WriteValue(cellInfoList[j], bodyDataList[i][pos.RowIndex, pos.ColIndex] as string, cells[j].Value.Attribute.rowSpan, cells[j].Value.Attribute.colSpan, options.keepText, outRowIdx + pos.RowIndex, options.stColIndex + pos.ColIndex, ref workSheet);
                    }
                    SSFUtil.ApplySpanInfo(spanList, outRowIdx, options.stColIndex, ref workSheet);
                    outRowIdx += bodyRowCount;

                    while (realIdx < subTotal.RealSubTotalInfoList.Count && subTotal.RealSubTotalInfoList[realIdx].EndBodyIdx == i)
                    {
                        SubTotalInfo info = subTotal.RealSubTotalInfoList[realIdx++];
                        for (int r = 0; r < info.SubTotalRowCount; r++)
                        {
                            for (int c = 0; c < info.SubTotalColCount; c++)
                            {
                                if (info.CellInfoList[r, c] != null && !ExportUtil.InSpanRangeWithoutValue(info.SpanList, r, c))
                                {
                                    ExportUtil.IsFirstInSpanRange(info.SpanList, r, c, out Coordinate span);
                                    WriteValue(info.CellInfoList[r, c], Convert.ToString(info.SubTotalData[r, c]), span?.RowSpan ?? 1, span?.ColSpan ?? 1, options.keepText, outRowIdx + r, options.stColIndex + c, ref workSheet);
                                }
                            }
                        }
                        SSFUtil.ApplySpanInfo(info.SpanList, outRowIdx, options.stColIndex, ref workSheet);
                        outRowIdx += info.SubTotalRowCount;
                    }
                }

                return outRowIdx - rowIdx;
            }
        }
    }
}
