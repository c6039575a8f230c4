/*
 * Holds one search's conditions. For each target (cell text, text of cells in a sheet, book names
 * and sheet names) it keeps lines that must match and lines that exclude, each list with its own
 * exact flag, plus the row mode and the character option.
 */
using System.Collections.Generic;

namespace KensakuKun
{
    /// <summary>
    /// 検索条件（画面の入力を行単位に分けたもの）。SearchEngine.PrepareRequest で照合用に準備される。
    /// </summary>
    public class SearchRequest
    {
        public List<string> CellMatchLines { get; set; } = new();
        public List<string> CellExcludeLines { get; set; } = new();
        public List<string> SheetCellMatchLines { get; set; } = new();
        public List<string> SheetCellExcludeLines { get; set; } = new();
        public List<string> BookMatchLines { get; set; } = new();
        public List<string> BookExcludeLines { get; set; } = new();
        public List<string> SheetMatchLines { get; set; } = new();
        public List<string> SheetExcludeLines { get; set; } = new();

        /// <summary>
        /// An exact flag makes a line fit the whole text, with * and ? still wildcards: 合計* matches
        /// 合計金額, but 金額 does not.
        /// </summary>
        public bool CellMatchExact { get; set; }
        public bool CellExcludeExact { get; set; }
        public bool SheetCellMatchExact { get; set; }
        public bool SheetCellExcludeExact { get; set; }
        public bool BookMatchExact { get; set; }
        public bool BookExcludeExact { get; set; }
        public bool SheetMatchExact { get; set; }
        public bool SheetExcludeExact { get; set; }

        public bool IsRowSearchMode { get; set; }
        public CharOption3 Option3 { get; set; }
    }
}
