using NPOI.HSSF.UserModel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class HSSFExporter : BaseExporter
    {
        internal HSSFExporter() { mWorkBook = new HSSFWorkbook(); }
        internal HSSFExporter(System.IO.Stream s) { mWorkBook = new HSSFWorkbook(s); }
    }
}
