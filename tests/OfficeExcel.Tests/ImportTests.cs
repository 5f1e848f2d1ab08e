using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static OfficeExcel.Tests.TestFiles;

namespace OfficeExcel.Tests
{
    public class ImportTests
    {
        private const string Options = "{\"header\":true,\"headerRows\":1,\"columnNum\":3}";

        private static string MakeTypedXlsx(string dir)
        {
            var wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("S1");
            IRow header = sheet.CreateRow(0);
            header.CreateCell(0).SetCellValue("H1");
            IRow row = sheet.CreateRow(1);
            row.CreateCell(0).SetCellValue("x");
            row.CreateCell(1).SetCellValue(1.5);
            ICell date = row.CreateCell(2);
            date.SetCellValue(new System.DateTime(2024, 1, 5));
            ICellStyle style = wb.CreateCellStyle();
            style.DataFormat = wb.CreateDataFormat().GetFormat("yyyy-mm-dd");
            date.CellStyle = style;
            string file = Path.Combine(dir, "typed.xlsx");
            using (FileStream fs = File.Create(file)) wb.Write(fs);
            return file;
        }

        [Fact]
        public void Import_BytesAndFileGiveTheGridData()
        {
            string file = MakeTypedXlsx(NewDir());

            string fromBytes = Module().Import(Options, GridStyle, File.ReadAllBytes(file));
            string fromFile = Module().ImportFile(Options, GridStyle, file);

            Assert.Contains("\"data\" : \"^^x^^^1.5^^^2024/01/05\"", fromBytes);
            Assert.Equal(fromBytes, fromFile);
        }

        [Fact]
        public void Import_PathOptionReadsTheFileAndErrorPathsStopAtTheHiddenFormat()
        {
            string file = MakeTypedXlsx(NewDir());
            string options = "{\"header\":true,\"headerRows\":1,\"columnNum\":3,\"noDialog\":false,\"path\":\"" + file + "\"}";

            Assert.Contains("^^x^^^1.5^^^2024/01/05", Module().Import(options, GridStyle, null));
            // Util.ComposeErrorString formats with a hidden format string that has an unpaired '}': every error path throws.
            Assert.Throws<System.FormatException>(() => Module().Import(Options, GridStyle, new byte[0]));
            Assert.Throws<System.FormatException>(() => Module().Import(Options, "<gridView", File.ReadAllBytes(file)));
            Assert.Throws<System.FormatException>(() => Module().ImportFile("{bad", GridStyle, file));
            Assert.Throws<System.FormatException>(() => Module().Import(Options, GridStyle, Encoding.ASCII.GetBytes("plain text")));
        }

        [Fact]
        public void Import_XlsAndHiddenColumnsAndColumnOrder()
        {
            string dir = NewDir();
            string xlsx = MakeXlsx(dir, new[] { "a", "c" });
            IWorkbook wb = Open(xlsx);
            var xls = new NPOI.HSSF.UserModel.HSSFWorkbook();
            IRow row = xls.CreateSheet("S1").CreateRow(0);
            row.CreateCell(0).SetCellValue("a");
            row.CreateCell(1).SetCellValue("c");
            string xlsFile = Path.Combine(dir, "in.xls");
            using (FileStream fs = File.Create(xlsFile)) xls.Write(fs);

            // hiddenColumns: the grid's column 1 is not in the file and stays empty; columnOrder: 2,1,0
            string options = "{\"columnNum\":3,\"hiddenColumns\":\"1\",\"columnOrder\":\"2,1,0\"}";
            Assert.Contains("\"data\" : \"^^c^^^^^^a\"", Module().ImportFile(options, GridStyle, xlsx));
            Assert.Contains("\"data\" : \"^^c^^^^^^a\"", Module().Import(options, GridStyle, File.ReadAllBytes(xlsFile)));
            // removeColumns: the file's column 1 is skipped
            Assert.Contains("\"data\" : \"^^a^^^\"", Module().ImportFile("{\"columnNum\":2,\"removeColumns\":\"1\"}", GridStyle, xlsx));
        }

        [Fact]
        public void ImportCSV_BytesAndFileInEucKr()
        {
            string dir = NewDir();
            byte[] csv = Encoding.GetEncoding("euc-kr").GetBytes("h1,h2,h3\n가,1,x\n나,2,y\n");
            string file = Path.Combine(dir, "in.csv");
            File.WriteAllBytes(file, csv);
            string options = "{\"header\":true,\"headerRows\":1,\"columnNum\":3,\"delim\":\",\"}";

            string fromBytes = Module().ImportCSV(options, GridStyle, csv);

            Assert.Contains("\"data\" : \"^^가^^^1^^^x^^^나^^^2^^^y\"", fromBytes);
            Assert.Equal(fromBytes, Module().ImportCSVFile(options, GridStyle, file));
            Assert.Throws<System.FormatException>(() => Module().ImportCSVFile(options, GridStyle, Path.Combine(dir, "none.csv")));
        }

