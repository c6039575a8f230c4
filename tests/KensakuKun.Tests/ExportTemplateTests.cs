using System.IO;
using System.Linq;
using System.Resources;
using ClosedXML.Excel;
using Xunit;

namespace KensakuKun.Tests
{
    public class ExportTemplateTests
    {
        [Theory]
        [InlineData("template-a.xlsx")]
        [InlineData("template-expired.xlsx")]
        public void TemplateResourceHoldsTheExportHeaderRow(string templateName)
        {
            // The exporter reads the template from the program's WPF resources (pack://application:,,,/MyResources/Templates/...)
            using var resources = typeof(XlsxExporter).Assembly.GetManifestResourceStream("KensakuKun.g.resources")!;
            using var reader = new ResourceReader(resources);
            reader.GetResourceData("myresources/templates/" + templateName, out _, out byte[] data);
            // a stream resource is stored with its length in front
            using var wb = new XLWorkbook(new MemoryStream(data, 4, data.Length - 4));

            var ws = wb.Worksheets.First();
            string[] headers =
            {
                ColumnNames.No, ColumnNames.FullPath, ColumnNames.Link1, ColumnNames.DirectoryPath, ColumnNames.ReplacePath,
                ColumnNames.FileName, ColumnNames.Link2, ColumnNames.UpdateDate, ColumnNames.Updater, ColumnNames.SheetName,
                ColumnNames.HiddenMark, ColumnNames.SearchKey, ColumnNames.CellAddress, ColumnNames.CellValue
            };
            Assert.Equal(headers, Enumerable.Range(1, 14).Select(c => ws.Cell(1, c).GetString()));
            // the data starts on the row after the header
            Assert.Equal(1, ws.LastRowUsed()!.RowNumber());
        }
    }
}
