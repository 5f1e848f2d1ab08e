namespace Dalveren.WGear.OfficeExcel
{
    internal class XSSFValue
    {
        internal const int PixcelWidth = 28;
    }
}
