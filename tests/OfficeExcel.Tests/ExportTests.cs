using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;
using static OfficeExcel.Tests.TestFiles;

namespace OfficeExcel.Tests
{
    public class ExportTests
    {
        [Fact]
        public void Export_WritesHeaderSpansBodyTypesSubtotalsAndFooter()
        {
            string file = Path.Combine(NewDir(), "grid.xlsx");
            var result = (Dictionary<string, object>)Module().Export(GridXml, ExportOptions(file));

            Assert.Equal(true, result["result"]);
            Assert.Equal(file, result["filepath"]);
            Assert.Equal(new FileInfo(file).Length, result["filesize"]);

            ISheet sheet = Open(file).GetSheet("grid1");
            Assert.Equal("Name", Cell(sheet, 0, 0));
            Assert.Equal("Sales", Cell(sheet, 0, 1));
            Assert.Equal("Date", Cell(sheet, 1, 2));
            var merged = Enumerable.Range(0, sheet.NumMergedRegions).Select(i => sheet.GetMergedRegion(i).FormatAsString()).ToList();
            Assert.Contains("A1:A2", merged);
            Assert.Contains("B1:C1", merged);
            Assert.Contains("A8:B8", merged);

            // body rows, each group followed by its subtotal row
            Assert.Equal(new[] { "a", "1000", "a", "500.5", "sum a", "1500.5", "b", "7", "sum b", "7", "Total" },
                new[] { 2, 3, 4, 5, 6 }.SelectMany(r => new[] { Cell(sheet, r, 0), Cell(sheet, r, 1) }).Concat(new[] { Cell(sheet, 7, 0) }).ToArray());
            Assert.Equal("1507.5", Cell(sheet, 7, 2));

            ICell date = sheet.GetRow(2).GetCell(2);
            Assert.True(DateUtil.IsCellDateFormatted(date));
            Assert.Equal(new System.DateTime(2024, 1, 5), date.DateCellValue);
            Assert.Equal(CellType.Numeric, sheet.GetRow(2).GetCell(1).CellType);
            Assert.Equal(FillPattern.SolidForeground, sheet.GetRow(0).GetCell(0).CellStyle.FillPattern);
        }

        [Fact]
        public void Export_NumberFormatWithDecimalsKeepsOneDecimalPart()
        {
            string file = Path.Combine(NewDir(), "dec.xlsx");
            Module().Export(GridXml.Replace("#,##0\"", "#,##0.00\""), ExportOptions(file));

            Assert.Equal("#,##0.00", Open(file).GetSheetAt(0).GetRow(2).GetCell(1).CellStyle.GetDataFormatString());
        }

        [Fact]
        public void Export_ToXlsWritesABiffWorkbook()
        {
            string file = Path.Combine(NewDir(), "grid.xls");
            var result = (Dictionary<string, object>)Module().Export(GridXml, ExportOptions(file));

            Assert.Equal(true, result["result"]);
            IWorkbook wb = Open(file);
            Assert.IsType<HSSFWorkbook>(wb);
            Assert.Equal("sum b", Cell(wb.GetSheetAt(0), 6, 0));
            Assert.True(DateUtil.IsCellDateFormatted(wb.GetSheetAt(0).GetRow(2).GetCell(2)));
        }

        [Fact]
        public void Export_PasswordNeedsExcelAndFails()
        {
            // the password and the macro options are set through COM Excel (InteropExcel), which is not here
            string options = ExportOptions(Path.Combine(NewDir(), "pwd.xlsx")).Replace("}", ",\"pwd\":\"secret\"}");
            var result = (Dictionary<string, object>)Module().Export(GridXml, options);

            Assert.Equal(false, result["result"]);
            Assert.Equal("fail to set password or macro options with Excel", result["msg"]);
        }

        [Fact]
        public void GetExportOptions_ReturnsTheOptionsOfEachGrid()
        {
            var options = (JObject)Module().GetExportOptions(GridXml);

            Assert.True((bool)options["grid1"]["openFile"]);
            Assert.Null(Module().GetExportOptions("<vector/>"));
        }

