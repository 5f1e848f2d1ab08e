using System.Collections.Generic;
using System.IO;
using Dalveren.TalriZo.OfficeExcel;
using Dalveren.WGear.OfficeExcel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static OfficeExcel.Tests.TestFiles;

namespace OfficeExcel.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Spans_OriginCoveredAndOutside()
        {
            var spans = new List<Coordinate>();
            int colSpanIdx = 0;
            Assert.False(ExportUtil.TryParseSpanInfo(new GridNodeAttribute(), 0, 0, ref spans, ref colSpanIdx));
            Assert.True(ExportUtil.TryParseSpanInfo(new GridNodeAttribute { rowSpan = 2, colSpan = 3 }, 1, 1, ref spans, ref colSpanIdx));
            Assert.Equal(2, colSpanIdx);

            Assert.True(ExportUtil.IsFirstInSpanRange(spans, 1, 1, out Coordinate first));
            Assert.Equal(3, first.ColSpan);
            Assert.False(ExportUtil.InSpanRangeWithoutValue(spans, 1, 1));
            Assert.True(ExportUtil.InSpanRangeWithoutValue(spans, 2, 3));
            Assert.False(ExportUtil.InSpanRange(spans, 3, 1));
            Assert.False(ExportUtil.InSpanRange(spans, 1, 4));
        }

        [Fact]
        public void CellValues_FollowTheDataType()
        {
            ISheet sheet = new XSSFWorkbook().CreateSheet();
            IRow row = sheet.CreateRow(0);
            ICell Set(int col, DataType type, string format, string value, bool keepText)
            {
                ICell cell = row.CreateCell(col);
                SSFUtil.TrySetCellValue(new CellInfo { DataType = type, DisplayFormat = format }, value, keepText, ref cell);
                return cell;
            }

            Assert.Equal(0.25, Set(0, DataType.Number, "0%", "25", false).NumericCellValue);
            Assert.Equal(1234, Set(1, DataType.Number, "", "1,234원", false).NumericCellValue);
            Assert.Equal("1,234원", Set(2, DataType.Number, "", "1,234원", true).StringCellValue);
            Assert.True(Set(3, DataType.Boolean, "", "true", false).BooleanCellValue);
            Assert.Equal("007", Set(4, DataType.Text, "", "007", false).StringCellValue);
        }

        [Fact]
        public void Export_SubtotalWithoutTargetIsOneTotalAfterTheBody()
        {
            // no subtotalData: the cells keep their value attributes (the expression is not computed, see PostfixNotation)
            string xml = GridXml.Replace(@"<subTotal targetColumnID=""name"">", "<subTotal>")
                .Replace(@"<column textAlign=""left""/>", @"<column value=""all""/>")
                .Replace(@"<data hashkey=""subtotalData""><array>[""sum a"",""1500.5"","""",""sum b"",""7"",""""]</array></data>", "");
            string file = Path.Combine(NewDir(), "total.xlsx");
            var result = (Dictionary<string, object>)Module().Export(xml, ExportOptions(file));

            Assert.Equal(true, result["result"]);
            ISheet sheet = Open(file).GetSheetAt(0);
            Assert.Equal("b", Cell(sheet, 4, 0));
            Assert.Equal("all", Cell(sheet, 5, 0));
            Assert.Equal("Total", Cell(sheet, 6, 0));
        }

        [Fact]
        public void Export_ToAnExistingFileStopsAtTheHiddenFileNameFormat()
        {
            // Util.GetNewFilePathName formats the new name with a hidden format string that has an unpaired '}'.
            string file = Path.Combine(NewDir(), "twice.xlsx");
            Assert.Equal(true, ((Dictionary<string, object>)Module().Export(GridXml, ExportOptions(file)))["result"]);

            var second = (Dictionary<string, object>)Module().Export(GridXml, ExportOptions(file));

            Assert.Equal(false, second["result"]);
        }

        [Fact]
        public void ColumnOrder_NeedsOneEntryPerColumn()
        {
            var rows = new List<string[]> { new[] { "a", "b" } };

            Assert.False(ExportUtil.TrySetColumnOrder(new List<int> { 1 }, 2, ref rows));
            Assert.True(ExportUtil.TrySetColumnOrder(new List<int> { 1, 0 }, 2, ref rows));
            Assert.Equal("b;a" + System.Environment.NewLine, ExportUtil.ToString(rows, ";"));
        }
    }
}
