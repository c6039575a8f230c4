/*
 * Builds a small workbook with ClosedXML and reopens it read-only with the Open XML SDK. It checks
 * that BuildStyleIndexCache returns, per sheet name, a map from each asked cell that exists to its
 * index into the stylesheet's cell formats.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace KensakuKun.Tests
{
    public class ExcelStyleLoaderTests
    {
        [Fact]
        public void StyleIndexCacheHoldsTheStyleOfTheAskedCellsOnly()
        {
            string path = Path.Combine(TestDataFolder.Root, "styles.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("S");
                ws.Cell("B2").Value = "red";
                ws.Cell("B2").Style.Fill.BackgroundColor = XLColor.Red;
                ws.Cell("C3").Value = "bold";
                ws.Cell("C3").Style.Font.Bold = true;
                ws.Cell("D4").Value = "not asked";
                ws.Cell("D4").Style.Font.Italic = true;
                wb.SaveAs(path);
            }

            using var doc = SpreadsheetDocument.Open(path, false);
            var workbookPart = doc.WorkbookPart!;
            var sheet = workbookPart.Workbook!.Descendants<Sheet>().Single();
            // The sheet name is mapped to its worksheet part through the relationship id held in
            // the workbook part.
            var parts = new Dictionary<string, WorksheetPart> { ["S"] = (WorksheetPart)workbookPart.GetPartById(sheet.Id!.Value!) };
            // D4 is styled but not asked for, and Z9 is asked for but has no cell; neither appears
            // in the map.
            var needed = new Dictionary<string, HashSet<string>> { ["S"] = new HashSet<string> { "B2", "C3", "Z9" } };

            var cache = ExcelStyleLoader.BuildStyleIndexCache(parts, needed);

            var stylesheet = workbookPart.WorkbookStylesPart!.Stylesheet!;
            var formats = stylesheet.CellFormats!.Elements<CellFormat>().ToList();
            var map = cache["S"];
            Assert.Equal(new[] { "B2", "C3" }, map.Keys.OrderBy(k => k));
            // The index picks a CellFormat, whose FillId and FontId pick the fill and the font;
            // the red background shows as a solid pattern fill.
            var redFill = stylesheet.Fills!.Elements<Fill>().ElementAt((int)formats[map["B2"]].FillId!.Value).PatternFill!;
            Assert.Equal(PatternValues.Solid, redFill.PatternType!.Value);
            var boldFont = stylesheet.Fonts!.Elements<Font>().ElementAt((int)formats[map["C3"]].FontId!.Value);
            Assert.NotNull(boldFont.Bold);
        }
    }
}
