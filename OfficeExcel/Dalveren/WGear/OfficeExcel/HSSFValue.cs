namespace Dalveren.WGear.OfficeExcel
{
    internal class HSSFValue
    {
        internal const int PixelWidth = 36;
    }
}
