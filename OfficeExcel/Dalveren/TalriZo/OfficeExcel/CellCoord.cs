namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// 셀에 대한 정보 클래스
    /// </summary>
    internal class CellCoord
    {
        /// <summary>
        /// 열(x축)
        /// </summary>
        public int x;
        /// <summary>
        /// 행(y축)
        /// </summary>
        public int y;

        /// <summary>
        /// 시작 행
        /// </summary>
        public int r;
        /// <summary>
        /// 시작 열
        /// </summary>
        public int c;

        /// <summary>
        /// CellCoord 인스턴스 생성
        /// </summary>
        internal CellCoord()
        {
            x = -1;
            y = -1;
            r = 0;
            c = 0;
        }

    }
}
