/*
 * Models one subtotal block of an Excel export. TryParseInfo reads the block's layout from
 * GridAttributeNode into a value grid (SubTotalData), a style grid (CellInfoList), merged ranges
 * (SpanList) and formula cells (ExpressionInfoList), and it must run first because it allocates
 * both grids. Create then copies that parsed template once per group of body rows and places the
 * copy just below the group. Values come either from TryCalculate, which evaluates each formula
 * over the copy's body range, or from TrySetSubTotalData, which fills in precomputed JSON values
 * in row-major order. In both paths the value of a merged range's first cell is copied into every
 * cell the range covers.
 */
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class SubTotalInfo : IDisposable
    {
        /// <summary>
        /// wgear에서 전달된 data를 json 구조에 맞춰 grid node로 parsing한 data.
        /// </summary>
        internal GridNode GridAttributeNode;
        internal string targetColumnID = String.Empty;
        /// <summary>
        /// Passed to each ExpressionInfo.TryCalculate as the base row and column; TryCalculate
        /// needs it set, or the resulting NullReferenceException is caught and reported as false.
        /// </summary>
        internal Coordinate TargetColumnIDCoordinate;
        /// <summary>
        /// 연산을 시작하는 body 데이터의 첫번째 index (StartBodyIdx ~ EndBodyIdx)
        /// </summary>
        internal int StartBodyIdx = 1;
        internal int EndBodyIdx = 1;
        /// <summary>
        /// Number of rows between the last body row of a group and the subtotal's first row (see
        /// Create), also handed to every ExpressionInfo.
        /// </summary>
        internal int BodyRowCount;
        /// <summary>
        /// subtotal이 출력될 영역(StartRowIdx ~ EndRowIdx, StartColIdx ~ EndColIdx) 
        /// </summary>
        internal int StartRowIdx = 1;
        internal int StartColIdx = 1;
        internal int EndRowIdx = 1;
        internal int EndColIdx = 1;
        /// <summary>
        /// subtotal 영역의 row, column 크기.
        /// </summary>
        internal int SubTotalRowCount = 1;
        internal int SubTotalColCount = 1;
        /// <summary>
        /// Breaks ties in SubTotal.Sort when two subtotal copies start on the same row, so lower
        /// IndexOrder is drawn first.
        /// </summary>
        internal int IndexOrder;
        /// <summary>
        /// subtotal style을 적용할 영역의 index.
        /// </summary>
        internal List<Coordinate> SpanList = new List<Coordinate>();
        /// <summary>
        /// data를 대입해야할 식이 있는 셀 정보. 
        /// subtotal 연산을 수행한 후 SubTotalData에 연산결과를 대입.
        /// </summary>
        internal List<ExpressionInfo> ExpressionInfoList = new List<ExpressionInfo>();
        /// <summary>
        /// subtotal 영역의 styl 정보.
        /// </summary>
        internal CellInfo[,] CellInfoList;
        /// <summary>
        /// subtotal 영역의 data.
        /// 첫 번째 index : subtotal 영역의 row, 
        /// 두 번째 index은 subtotal 영역의 column.
        /// </summary>
        internal object[,] SubTotalData;

        internal SubTotalInfo(int indexOrder, int bodyRowCount)
        {
            IndexOrder = indexOrder;
            BodyRowCount = bodyRowCount;
        }

        /// <summary>
        /// Builds a positioned copy of a parsed template for body rows
        /// startDataRowIdx..endDataRowIdx. GridAttributeNode and CellInfoList are assigned by
        /// reference, so every copy shares the template's style objects. SpanList gets its own list
        /// holding the same Coordinate entries. SubTotalData is cloned, giving a new array whose
        /// element references are shared, so values written later stay per copy.
        /// </summary>
        internal static SubTotalInfo Create(SubTotalInfo info, int startDataRowIdx, int endDataRowIdx)
        {
            SubTotalInfo st = new SubTotalInfo(info.IndexOrder, info.BodyRowCount);
            st.GridAttributeNode = info.GridAttributeNode;
            st.targetColumnID = info.targetColumnID;
            st.TargetColumnIDCoordinate = info.TargetColumnIDCoordinate;
            st.BodyRowCount = info.BodyRowCount;
            st.SubTotalRowCount = info.SubTotalRowCount;
            st.SubTotalColCount = info.SubTotalColCount;
            st.SpanList.AddRange(info.SpanList);
            foreach (ExpressionInfo expInfo in info.ExpressionInfoList)
            {
                st.ExpressionInfoList.Add(ExpressionInfo.Create(expInfo));
            }
            st.CellInfoList = info.CellInfoList;
            // Throws if the template's SubTotalData is null, so TryParseInfo must have run on the
            // template first.
            st.SubTotalData = (object[,])info.SubTotalData.Clone();
            st.StartBodyIdx = startDataRowIdx;
            st.EndBodyIdx = endDataRowIdx;
            // Example: BodyRowCount 2, SubTotalRowCount 3, endDataRowIdx 9 gives StartRowIdx 11
            // and EndRowIdx 13.
            st.StartRowIdx = endDataRowIdx + info.BodyRowCount;
            st.EndRowIdx = st.StartRowIdx + info.SubTotalRowCount - 1;
            return st;
        }

        /// <summary>
        /// Requires GridAttributeNode to have at least one child row; First() throws on an empty
        /// list. Each child of GridAttributeNode is a row and each grandchild is a cell.
        /// </summary>
        internal void TryParseInfo(ExcelExportData exportData, ICellStyle baseCellStyle, IWorkbook workBook)
        {
            int curRowIdx = 0;
            int curColIdx = 0;
            bool isInSpan = false;
            int curColSpanIdx=0;
            int parsedColCnt = 0;
            int firstRowGridColSpan = 0;

            //subtotal의 row 영역: js에서 구성한 subtotal grid 의 child node 개수.
            SubTotalRowCount = GridAttributeNode.ChildNodes.Count;
            //subtotal의 column 영역: subtotal의 제일 첫번째 column 정보 column span 길이 합
            foreach (GridNode firstRowGridColSpanCheck in GridAttributeNode.ChildNodes.First().ChildNodes)
            {
                // Adding 1 and then colSpan - 1 adds colSpan, so the width is the sum of the first
                // row's colSpans; for spans 3, 1, 2, 1 it is 7.
                firstRowGridColSpan++;
                firstRowGridColSpan += firstRowGridColSpanCheck.Attribute.colSpan - 1;
            }
            SubTotalColCount = firstRowGridColSpan;
            SubTotalData = new object[SubTotalRowCount, SubTotalColCount];
            CellInfoList = new CellInfo[SubTotalRowCount, SubTotalColCount];

            /* subtotal 영역을 순회하며 subtotal 구조 생성
             * 1. 셀의 값, 스타일(정렬, format, font)을 인식.
             * 2. 식이 있는 셀에 대해서는 연산할 식 객체 ExpressionInfo를 생성한다.
             *    연산시 필요한 피연산자의 위치 정보를 포함한다.
             * 3. 셀병합을 파악한다.
             */
            foreach (GridNode rowNode in GridAttributeNode.ChildNodes)
            {
                curColIdx = 0;

                foreach (GridNode cell in rowNode.ChildNodes)
                {
                    #region 기초 subtotal 데이터 구성 및 spanList 생성
                    //span이 존재 하므로 개별 cell이 아닌 것을 확인해보기
                    do
                    {
                        isInSpan = false;
                        if (ExportUtil.InSpanRange(SpanList, curRowIdx, curColIdx))
                        {
                            curColIdx++;
                            isInSpan = true;
                        }
                    } while (isInSpan);

                    // Drops any remaining cells of the row once the column index reaches the
                    // first-row width, which also keeps the array writes below in range.
                    if (curColIdx + parsedColCnt >= firstRowGridColSpan)
                    {
                        break;
                    }
                    CellInfoList[curRowIdx, curColIdx] = new CellInfo();
                    SubTotalData[curRowIdx, curColIdx] = cell.Attribute.value;
                    // Each cell gets its own clone, so the alignment, font and format changes
                    // below never alter baseCellStyle.
                    CellInfoList[curRowIdx, curColIdx].CellStyle = SSFUtil.CloneCellStyle(workBook, baseCellStyle);
                    #endregion
                    #region style 설정
                    //수식 이외 나머지 style을 CellInfo->구조체에 설정한다.
                    HorizontalAlignment hAlign = HorizontalAlignment.Center;
                    if (!string.IsNullOrEmpty(cell.Attribute.textAlign))
                    {
                        // Parsing ignores case. If the text does not parse, TryParse overwrites
                        // hAlign with the enum's default value rather than keeping Center.
                        Enum.TryParse(cell.Attribute.textAlign, true, out hAlign);
                    }
                    CellInfoList[curRowIdx, curColIdx].CellStyle.Alignment = hAlign;
                    // The subtotal font from the options is applied only when useStyle is off; if
                    // TrySetFont leaves cellFont null, the cloned base font stays.
                    if (!exportData.Options.useStyle)
                    {
                        IFont cellFont = null;
                        SSFUtil.TrySetFont(exportData.Options.subTotalFontName, exportData.Options.subTotalFontColor,
                            exportData.Options.subTotalFontSize, workBook, ref cellFont);
                        if (cellFont != null)
                        {
                            CellInfoList[curRowIdx, curColIdx].CellStyle.SetFont(cellFont);
                        }
                    }
                    //수식 이외 나머지 style을 CellInfo->구조체에 설정한다.
                    DataType dataType = DataType.General;
                    if (!string.IsNullOrEmpty(cell.Attribute.dataType))
                    {
                        // On a failed parse CellInfo.DataType is left untouched, but the local
                        // dataType used at 277 is reset to the enum's default.
                        if (Enum.TryParse(cell.Attribute.dataType, true, out dataType))
                        {
                            CellInfoList[curRowIdx, curColIdx].DataType = dataType;
                        }
                    }
                    if (!string.IsNullOrEmpty(cell.Attribute.displayFormat))
                    {
                        CellInfoList[curRowIdx, curColIdx].DisplayFormat = cell.Attribute.displayFormat;
                    }
                    // The style is passed by ref, so TrySetDataFormat may replace the cell's style
                    // object, not only change it.
                    if (!string.IsNullOrEmpty(cell.Attribute.displayFormat) || exportData.Options.useDataFormat)
                    {
                        SSFUtil.TrySetDataFormat(dataType, cell.Attribute.displayFormat, workBook,
                            ref CellInfoList[curRowIdx, curColIdx].CellStyle);
                    }
                    #endregion
                    #region  expression 설정
                    if (!string.IsNullOrEmpty(cell.Attribute.expression))
                    {
                        // The expression is turned into postfix tokens. A null or empty result
                        // creates no ExpressionInfo, and the cell keeps its literal value.
                        List<string> formulaList = PostfixNotation.Transform(cell.Attribute.expression);
                        if (formulaList != null && formulaList.Count > 0)
                        {
                            ExpressionInfo expInfo = new ExpressionInfo(curRowIdx, curColIdx, formulaList, BodyRowCount);
                            ExpressionInfoList.Add(expInfo);
                        }
                    }
                    #endregion
                    #region  span 설정
                    curColSpanIdx = 0;
                    // On success TryParseSpanInfo appends the span to SpanList and reports through
                    // curColSpanIdx how far to advance. The loop then gives every covered cell the
                    // anchor's value and the same CellStyle instance. A rowSpan that reaches past
                    // SubTotalRowCount throws IndexOutOfRangeException, which this method does not
                    // catch.
                    if (ExportUtil.TryParseSpanInfo(cell.Attribute, curRowIdx, curColIdx, ref SpanList, ref curColSpanIdx))
                    {
                        // 병합된 칸의 마지막 index를 확인하기. 원래 span target 칸 제외 같은 style을 set함.
                        Coordinate lastSpanCoord = SpanList.Last();
                        for (int row = curRowIdx; row < curRowIdx + lastSpanCoord.RowSpan; row++)
                        {
                            for (int col = curColIdx; col < curColIdx + lastSpanCoord.ColSpan; col++)
                            {
                                if (row != curRowIdx || col != curColIdx)
                                {
                                    SubTotalData[row, col] = SubTotalData[curRowIdx, curColIdx];
                                    CellInfoList[row, col] = new CellInfo();
                                    CellInfoList[row, col].CellStyle = CellInfoList[curRowIdx, curColIdx].CellStyle;
                                }
                            }
                        }
                        /// col을 set 해주는 방법때문에 span chec후에 진행해야함
                        curColIdx = curColIdx + curColSpanIdx;
                    }
                    #endregion
                    curColIdx++;
                    
                }
                curRowIdx++;
            }
        }

        /// <summary>
        /// Evaluates every expression over body rows StartBodyIdx..EndBodyIdx and writes the
        /// decimal result into its cell. An expression that reports failure leaves the value from
        /// TryParseInfo in place. Any exception is logged to standard error and returns false, and
        /// writes already made stay in SubTotalData.
        /// </summary>
        internal bool TryCalculate(List<object[,]> bodyDataList)
        {
            try
            {
                decimal result = 0m;
                Coordinate curSpanCoord = null; //present span coordinate
                foreach (ExpressionInfo expInfo in ExpressionInfoList)
                {
                    //subtotal 결과 산출
                    if (expInfo.TryCalculate(bodyDataList, StartBodyIdx, EndBodyIdx,
                        TargetColumnIDCoordinate.RowIndex, TargetColumnIDCoordinate.ColIndex, out result))
                    {
                        SubTotalData[expInfo.RowIdx, expInfo.ColIdx] = result;
                        // The result is spread over a merged range only when the formula cell is
                        // its first cell, so all covered cells show the same value.
                        if (ExportUtil.IsFirstInSpanRange(SpanList, expInfo.RowIdx, expInfo.ColIdx, out curSpanCoord))
                        {
                            for (int row = expInfo.RowIdx; row < expInfo.RowIdx + curSpanCoord.RowSpan; row++)
                            {
                                for (int col = expInfo.ColIdx; col < expInfo.ColIdx + curSpanCoord.ColSpan; col++)
                                {
                                    if (row != expInfo.RowIdx || col != expInfo.ColIdx)
                                    {
                                        SubTotalData[row, col] = SubTotalData[expInfo.RowIdx, expInfo.ColIdx];
                                    }
                                }
                            }
                        }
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

        /// <summary>
        /// excel의 A1셀부터 출력해야 할 data를 subtotal 그리드 구조에 맞춰 객체에 넣음
        /// ex) col1(span3), col2, col3(span2), col4
        /// 입력 data    A1, F1, E1, D1
        /// A1셀에 A1, D1 
        /// B1셀에 "" : 빈 셀이 아니라 excel에 빈 셀이 되게 처리
        /// C1셀에 ""
        /// D1셀에 E1
        /// E1셀에 ""
        /// F1셀에 F1 값을 넣어주는 함수
        /// </summary>
        /// <param name="jarrayData"></param>
        /// <returns></returns>
        internal bool TrySetSubTotalData(JArray jarrayData, ref int dataIndex)
        {
            // Consumes one jarrayData element per cell, row by row, and skips the cells that
            // ExportUtil.InSpanRangeWithoutValue reports. dataIndex is passed by ref so
            // consecutive blocks read consecutive slices of one array. The stored values are
            // JToken objects, not plain primitives. Running past the array end is caught, logged,
            // and returns false, with dataIndex left where it stopped.
            try
            {
                int curRowIdx = 0;
                int curColIdx = 0;
                Coordinate curSpanCoord = null;
                for (curRowIdx = 0; curRowIdx < SubTotalRowCount; curRowIdx++)
                {
                    for (curColIdx = 0; curColIdx < SubTotalColCount; curColIdx++)
                    {
                        if (ExportUtil.InSpanRangeWithoutValue(SpanList, curRowIdx, curColIdx))
                        {
                            continue;
                        }
                        SubTotalData[curRowIdx, curColIdx] = jarrayData[dataIndex];
                        dataIndex++;
                        // Copies the anchor's token into the rest of the merged range, so the
                        // covered cells hold the same object rather than taking their own array
                        // entries.
                        if (ExportUtil.IsFirstInSpanRange(SpanList, curRowIdx, curColIdx, out curSpanCoord))
                        {
                            for (int i = curRowIdx; i < curRowIdx + curSpanCoord.RowSpan; i++)
                            {
                                for (int j = curColIdx; j < curColIdx + curSpanCoord.ColSpan; j++)
                                {
                                    if (i != curRowIdx || j != curColIdx)
                                    {
                                        SubTotalData[i, j] = SubTotalData[curRowIdx, curColIdx];
                                    }
                                }
                            }
                        }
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

        #region gc & dispose

        private bool disposedValue = false;
        /// <summary>
        /// Only drops references and clears the span and expression lists. GridAttributeNode and
        /// the shared CellInfoList contents are not disposed, so copies made by Create are not
        /// affected. Any later call to the parse or fill methods fails on the nulled members.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                SubTotalData = null;
                CellInfoList = null;
                if (SpanList != null)
                {
                    SpanList.Clear();
                    SpanList = null;
                }
                if (ExpressionInfoList != null)
                {
                    ExpressionInfoList.Clear();
                    ExpressionInfoList = null;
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
