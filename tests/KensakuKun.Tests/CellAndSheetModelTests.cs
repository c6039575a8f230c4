/*
 * Checks the cell-address helpers on the forms that callers pass in. It also checks the in-memory
 * sheet and workbook models, above all how an oversized sheet drops its cells but keeps its text
 * for the prefilter.
 */
using Xunit;

namespace KensakuKun.Tests
{
    public class CellAndSheetModelTests
    {
        [Fact]
        public void CellAddressesAsTheCallersGiveThem()
        {
            // absolute references and the parser's tags ("[図形]") are cleaned off
            CellAddressUtil.Parse1Based("$AB$12[図形]", out int row, out int col);
            // AB is 1*26+2 = 28, so the 1-based pair is (12, 28).
            Assert.Equal((12, 28), (row, col));
            // Letters are read case-insensitively; AA is 27 in 1-based terms, hence 26.
            Assert.Equal(26, CellAddressUtil.GetColumn0Based("aa3"));
            Assert.Equal("Z", CellAddressUtil.GetColumnLetterFrom1Based(26));
            Assert.Equal("AA", CellAddressUtil.GetColumnLetterFrom1Based(27));
            Assert.Equal("", CellAddressUtil.GetColumnLetterFrom1Based(0));
            // what cannot be read is -1 in either base
            CellAddressUtil.Parse1Based("", out row, out col);
            Assert.Equal((-1, -1), (row, col));
            Assert.Equal(-1, CellAddressUtil.GetRow1Based("B"));
            Assert.Equal(-1, CellAddressUtil.GetColumn1Based("12"));
        }

        [Fact]
        public void LargeSheetKeepsItsTextForThePrefilter()
        {
            var sheet = new MemorySheet(0, "Data");
            for (int i = 1; i <= 5001; i++)
            {
                // Contents cycle through 値1, 値2 and 値0, then end with 最後の値, so FullText lists them
                // in first-seen order, each followed by a space.
                sheet.AddCell(new MemoryCell("A" + i, i, 1) { Content = i == 5001 ? "最後の値" : "値" + (i % 3) });
            }
            sheet.AddCell(new MemoryCell("", 0, 0) { Content = "番地なし" });

            Assert.True(sheet.IsTooLarge);
            Assert.Empty(sheet.Cells);
            // each distinct content once, cells without an address not at all
            Assert.Equal("値1 値2 値0 最後の値 ", sheet.FullText.ToString());

            var wb = new MemoryWorkbook("/data/book.xlsx", 0);
            wb.AddSheet(sheet);
            wb.AddSheet(new MemorySheet(1, "Empty"));
            Assert.Equal("book.xlsx", wb.Name);
            // The workbook adds a space after each sheet's text, so the three trailing spaces are
            // the sheet's own, one after it and one after the empty sheet.
            Assert.Equal("値1 値2 値0 最後の値   ", wb.FullText.ToString());
        }
    }
}
