/*
 * Holds one integer constant, PixelWidth, set to 28.
 */
namespace Dalveren.WGear.OfficeExcel
{
    internal class XSSFValue
    {
        internal const int PixelWidth = 28;
    }
}
