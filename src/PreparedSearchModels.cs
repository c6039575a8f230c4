/*
 * Holds search patterns in a pre-processed form. Each PreparedPattern keeps the raw text, a
 * normalized copy, flags and optional compiled regexes. PreparedSearchRequest groups them into
 * include and exclude lists for cells, sheet cells, sheets and books.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace KensakuKun
{
    public class PreparedPattern
    {
        public string Original { get; set; } = "";
        public string Normalized { get; set; } = "";
        public bool Exact { get; set; }
        public bool IsWildcard { get; set; }
        /// <summary>
        /// Either regex may be null, so code reading them must check first.
        /// </summary>
        public Regex? RegexPattern { get; set; }
        public Regex? FullTextRegexPattern { get; set; }
    }

    public class PreparedSearchRequest
    {
        public List<PreparedPattern> CellMatch { get; set; } = new();
        public List<PreparedPattern> CellExclude { get; set; } = new();

        public List<PreparedPattern> SheetCellMatch { get; set; } = new();
        public List<PreparedPattern> SheetCellExclude { get; set; } = new();

        public List<PreparedPattern> SheetMatch { get; set; } = new();
        public List<PreparedPattern> SheetExclude { get; set; } = new();

        public List<PreparedPattern> BookMatch { get; set; } = new();
        public List<PreparedPattern> BookExclude { get; set; } = new();
    }
}
