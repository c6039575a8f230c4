/*
 * Checks SearchEngine's two-step matching. PrepareRequest turns the lines of a SearchRequest into
 * prepared patterns per target. IsMatchPrepared, IsExcludedPrepared and CanProcessWorkbookPrepared
 * then test text against those patterns, after GetNormalized has run with the same CharOption3.
 * Further tests cover highlight ranges and the sort key of cell addresses.
 */
using System.Collections.Generic;
using Xunit;

namespace KensakuKun.Tests
{
    public class SearchEngineTests
    {
        /// <summary>
        /// Prepares a single cell-match line and checks it against the cell text, normalized first
        /// with the same option that the pattern was prepared with.
        /// </summary>
        private static bool Matches(string cell, string word, CharOption3 opt, bool exact = false)
        {
            var prep = SearchEngine.PrepareRequest(new SearchRequest { CellMatchLines = new List<string> { word }, CellMatchExact = exact, Option3 = opt });
            return SearchEngine.IsMatchPrepared(SearchEngine.GetNormalized(cell, opt), prep.CellMatch[0]);
        }

        [Fact]
        public void PreparedRequestMatchesAsItsCharOptionSays()
        {
            // Flexible ignores width, case and kana
            Assert.True(Matches("見積abcカタカナ", "ＡＢＣかたかな", CharOption3.Flexible));
            // Strict does not
            Assert.False(Matches("見積abcカタカナ", "ＡＢＣかたかな", CharOption3.Strict));
            // Strict keeps case apart, so only the identical spelling hits.
            Assert.False(Matches("ABC", "abc", CharOption3.Strict));
            Assert.True(Matches("ABC", "ABC", CharOption3.Strict));
        }

        [Fact]
        public void WildcardsAndExactMatching()
        {
            // * stands for any run of characters and ？ or ? for exactly one, so ? cannot match the
            // empty gap in 請求2024.
            Assert.True(Matches("請求書2024", "請求*24", CharOption3.ULNoCheck));
            Assert.True(Matches("請求書2024", "請求？2024", CharOption3.ULNoCheck));
            Assert.False(Matches("請求2024", "請求?2024", CharOption3.ULNoCheck));
            // exact against partial
            Assert.True(Matches("合計金額", "金額", CharOption3.ULNoCheck));
            // Exact needs the whole text to fit: 合計* covers 合計金額, but *合計 would need the text to
            // end in 合計.
            Assert.False(Matches("合計金額", "金額", CharOption3.ULNoCheck, exact: true));
            Assert.True(Matches("合計金額", "合計*", CharOption3.ULNoCheck, exact: true));
            Assert.False(Matches("合計金額", "*合計", CharOption3.ULNoCheck, exact: true));
        }

        [Fact]
        public void BookExcludeWinsOverMatch()
        {
            var prep = SearchEngine.PrepareRequest(new SearchRequest
            {
                BookMatchLines = new List<string> { "見積" },
                BookExcludeLines = new List<string> { "old" },
                Option3 = CharOption3.ULNoCheck
            });
            Assert.True(SearchEngine.CanProcessWorkbookPrepared(new MemoryWorkbook("/data/見積_2024.xlsx", 0), prep, CharOption3.ULNoCheck));
            // The exclude line hits OLD because case is ignored here, and the exclusion wins
            // although 見積 matches; 請求.xlsx hits no match line.
            Assert.False(SearchEngine.CanProcessWorkbookPrepared(new MemoryWorkbook("/data/見積_OLD.xlsx", 0), prep, CharOption3.ULNoCheck));
            Assert.False(SearchEngine.CanProcessWorkbookPrepared(new MemoryWorkbook("/data/請求.xlsx", 0), prep, CharOption3.ULNoCheck));
        }

        [Fact]
        public void SheetFiltersArePreparedWithTheirOwnExactFlag()
        {
            // Only the sheet-name match is exact; the exclude and the sheet-cell lines still match
            // partly, as 承認済み and 削除予定 show.
            var prep = SearchEngine.PrepareRequest(new SearchRequest
            {
                SheetMatchLines = new List<string> { "集計", " " },
                SheetMatchExact = true,
                SheetExcludeLines = new List<string> { "旧*" },
                SheetCellMatchLines = new List<string> { "承認" },
                SheetCellExcludeLines = new List<string> { "削除" },
                Option3 = CharOption3.ULNoCheck
            });
            // blank lines are dropped
            Assert.Single(prep.SheetMatch);
            Assert.True(SearchEngine.IsMatchPrepared("集計", prep.SheetMatch[0]));
            Assert.False(SearchEngine.IsMatchPrepared("月次集計", prep.SheetMatch[0]));
            Assert.True(SearchEngine.IsExcludedPrepared("旧データ", prep.SheetExclude));
            Assert.False(SearchEngine.IsExcludedPrepared("新データ", prep.SheetExclude));
            Assert.True(SearchEngine.IsMatchPrepared("承認済み", prep.SheetCellMatch[0]));
            Assert.True(SearchEngine.IsExcludedPrepared("削除予定", prep.SheetCellExclude));
            // No cell lines were given, so the cell list stays empty.
            Assert.Empty(prep.CellMatch);
        }

        [Fact]
        public void MatchRangesPointAtTheSourceText()
        {
            // Each range is (start, length) in the source text; AB is found twice because case is
            // ignored.
            Assert.Equal(new List<(int, int)> { (0, 2), (4, 2) }, SearchEngine.GetMatchRanges("abXXab", "AB", CharOption3.ULNoCheck));
            // tabs are dropped by normalization; the range spans the source text, the tab inside included
            Assert.Equal(new List<(int, int)> { (2, 4) }, SearchEngine.GetMatchRanges("x\ta\tbc", "abc", CharOption3.Strict));
            // an expanding character (NFKC) maps to the whole source character
            Assert.Equal(new List<(int, int)> { (1, 1) }, SearchEngine.GetMatchRanges("x㍻y", "平成", CharOption3.Flexible));
            // A trailing * runs to the end of the text, giving length 5.
            Assert.Equal(new List<(int, int)> { (0, 5) }, SearchEngine.GetMatchRanges("ab123", "ab*", CharOption3.ULNoCheck));
        }

        [Fact]
        public void ParseCellAddressOrdersRowsAndColumnsAsNumbers()
        {
            // The cell address column sorts by this key: B10 after B9, AA1 after Z1
            Assert.True(SearchEngine.ParseCellAddress("B10").CompareTo(SearchEngine.ParseCellAddress("B9")) > 0);
            Assert.True(SearchEngine.ParseCellAddress("AA1").CompareTo(SearchEngine.ParseCellAddress("Z1")) > 0);
        }
    }
}
