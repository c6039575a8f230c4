/*
 * Holds the per-user display settings that ConfigLoader fills from the TOML file: the replace
 * source and destination strings, the column lists for the display and for Excel, and a row-height
 * flag.
 */
using System.Collections.Generic;

namespace KensakuKun
{
    public class AppConfig
    {
        public string ReplaceSource { get; set; } = "";
        public string ReplaceDist { get; set; } = "";
        public List<string> DisplayColumns { get; set; } = new List<string>();
        public List<string> ExcelColumns { get; set; } = new List<string>();
        public bool IsRowHeightFixed { get; set; } = true;
    }
}
