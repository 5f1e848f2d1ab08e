namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// 좌표를 나타내는 클래스
    /// </summary>
    class Coordinate
    {
        /// <summary>
        /// Y축(행) 값
        /// </summary>
        internal int RowIndex;
        /// <summary>
        /// X축(열) 값
        /// </summary>
        internal int ColIndex;
        /// <summary>
        /// Y축(행) 스팬
        /// </summary>
        internal int RowSpan;
        /// <summary>
        /// X축(열) 스팬
        /// </summary>
        internal int ColSpan;

        /// <summary>
        /// 기본 생성자
        /// </summary>
        internal Coordinate()
        {
        }
        /// <summary>
        /// 복사 생성자
        /// </summary>
        /// <param name="c">Coordinate 객체</param>
        internal Coordinate(Coordinate c)
        {
            // All fields are ints, so later changes to c never reach this copy.
            Set(c);
        }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="rowIndex">Y축(행) 값</param>
        /// <param name="colIndex">X축(열) 값</param>
        /// <param name="rowSpan">Y축(행) 스팬</param>
        /// <param name="colSpan">X축(열) 스팬</param>
        internal Coordinate(int rowIndex, int colIndex, int rowSpan, int colSpan)
        {
            // Values are stored as given, with no range check.
            RowIndex = rowIndex;
            ColIndex = colIndex;
            RowSpan = rowSpan;
            ColSpan = colSpan;
        }
        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="rowIndex">Y축(행) 값</param>
        /// <param name="colIndex">X축(열) 값</param>
        internal Coordinate(int rowIndex, int colIndex)
        {
            RowIndex = rowIndex;
            ColIndex = colIndex;
            // A position given without spans covers exactly one cell, so both spans are 1. The
            // parameterless constructor leaves them at 0.
            RowSpan = 1;
            ColSpan = 1;
        }
        /// <summary>
        /// 좌표 값 셋팅
        /// </summary>
        /// <param name="c">Coordinate 객체</param>
        internal void Set(Coordinate c)
        {
            // c must not be null. Spans are overwritten along with the indices.
            RowIndex = c.RowIndex;
            ColIndex = c.ColIndex;
            RowSpan = c.RowSpan;
            ColSpan = c.ColSpan;
        }
        /// <summary>
        /// 좌표 값 비교
        /// </summary>
        /// <param name="c1">Coordinate 객체</param>
        /// <returns>비교 결과</returns>
        internal bool Equals(Coordinate c1)
        {
            // Only the row and column indices are compared and spans are ignored, so a 1x1 cell at
            // (2, 3) equals a 4x2 merged cell starting at (2, 3). A null argument throws.
            if (c1.RowIndex != RowIndex) return false;
            if (c1.ColIndex != ColIndex) return false;
            return true;
        }
        /// <summary>
        /// 좌표 값 비교
        /// </summary>
        /// <param name="row_idx">Y축(행) 인덱스</param>
        /// <param name="col_idx">X축(열) 인덱스</param>
        /// <returns>비교 결과</returns>
        internal bool Equals(int row_idx, int col_idx)
        {
            // Spans play no part here either.
            if (row_idx != RowIndex) return false;
            if (col_idx != ColIndex) return false;
            return true;
        }
    }
}
