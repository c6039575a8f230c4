using System.Collections.Generic;
using Xunit;

namespace KensakuKun.Tests
{
    public class SearchEngineTests
    {
        private static bool Matches(string cell, string word, CharOption3 opt)
        {
            var prep = SearchEngine.PrepareRequest(new SearchRequest { CellMatchLines = new List<string> { word }, Option3 = opt });
            return SearchEngine.IsMatchPrepared(SearchEngine.GetNormalized(cell, opt), prep.CellMatch[0]);
        }

        [Fact]
        public void PreparedRequestMatchesAsItsCharOptionSays()
        {
            // Flexible ignores width, case and kana
            Assert.True(Matches("見積abcカタカナ", "ＡＢＣかたかな", CharOption3.Flexible));
            // Strict does not
            Assert.False(Matches("見積abcカタカナ", "ＡＢＣかたかな", CharOption3.Strict));
            Assert.False(Matches("ABC", "abc", CharOption3.Strict));
            Assert.True(Matches("ABC", "ABC", CharOption3.Strict));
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
