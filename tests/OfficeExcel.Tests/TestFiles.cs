using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeExcel.Tests
{
    /// <summary>Input files and grid text written for the tests.</summary>
    internal static class TestFiles
    {
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "oe_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static Dalveren.WGear.OfficeExcel.OfficeExcel Module()
        {
            var module = new Dalveren.WGear.OfficeExcel.OfficeExcel();
            module.SetConfig(new Dictionary<string, object>());
            return module;
        }

        // header (2 rows, spans), body with number and date types, a subtotal per name, a footer.
        internal const string GridXml = @"<vector><data vectorkey=""grid1""><hashtable>
<data hashkey=""gridView""><gridView>
 <header>
  <row><column value=""Name"" rowSpan=""2"" width=""100""/><column value=""Sales"" colSpan=""2""/></row>
  <row><column value=""Amount""/><column value=""Date""/></row>
 </header>
 <gBody><row><column id=""name""/><column id=""amt"" dataType=""number"" displayFormat=""#,##0""/><column id=""day"" dataType=""date"" displayFormat=""yyyyMMdd""/></row></gBody>
 <subTotal targetColumnID=""name""><row><column textAlign=""left""/><column dataType=""number""/><column/></row></subTotal>
 <footer><row><column value=""Total"" colSpan=""2""/><column/></row></footer>
</gridView></data>
<data hashkey=""data""><array>[""a"",""1000"",""20240105"",""a"",""500.5"",""20240106"",""b"",""7"",""20240107""]</array></data>
<data hashkey=""subtotalData""><array>[""sum a"",""1500.5"","""",""sum b"",""7"",""""]</array></data>
<data hashkey=""footer_data""><array>[""Total"",""1507.5""]</array></data>
</hashtable></data></vector>";

        internal const string GridStyle = @"<gridView><gBody><row><column id=""a""/><column id=""b"" dataType=""number""/><column id=""c"" dataType=""date"" displayFormat=""yyyy/MM/dd""/></row></gBody></gridView>";

        internal static string ExportOptions(string file)
        {
            return "{\"fileName\":\"" + file + "\",\"openFile\":false,\"showDialog\":false,\"headerColor\":\"#C0C0C0\"}";
        }

        internal static IWorkbook Open(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                return WorkbookFactory.Create(fs);
            }
        }

        // Sheet rows as strings; a numeric cell as its number.
        internal static string Cell(ISheet sheet, int row, int col)
        {
            ICell cell = sheet.GetRow(row)?.GetCell(col);
            if (cell == null) return null;
            return cell.CellType == CellType.Numeric ? cell.NumericCellValue.ToString() : cell.StringCellValue;
        }

        internal static string MakeXlsx(string dir, params string[][] rows)
        {
            var wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("S1");
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    double d;
                    if (double.TryParse(rows[r][c], out d)) row.CreateCell(c).SetCellValue(d);
                    else row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            string file = Path.Combine(dir, "in.xlsx");
            using (FileStream fs = File.Create(file)) wb.Write(fs);
            return file;
        }

        // MakeUp.MakeResult keys are hidden strings: find the code and the data among the values.
        internal static int Code(object result)
        {
            return ((IDictionary<string, object>)result).Values.OfType<int>().First();
        }

        internal static T Data<T>(object result)
        {
            return ((IDictionary<string, object>)result).Values.OfType<T>().FirstOrDefault();
        }
    }
}
