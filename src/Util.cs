/*
 * Shared helpers for the search UI and for file scanning. Rich text is rebuilt by flagging every
 * matched character and splitting each formatted part wherever the flag changes, and text and
 * wildcard patterns are compared after NFKC folding and lower-casing. Print-area defined names
 * become inclusive row and column rectangles per sheet index, which IsOutOfPrintArea tests cells
 * against. GetSortedFiles turns a workbook path, a folder or a text list of paths into a
 * de-duplicated list in natural path order, using GetExcelFilesInDirectory for folders and
 * DetectEncoding for the list file. A static token source lets only the latest memory monitor run,
 * and the two comparers order names and paths with embedded numbers by value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using DocumentFormat.OpenXml.Spreadsheet;

namespace KensakuKun
{
    public static class Util
    {
        /// <summary>
        /// TextDecorationCollectionから打消し線と下線の有無を取得するUI共通ヘルパー
        /// </summary>
        public static (bool Strikethrough, bool Underline) GetTextDecorations(this TextDecorationCollection? decorations)
        {
            // Both flags are set independently from every decoration in the collection, and a null
            // collection gives (false, false).
            bool s = false, u = false;
            if (decorations != null)
            {
                foreach (TextDecoration d in decorations)
                {
                    if (d.Location == TextDecorationLocation.Strikethrough) s = true;
                    if (d.Location == TextDecorationLocation.Underline) u = true;
                }
            }
            return (s, u);
        }

        /// <summary>
        /// 分割されたテキストパーツも含めて、文字列全体に対する検索語のマッチ箇所のハイライト（背景色と前景色）を正確に適用し、
        /// フォーマット情報を引き継いだ新しいリッチテキストコレクションを再構築します。
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<TextPart> BuildRichTextParts(
            string? text,
            IEnumerable<TextPart>? originalParts,
            IEnumerable<string>? words,
            CharOption3 opt,
            bool exactMatch,
            System.Windows.Media.Brush defaultHighlightBg,
            System.Windows.Media.Brush defaultForeground,
            bool isForegroundAuto,
            bool isBold,
            bool isItalic,
            bool hasStrikethrough,
            bool hasUnderline)
        {
            // Empty or null text returns an empty collection, even when originalParts has entries.
            System.Collections.ObjectModel.ObservableCollection<TextPart> newParts = new System.Collections.ObjectModel.ObservableCollection<TextPart>();
            if (string.IsNullOrEmpty(text)) return newParts;

            // マッチ範囲をすべて収集
            System.Collections.Generic.List<(int start, int length)> matches = new System.Collections.Generic.List<(int start, int length)>();
            if (words != null)
            {
                // Blank words are skipped. Ranges from all other words are gathered together and
                // may overlap, which the flag array below absorbs.
                foreach (string w in words.Where(w => !string.IsNullOrWhiteSpace(w)))
                {
                    matches.AddRange(SearchEngine.GetMatchRanges(text, w, opt, exactMatch));
                }
            }

            // マッチ箇所がない場合は、元のパーツをそのまま返す
            if (matches.Count == 0)
            {
                // With no match the caller's parts come back in a new collection that holds the
                // same TextPart instances, so no highlight is added.
                if (originalParts != null && originalParts.Any())
                {
                    return new System.Collections.ObjectModel.ObservableCollection<TextPart>(originalParts);
                }
                // With no parts, one part with a transparent background and the given formatting
                // covers the whole text.
                newParts.Add(new TextPart
                {
                    Text = text!,
                    Foreground = defaultForeground,
                    IsForegroundAuto = isForegroundAuto,
                    Background = System.Windows.Media.Brushes.Transparent,
                    IsBold = isBold,
                    IsItalic = isItalic,
                    HasStrikethrough = hasStrikethrough,
                    HasUnderline = hasUnderline
                });
                return newParts;
            }

            // 元のパーツリストを作成
            System.Collections.Generic.List<TextPart> originalPartsList = originalParts != null ? originalParts.ToList() : new System.Collections.Generic.List<TextPart>();
            // The merge loop needs at least one part to split, so a single part with the given
            // formatting is made to cover the whole text.
            if (originalPartsList.Count == 0)
            {
                originalPartsList.Add(new TextPart
                {
                    Text = text!,
                    Foreground = defaultForeground,
                    IsForegroundAuto = isForegroundAuto,
                    Background = System.Windows.Media.Brushes.Transparent,
                    IsBold = isBold,
                    IsItalic = isItalic,
                    HasStrikethrough = hasStrikethrough,
                    HasUnderline = hasUnderline
                });
            }

            // 文字ごとにマッチしているかを記録する配列
            bool[] isMatchFlags = new bool[text.Length];
            // Each range is clipped to 0..text.Length before its characters are flagged. For text
            // "abcdef", a range (2, 3) flags c, d and e.
            foreach ((int start, int length) in matches)
            {
                int end = Math.Min(text.Length, start + length);
                int safeStart = Math.Max(0, start);
                for (int k = safeStart; k < end; k++)
                {
                    isMatchFlags[k] = true;
                }
            }

            // 元のパーツリストを順次走査しながら、フォーマットとマッチ箇所を統合
            int currentGlobalIndex = 0;
            // currentGlobalIndex is the offset of the current part within text, which requires the
            // parts joined together to spell text. Characters past the end of text are dropped by
            // the break below.
            foreach (TextPart? part in originalPartsList)
            {
                // Empty parts are skipped without moving the offset, because they cover no
                // characters.
                if (string.IsNullOrEmpty(part.Text)) continue;

                int localIndex = 0;
                while (localIndex < part.Text.Length)
                {
                    if (currentGlobalIndex + localIndex >= text.Length) break;

                    // マッチ状態が変わるインデックスを探す
                    bool isCurrentMatch = isMatchFlags[currentGlobalIndex + localIndex];
                    // subLength grows while the flag stays the same and both the part and text
                    // continue, so each run ends at a match boundary or at the end of the part.
                    // For part "abcdef" with c to e flagged, the runs are "ab", "cde" and "f".
                    int subLength = 0;
                    while (localIndex + subLength < part.Text.Length &&
                           currentGlobalIndex + localIndex + subLength < text.Length &&
                           isMatchFlags[currentGlobalIndex + localIndex + subLength] == isCurrentMatch)
                    {
                        subLength++;
                    }

                    // Each run keeps its part's own font, colour and style. Only a matched run
                    // swaps its background for the highlight brush.
                    newParts.Add(new TextPart
                    {
                        Text = part.Text.Substring(localIndex, subLength),
                        Foreground = part.Foreground,
                        IsForegroundAuto = part.IsForegroundAuto,
                        Background = isCurrentMatch ? defaultHighlightBg : part.Background,
                        FontName = part.FontName,
                        IsBold = part.IsBold,
                        IsItalic = part.IsItalic,
                        HasStrikethrough = part.HasStrikethrough,
                        HasUnderline = part.HasUnderline,
                        FontSize = part.FontSize
                    });

                    localIndex += subLength;
                }
                // The offset advances by the part's full length, even when the break above cut the
                // part short.
                currentGlobalIndex += part.Text.Length;
            }

            return newParts;
        }

        /// <summary>
        /// UI上の文字列を正規化（全角英数字→半角、大文字を小文字に統一）する
        /// </summary>
        public static string Normalize(string? input)
        {
            // Null or empty input comes back unchanged, so null stays null. Otherwise NFKC folds
            // full-width letters and digits to their ASCII forms before lower-casing, so "ＡＢＣ１"
            // becomes "abc1".
            if (string.IsNullOrEmpty(input)) return input!;
            // 全角数字、アルファベットなどを半角に変換し、大文字を小文字に統一
            return input.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        }

        // UIなどでのワイルドカードマッチ（正規表現への変換）
        public static bool IsMatchWildcard(string text, string wildcardPattern)
        {
            // A null text or null pattern never matches.
            if (text == null || wildcardPattern == null) return false;

            // 全角数字やアルファベットを半角に変換し、大文字を小文字に統一
            string normalizedText = Normalize(text);
            string normalizedPattern = Normalize(wildcardPattern);

            // Both sides are normalized first. The pattern is then escaped so that only * and ?
            // keep a meaning: * becomes .*, ? becomes any one character, and the anchors force a
            // whole-string match. "*.XLSX" becomes ^.*\.xlsx$.
            string pattern = "^" + Regex.Escape(normalizedPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            try
            {
                return Regex.IsMatch(normalizedText, pattern);
            }
            catch (RegexParseException)
            {
                return false;
            }
        }

        /// <summary>
        /// Under a minute, seconds are shown with one decimal, e.g. "43.3 秒". From one minute on,
        /// the text shows whole minutes, two-digit seconds and a truncated tenth, so 125.37 s gives
        /// "2分 05.3 秒".
        /// </summary>
        public static string FormatTime(TimeSpan ts)
        {
            // 1分（60秒）未満の場合
            if (ts.TotalSeconds < 60)
            {
                // 例: 43.3 秒
                return $"{ts.TotalSeconds:F1} 秒";
            }

            // 1分以上の場合
            // 小数点以下1桁で、秒数が10秒未満なら0落ちしない表示にする
            return $"{(int)ts.TotalMinutes}分 {ts.Seconds:D2}.{ts.Milliseconds / 100} 秒";
        }

        /// <summary>
        /// Fills ReplacePath from each item's DirectoryPath with an ordinal, case-sensitive
        /// replacement; an empty search copies the path unchanged and a null replacement removes
        /// the matched text. If the replacement contains a slash, every backslash in the result
        /// becomes a slash, so replacing "D:\data" with "/mnt/data" turns "D:\data\sub" into
        /// "/mnt/data/sub".
        /// </summary>
        public static void ApplyPathReplacement(IEnumerable<SearchResultItem> items, string search, string replace)
        {
            bool useSlash = replace?.Contains('/') ?? false;

            // Each item also gets a new brush for its link, which resets any colour set earlier.
            foreach (SearchResultItem item in items)
            {
                string raw = string.IsNullOrEmpty(search)
                    ? item.DirectoryPath
                    : item.DirectoryPath.Replace(search, replace);

                item.ReplacePath = useSlash ? raw.Replace('\\', '/') : raw;

                // リンク色を既定色に戻す
                item.Link2ForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 99, 193));
            }
        }

        /// <summary>
        /// This wrapper and the next two pass straight to CellAddressUtil, so their results, and
        /// how they handle malformed addresses, come from that class.
        /// </summary>
        public static int GetColumnIndexFromLetter(string? columnLetter)
        {
            return CellAddressUtil.GetColumnIndexFromLetter(columnLetter);
        }

        public static int GetColumnIndexFromAddress(string address)
        {
            return CellAddressUtil.GetColumn0Based(address);
        }

        public static int GetRowIndexFromAddress(string address)
        {
            return CellAddressUtil.GetRow0Based(address);
        }

        /// <summary>印刷範囲からシートインデックスごとの範囲リストを取得（0-basedで行、列）</summary>
        public static Dictionary<int, List<(int StartRow, int EndRow, int StartCol, int EndCol)>> ParsePrintAreas(IEnumerable<DefinedName>? definedNames)
        {
            // The result maps a sheet index to a list of inclusive rectangles; null input gives an
            // empty map.
            Dictionary<int, List<(int StartRow, int EndRow, int StartCol, int EndCol)>> printAreas = new Dictionary<int, List<(int StartRow, int EndRow, int StartCol, int EndCol)>>();
            if (definedNames == null) return printAreas;

            int rangeCount = 0;
            foreach (DefinedName definedName in definedNames)
            {
                // Only the built-in print-area name with a sheet scope counts. Its LocalSheetId is
                // the sheet's position in the workbook.
                if (definedName.Name?.Value == "_xlnm.Print_Area" && definedName.LocalSheetId != null && definedName.LocalSheetId.HasValue)
                {
                    int sheetIdx = (int)definedName.LocalSheetId.Value;
                    // The list is created even when the name's text is empty. IsOutOfPrintArea
                    // treats such an empty list as no print area.
                    if (!printAreas.ContainsKey(sheetIdx))
                    {
                        printAreas[sheetIdx] = new List<(int StartRow, int EndRow, int StartCol, int EndCol)>();
                    }

                    string? text = definedName.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // "Sheet1!$A$1:$G$2,Sheet1!$A$1:$G$50" などを解析
                        string[] rangeArray = text!.Split(',');
                        // Areas are separated by commas. Each piece loses its sheet prefix up to
                        // the first '!', then all $ and quote characters.
                        foreach (string rangeStr_raw in rangeArray)
                        {
                            string rangeStr = rangeStr_raw.Trim();
                            // シート名部分を削除 ("Sheet1!" -> "")
                            int exclamationIdx = rangeStr.IndexOf('!');
                            if (exclamationIdx >= 0)
                            {
                                rangeStr = rangeStr.Substring(exclamationIdx + 1);
                            }
                            rangeStr = rangeStr.Replace("$", "").Replace("'", "");

                            if (rangeStr.Contains(':'))
                            {
                                string[] parts = rangeStr.Split(':');
                                if (parts.Length == 2)
                                {
                                    // With the 0-based helpers, A1:G50 gives rows 0..49 and
                                    // columns 0..6.
                                    int startCol = Util.GetColumnIndexFromAddress(parts[0]);
                                    int startRow = Util.GetRowIndexFromAddress(parts[0]);
                                    int endCol = Util.GetColumnIndexFromAddress(parts[1]);
                                    int endRow = Util.GetRowIndexFromAddress(parts[1]);

                                    // 行全体・列全体などの特殊指定（A:A, 1:1）対応
                                    if (startRow < 0) startRow = 0;
                                    // A negative index marks a missing row or column and widens
                                    // the rectangle to the edge of the sheet. For A:A the rows
                                    // become 0..1048575, and for 1:1 the columns become 0..16383,
                                    // the last 0-based row and column of a worksheet.
                                    if (endRow < 0) endRow = 1048575;
                                    if (startCol < 0) startCol = 0;
                                    if (endCol < 0) endCol = 16383;

                                    // Min and Max put reversed corners in order, so G50:A1 is
                                    // stored the same as A1:G50.
                                    printAreas[sheetIdx].Add((Math.Min(startRow, endRow), Math.Max(startRow, endRow), Math.Min(startCol, endCol), Math.Max(startCol, endCol)));
                                    rangeCount++;
                                }
                            }
                            else
                            {
                                // A single cell is kept only when both its column and its row
                                // parse; otherwise the piece is dropped.
                                int col = Util.GetColumnIndexFromAddress(rangeStr);
                                int row = Util.GetRowIndexFromAddress(rangeStr);
                                if (col >= 0 && row >= 0)
                                {
                                    printAreas[sheetIdx].Add((row, row, col, col));
                                    rangeCount++;
                                }
                            }
                        }
                    }
                }
            }
            return printAreas;
        }

        /// <summary>指定したセルが印刷範囲外かを判定する</summary>
        public static bool IsOutOfPrintArea(int row, int col, Dictionary<int, List<(int StartRow, int EndRow, int StartCol, int EndCol)>>? printAreas, int sheetIdx)
        {
            // With no map, no entry for the sheet or an empty list, the cell is never excluded.
            if (printAreas == null || !printAreas.TryGetValue(sheetIdx, out var ranges) || ranges.Count == 0)
            {
                return false; // 印刷範囲が未設定の場合は除外しない
            }

            foreach (var range in ranges)
            {
                int startRow = range.StartRow;
                int endRow = range.EndRow;
                int startCol = range.StartCol;
                int endCol = range.EndCol;

                // Bounds are inclusive. One containing rectangle is enough to keep the cell, and
                // true is returned only when every rectangle misses it.
                if (row >= startRow && row <= endRow && col >= startCol && col <= endCol)
                {
                    return false; // いずれかの印刷範囲内
                }
            }
            return true; // すべての印刷範囲外
        }

        // 対象フォルダの配下を最上階層のファイルから順に辿る
        public static List<string> GetSortedFiles(string root, Action? onUpdatedFound, System.Collections.Concurrent.ConcurrentDictionary<string, long> processedFiles, Action<string, System.Windows.Media.Brush, string>? onLogRequested, System.Threading.CancellationToken ct = default)
        {
            System.Collections.Generic.List<string> allFiles = new System.Collections.Generic.List<string>();
            try
            {
                if (ct.IsCancellationRequested) return allFiles;
                // Quotes and spaces around a pasted path are trimmed before the existence checks.
                root = root.Trim('"', ' ');

                if (File.Exists(root))
                {
                    if (IsExcelFile(root))
                    {
                        FileInfo fi = new FileInfo(root);
                        // onUpdatedFound fires once for each file that is missing from
                        // processedFiles or whose last-write ticks differ from the stored value,
                        // so it may fire many times in one call.
                        if (!processedFiles.TryGetValue(root, out long ticks) || ticks != fi.LastWriteTime.Ticks)
                            onUpdatedFound?.Invoke();
                        allFiles.Add(root);
                    }
                    else
                    {
                        // テキストファイルとして読み取りを試みる
                        string basePath = Path.GetDirectoryName(root) ?? "";
                        // Any existing file that is not .xlsx or .xlsm is read as a list of
                        // targets, one per line. Registering the code-page provider makes
                        // shift_jis available to DetectEncoding, since .NET does not include
                        // code-page encodings by default.
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        Encoding encoding = DetectEncoding(root);
                        string[] lines = File.ReadAllLines(root, encoding);
                        int validLinesCount = 0;
                        System.Collections.Generic.List<string> failedPaths = new System.Collections.Generic.List<string>();
                        System.Collections.Generic.List<string> fileReadTargets = new System.Collections.Generic.List<string>();
                        System.Collections.Generic.List<string> folderReadTargets = new System.Collections.Generic.List<string>();

                        foreach (string lineRaw in lines)
                        {
                            if (ct.IsCancellationRequested) break;
                            // Quotes, spaces and tabs are trimmed. Blank lines and lines starting
                            // with # are skipped and are not counted.
                            string target = lineRaw.Trim('"', ' ', '\t');
                            if (string.IsNullOrEmpty(target) || target.StartsWith('#')) continue;
                            validLinesCount++;

                            // Relative entries are resolved against the folder of the list file.
                            if (!Path.IsPathRooted(target) && !string.IsNullOrEmpty(basePath))
                            {
                                target = Path.GetFullPath(Path.Combine(basePath, target));
                            }

                            // An existing file that is not a workbook counts as a valid line, but
                            // it is neither collected nor reported as missing.
                            if (File.Exists(target))
                            {
                                if (IsExcelFile(target))
                                {
                                    fileReadTargets.Add(target);
                                }
                            }
                            else if (Directory.Exists(target))
                            {
                                folderReadTargets.Add(target);
                            }
                            else
                            {
                                failedPaths.Add(target);
                            }
                        }

                        if (failedPaths.Count > 0)
                        {
                            foreach (string path in failedPaths)
                            {
                                FileLogger.Log("[WARN] パス一覧テキスト内の対象が見つかりません: " + path);
                                if (onLogRequested != null)
                                {
                                    onLogRequested("[WARN] 対象が見つかりません: " + path, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 100, 0)), path);
                                }
                            }

                            // successCount therefore includes the non-workbook lines that were
                            // skipped without notice.
                            int successCount = validLinesCount - failedPaths.Count;
                            bool continueProcess = false;
                            // The confirmation dialog runs on the UI thread through the dispatcher
                            // and blocks this call until the user answers. Answering No returns
                            // the list, which is still empty at this point.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageBoxResult result = KensakuKun.MessageDialog.Show(System.Windows.Application.Current.MainWindow, $"{successCount} / {validLinesCount} 行の読取りに成功しました。\n対象がなかった行があります。続けますか？", "確認", KensakuKun.MessageDialog.MessageType.YesNo);
                                continueProcess = result == MessageBoxResult.Yes;
                            });

                            if (!continueProcess) return allFiles;
                        }

                        // Files from the list are added before folder results, but the final sort
                        // reorders everything.
                        foreach (string fileTarget in fileReadTargets)
                        {
                            if (ct.IsCancellationRequested) break;
                            FileInfo fi = new FileInfo(fileTarget);
                            if (!processedFiles.TryGetValue(fileTarget, out long ticks) || ticks != fi.LastWriteTime.Ticks)
                                onUpdatedFound?.Invoke();
                            allFiles.Add(fileTarget);
                        }

                        foreach (string folderTarget in folderReadTargets)
                        {
                            if (ct.IsCancellationRequested) break;
                            allFiles.AddRange(GetExcelFilesInDirectory(folderTarget, onUpdatedFound, processedFiles, ct));
                        }
                    }
                }
                else if (Directory.Exists(root))
                {
                    allFiles.AddRange(GetExcelFilesInDirectory(root, onUpdatedFound, processedFiles, ct));
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported through the callback, and whatever was gathered so far
                // is still returned, sorted.
                onLogRequested?.Invoke($"[ERROR] [Util] GetSortedFiles Error ({root}): {ex.Message}", System.Windows.Media.Brushes.Red, root);
            }

            // Distinct is case-sensitive, so paths that differ only in letter case both stay in
            // the list before NaturalPathComparer orders them.
            return allFiles.Distinct().OrderBy(f => f, NaturalPathComparer.Default).ToList();
        }

        public static Encoding DetectEncoding(string filePath)
        {
            try
            {
                byte[] bom = new byte[4];
                int bytesRead = 0;
                using (System.IO.FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    bytesRead = file.Read(bom, 0, 4);
                }

                // Byte order marks for UTF-8, UTF-16 little-endian and UTF-16 big-endian are
                // checked first.
                if (bytesRead >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return Encoding.UTF8;
                if (bytesRead >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
                if (bytesRead >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;

                // Without a byte order mark, the whole file is loaded and validated. Pure ASCII or
                // valid UTF-8 gives UTF-8, and anything else gives Shift_JIS.
                Encoding sjisEncoding = Encoding.GetEncoding("shift_jis");
                byte[] contentBytes = File.ReadAllBytes(filePath);
                if (IsUtf8(contentBytes))
                {
                    return Encoding.UTF8;
                }

                return sjisEncoding;
            }
            catch
            {
                // Any failure, including an unreadable file or an unavailable shift_jis encoding,
                // falls back to UTF-8.
                return Encoding.UTF8;
            }
        }

        public static bool IsUtf8(byte[] data)
        {
            // Walks the bytes as UTF-8 sequences: a lead byte in C2–DF, E0–EF or F0–F4 must be
            // followed by 1, 2 or 3 bytes of the form 10xxxxxx. A lead byte in 80–C1 or F5–FF
            // fails, and so does a sequence cut off at the end. Shift_JIS "あ" (82 A0) fails at
            // once, while UTF-8 "あ" (E3 81 82) passes. An empty array counts as valid.
            int i = 0;
            while (i < data.Length)
            {
                byte b = data[i];
                if (b <= 0x7F)
                {
                    i++;
                }
                else if (b >= 0xC2 && b <= 0xDF)
                {
                    if (i + 1 >= data.Length || (data[i + 1] & 0xC0) != 0x80) return false;
                    i += 2;
                }
                else if (b >= 0xE0 && b <= 0xEF)
                {
                    if (i + 2 >= data.Length || (data[i + 1] & 0xC0) != 0x80 || (data[i + 2] & 0xC0) != 0x80) return false;
                    i += 3;
                }
                else if (b >= 0xF0 && b <= 0xF4)
                {
                    if (i + 3 >= data.Length || (data[i + 1] & 0xC0) != 0x80 || (data[i + 2] & 0xC0) != 0x80 || (data[i + 3] & 0xC0) != 0x80) return false;
                    i += 4;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Excelファイルかどうかをサフィックスだけで判定（ファイルシステムの再帰をしない）
        /// </summary>
        public static bool IsExcelFile(string f)
        {
            // Only .xlsx and .xlsm match, ignoring case; .xls and all other extensions are not
            // collected.
            return f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                   f.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 特定のディレクトリ内のExcelファイルを軽量に列挙する
        /// </summary>
        public static System.Collections.Generic.List<string> GetExcelFilesInDirectory(string dir, Action? onUpdatedFound, System.Collections.Concurrent.ConcurrentDictionary<string, long> processedFiles, System.Threading.CancellationToken ct = default)
        {
            System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
            try
            {
                // Excluded folder names come from configuration, split on commas, spaces and tabs.
                // They are compared with each subfolder's own name, ignoring case, at any depth.
                // The starting folder itself is never checked against them or for the hidden
                // attribute.
                string[] excludeSplit = (ConfigLoader.System.ExcludeDirectories ?? "").Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var excludeSet = new System.Collections.Generic.HashSet<string>(excludeSplit, StringComparer.OrdinalIgnoreCase);

                System.Collections.Generic.Stack<string> stack = new System.Collections.Generic.Stack<string>();
                // An explicit stack takes the place of recursion, so deep trees cannot overflow
                // the call stack. Because the last folder pushed is popped first, the output is
                // depth-first and unsorted; GetSortedFiles sorts it afterwards.
                stack.Push(dir);

                // 再帰をしないため、EnumerateFilesはトラップすらしない（超軽量）
                EnumerationOptions opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, ReturnSpecialDirectories = false };

                while (stack.Count > 0)
                {
                    // Cancellation stops the walk, and the files found so far are returned.
                    if (ct.IsCancellationRequested) break;
                    string currentDir = stack.Pop();

                    // 現在のディレクトリ内のファイル
                    try
                    {
                        // Files and subfolders are listed in separate try blocks, so a failure
                        // listing one still lets the other run. Access denial is ignored without a
                        // log entry, and other errors are logged.
                        foreach (string f in Directory.EnumerateFiles(currentDir, "*.*", opts))
                        {
                            if (ct.IsCancellationRequested) break;

                            if (IsExcelFile(f))
                            {
                                FileInfo fi = new FileInfo(f);
                                string fileName = fi.Name;
                                FileAttributes attr = fi.Attributes;

                                // Names starting with ~$ are skipped, and so are hidden files.
                                if (!fileName.StartsWith("~$") && (attr & FileAttributes.Hidden) != FileAttributes.Hidden)
                                {
                                    if (!processedFiles.TryGetValue(f, out long ticks) || ticks != fi.LastWriteTime.Ticks)
                                        onUpdatedFound?.Invoke();
                                    result.Add(f);
                                }
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (Exception ex) { FileLogger.Log($"[Util] EnumerateFiles Error ({currentDir}): {ex.Message}"); }

                    // 現在のディレクトリ内のサブディレクトリ
                    try
                    {
                        foreach (string subdir in Directory.EnumerateDirectories(currentDir, "*", opts))
                        {
                            if (ct.IsCancellationRequested) break;

                            DirectoryInfo di = new DirectoryInfo(subdir);
                            FileAttributes attr = di.Attributes;

                            // Hidden subfolders and excluded names are never pushed, so nothing
                            // beneath them is scanned.
                            if ((attr & FileAttributes.Hidden) != FileAttributes.Hidden && !excludeSet.Contains(di.Name))
                            {
                                stack.Push(subdir);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (Exception ex) { FileLogger.Log($"[Util] EnumerateDirectories Error ({currentDir}): {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[Util] GetExcelFilesInDirectory Error ({dir}): {ex.Message}");
            }

            return result;
        }

        // メモリ監視用の外部タスク（独立した非同期タイマーで定期更新を行う）
        private static System.Threading.CancellationTokenSource? _memoryMonitorCts;

        /// <summary>
        /// Only one monitor runs at a time. Each call cancels the previous call's token through the
        /// shared static field, and the older loop then ends quietly through the caught
        /// OperationCanceledException.
        /// </summary>
        public static async System.Threading.Tasks.Task MonitorMemoryAsync(TimeSpan interval, int maxTicks, System.Func<bool> shouldCancelEarly, System.Action<long> onMemoryChanged)
        {
            // 稼働中の他の監視があれば停止して、重複動作を防ぐ
            _memoryMonitorCts?.Cancel();
            _memoryMonitorCts = new System.Threading.CancellationTokenSource();
            var token = _memoryMonitorCts.Token;

            try
            {
                using var timer = new System.Threading.PeriodicTimer(interval);
                long lastMem = -1;
                // The loop runs at most maxTicks ticks and stops early when shouldCancelEarly
                // returns true after a tick. lastMem starts at -1, so the first reading is always
                // reported and later readings only when the MiB value changes.
                for (int tick = 0; tick < maxTicks; tick++)
                {
                    await timer.WaitForNextTickAsync(token);
                    if (shouldCancelEarly()) break;

                    using System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                    // Integer division truncates, so 104,857,600 bytes gives 100.
                    long mem = proc.WorkingSet64 / 1024 / 1024;

                    if (mem != lastMem)
                    {
                        lastMem = mem;
                        onMemoryChanged(mem);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    public class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Default = new NaturalStringComparer();

        public int Compare(string? x, string? y)
        {
            // Equal strings, including two nulls, return 0, and null sorts before any string.
            if (x == y) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // Digit runs found at the same point in both strings are compared as numbers:
                // fewer significant digits first, then digit by digit, so "file2" comes before
                // "file10". Equal values with more leading zeros come first, so "007" sorts before
                // "7".
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    string xNum = GetDigitChunk(x, ref i);
                    string yNum = GetDigitChunk(y, ref j);

                    string xTrim = xNum.TrimStart('0');
                    string yTrim = yNum.TrimStart('0');

                    if (xTrim.Length != yTrim.Length) return xTrim.Length.CompareTo(yTrim.Length);

                    int cmp = xTrim.CompareTo(yTrim);
                    if (cmp != 0) return cmp;

                    if (xNum.Length != yNum.Length) return yNum.Length.CompareTo(xNum.Length);
                }
                else
                {
                    string xStr = GetNonDigitChunk(x, ref i);
                    string yStr = GetNonDigitChunk(y, ref j);

                    // When only one side is at a digit, its empty non-digit chunk sorts first, so
                    // "1a" comes before "a". Other chunks compare ordinally ignoring case, so "A"
                    // and "a" tie.
                    int cmp = string.Compare(xStr, yStr, StringComparison.OrdinalIgnoreCase);
                    if (cmp != 0) return cmp;
                }
            }
            // When one side runs out, the shorter string comes first, so "a" sorts before "a1".
            // Strings that tie on every chunk and on length return 0 even if their case differs.
            return x.Length.CompareTo(y.Length);
        }

        private static string GetDigitChunk(string s, ref int index)
        {
            // Moves the caller's index past the run it returns, so the next call starts at the
            // following chunk.
            int start = index;
            while (index < s.Length && char.IsDigit(s[index])) index++;
            return s.Substring(start, index - start);
        }

        private static string GetNonDigitChunk(string s, ref int index)
        {
            int start = index;
            while (index < s.Length && !char.IsDigit(s[index])) index++;
            return s.Substring(start, index - start);
        }
    }

    public class NaturalPathComparer : IComparer<string>
    {
        public static readonly NaturalPathComparer Default = new NaturalPathComparer();

        public int Compare(string? x, string? y)
        {
            if (x == y) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            // Paths are split on both the platform's directory separator and its alternate
            // separator, then compared segment by segment with NaturalStringComparer, so
            // "d\file2.xlsx" sorts before "d\file10.xlsx".
            string[] xParts = x.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string[] yParts = y.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            int minLen = System.Math.Min(xParts.Length, yParts.Length);
            for(int i = 0; i < minLen; i++)
            {
                int cmp = NaturalStringComparer.Default.Compare(xParts[i], yParts[i]);
                if (cmp != 0) return cmp;
            }
            // The first differing segment decides, so "d\b\y.xlsx" sorts before "d\x.xlsx". The
            // segment count matters only when one path's segments are a prefix of the other's, and
            // then the shorter path comes first.
            return xParts.Length.CompareTo(yParts.Length);
        }
    }
}
