using System;
using System.Collections.Generic;
using System.IO;
using Dalveren.TalriZo.OfficeExcel;
using Dalveren.WGear.OfficeExcel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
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

        [Fact]
        public void ExportFromJson_ANumberFormatStaysOnItsOwnCell()
        {
            // .xls cells share the default style, the cells of a styleName share its style
            foreach (string name in new[] { "d.xls", "s.xlsx" })
            {
                string file = Path.Combine(NewDir(), name);
                string json = @"{""options"":{""fileName"":""" + file + @""",""openFile"":false,""sheetName"":""S""},""styles"":{""s"":{""cellType"":""Text""}},
 ""cells"":[{""row"":0,""col"":0,""value"":""a""},{""row"":1,""col"":0,""value"":""5"",""cellType"":""Number""},
  {""row"":0,""col"":1,""value"":""b"",""styleName"":""s""},{""row"":1,""col"":1,""value"":""6"",""styleName"":""s"",""cellType"":""Number""}]}";
                Assert.Equal(0, Code(Module().ExportFromJson(json)));

                ISheet sheet = Open(file).GetSheet("S");
                Func<int, int, string> format = (r, c) => sheet.GetRow(r).GetCell(c).CellStyle.GetDataFormatString();
                Assert.Equal(new[] { "General", "#,##0.00", "General", "#,##0.00" }, new[] { format(0, 0), format(1, 0), format(0, 1), format(1, 1) });
            }
        }

        [Fact]
        public void ExportFromJson_ReusesOnlyAStyleThatMatches()
        {
            string file = Path.Combine(NewDir(), "m.xlsx");
            string json = @"{""options"":{""fileName"":""" + file + @""",""openFile"":false,""sheetName"":""S""},
 ""cells"":[{""row"":0,""col"":0,""value"":""x"",""style"":{""isBold"":true}},{""row"":0,""col"":1,""value"":""y"",""style"":{""isBold"":true}},
  {""row"":1,""col"":0,""value"":""r"",""style"":{""borderLeftColor"":""#FF0000""}}]}";
            Assert.Equal(0, Code(Module().ExportFromJson(json)));

            ISheet sheet = Open(file).GetSheet("S");
            // a style without fontSize matches the same style
            Assert.Equal(sheet.GetRow(0).GetCell(0).CellStyle.Index, sheet.GetRow(0).GetCell(1).CellStyle.Index);
            // a per-side border color without a general one is not met by the default style
            Assert.Equal(new byte[] { 255, 0, 0 }, ((XSSFCellStyle)sheet.GetRow(1).GetCell(0).CellStyle).GetBorderColor(BorderSide.LEFT)?.RGB);
        }

        [Fact]
        public void Calculate_AnUnparsableTokenFailsInsteadOfGivingThePartialValue()
        {
            // the operators are hidden strings, so no export reaches PostfixNotation: its own method on plain input
            Assert.Throws<FormatException>(() => PostfixNotation.Calculate(new List<string> { "1", "x" }));
        }
    }
}
