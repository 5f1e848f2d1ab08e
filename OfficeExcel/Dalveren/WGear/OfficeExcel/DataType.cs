namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// grid xml 셀의 dataType 속성 값.
    /// </summary>
    internal enum DataType
    {
        General,
        Text,
        Number,
        Float,
        BigDecimal,
        Date,
        Time,
        Boolean
    }
}
