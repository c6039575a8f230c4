/*
 * Checks that a book-exclusion word in the workbook path makes the prepared request refuse that
 * workbook, and that the export range comes back with each pair ordered and reports when zero, the
 * found cell, falls outside it.
 */
using System.Collections.Generic;
using Xunit;

namespace KensakuKun.Tests
{
    public class WindowRulesTests
    {
        [Fact]
        public void BookExcludeWordFromExSearchRefusesThatWorkbook()
        {
            // DoSearchInternalAsync と同じ形: ブック除外条件の行と画面の文字属性（既定値）
            var req = new SearchRequest
            {
                BookExcludeLines = new List<string> { "旧版" },
                BookExcludeExact = false,
                Option3 = default(CharOption3)
            };
            // The workbook check takes this prepared request, not the raw one.
            var prep = SearchEngine.PrepareRequest(req);

            Assert.False(SearchEngine.CanProcessWorkbookPrepared(new MemoryWorkbook("/data/見積_旧版.xlsx", 0), prep, req.Option3));
            Assert.True(SearchEngine.CanProcessWorkbookPrepared(new MemoryWorkbook("/data/見積_最新.xlsx", 0), prep, req.Option3));
        }

        [Fact]
        public void ExportRangeIsOrderedAndReportsAMissingFoundCell()
        {
            var range = new ExportRangeSettingsViewModel { ExpandTop = 2, ExpandBottom = -1, ExpandLeft = 3, ExpandRight = 1 };

            // Top 2 and bottom -1 become (-1, 2); left 3 and right 1 become (1, 3).
            Assert.Equal((-1, 2, 1, 3), range.GetActualRange());
            // 左右とも正: 見つかったセルの列が範囲外
            Assert.True(range.IsMissingZero());

            // Columns now span -1 to 1, which includes zero.
            range.ExpandLeft = -1;
            Assert.False(range.IsMissingZero());
        }
    }
}