        [Fact]
        public void ImportCSV_QuotesAndEitherLineEndingStayInTheirCells()
        {
            byte[] csv = Encoding.ASCII.GetBytes("h1,h2,h3\r\n5\" pipe,1,x\nb,2,y\r\n");

            string js = Module().ImportCSV("{\"header\":true,\"headerRows\":1,\"columnNum\":3,\"delim\":\",\"}", GridStyle, csv);

            // the script's object literal reads as JSON
            JToken data = JObject.Parse(js.Substring(js.IndexOf('{')).TrimEnd().TrimEnd(';'))["body_data"][0]["data"];
            Assert.Equal("^^5\" pipe^^^1^^^x^^^b^^^2^^^y", (string)data);
        }

        [Fact]
        public void ImportCSV_RemoveColumnsAndColumnOrder()
        {
            byte[] csv = Encoding.ASCII.GetBytes("a,b,c\n");

            string result = Module().ImportCSV("{\"columnNum\":2,\"delim\":\",\",\"removeColumns\":\"1\",\"columnOrder\":\"1,0\"}", GridStyle, csv);

            Assert.Contains("\"data\" : \"^^c^^^a\"", result);
        }

        [Fact]
        public void ConvertExcelToXml_ChosenSheetAndRange()
        {
            string dir = NewDir();
            var wb = new XSSFWorkbook();
            wb.CreateSheet("S1").CreateRow(0).CreateCell(0).SetCellValue("s1");
            ISheet s2 = wb.CreateSheet("S2");
            string[][] rows = { new[] { "a", "b", "c" }, new[] { "d", "e", "f" }, new[] { "g", "h", "<i>" } };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    (s2.GetRow(r) ?? s2.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
            string file = Path.Combine(dir, "conv.xlsx");
            using (FileStream fs = File.Create(file)) wb.Write(fs);

            string json = "{\"options\":{\"fileName\":\"" + file + "\",\"selectSheet\":true},\"sheets\":[{\"sheetName\":\"S2\",\"startRow\":1,\"endRow\":2,\"startColumn\":1,\"endColumn\":3}]}";
            var result = (JObject)Module().ConvertExcelToXml(json);

            Assert.Contains(result.Properties(), p => p.Value.ToString() == "<sheet><row><cell>e</cell><cell>f</cell></row><row><cell>h</cell><cell>&lt;i&gt;</cell></row></sheet>");
            Assert.Equal(new FileInfo(file).Length, (long)result["filesize"]);
            Assert.Equal(-1, Code(Module().ConvertExcelToXml("{\"options\":{\"fileName\":\"" + file + "\",\"selectSheet\":true}}")));
        }

        [Fact]
        public void ConvertExcelToXml_ReadsToTheLastRow_SkipsAMissingSheetAndShortRows()
        {
            var wb = new XSSFWorkbook();
            ISheet s1 = wb.CreateSheet("S1");
            s1.CreateRow(0).CreateCell(0).SetCellValue("a");
            s1.CreateRow(3).CreateCell(0).SetCellValue("d");
            ISheet s2 = wb.CreateSheet("S2");
            IRow top = s2.CreateRow(0);
            for (int c = 0; c < 3; c++) top.CreateCell(c).SetCellValue("abc".Substring(c, 1));
            s2.CreateRow(1).CreateCell(0).SetCellValue("d");
            string file = Path.Combine(NewDir(), "rows.xlsx");
            using (FileStream fs = File.Create(file)) wb.Write(fs);
            string Xml(string json) => ((JObject)Module().ConvertExcelToXml(json)).Properties().Select(p => p.Value.ToString()).FirstOrDefault(v => v.StartsWith("<sheet"));

            // no end row: every row to the last (a gap is an empty row), none past it
            Assert.Equal("<sheet><row><cell>a</cell></row><row></row><row></row><row><cell>d</cell></row></sheet>"
                + "<sheet><row><cell>a</cell><cell>b</cell><cell>c</cell></row><row><cell>d</cell></row></sheet>",
                Xml("{\"options\":{\"fileName\":\"" + file + "\"}}"));
            // a start column past a row's last cell, and a sheet name the workbook lacks
            Assert.Equal("<sheet><row><cell>c</cell></row><row></row></sheet>",
                Xml("{\"options\":{\"fileName\":\"" + file + "\",\"selectSheet\":true},\"sheets\":[{\"sheetName\":\"S2\",\"startColumn\":2},{\"sheetName\":\"None\"}]}"));
        }

        [Fact]
        public void GetExcelSheetNames_OfXlsxAndXls()
        {
            string dir = NewDir();
            var xls = new NPOI.HSSF.UserModel.HSSFWorkbook();
            xls.CreateSheet("One");
            xls.CreateSheet("Two");
            string file = Path.Combine(dir, "names.xls");
            using (FileStream fs = File.Create(file)) xls.Write(fs);
            string xlsx = MakeXlsx(dir, new[] { "a" });

            Assert.Equal(new[] { "One", "Two" }, Data<string[]>(Module().GetExcelSheetNames("{\"options\":{\"fileName\":\"" + file + "\"}}")));
            Assert.Equal(new[] { "S1" }, Data<string[]>(Module().GetExcelSheetNames("{\"options\":{\"fileName\":\"" + xlsx + "\"}}")));
            Assert.Equal(-1, Code(Module().GetExcelSheetNames("{\"options\":{\"fileName\":\"" + Path.Combine(dir, "none.xlsx") + "\"}}")));
        }
    }
}