        [Fact]
        public void Export_OptionsInTheXmlStopAtTheHiddenOptionXPath()
        {
            // ExcelExportOptions.Initialize selects the Option nodes with a hidden XPath (StringDecryptor.D("")).
            string xml = GridXml.Replace("<hashtable>", "<hashtable><data hashkey=\"information\"/>");
            var result = (Dictionary<string, object>)Module().Export(xml, ExportOptions(Path.Combine(NewDir(), "x.xlsx")));

            Assert.Equal(false, result["result"]);
            Assert.Equal("export data parsing error", result["msg"]);
        }

        [Fact]
        public void ExportFromJson_WritesCellsWithTypesStylesAndSpans()
        {
            string file = Path.Combine(NewDir(), "json.xlsx");
            string json = @"{""options"":{""fileName"":""" + file + @""",""openFile"":false,""sheetName"":""S""},
 ""styles"":{""num"":{""cellType"":""Number"",""dataFormat"":""0.0"",""isBold"":true}},
 ""cells"":[{""row"":0,""col"":0,""value"":""Title"",""cellType"":""Text"",""colSpan"":2,""style"":{""backgroundColor"":""#FF0000"",""alignment"":""center""}},
  {""row"":1,""col"":0,""value"":""12.5"",""styleName"":""num""},
  {""row"":1,""col"":1,""value"":""A2*2"",""cellType"":""Fomula""}]}";
            object result = Module().ExportFromJson(json);

            Assert.Equal(0, Code(result));
            ISheet sheet = Open(file).GetSheet("S");
            Assert.Equal("Title", Cell(sheet, 0, 0));
            Assert.Equal("A1:B1", sheet.GetMergedRegion(0).FormatAsString());
            Assert.Equal(HorizontalAlignment.Center, sheet.GetRow(0).GetCell(0).CellStyle.Alignment);
            ICell number = sheet.GetRow(1).GetCell(0);
            Assert.Equal(12.5, number.NumericCellValue);
            Assert.Equal("0.0", number.CellStyle.GetDataFormatString());
            Assert.Equal("A2*2", sheet.GetRow(1).GetCell(1).CellFormula);
        }

        [Fact]
        public void ExportCSV_StopsAtTheHiddenOptionXPath()
        {
            // CSVExportGridXmlInfo.TryParseExportOptions selects the Option nodes with a hidden XPath.
            string xml = "<Root><Options><Option name=\"fileName\" value=\"" + Path.Combine(NewDir(), "a.csv") + "\"/></Options></Root>";
            var result = (Dictionary<string, object>)Module().ExportCSV(xml);

            Assert.Equal(false, result["result"]);
            Assert.Equal("[exportCSV] invalid xml format", result["msg"]);
            Assert.Equal("[exportCSV] invalid xml format", ((Dictionary<string, object>)Module().ExportCSV("not xml"))["msg"]);
        }

        [Fact]
        public void ExportCSVFromJson_PlacesBlocksQuotesCellsAndWritesEucKr()
        {
            string file = Path.Combine(NewDir(), "j.csv");
            string json = @"{""options"":{""fileName"":""" + file + @""",""openFile"":false},
 ""data"":[{""rowIdx"":2,""colIdx"":1,""colCount"":2,""values"":[""a"",""1,5"",""b"",""2""]},{""rowIdx"":0,""value"":[""이름"",""값""]}]}";
            object result = Module().ExportCSVFromJson(json);

            Assert.Equal(0, Code(result));
            string text = Encoding.GetEncoding("euc-kr").GetString(File.ReadAllBytes(file));
            Assert.Equal("이름,값\n\n,a,\"1,5\"\n,b,2\n", text.Replace("\r\n", "\n"));
            Assert.Equal(-1, Code(Module().ExportCSVFromJson(@"{""options"":{""fileName"":""x.csv""},""data"":[]}")));
        }

        [Fact]
        public void SetConfig_DownloadPathReceivesRelativeOutput()
        {
            string dir = NewDir();
            var module = new Dalveren.WGear.OfficeExcel.OfficeExcel();
            module.SetConfig(new Dictionary<string, object> { { "downloadpath", dir } });
            try
            {
                object result = module.ExportCSVFromJson(@"{""options"":{""fileName"":""rel.csv"",""openFile"":false},""data"":[{""value"":[""x""]}]}");

                Assert.Equal(0, Code(result));
                Assert.True(File.Exists(Path.Combine(dir, "Excel", "rel.csv")));
            }
            finally
            {
                Dalveren.WGear.OfficeExcel.OfficeExcel.DownloadBaseDir = null;
            }
        }
    }
}
