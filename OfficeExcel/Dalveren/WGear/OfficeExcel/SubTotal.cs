using System;
using System.Collections.Generic;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class SubTotal : IDisposable
    {
        /// <summary>
        /// Dictionary 자료구조로 subtotal 구조 를 관리
        /// key는 target column id으로 column id 결합문자열 + "_"을 prefix로,currentAggregateColumn로 AggregateColumn인 경우 subtotal 그리드 id + "_"을 prefix로* 붙여준다.
        /// wgear에서 전달된 subtotal 구조를 파싱할 때 해당 자료구조에 담아준다.
        /// </summary>
        internal Dictionary<string, SubTotalInfo> ParsedSubTotalInfoList = new Dictionary<string, SubTotalInfo>();
        /// <summary>
        /// subtotal data grid를 엑셀 상황에서 그려줘야 하는 data
        /// data undulation상황에서 현재 보여지는 page에 따리 dupatil 의 SubTotalGridInfo 로 채워준다.
        /// </summary>
        internal List<SubTotalInfo> RealSubTotalInfoList = new List<SubTotalInfo>();

        internal bool TrySetExpressionInfo(string colId, int rowIdx, int colIdx)
        {
            try
            {
                foreach (SubTotalInfo subTotalInfo in ParsedSubTotalInfoList.Values)
                {
                    foreach (ExpressionInfo expInfo in subTotalInfo.ExpressionInfoList)
                    {
                        if (expInfo.IDCoordinateList.ContainsKey(colId))
                        {
                            expInfo.IDCoordinateList[colId] = new Coordinate(rowIdx, colIdx);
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
        /// 우선순위 : startRow, indexOrder 이니 row번호 순 그리고 order 순 정렬. (console 테스트 : 위 쪽 유지,  lowLevel propagation=true 시 아래 로 정렬 잘됨)
        /// </summary>
        internal void Sort()
        {
            RealSubTotalInfoList.Sort(delegate (SubTotalInfo x, SubTotalInfo y)
            {
                int result;
                result = x.StartRowIdx.CompareTo(y.StartRowIdx);
                if (result == 0)
                {
                    return x.IndexOrder.CompareTo(y.IndexOrder);
                }
                return result;
            });
        }
        #region gc & dispose

        public SubTotal()
        {
        }


        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (ParsedSubTotalInfoList != null)
                {
                    foreach (SubTotalInfo subTotalInfo in ParsedSubTotalInfoList.Values)
                    {
                        subTotalInfo.Dispose();
                    }
                    ParsedSubTotalInfoList.Clear();
                    ParsedSubTotalInfoList = null;
                }

                if (RealSubTotalInfoList != null)
                {
                    foreach (SubTotalInfo subTotalInfo in RealSubTotalInfoList)
                    {
                        subTotalInfo.Dispose();
                    }
                    RealSubTotalInfoList.Clear();
                    RealSubTotalInfoList = null;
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
