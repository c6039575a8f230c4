/*
 * Matches search text and patterns, reports where the matches are, and filters and sorts search
 * results. GetNormalized folds text according to CharOption3, and every matcher compares
 * normalized cell text with a normalized pattern, where `*` and `?` (or their full-width forms)
 * become regex wildcards. PreparePattern and PrepareRequest build those regexes once per request,
 * and the *Prepared methods expect cell text that is already normalized; IsMatch, IsExcluded and
 * CanProcessWorkbook normalize and build the regex on every call instead. GetNormalizedWithMap
 * keeps a map from normalized indices back to original indices, so GetMatchRanges can report
 * ranges in the caller's original text. FilterAndSortResults runs IsMatchFilters on each item and
 * then sorts by a single column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace KensakuKun
{
    public static class SearchEngine
    {
        /// <summary>
        /// Tabs and carriage returns are removed in every mode. ULNoCheck only lowercases. Flexible
        /// applies NFKC, which folds width (half-width 'ｶﾞ' becomes 'ガ'), then lowercases and turns
        /// hiragana into katakana. Any other option, Strict included, keeps case and width
        /// unchanged.
        /// </summary>
        public static string GetNormalized(string val, CharOption3 opt)
        {
            // Null and empty input both give an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(val)) return string.Empty;

            // Remove Tab and CR
            string str = val.Replace("\t", "").Replace("\r", "");

            if (opt == CharOption3.ULNoCheck)
            {
                return str.ToLowerInvariant();
            }
            else if (opt == CharOption3.Flexible)
            {
                // Full NFKC normalization + Lowercase
                string norm = str.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
                // NFKC can change the length of the text, which is why GetNormalizedWithMap cannot
                // assume a one-to-one index mapping.
                char[] chars = norm.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    // U+3041..U+3096 is the hiragana block, and adding 0x60 moves each character
                    // to its katakana twin. For example 'か' (U+304B) becomes 'カ' (U+30AB), so
                    // hiragana and katakana spellings compare equal.
                    if (chars[i] >= 0x3041 && chars[i] <= 0x3096)
                    {
                        chars[i] = (char)(chars[i] + 0x60);
                    }
                }
                return new string(chars);
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Both arguments must already be normalized, and a whitespace-only pattern never matches.
        /// Here `*` becomes greedy `.*` and `?` becomes one character, with no anchors and ignoring
        /// case. For example "ab*c?" turns into "ab.*c.", which matches anywhere inside the cell.
        /// </summary>
        public static bool IsMatchPrepared(string normCell, string normPtn)
        {
            if (string.IsNullOrWhiteSpace(normPtn)) return false;

            // Full-width ＊ and ？ are wildcards too, so both spellings behave the same.
            string p = normPtn.Replace('＊', '*').Replace('？', '?');
            if (!p.Contains('*') && !p.Contains('?'))
            {
                return normCell.Contains(p);
            }
            else
            {
                // Regex.Escape turns `*` and `?` into `\*` and `\?`, so only those escaped forms
                // are swapped for regex wildcards and every other character stays literal.
                string pattern = Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".");
                try
                {
                    return Regex.IsMatch(normCell, pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                catch
                {
                    // If the regex throws, the match falls back to a plain substring test on the
                    // pattern with its wildcard characters removed.
                    return normCell.Contains(p.Replace("*", "").Replace("?", ""));
                }
            }
        }

        /// <summary>
        /// 正規化された文字列と、元の文字列のインデックス対応表を取得する
        /// </summary>
        public static string GetNormalizedWithMap(string val, CharOption3 opt, out List<int> indexMap)
        {
            // The map is set before the early return, so the out value is never null; an empty
            // input gives an empty map. indexMap[k] is the index in val of the character that
            // produced normalized character k.
            indexMap = new List<int>();
            if (string.IsNullOrEmpty(val)) return string.Empty;

            string normalized = GetNormalized(val, opt);
            // This repeats the tab/CR removal done in GetNormalized, so the length test below
            // compares like with like.
            string filtered = val.Replace("\t", "").Replace("\r", "");

            // Equal lengths are treated as a one-to-one correspondence, which needs only a single
            // linear walk.
            if (normalized.Length == filtered.Length)
            {
                int vIdx = 0;
                for (int i = 0; i < normalized.Length; i++)
                {
                    while (vIdx < val.Length && (val[vIdx] == '\t' || val[vIdx] == '\r')) vIdx++;
                    indexMap.Add(vIdx);
                    vIdx++;
                }
                return normalized;
            }

            // 文字数が変わる正規化（NFKC等）の場合、プレフィックス同士の長さの差で補正マップを作る
            int[] offsets = new int[val.Length + 1];
            offsets[0] = 0;
            for (int i = 1; i <= val.Length; i++)
            {
                offsets[i] = GetNormalized(val.Substring(0, i), opt).Length;
            }

            // For each normalized index i, the first prefix length j with offsets[j] > i shows
            // that original character j-1 produced it. For "ｶﾞa" with Flexible, offsets are
            // [0,1,1,2] and the map becomes [0,2].
            for (int i = 0; i < normalized.Length; i++)
            {
                // If no prefix is longer than i, the index stays mapped to 0.
                int currentVIdx = 0;
                for (int j = 1; j <= val.Length; j++)
                {
                    if (offsets[j] > i)
                    {
                        currentVIdx = j - 1;
                        break;
                    }
                }
                indexMap.Add(currentVIdx);
            }

            return normalized;
        }

        /// <summary>
        /// マッチした箇所の文字範囲リストを取得する
        /// </summary>
        public static List<(int Start, int Length)> GetMatchRanges(string cellText, string pattern, CharOption3 opt, bool exact = false, bool isFullTextSearch = false)
        {
            // Ranges are in cellText coordinates: each match is found in the normalized text, and
            // its first and last normalized characters are mapped back through indexMap.
            // Whitespace-only patterns and empty cells give an empty list.
            var ranges = new List<(int Start, int Length)>();
            if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrEmpty(cellText)) return ranges;

            string normCell = GetNormalizedWithMap(cellText, opt, out List<int> indexMap);
            // The pattern is normalized with the same option as the cell, so both sides are folded
            // alike before comparison.
            PreparedPattern prep = PreparePattern(pattern, opt, exact);
            if (prep == null) return ranges;

            if (!prep.IsWildcard)
            {
                if (exact)
                {
                    // An exact literal must equal the whole normalized cell, and then the whole
                    // original text is highlighted, including any tabs or CRs it contains.
                    if (normCell == prep.Normalized)
                    {
                        ranges.Add((0, cellText.Length));
                    }
                }
                else
                {
                    int searchIdx = 0;
                    while ((searchIdx = normCell.IndexOf(prep.Normalized, searchIdx, StringComparison.Ordinal)) != -1)
                    {
                        // Example: cell "a\tb" and pattern "ab" give normCell "ab" and map [0,2],
                        // so the range is (0, 2-0+1) = (0,3), which covers the tab.
                        int originalStart = indexMap[searchIdx];
                        int normEndIdx = searchIdx + prep.Normalized.Length - 1;
                        int originalEnd = indexMap[normEndIdx];
                        ranges.Add((originalStart, originalEnd - originalStart + 1));
                        // The search jumps past each hit, so occurrences never overlap: "aaa"
                        // searched for "aa" yields a single range at 0.
                        searchIdx += prep.Normalized.Length;
                    }
                }
            }
            else
            {
                Regex reg = isFullTextSearch ? prep.FullTextRegexPattern : prep.RegexPattern;
                if (reg != null)
                {
                    MatchCollection matches = reg.Matches(normCell);
                    foreach (Match m in matches)
                    {
                        // Zero-length matches, such as a lone `*` matching at the end of the text,
                        // are skipped because they would yield an empty range, and normEndIdx
                        // would fall before m.Index.
                        if (m.Length > 0)
                        {
                            // Exact regexes are anchored with ^ and $, so any match means the
                            // whole cell matched, and the whole original text is reported.
                            if (exact)
                            {
                                ranges.Add((0, cellText.Length));
                            }
                            else
                            {
                                int originalStart = indexMap[m.Index];
                                int normEndIdx = m.Index + m.Length - 1;
                                int originalEnd = indexMap[normEndIdx];
                                ranges.Add((originalStart, originalEnd - originalStart + 1));
                            }
                        }
                    }
                }
            }
            return ranges;
        }

        /// <summary>
        /// Normalizes the pattern the same way cells are normalized and compiles its regexes once,
        /// so repeated cell checks avoid rebuilding them. Literal patterns keep only Normalized and
        /// leave both regex fields null.
        /// </summary>
        public static PreparedPattern PreparePattern(string pattern, CharOption3 opt, bool exact)
        {
            var prep = new PreparedPattern
            {
                Original = pattern,
                Exact = exact
            };

            string norm = GetNormalized(pattern, opt);
            string p = norm.Replace('＊', '*').Replace('？', '?');
            prep.Normalized = p;

            if (!p.Contains('*') && !p.Contains('?'))
            {
                prep.IsWildcard = false;
            }
            else
            {
                prep.IsWildcard = true;
                // `*` becomes the lazy `.*?`, so each match found by Matches is as short as
                // possible. For example "a*b" on "abab" gives two matches of "ab" rather than one
                // match of "abab".
                string pattern2 = Regex.Escape(p).Replace("\\*", ".*?").Replace("\\?", ".");
                // A lazy wildcard at the very end would match nothing, so a trailing one is made
                // greedy to run to the end of the text. For example "a*b*" becomes "a.*?b.*".
                if (pattern2.EndsWith(".*?"))
                {
                    pattern2 = pattern2.Substring(0, pattern2.Length - 3) + ".*";
                }

                // Singleline lets `.` match newlines, so wildcards can span the lines of a
                // multi-line cell. Case is ignored in every mode except Strict.
                RegexOptions options = RegexOptions.Singleline;
                if (opt != CharOption3.Strict)
                {
                    options |= RegexOptions.IgnoreCase;
                }

                string regexPattern = exact ? "^" + pattern2 + "$" : pattern2;
                prep.RegexPattern = new Regex(regexPattern, options | RegexOptions.Compiled);

                // This builds the same string as RegexPattern, so isFullTextSearch chooses between
                // two equivalent regexes.
                string fullTextRegexPattern = exact ? "^" + pattern2 + "$" : pattern2;
                prep.FullTextRegexPattern = new Regex(fullTextRegexPattern, options | RegexOptions.Compiled);
            }

            return prep;
        }

        /// <summary>
        /// Blank and whitespace-only lines are dropped, and the remaining lines keep their order.
        /// Every list shares req.Option3, but each list uses its own Exact flag.
        /// </summary>
        public static PreparedSearchRequest PrepareRequest(SearchRequest req)
        {
            return new PreparedSearchRequest
            {
                CellMatch = req.CellMatchLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                              .Select(w => PreparePattern(w, req.Option3, req.CellMatchExact)).ToList(),
                CellExclude = req.CellExcludeLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                  .Select(w => PreparePattern(w, req.Option3, req.CellExcludeExact)).ToList(),
                SheetCellMatch = req.SheetCellMatchLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                        .Select(w => PreparePattern(w, req.Option3, req.SheetCellMatchExact)).ToList(),
                SheetCellExclude = req.SheetCellExcludeLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                            .Select(w => PreparePattern(w, req.Option3, req.SheetCellExcludeExact)).ToList(),
                SheetMatch = req.SheetMatchLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                .Select(w => PreparePattern(w, req.Option3, req.SheetMatchExact)).ToList(),
                SheetExclude = req.SheetExcludeLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                    .Select(w => PreparePattern(w, req.Option3, req.SheetExcludeExact)).ToList(),
                BookMatch = req.BookMatchLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                              .Select(w => PreparePattern(w, req.Option3, req.BookMatchExact)).ToList(),
                BookExclude = req.BookExcludeLines.Where(w => !string.IsNullOrWhiteSpace(w))
                                                  .Select(w => PreparePattern(w, req.Option3, req.BookExcludeExact)).ToList()
            };
        }
        /// <summary>
        /// normCell must already be normalized with the same option as the pattern. A
        /// whitespace-only cell never matches, not even with "*", and exact literals compare the
        /// whole string ordinally.
        /// </summary>
        public static bool IsMatchPrepared(string normCell, PreparedPattern p, bool isFullTextSearch = false)
        {
            if (string.IsNullOrWhiteSpace(normCell) || p == null) return false;

            if (!p.IsWildcard)
            {
                if (!p.Exact)
                {
                    return normCell.Contains(p.Normalized);
                }
                else
                {
                    return normCell == p.Normalized;
                }
            }
            else
            {
                Regex reg = isFullTextSearch ? p.FullTextRegexPattern : p.RegexPattern;
                return reg != null && reg.IsMatch(normCell);
            }
        }

        /// <summary>
        /// Unlike GetMatchRanges, the positions returned here are in normalized coordinates, with
        /// no mapping back to the original text. Literal hits do not overlap, and zero-length regex
        /// matches are kept.
        /// </summary>
        public static List<(int Start, int Length)> GetMatchIndicesPrepared(string normCell, PreparedPattern p, bool isFullTextSearch = false)
        {
            var indices = new List<(int Start, int Length)>();
            if (string.IsNullOrWhiteSpace(normCell) || p == null) return indices;

            if (!p.IsWildcard)
            {
                if (p.Exact)
                {
                    if (normCell == p.Normalized)
                    {
                        indices.Add((0, normCell.Length));
                    }
                }
                else
                {
                    int index = normCell.IndexOf(p.Normalized, StringComparison.Ordinal);
                    while (index != -1)
                    {
                        indices.Add((index, p.Normalized.Length));
                        index = normCell.IndexOf(p.Normalized, index + p.Normalized.Length, StringComparison.Ordinal);
                    }
                }
            }
            else
            {
                Regex reg = isFullTextSearch ? p.FullTextRegexPattern : p.RegexPattern;
                if (reg != null)
                {
                    var matches = reg.Matches(normCell);
                    foreach (Match m in matches)
                    {
                        if (m.Success)
                        {
                            indices.Add((m.Index, m.Length));
                        }
                    }
                }
            }
            return indices;
        }

        /// <summary>
        /// Returns true as soon as any one pattern matches; a null or empty list never excludes
        /// anything.
        /// </summary>
        public static bool IsExcludedPrepared(string normCell, List<PreparedPattern> excludes, bool isFullTextSearch = false)
        {
            if (excludes == null || excludes.Count == 0) return false;
            for (int i = 0; i < excludes.Count; i++)
            {
                if (IsMatchPrepared(normCell, excludes[i], isFullTextSearch)) return true;
            }
            return false;
        }
        /// <summary>
        /// This is the unprepared counterpart of PreparePattern plus IsMatchPrepared: both strings
        /// are normalized on every call, and the regex is built with the same lazy-then-greedy
        /// translation. A null cellText normalizes to an empty string.
        /// </summary>
        public static bool IsMatch(string cellText, string pattern, CharOption3 opt, bool exact = false, bool isFullTextSearch = false)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;

            string normCell = GetNormalized(cellText, opt);
            string normPattern = GetNormalized(pattern, opt);
            string p = normPattern.Replace('＊', '*').Replace('？', '?');

            if (!p.Contains('*') && !p.Contains('?'))
            {
                if (!exact) return normCell.Contains(p);
                else return normCell == p;
            }
            else
            {
                string patternStr = Regex.Escape(p).Replace("\\*", ".*?").Replace("\\?", ".");
                if (patternStr.EndsWith(".*?"))
                {
                    patternStr = patternStr.Substring(0, patternStr.Length - 3) + ".*";
                }
                if (exact) patternStr = "^" + patternStr + "$";

                RegexOptions options = RegexOptions.Singleline;
                if (opt != CharOption3.Strict)
                {
                    options |= RegexOptions.IgnoreCase;
                }

                // If the regex fails, the check falls back to a literal compare on the pattern
                // with wildcards removed: equality when exact, a substring test otherwise.
                try
                {
                    return Regex.IsMatch(normCell, patternStr, options);
                }
                catch
                {
                    return exact ? normCell == p.Replace("*", "").Replace("?", "") : normCell.Contains(p.Replace("*", "").Replace("?", ""));
                }
            }
        }

        /// <summary>
        /// A cell counts as excluded when any entry matches it under the same option and exactness;
        /// a null or empty list excludes nothing.
        /// </summary>
        public static bool IsExcluded(string cellText, List<string> excludeList, CharOption3 opt, bool exact = false, bool isFullTextSearch = false)
        {
            if (excludeList == null || excludeList.Count == 0) return false;
            return excludeList.Any(ex => IsMatch(cellText, ex, opt, exact, isFullTextSearch));
        }

        /// <summary>
        /// Exclusion is checked first and wins over matching. A book passes the match list if any
        /// pattern matches either its normalized full path or its file name. For example, pattern
        /// "report" accepts "C:\data\report1.xlsx" through a substring match.
        /// </summary>
        public static bool CanProcessWorkbookPrepared(MemoryWorkbook wb, PreparedSearchRequest prepReq, CharOption3 opt)
        {
            string fullPath = wb.FullPath;
            // GetFullPath can throw on malformed paths; in that case the raw FullPath is used for
            // both checks.
            try { fullPath = Path.GetFullPath(wb.FullPath); } catch { }
            string fileName = Path.GetFileName(fullPath);

            string normPath = GetNormalized(fullPath, opt);
            string normFile = GetNormalized(fileName, opt);

            if (IsExcludedPrepared(normPath, prepReq.BookExclude) || IsExcludedPrepared(normFile, prepReq.BookExclude)) return false;

            // An empty BookMatch list accepts every book that was not excluded.
            if (prepReq.BookMatch.Count > 0)
            {
                bool matchFound = false;
                for (int i = 0; i < prepReq.BookMatch.Count; i++)
                {
                    if (IsMatchPrepared(normPath, prepReq.BookMatch[i]) || IsMatchPrepared(normFile, prepReq.BookMatch[i]))
                    {
                        matchFound = true;
                        break;
                    }
                }
                if (!matchFound) return false;
            }

            return true;
        }
        /// <summary>
        /// Same rules as CanProcessWorkbookPrepared, but it works on the raw request lines and
        /// normalizes and rebuilds the patterns on each call.
        /// </summary>
        public static bool CanProcessWorkbook(MemoryWorkbook wb, SearchRequest req)
        {
            string fullPath = wb.FullPath;
            try { fullPath = Path.GetFullPath(wb.FullPath); } catch { }
            string fileName = Path.GetFileName(fullPath);

            // フルパスまたはファイル名のいずれかで除外判定
            if (IsExcluded(fullPath, req.BookExcludeLines, req.Option3, req.BookExcludeExact) ||
                IsExcluded(fileName, req.BookExcludeLines, req.Option3, req.BookExcludeExact))
                return false;

            // フルパスまたはファイル名のいずれかでマッチ判定
            if (req.BookMatchLines.Count > 0 && !req.BookMatchLines.Any(m => IsMatch(fullPath, m, req.Option3, req.BookMatchExact) || IsMatch(fileName, m, req.Option3, req.BookMatchExact)))
                return false;

            return true;
        }

        /// <summary>
        /// Filters first and then sorts by one column only. When several column states carry a sort
        /// flag, the first one in dictionary enumeration order wins. Without any sort flag the
        /// filtered order of source is kept.
        /// </summary>
        public static List<SearchResultItem> FilterAndSortResults(
            IEnumerable<SearchResultItem> source,
            string dirFilter, string fileFilter, string sheetFilter, string keyFilter, string addrFilter,
            CharOption3 opt,
            Dictionary<string, FilterHandler.ColumnFilterState> columnFilters)
        {
            var filtered = source.Where(item => {
                return IsMatchFilters(item, dirFilter, fileFilter, sheetFilter, keyFilter, addrFilter, opt, columnFilters);
            }).ToList();

            var sortState = columnFilters.Values.FirstOrDefault(x => x.IsSortAscending || x.IsSortDescending);
            if (sortState != null)
            {
                filtered = SortList(filtered, sortState.ColumnName, sortState.IsSortAscending);
            }

            return filtered;
        }

        /// <summary>
        /// Every filter must pass. The text-box filters use non-exact matching (substring or
        /// wildcard), and blank filters are skipped. ignoreColumnFilter names one column whose
        /// column filter is left out of this evaluation.
        /// </summary>
        public static bool IsMatchFilters(SearchResultItem item,
            string dirFilter, string fileFilter, string sheetFilter, string keyFilter, string addrFilter,
            CharOption3 opt,
            Dictionary<string, FilterHandler.ColumnFilterState> columnFilters,
            string ignoreColumnFilter = null)
        {
            // 検索窓フィルタ
            if (!string.IsNullOrWhiteSpace(dirFilter) && !IsMatch(item.DirectoryPath, dirFilter, opt)) return false;
            if (!string.IsNullOrWhiteSpace(fileFilter) && !IsMatch(item.FileName, fileFilter, opt)) return false;
            if (!string.IsNullOrWhiteSpace(sheetFilter) && !IsMatch(item.SheetName, sheetFilter, opt)) return false;
            if (!string.IsNullOrWhiteSpace(keyFilter) && !IsMatch(item.SearchKey, keyFilter, opt)) return false;
            if (!string.IsNullOrWhiteSpace(addrFilter) && !IsMatch(item.CellAddress, addrFilter, opt)) return false;

            // 列詳細フィルタ
            foreach (var (colName, state) in columnFilters)
            {
                // Inactive column filters are skipped even when they still hold excluded values or
                // colors.
                if (colName == ignoreColumnFilter) continue;
                if (!state.IsActive) continue;

                // The value exclusion runs before the color check, and either one alone is enough
                // to drop the item.
                if (IsItemExcluded(item, colName, state.ExcludedValues)) return false;
                if (IsColorExcluded(item, colName, state.SelectedBackgroundColors, state.SelectedForegroundColors)) return false;
            }

            return true;
        }

        /// <summary>
        /// The item is excluded when a non-empty color set finds no matching color. An empty set
        /// places no constraint on the item.
        /// </summary>
        private static bool IsColorExcluded(SearchResultItem item, string columnName, HashSet<ColorFilterItem> bgColors, HashSet<ColorFilterItem> fgColors)
        {
            if (bgColors.Count == 0 && fgColors.Count == 0) return false;

            // The sheet-name column compares against the sheet tab brushes, which have no fill
            // pattern, so null is passed for the pattern arguments.
            if (columnName == "シート名")
            {
                if (bgColors.Count > 0 && !ColorMatches(item.SheetTabBrush, null, null, bgColors, isBg: true))
                {
                    return true;
                }
                if (fgColors.Count > 0)
                {
                    if (!ColorMatches(item.SheetTabForegroundBrush, null, null, fgColors, isBg: false, item.IsBold, item.IsItalic, item.HasStrikethrough, item.HasUnderline))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (bgColors.Count > 0)
                {
                    if (!ColorMatches(item.CellBackgroundBrush, item.CellPatternColorBrush, item.CellPatternType, bgColors, isBg: true))
                    {
                        return true;
                    }
                }
                if (fgColors.Count > 0)
                {
                    bool fgMatched = false;
                    // For rich text it is enough that any single part matches the chosen
                    // foreground style. Otherwise the color and font flags of the whole cell are
                    // used.
                    if (item.HasRichText && item.RichTextParts != null)
                    {
                        foreach (var part in item.RichTextParts)
                        {
                            if (ColorMatches(part.Foreground, null, null, fgColors, isBg: false, part.IsBold, part.IsItalic, part.HasStrikethrough, part.HasUnderline))
                            {
                                fgMatched = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (ColorMatches(item.CellForegroundBrush, null, null, fgColors, isBg: false, item.IsBold, item.IsItalic, item.HasStrikethrough, item.HasUnderline))
                        {
                            fgMatched = true;
                        }
                    }

                    if (!fgMatched)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsItemExcluded(SearchResultItem item, string columnName, HashSet<string> excludedValues)
        {
            // An empty set excludes nothing.
            if (excludedValues.Count == 0) return false;

            string val = GetColumnValue(item, columnName);

            // The search-word cell holds comma-separated words. It is excluded only when every
            // word is excluded: "foo, bar" stays with {"foo"} excluded and goes with {"foo","bar"}
            // excluded. When at least one word exists, the generic check below is not reached.
            if (columnName == "検索単語" && !string.IsNullOrEmpty(val))
            {
                var words = val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (words.Count > 0)
                {
                    return words.All(w => excludedValues.Contains(w));
                }
            }

            // Addresses can carry bracketed markers. An address with a marker is excluded whenever
            // that marker is in the set, whatever else the address text says.
            if (columnName == "セル番地" && !string.IsNullOrEmpty(val))
            {
                if (val.Contains("[コメント]") && excludedValues.Contains("[コメント]")) return true;
                if (val.Contains("[図形]") && excludedValues.Contains("[図形]")) return true;
                if (val.Contains("[印刷外]") && excludedValues.Contains("[印刷外]")) return true;
                if (val.Contains("[非表示]") && excludedValues.Contains("[非表示]")) return true;
            }

            // Blank values are compared as the "(空白セル)" placeholder, and other values are trimmed
            // before the lookup.
            string itemVal = string.IsNullOrWhiteSpace(val) ? "(空白セル)" : val.Trim();
            return excludedValues.Contains(itemVal);
        }

        /// <summary>
        /// The keys are the column header names used by the filters and by SortList. An unknown
        /// column gives "", which IsItemExcluded then treats as a blank cell.
        /// </summary>
        public static string GetColumnValue(SearchResultItem item, string columnName)
        {
            switch (columnName)
            {
                case "フルパス": return item.FullPath;
                case "リンク1": return item.Link1Mark;
                case "リンク2": return item.Link2Mark;
                case "パス": return item.DirectoryPath;
                case "置換後パス": return item.ReplacePath;
                case "ファイル名": return item.FileName;
                case "更新日付": return item.UpdateDate;
                case "更新者": return item.Updater;
                case "シート名": return item.SheetName;
                case "隠": return item.HiddenMark;
                case "検索単語": return item.SearchKey;
                case "セル番地": return item.CellAddress;
                case "セルの値": return item.CellValue;
                default: return "";
            }
        }

        /// <summary>
        /// Letters build the column as bijective base-26 and digits build the row in decimal; every
        /// other character is ignored. For example "$B$12" gives (2,12) and "AA3" gives (27,3). The
        /// tuple sorts by column first and then by row.
        /// </summary>
        public static (int Col, int Row) ParseCellAddress(string address)
        {
            int col = 0, row = 0;
            // Null or empty addresses give (0,0), so they sort ahead of real addresses in
            // ascending order.
            if (string.IsNullOrEmpty(address)) return (col, row);

            foreach (char c in address)
            {
                if (char.IsLetter(c)) col = col * 26 + (char.ToUpper(c) - 'A' + 1);
                else if (char.IsDigit(c)) row = row * 10 + (c - '0');
            }

            return (col, row);
        }

        /// <summary>
        /// OrderBy is stable, so items with equal keys keep their filtered order. Path columns use
        /// the natural path comparer and the file name uses the natural string comparer. The sheet
        /// name sorts by sheet position, the hidden mark sorts by its bool (false first when
        /// ascending), and an unknown column returns the list unchanged.
        /// </summary>
        private static List<SearchResultItem> SortList(List<SearchResultItem> list, string columnName, bool isAscending)
        {
            switch (columnName)
            {
                case "No": return isAscending ? list.OrderBy(x => x.OriginalNo).ToList() : list.OrderByDescending(x => x.OriginalNo).ToList();
                case "フルパス": return isAscending ? list.OrderBy(x => x.FullPath, NaturalPathComparer.Default).ToList() : list.OrderByDescending(x => x.FullPath, NaturalPathComparer.Default).ToList();
                case "リンク1": return isAscending ? list.OrderBy(x => x.Link1Mark).ToList() : list.OrderByDescending(x => x.Link1Mark).ToList();
                case "リンク2": return isAscending ? list.OrderBy(x => x.Link2Mark).ToList() : list.OrderByDescending(x => x.Link2Mark).ToList();
                case "パス": return isAscending ? list.OrderBy(x => x.DirectoryPath, NaturalPathComparer.Default).ToList() : list.OrderByDescending(x => x.DirectoryPath, NaturalPathComparer.Default).ToList();
                case "置換後パス": return isAscending ? list.OrderBy(x => x.ReplacePath, NaturalPathComparer.Default).ToList() : list.OrderByDescending(x => x.ReplacePath, NaturalPathComparer.Default).ToList();
                case "ファイル名": return isAscending ? list.OrderBy(x => x.FileName, NaturalStringComparer.Default).ToList() : list.OrderByDescending(x => x.FileName, NaturalStringComparer.Default).ToList();
                case "更新日付": return isAscending ? list.OrderBy(x => x.UpdateDate).ToList() : list.OrderByDescending(x => x.UpdateDate).ToList();
                case "更新者": return isAscending ? list.OrderBy(x => x.Updater).ToList() : list.OrderByDescending(x => x.Updater).ToList();
                case "シート名": return isAscending ? list.OrderBy(x => x.SheetIndex).ToList() : list.OrderByDescending(x => x.SheetIndex).ToList();
                case "隠": return isAscending ? list.OrderBy(x => x.IsHiddenSheet).ToList() : list.OrderByDescending(x => x.IsHiddenSheet).ToList();
                case "検索単語": return isAscending ? list.OrderBy(x => x.SearchKey).ToList() : list.OrderByDescending(x => x.SearchKey).ToList();
                case "セル番地": return isAscending ? list.OrderBy(x => ParseCellAddress(x.CellAddress)).ToList() : list.OrderByDescending(x => ParseCellAddress(x.CellAddress)).ToList();
                case "セルの値": return isAscending ? list.OrderBy(x => x.CellValue).ToList() : list.OrderByDescending(x => x.CellValue).ToList();
                default: return list;
            }
        }

        /// <summary>
        /// アイテムの色が、選択された色セットの中に一致するかを判定する。
        /// </summary>
        private static bool ColorMatches(
            System.Windows.Media.Brush main,
            System.Windows.Media.Brush pattern,
            string patternType,
            HashSet<ColorFilterItem> set,
            bool isBg,
            bool isBold = false,
            bool isItalic = false,
            bool hasStrikethrough = false,
            bool hasUnderline = false)
        {
            // Returns true at the first entry in the set that matches. NoFill entries apply only
            // to backgrounds and need a null, Transparent or zero-alpha solid brush together with
            // no fill pattern. Any other entry needs a SolidColorBrush. Backgrounds also need
            // patternType to equal the entry's PatternType, which the sheet-tab path passes as
            // null. Foregrounds also need all four font flags to match.
            foreach (var c in set)
            {
                if (c.Type == ColorFilterType.NoFill)
                {
                    if (isBg)
                    {
                        bool trans = false;
                        if (main == null || main == System.Windows.Media.Brushes.Transparent)
                        {
                            trans = true;
                        }
                        else if (main is System.Windows.Media.SolidColorBrush s)
                        {
                            if (s.Color.A == 0) trans = true;
                        }

                        // A transparent background still fails NoFill when it has a fill pattern
                        // other than "None".
                        if (trans && (string.IsNullOrEmpty(patternType) || patternType == "None"))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // Brushes that are not solid never match a color entry, because no single
                    // color can be compared.
                    if (main is System.Windows.Media.SolidColorBrush s)
                    {
                        if (isBg)
                        {
                            var mainColor = s.Color;
                            if (mainColor == c.TargetColor && patternType == c.PatternType)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            var mainColor = s.Color;
                            if (mainColor == c.TargetColor && isBold == c.IsBold && isItalic == c.IsItalic && hasStrikethrough == c.HasStrikethrough && hasUnderline == c.HasUnderline)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
