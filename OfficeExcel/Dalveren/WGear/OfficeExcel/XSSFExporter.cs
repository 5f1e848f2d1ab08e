/*
 * Makes the base exporter work in the .xlsx format by setting mWorkBook to a new empty
 * XSSFWorkbook, or to one loaded from the given file path.
 */
using NPOI.HSSF.Util;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json.Linq;

namespace Dalveren.WGear.OfficeExcel
{
    internal class XSSFExporter : BaseExporter
    {
        internal XSSFExporter() : base()
        {
            mWorkBook = new XSSFWorkbook();
        }

        internal XSSFExporter(string path) : base()
        {
            mWorkBook = new XSSFWorkbook(path);
        }

    }

}
