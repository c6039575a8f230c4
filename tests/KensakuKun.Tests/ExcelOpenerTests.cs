/*
 * Checks the keys GetLaunchKey builds for a book location. The unit name decides whether keys
 * differ per cell, per sheet or per book, and none of them equals the bare path, which is kept for
 * book-level errors.
 */
using Xunit;

namespace KensakuKun.Tests
{
    public class ExcelOpenerTests
    {
        private const string Book = @"C:\data\見積.xlsx";

        [Fact]
        public void AllCellsKeysDifferPerCellAndNeverEqualTheBarePath()
        {
            // AllCells keys change with both the sheet and the cell.
            string a1 = ExcelOpener.GetLaunchKey("AllCells", Book, "Sheet1", "A1");
            string b2 = ExcelOpener.GetLaunchKey("AllCells", Book, "Sheet1", "B2");
            string otherSheet = ExcelOpener.GetLaunchKey("AllCells", Book, "Sheet2", "A1");

            Assert.NotEqual(a1, b2);
            Assert.NotEqual(a1, otherSheet);
            // Compared with the bare path because a key equal to it would share that book's error
            // entry.
            Assert.NotEqual(Book, a1);
            Assert.NotEqual(Book, b2);
        }

        [Fact]
        public void SheetUnitGroupsBySheetAndBookUnitByBook()
        {
            // シート単位: 同じシートの別セルは同じキー、別シートは別キー
            Assert.Equal(ExcelOpener.GetLaunchKey("SheetUnit", Book, "Sheet1", "A1"), ExcelOpener.GetLaunchKey("SheetUnit", Book, "Sheet1", "B2"));
            Assert.NotEqual(ExcelOpener.GetLaunchKey("SheetUnit", Book, "Sheet1", "A1"), ExcelOpener.GetLaunchKey("SheetUnit", Book, "Sheet2", "A1"));
            // ブック単位: 同じブックの別シートは同じキー、別ブックは別キー
            Assert.Equal(ExcelOpener.GetLaunchKey("BookUnit", Book, "Sheet1", "A1"), ExcelOpener.GetLaunchKey("BookUnit", Book, "Sheet2", "B2"));
            Assert.NotEqual(ExcelOpener.GetLaunchKey("BookUnit", Book, "Sheet1", "A1"), ExcelOpener.GetLaunchKey("BookUnit", @"C:\data\別.xlsx", "Sheet1", "A1"));
            // どちらも素のパス（ブック単位のエラー）とは重ならない
            Assert.NotEqual(Book, ExcelOpener.GetLaunchKey("SheetUnit", Book, "Sheet1", "A1"));
            Assert.NotEqual(Book, ExcelOpener.GetLaunchKey("BookUnit", Book, "Sheet1", "A1"));
        }
    }
}
