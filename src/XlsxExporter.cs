/*
 * Exports a list of search results to a workbook that is built from a template embedded as a WPF
 * resource. ExecuteExportFlowAsync runs on the UI thread. It asks for confirmation, builds a file
 * path in a temp folder and removes old exports, then shows a cancellable overlay and runs Export
 * on the thread pool with throttled progress, and finally opens the finished file. Export groups
 * the items by source file and writes one or more rows per item. When expansion offsets are set,
 * it also reads neighbouring cells from the source workbook and copies them into the detail
 * columns. ApplyCellValueAndStyle copies one item's value, comment and formatting into one cell.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml.Packaging;
using ClosedXML.Excel;

namespace KensakuKun
{
    public static class XlsxExporter
    {
        /// <summary>
        /// Parsed colours keyed by the raw colour string, so each string is parsed at most once.
        /// The concurrent dictionary lets threads share the cache without locking. A string is
        /// cached only when it parses successfully.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, XLColor>
            _colorCache = new System.Collections.Concurrent.ConcurrentDictionary<string, XLColor>();
        /// <summary>
        /// Parsed fill-pattern values keyed by the raw pattern name. As with the colour cache, only
        /// successful parses are stored.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, XLFillPatternValues>
            _ptCache = new System.Collections.Concurrent.ConcurrentDictionary<string, XLFillPatternValues>();
        /// <summary>
        /// Null, empty and "Transparent" return NoColor before the cache is touched. A string that
        /// FromHtml rejects also yields NoColor but is not cached, so it is parsed again on every
        /// call.
        /// </summary>
        private static XLColor ParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex) || hex == "Transparent") return XLColor.NoColor;
            if (_colorCache.TryGetValue(hex, out XLColor? cached)) return cached;
            try
            {
                XLColor color = XLColor.FromHtml(hex);
                _colorCache[hex] = color;
                return color;
            }
            catch { return XLColor.NoColor; }
        }

        /// <summary>
        /// Matches the pattern name against XLFillPatternValues ignoring case, so "darkgray" and
        /// "DarkGray" give the same value but are cached under separate keys. Unknown names fall
        /// back to None without caching.
        /// </summary>
        private static XLFillPatternValues ParsePattern(string? pt)
        {
            if (string.IsNullOrEmpty(pt) || pt == "None") return XLFillPatternValues.None;
            if (_ptCache.TryGetValue(pt, out XLFillPatternValues val)) return val;
            if (Enum.TryParse<XLFillPatternValues>(pt, true, out XLFillPatternValues parsed))
            { _ptCache[pt] = parsed; return parsed; }
            return XLFillPatternValues.None;
        }

        /// <summary>
        /// Builds a string key that tells apart the three ways an XLColor can be defined: theme
        /// colour plus tint, explicit ARGB, or palette index. Explicit red, for example, becomes
        /// "C_-65536", because ToArgb of 0xFFFF0000 is negative as an int. A null colour gives "N"
        /// and any other colour type gives "None".
        /// </summary>
        private static string GetColorKey(XLColor c)
        {
            if (c == null) return "N";
            if (c.ColorType == XLColorType.Theme) return $"T_{c.ThemeColor}_{c.ThemeTint}";
            if (c.ColorType == XLColorType.Color) return $"C_{c.Color.ToArgb()}";
            if (c.ColorType == XLColorType.Indexed) return $"I_{c.Indexed}";
            return "None";
        }

        /// <summary>
        /// Drives one export from the UI thread. The range tuple holds signed row and column
        /// offsets around each hit cell; for example top -1, bottom 1, left 0, right 2 means one
        /// row above and below and two columns to the right. isMissingZero makes the user confirm
        /// before anything is written.
        /// </summary>
        public static async System.Threading.Tasks.Task ExecuteExportFlowAsync(
            MainViewModel vm,
            List<SearchResultItem> items,
            List<string> headers,
            (int top, int bottom, int left, int right) range,
            bool isMissingZero)
        {
            // This only informs the user and the export still goes ahead. The template that Export
            // picks and whether links are written both come from LicenseHelper.
            if (LicenseHelper.IsTrialExpired(null))
            {
                MessageDialog.Show(null,
                    "試用期間が終了しています。\n出力されるExcelファイルのリンクが無効化され、背景が設定されます。\n製品版ライセンスのご登録をご検討ください",
                    "試用期間終了", MessageDialog.MessageType.Ok, false);
            }

            // Returning here happens before the temp folder, the file or the overlay is touched,
            // so declining leaves no side effects.
            if (isMissingZero && MessageDialog.Show(null,
                "「セルの値」が範囲外に指定されています。\n出力しますか？",
                "確認", MessageDialog.MessageType.YesNo, false) != MessageBoxResult.Yes)
            {
                return;
            }

            // Builds the file-name stem from the last search filter: each non-empty line becomes
            // one comma-separated word, and the wildcard characters *, ~ and ? become underscores.
            // For example "ab*\ncd" gives "ab_,cd".
            var safeWords = string.Join(",",
                vm.LastSearchedCellMatchFilter.Split(new[] { "\r\n", "\n", "\r" },
                StringSplitOptions.RemoveEmptyEntries))
                .Replace("*", "_").Replace("~", "_").Replace("?", "_");
            // Splitting on the invalid file-name characters and joining with "_" replaces each
            // such character with an underscore. A blank result falls back to the fixed default
            // name.
            string baseFileName = string.IsNullOrWhiteSpace(safeWords)
                ? "検索結果"
                : string.Join("_", safeWords.Split(Path.GetInvalidFileNameChars()));
            // The stem is cut to 20 characters, so long filters still give a short path.
            if (baseFileName.Length > 20) baseFileName = baseFileName.Substring(0, 20);

            // Exports go to a per-user folder under local application data instead of a folder the
            // user picks.
            var tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Kensaku-kun", "TempExports");

            // Removes earlier exports whose creation time is more than one day old. Every error in
            // this cleanup, including a failure to create the folder, is swallowed so that it
            // never stops the export.
            try
            {
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                foreach (var file in Directory.GetFiles(tempDir, "*.xlsx"))
                {
                    if ((DateTime.Now - File.GetCreationTime(file)).TotalDays > 1.0)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { }

            // If the name is taken, the loop tries to open the existing file exclusively. Success
            // means no other process holds it, so the loop breaks and the file is overwritten. A
            // failure moves on to "… (1).xlsx", then "(2)", and so on until a free or unlocked
            // name is found.
            string targetPath = Path.Combine(tempDir, $"Kensaku-kun_{baseFileName}.xlsx");
            int countCopy = 1;
            while (File.Exists(targetPath))
            {
                try
                {
                    using (File.Open(targetPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) break;
                }
                catch
                {
                    targetPath = Path.Combine(tempDir, $"Kensaku-kun_{baseFileName} ({countCopy}).xlsx");
                    countCopy++;
                }
            }

            // The status texts are saved here and restored in the finally block, whatever way the
            // export ends.
            string originalStatus = vm.StatusText;
            string originalOverlaySub = vm.OverlaySubText;
            vm.OverlaySubText = "";

            // The overlay's cancel callback only sets this token. Export polls it and returns
            // without saving.
            var exportCts = new System.Threading.CancellationTokenSource();
            var loadingOverlay = new LoadingOverlayWindow(() => exportCts.Cancel());
            loadingOverlay.UpdateProgressText("Excel 出力中...");
            loadingOverlay.ShowOverlay();
            // Awaiting a short delay hands control back to the dispatcher, so the overlay can be
            // shown before the blocking work starts.
            await System.Threading.Tasks.Task.Delay(50);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                vm.IsSearching = true;
                vm.DownloadButtonText = "Excel出力中…";
                // This value is captured by the progress lambda and read and written only from the
                // worker thread that runs Export.
                long lastUpdate = Environment.TickCount64;

                // Export is synchronous and runs on the thread pool. Its progress callback runs on
                // that worker, so the overlay text is posted to the dispatcher at Background
                // priority. Updates are throttled to one every 100 ms, but the final processed ==
                // total call always gets through, so the last count is shown.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Export(items, vm, targetPath,
                        range.top, range.bottom, range.left, range.right,
                        headers, (processed, total) =>
                        {
                            long currentTick = Environment.TickCount64;
                            if (currentTick - lastUpdate > 100 || processed == total)
                            {
                                lastUpdate = currentTick;
                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    loadingOverlay.UpdateProgressText($"Excel 出力中...\n{processed:N0} / {total:N0} 件");
                                }, System.Windows.Threading.DispatcherPriority.Background);
                            }
                        }, exportCts.Token);
                });

                // Export returns normally on cancellation rather than throwing, so the token is
                // checked here. Any file at the target path is then deleted and the file is not
                // opened.
                if (exportCts.Token.IsCancellationRequested)
                {
                    sw.Stop();
                    ExcelParser.Log("[WARN] Excel出力をキャンセルしました", ExcelParser.WarnBrush);
                    try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
                    return;
                }

                sw.Stop();
                ExcelParser.Log(
                    $"[INFO] Excel出力が完了しました（{items.Count:N0} 件, {Util.FormatTime(sw.Elapsed)}）",
                    System.Windows.Media.Brushes.Blue);

                // The file is opened only after a full export that was not cancelled.
                await ExcelOpener.OpenExportedFileAsync(targetPath);
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation that shows up as an exception from inside the export, with
                // the same cleanup as the token check above.
                ExcelParser.Log("[WARN] Excel出力をキャンセルしました", ExcelParser.WarnBrush);
                try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
            }
            catch (Exception ex)
            {
                // Any other failure is reported in a dialog with the exception message. The target
                // file is left as it is.
                MessageDialog.Show(null, "出力に失敗しました。\n" + ex.Message,
                    "エラー", MessageDialog.MessageType.Ok, true);
            }
            finally
            {
                // Runs on every exit path, including the early return after cancellation, so the
                // overlay never stays open and the view model's busy state is always cleared.
                loadingOverlay.CloseOverlay();
                vm.IsSearching = false;
                vm.DownloadButtonText = "Excel出力 (F9)";
                vm.StatusText = originalStatus;
                vm.OverlaySubText = originalOverlaySub;
            }
        }

        /// <summary>
        /// Writes the workbook synchronously. Columns 1–13 hold fixed item fields, column 14 holds
        /// the hit cell's value and style, and columns from 15 on hold one detail column per
        /// horizontal offset. After all rows are written, unselected columns are deleted and
        /// widths, borders and greying are fixed using the shifted column indexes. Cancellation
        /// returns before SaveAs, so no file is written.
        /// </summary>
        public static void Export(
            List<SearchResultItem> items,
            MainViewModel vm,
            string outputPath,
            int expTop, int expBottom, int expLeft, int expRight,
            List<string> activeHeaders,
            Action<int, int>? progressCallback = null,
            System.Threading.CancellationToken ct = default)
        {
            // The template is loaded from the application's pack resources. If the resource is
            // missing, an exception is thrown before any workbook is created.
            string templateName = LicenseHelper.GetExcelTemplateName(null);
            System.Windows.Resources.StreamResourceInfo? templateStream = System.Windows.Application.GetResourceStream(
                new System.Uri($"pack://application:,,,/MyResources/Templates/{templateName}", System.UriKind.Absolute));

            if (templateStream == null) throw new Exception($"テンプレート {templateName} が見つかりません。");
            using (var wb = new XLWorkbook(templateStream.Stream))
            {
                // Only the template's first worksheet is used.
                var ws = wb.Worksheets.First();

                var originalWords = vm.LastSearchedCellMatchFilter
                    .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                string joined = string.Join(",", originalWords);
                ws.Name = "検索結果";
                // The page header lists the searched words, capped at 200 characters: 197
                // characters plus "..." gives exactly 200.
                string headerText = $"対象ワード: {joined}";
                if (headerText.Length > 200) headerText = headerText.Substring(0, 197) + "...";
                ws.PageSetup.Header.Left.AddText(headerText);

                // Data starts on the row after the last row the template uses. If the template has
                // no used rows, data starts on row 2, leaving row 1 for headers.
                int currentRow = ws.LastRowUsed()?.RowNumber() + 1 ?? 2;
                // Column 15 is the template's first detail column. Its header cell is the style
                // source for every inserted detail column.
                int startDetailCol = 15;
                bool isFixed = vm.IsRowHeightFixed;
                // Horizontal expansion means left or right is non-zero, and vertical ("around")
                // expansion means top or bottom is non-zero. aroundCount is right − left + 1; for
                // example left −2 and right 1 give 4 detail columns. With only vertical offsets,
                // left = right = 0, so aroundCount is 1.
                bool isHorizontalExpandEnabled = expLeft != 0 || expRight != 0;
                bool isAroundEnabled = expTop != 0 || expBottom != 0;
                bool isExpandEnabled = isHorizontalExpandEnabled || isAroundEnabled;
                int aroundCount = (isExpandEnabled) ? (expRight - expLeft + 1) : 0;

                if (!isExpandEnabled)
                {
                    // Without expansion the detail column is removed, so column 14 becomes the
                    // last data column.
                    ws.Column(startDetailCol).Delete();
                }
                else
                {
                    IXLCell templateHeaderCell = ws.Cell(1, startDetailCol);
                    if (aroundCount > 1)
                    {
                        // Columns are inserted after the template column so the block grows to
                        // aroundCount columns, and the template cell stays first.
                        ws.Column(startDetailCol).InsertColumnsAfter(aroundCount - 1);
                    }
                    for (int i = 0; i < aroundCount; i++)
                    {
                        var col = ws.Cell(1, startDetailCol + i);
                        col.Style = templateHeaderCell.Style;
                        // Labels count outward from the hit column. Negative offsets give
                        // ▲|delta|, the hit column is △1, and positive offsets give △(delta+1).
                        // With left −2 and right 1 the headers read ▲2, ▲1, △1, △2.
                        int delta = expLeft + i;
                        if (delta < 0) col.Value = $"▲{Math.Abs(delta)}";
                        else if (delta == 0) col.Value = "△1";
                        else col.Value = $"△{delta + 1}";
                        col.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                        col.Style.Alignment.WrapText = true;
                        col.Style.Font.FontSize = 6;
                        // The borders between neighbouring detail headers are cleared so the block
                        // reads as one header. Only the first cell keeps a thin left border.
                        if (i > 0)
                        {
                            col.Style.Border.LeftBorder = XLBorderStyleValues.None;
                            ws.Cell(1, startDetailCol + i - 1).Style.Border.RightBorder = XLBorderStyleValues.None;
                        }
                        else { col.Style.Border.LeftBorder = XLBorderStyleValues.Thin; }
                    }
                }

                // Widths are collected per output column while writing and resolved after the
                // loop. autoWidthColumns holds source column widths and fallbackWidthColumns holds
                // written text lengths, which are used only when no source width was sampled.
                var autoWidthColumns = new Dictionary<int, List<double>>();
                var fallbackWidthColumns = new Dictionary<int, List<int>>();

                // GroupBy keeps the order in which each path first appears, and all items of one
                // file become adjacent. The source workbook is then opened once per file instead
                // of once per item.
                var groupedItems = items.GroupBy(x => x.FullPath).ToList();
                // Counts and records links that are written as plain text because their target is
                // too long for a formula string. These are logged after the loop.
                int pathLengthFailedCount = 0;
                string firstUnlinkedFileName = "";
                var skippedPaths = new HashSet<string>();
                int totalItemsCount = items.Count;
                int processedCount = 0;

                // Each *Span list stores runs of consecutive output rows that share a property, so
                // the property can be applied with one range call after the loop. A start value of
                // −1 means no run is open. A run is closed when the property changes, and any run
                // still open is closed after the last file.
                var rowHeightSpans = new List<(int Start, int End, double Height)>();
                double rowSpanHeight = -1.0;
                int rowSpanStart = -1;

                // Runs of rows that share the same sheet-tab background and foreground colours.
                // These colours are later applied to column 10.
                var annotSpans = new List<(int Start, int End, XLColor Bg, XLColor Fg)>();
                XLColor? annotSpanBg = null;
                XLColor? annotSpanFg = null;
                int annotSpanStart = -1;

                // Runs of rows that are not the first row of an item's vertical block. Horizontal
                // borders inside these runs are removed later so each block looks joined.
                var bgSpans = new List<(int Start, int End)>();
                int bgSpanStart = -1;

                // File spans cover every row of a file after its first row, and sheet spans cover
                // every row of a sheet after its first row. Both are greyed later so repeated path
                // and sheet values fade.
                var filePlaceholderSpans = new List<(int Start, int End)>();
                var placeholderSpans = new List<(int Start, int End)>();

                foreach (var fileGroup in groupedItems)
                {
                    // Checked before any source file is opened for this group, so returning here
                    // leaves nothing open.
                    if (ct.IsCancellationRequested) return;
                    string filePath = fileGroup.Key;

                    // These handles are opened only when expansion is on. They stay null when
                    // expansion is off or when opening the file fails.
                    XLWorkbook? srcWorkbook = null;
                    SpreadsheetDocument? srcDoc = null;
                    FileStream? fs = null;

                    List<DocumentFormat.OpenXml.Spreadsheet.Fill>? stylesheetFills = null;
                    List<DocumentFormat.OpenXml.Spreadsheet.CellFormat>? stylesheetCellFormats = null;
                    DocumentFormat.OpenXml.Spreadsheet.SharedStringTable? srcSharedStringTable = null;

                    // Sheet name → worksheet part for OpenXML access, plus per-sheet caches of
                    // source row heights and column widths. The caches are rebuilt for each file
                    // and avoid asking ClosedXML for the same row or column twice.
                    var worksheetParts = new Dictionary<string, WorksheetPart>();
                    var sheetRowHeightsCache = new Dictionary<string, Dictionary<int, double>>();
                    var sheetColumnWidthsCache = new Dictionary<string, Dictionary<int, double>>();

                    if (isExpandEnabled)
                    {
                        try
                        {
                            if (File.Exists(filePath))
                            {
                                // The source is read two ways. ClosedXML loads a byte copy, so it
                                // holds no handle on the file. The OpenXML SDK opens a read-only
                                // stream with FileShare.ReadWrite, so a file another process has
                                // open for writing can still be read. Any failure is swallowed,
                                // and the export continues with whatever was opened.
                                byte[] fileBytes = File.ReadAllBytes(filePath);
                                srcWorkbook = new XLWorkbook(new MemoryStream(fileBytes));
                                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                srcDoc = SpreadsheetDocument.Open(fs, false);
                                var workbookPart = srcDoc?.WorkbookPart;
                                if (workbookPart != null)
                                {
                                    var stylesheet = workbookPart.WorkbookStylesPart?.Stylesheet;
                                    // The fills and cell formats are materialised as lists, so the
                                    // style loader can look them up by index.
                                    stylesheetFills = stylesheet?.Fills?.Elements<DocumentFormat.OpenXml.Spreadsheet.Fill>().ToList();
                                    stylesheetCellFormats = stylesheet?.CellFormats?.Elements<DocumentFormat.OpenXml.Spreadsheet.CellFormat>().ToList();
                                    if (workbookPart.Workbook != null)
                                    {
                                        // Sheet names are resolved to worksheet parts through each
                                        // sheet's relationship id. Entries with a missing name or
                                        // id, or whose part is not a worksheet, are skipped.
                                        foreach (var s in workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
                                        {
                                            if (s.Name != null && s.Name.Value != null && s.Id != null && s.Id.Value != null)
                                            {
                                                var idPart = workbookPart.Parts.FirstOrDefault(p => p.RelationshipId == s.Id.Value);
                                                if (idPart.OpenXmlPart is WorksheetPart targetWsPart)
                                                    worksheetParts[s.Name.Value] = targetWsPart;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // The workbook already parsed during the search is a second source of
                    // neighbour values. It is used only when the ClosedXML view of the sheet is
                    // unavailable.
                    var cachedW = isExpandEnabled ? ExcelParser.GetCachedWorkbook(filePath) : null;

                    // This first pass lists every source address that will be read, per sheet, so
                    // style indexes can be resolved in one batch and the cell map below stays
                    // small. For example, a hit at B5 with top −1, bottom 1, left 0, right 1
                    // collects B4, C4, B5, C5, B6, C6. Items whose address does not parse to a
                    // positive row and column add nothing.
                    var neededAbsoluteCellsDict = new Dictionary<string, HashSet<string>>();
                    Dictionary<string, Dictionary<string, int>>? batchSrcStyleMap = null;
                    if (isExpandEnabled)
                    {
                        foreach (var item in fileGroup)
                        {
                            CellAddressUtil.Parse1Based(item.CleanCellAddress, out int itemRow, out int itemCol);

                            if (itemRow >= 1 && itemCol >= 1)
                            {
                                if (!neededAbsoluteCellsDict.ContainsKey(item.SheetName))
                                    neededAbsoluteCellsDict[item.SheetName] = new HashSet<string>();

                                int verticalTopOffset = expTop;
                                int verticalBottomOffset = expBottom;

                                // With only vertical expansion, the hit column is collected on
                                // each row of the block. With horizontal expansion, every offset
                                // column is collected on each row, and the hit cell itself is
                                // added on the centre row.
                                for (int vOffset = verticalTopOffset; vOffset <= verticalBottomOffset; vOffset++)
                                {
                                    int evalRow = itemRow + vOffset;
                                    if (!isHorizontalExpandEnabled)
                                    {
                                        if (evalRow >= 1)
                                            neededAbsoluteCellsDict[item.SheetName].Add($"{XLHelper.GetColumnLetterFromNumber(itemCol)}{evalRow}");
                                    }
                                    else
                                    {
                                        if (vOffset == 0 && evalRow >= 1)
                                            neededAbsoluteCellsDict[item.SheetName].Add($"{XLHelper.GetColumnLetterFromNumber(itemCol)}{evalRow}");

                                        for (int hOffset = expLeft; hOffset <= expRight; hOffset++)
                                        {
                                            int evalCol = itemCol + hOffset;
                                            if (evalRow >= 1 && evalCol >= 1)
                                                neededAbsoluteCellsDict[item.SheetName].Add($"{XLHelper.GetColumnLetterFromNumber(evalCol)}{evalRow}");
                                        }
                                    }
                                }
                            }
                        }

                        // Returns, per sheet, a map from address to style index for the collected
                        // cells. This map is later passed to PopulateSearchResultItemStyle.
                        batchSrcStyleMap = ExcelStyleLoader.BuildStyleIndexCache(worksheetParts, neededAbsoluteCellsDict);
                    }

                    // The second pass builds the fixed columns 1–13 for every output row in the
                    // same order as allHeaders further down, so they can be written with one
                    // InsertData call.
                    var batchItemsList = new List<object[]>();
                    foreach (var item in fileGroup)
                    {
                        int verticalTopOffset = isExpandEnabled ? expTop : 0;
                        int verticalBottomOffset = isExpandEnabled ? expBottom : 0;
                        // expandRows is true only when top and bottom differ. Without expansion
                        // both offsets are 0, so each item gives exactly one row.
                        bool expandRows = (verticalTopOffset != verticalBottomOffset);

                        for (int vOffset = verticalTopOffset; vOffset <= verticalBottomOffset; vOffset++)
                        {
                            // Rows of a vertical block are numbered No plus a tenth per row. For
                            // example No 7 with top −1 and bottom 1 gives 7.1, 7.2 and 7.3, with
                            // the hit on 7.2. Column 1 is later formatted "0.0" when vertical
                            // expansion is on.
                            double baseNo = expandRows ? (item.No + (vOffset - verticalTopOffset + 1) * 0.1) : item.No;
                            // When links are allowed, columns 3 and 7 are left empty here and
                            // filled with HYPERLINK formulas in the row loop. Otherwise they get
                            // plain marks. Search key and cell address appear only on the hit row
                            // of a block.
                            batchItemsList.Add(new object[] {
                                baseNo,
                                item.FullPath,
                                LicenseHelper.AllowHyperlinks(null) ? "" : "■",
                                item.DirectoryPath,
                                item.ReplacePath,
                                item.FileName,
                                LicenseHelper.AllowHyperlinks(null) ? "" : item.Link2Mark,
                                item.UpdateDate,
                                item.Updater,
                                item.SheetName,
                                item.HiddenMark,
                                (vOffset == 0) ? item.SearchKey : "",
                                (vOffset == 0) ? item.CellAddress : ""
                            });
                        }
                    }

                    if (batchItemsList.Count > 0)
                    {
                        // InsertData does not move currentRow. The loop below walks the same rows
                        // and advances currentRow itself, so both loops must produce the same
                        // number of rows in the same order.
                        ws.Cell(currentRow, 1).InsertData(batchItemsList);
                    }

                    int fileStartRow = currentRow;
                    string? lastSheet = null;
                    int sheetStartRow = -1;
                    Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.Cell>? sourceCellMap = null;

                    foreach (var item in fileGroup)
                    {
                        // Here the source handles may be open, so they are released before
                        // returning without saving.
                        if (ct.IsCancellationRequested) { srcWorkbook?.Dispose(); srcDoc?.Dispose(); fs?.Dispose(); return; }
                        // The cell map and sheet span change when the sheet changes. If an item's
                        // sheet differs from the previous item's, the previous sheet span is
                        // closed and a new map is built, even when the sheet appeared earlier in
                        // the group.
                        if (lastSheet != item.SheetName)
                        {
                            // A sheet span needs at least two rows. For example, if the sheet
                            // started on row 5 and currentRow is now 8, rows 6–7 are recorded.
                            if (sheetStartRow != -1 && currentRow - 1 >= sheetStartRow + 1)
                            {
                                placeholderSpans.Add((sheetStartRow + 1, currentRow - 1));
                            }
                            lastSheet = item.SheetName;
                            sheetStartRow = currentRow;
                            srcSharedStringTable = srcDoc?.WorkbookPart?.SharedStringTablePart?.SharedStringTable;
                            // A fresh map is created for every sheet. It stays empty unless the
                            // shared string table, the OpenXML document and the collected
                            // addresses for this sheet all exist.
                            sourceCellMap = new Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.Cell>();

                            if (srcSharedStringTable != null && srcDoc != null
                                && neededAbsoluteCellsDict.TryGetValue(item.SheetName, out var neededCells) && neededCells.Count > 0)
                            {
                                try
                                {
                                    if (worksheetParts.TryGetValue(item.SheetName, out var sheetPart))
                                    {
                                        var sheetData = sheetPart.Worksheet?.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
                                        if (sheetData != null)
                                        {
                                            // This scans every cell element of the sheet but keeps
                                            // only the addresses collected in the first pass.
                                            // Errors are swallowed and leave the map partly
                                            // filled.
                                            foreach (var srcRow in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
                                            {
                                                foreach (var srcCell in srcRow.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                                                {
                                                    if (srcCell.CellReference != null && srcCell.CellReference.Value != null
                                                        && neededCells.Contains(srcCell.CellReference.Value))
                                                    {
                                                        sourceCellMap[srcCell.CellReference.Value] = srcCell;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }

                        IXLWorksheet? outerWsView = null;
                        // The ClosedXML view of the source sheet is the source for row heights,
                        // column widths and neighbour values. It is null when expansion is off or
                        // the workbook did not load.
                        if (srcWorkbook != null && srcWorkbook.TryGetWorksheet(item.SheetName, out var wsSrc))
                        {
                            outerWsView = wsSrc;
                        }

                        string cleanAddress = item.CleanCellAddress;
                        // Markers inside CellAddress flag hits in shapes, in comments, or outside
                        // the print area. Shape and comment hits are left out of width sampling.
                        bool isShape = item.CellAddress?.Contains("[図形]") ?? false;
                        bool isComment = item.CellAddress?.Contains("[コメント]") ?? false;
                        bool notInPrintArea = item.CellAddress?.Contains("[印刷外]") ?? false;

                        CellAddressUtil.Parse1Based(cleanAddress, out int itemRow, out int itemCol);

                        int verticalTopOffset = isExpandEnabled ? expTop : 0;
                        int verticalBottomOffset = isExpandEnabled ? expBottom : 0;

                        if (!sheetRowHeightsCache.ContainsKey(item.SheetName))
                            sheetRowHeightsCache[item.SheetName] = new Dictionary<int, double>();
                        if (!sheetColumnWidthsCache.ContainsKey(item.SheetName))
                            sheetColumnWidthsCache[item.SheetName] = new Dictionary<int, double>();

                        var rowHeights = sheetRowHeightsCache[item.SheetName];
                        var columnWidths = sheetColumnWidthsCache[item.SheetName];

                        for (int vOffset = verticalTopOffset; vOffset <= verticalBottomOffset; vOffset++)
                        {
                            int evalRow = itemRow + vOffset;
                            bool isHitRow = (vOffset == 0);

                            // The first row of each block closes any open background run, and the
                            // following rows open or extend one. With top −1 and bottom 1, an item
                            // on rows 10–12 contributes rows 11–12, which are recorded when the
                            // next block starts. Without vertical offsets every row is a first
                            // row, so no run opens.
                            if (vOffset != verticalTopOffset)
                            {
                                if (bgSpanStart == -1) bgSpanStart = currentRow;
                            }
                            else if (bgSpanStart != -1)
                            {
                                bgSpans.Add((bgSpanStart, currentRow - 1));
                                bgSpanStart = -1;
                            }

                            // Rows next to each other whose source heights differ by no more than
                            // 0.01 share one span. For example heights 15, 15, 20 on rows 2–4 give
                            // (2, 3, 15), and then a run from row 4 that the next change or the
                            // end of the loop closes. A row that has no source height closes the
                            // open run.
                            if (!isFixed && outerWsView != null && evalRow >= 1)
                            {
                                if (!rowHeights.TryGetValue(evalRow, out double rowHeight))
                                {
                                    rowHeight = outerWsView.Row(evalRow).Height;
                                    rowHeights[evalRow] = rowHeight;
                                }

                                if (rowSpanStart == -1)
                                {
                                    rowSpanStart = currentRow;
                                    rowSpanHeight = rowHeight;
                                }
                                else if (Math.Abs(rowSpanHeight - rowHeight) > 0.01)
                                {
                                    rowHeightSpans.Add((rowSpanStart, currentRow - 1, rowSpanHeight));
                                    rowSpanStart = currentRow;
                                    rowSpanHeight = rowHeight;
                                }
                            }
                            else if (rowSpanStart != -1)
                            {
                                rowHeightSpans.Add((rowSpanStart, currentRow - 1, rowSpanHeight));
                                rowSpanStart = -1;
                            }

                            // The link target has the form [path]'sheet'!address. Quotes in the
                            // sheet name are doubled for the reference, and double quotes are
                            // doubled for the formula string. The length limit is checked on the
                            // unescaped target against the 255-character limit for formula string
                            // literals. A longer target is written as a plain mark and logged.
                            if (LicenseHelper.AllowHyperlinks(null))
                            {
                                string escapedSheetName = item.SheetName.Replace("'", "''");
                                string link1Target = $"[{item.FullPath}]'{escapedSheetName}'!{cleanAddress}";
                                string escapedLink1 = link1Target.Replace("\"", "\"\"");
                                if (link1Target.Length <= 255)
                                {
                                    ws.Cell(currentRow, 3).FormulaA1 = "HYPERLINK(\"" + escapedLink1 + "\", \"■\")";
                                }
                                else
                                {
                                    ws.Cell(currentRow, 3).Value = "■";
                                    pathLengthFailedCount++;
                                    if (string.IsNullOrEmpty(firstUnlinkedFileName)) firstUnlinkedFileName = item.FileName;
                                    skippedPaths.Add(item.FullPath);
                                }
                            }

                            if (LicenseHelper.AllowHyperlinks(null))
                            {
                                // The second link points at the replaced directory path plus the
                                // file name. Rows whose mark is "？" are not counted as failed
                                // links when the target is too long.
                                string link2Target = (item.ReplacePath ?? "") + item.PathSeparator + item.FileName;
                                string escapedLink2 = link2Target.Replace("\"", "\"\"");
                                if (link2Target.Length <= 255)
                                {
                                    ws.Cell(currentRow, 7).FormulaA1 = $"HYPERLINK(\"{escapedLink2}\", \"{item.Link2Mark}\")";
                                }
                                else
                                {
                                    ws.Cell(currentRow, 7).Value = item.Link2Mark;
                                    if (item.Link2Mark != "？")
                                    {
                                        pathLengthFailedCount++;
                                        if (string.IsNullOrEmpty(firstUnlinkedFileName)) firstUnlinkedFileName = item.FileName;
                                        skippedPaths.Add(link2Target);
                                    }
                                }
                            }

                            // Sheet-tab colours default to no fill and black text. Colours are
                            // compared with object.Equals, so any change in background or
                            // foreground closes the current run.
                            XLColor currentAnnotBg = XLColor.NoColor;
                            XLColor currentAnnotFg = XLColor.Black;
                            if (item.SheetTabBrush is SolidColorBrush tabBgBrush && tabBgBrush.Color != Colors.Transparent)
                            {
                                currentAnnotBg = XLColor.FromArgb(tabBgBrush.Color.A, tabBgBrush.Color.R, tabBgBrush.Color.G, tabBgBrush.Color.B);
                            }
                            if (item.SheetTabForegroundBrush is SolidColorBrush tabFgBrush && tabFgBrush.Color != Colors.Transparent)
                            {
                                currentAnnotFg = XLColor.FromArgb(tabFgBrush.Color.A, tabFgBrush.Color.R, tabFgBrush.Color.G, tabFgBrush.Color.B);
                            }

                            if (annotSpanStart == -1) { annotSpanStart = currentRow; annotSpanBg = currentAnnotBg; annotSpanFg = currentAnnotFg; }
                            else if (!object.Equals(annotSpanBg, currentAnnotBg) || !object.Equals(annotSpanFg, currentAnnotFg))
                            { annotSpans.Add((annotSpanStart, currentRow - 1, annotSpanBg!, annotSpanFg!)); annotSpanStart = currentRow; annotSpanBg = currentAnnotBg; annotSpanFg = currentAnnotFg; }

                            // Only the hit row writes column 14. It uses the item's own value and
                            // style, in dedicated-column mode. The written length goes to the
                            // fallback width list. The source column width is sampled only for
                            // real cells, not for shapes or comments.
                            if (isHitRow)
                            {
                                int appliedTextLength = ApplyCellValueAndStyle(ws.Cell(currentRow, 14), item, true, true, isExpanded: isExpandEnabled);
                                if (!fallbackWidthColumns.ContainsKey(14)) fallbackWidthColumns[14] = new List<int>();
                                fallbackWidthColumns[14].Add(appliedTextLength);

                                if (outerWsView != null && itemCol > 0 && !isShape && !isComment)
                                {
                                    if (!autoWidthColumns.ContainsKey(14))
                                        autoWidthColumns[14] = new List<double>();
                                    if (!columnWidths.TryGetValue(itemCol, out double w14))
                                    {
                                        w14 = outerWsView.Column(itemCol).Width;
                                        columnWidths[itemCol] = w14;
                                    }
                                    autoWidthColumns[14].Add(w14);
                                }
                            }

                            if (isExpandEnabled)
                            {
                                for (int hOffset = expLeft; hOffset <= expRight; hOffset++)
                                {
                                    int evalCol = itemCol + hOffset;
                                    // Detail column for an offset. With left −2, offset −2 maps to
                                    // column 15, offset 0 to column 17, and offset 1 to column 18.
                                    int targetCol = startDetailCol + (hOffset - expLeft);
                                    // The hit cell itself reuses the original item, which already
                                    // carries the value and style captured during the search.
                                    bool isCenterHit = (evalRow == itemRow && evalCol == itemCol);

                                    SearchResultItem exportItem = item;

                                    // These bounds are the worksheet limits of 1,048,576 rows and
                                    // 16,384 columns. Offsets that fall outside them become an
                                    // empty placeholder item instead of being read.
                                    bool isInRangeForSheet = (evalRow >= 1 && evalRow <= 1048576 && evalCol >= 1 && evalCol <= 16384);

                                    if (!isCenterHit && outerWsView != null && isInRangeForSheet)
                                    {
                                        // A neighbour gets a new item that carries only the sheet
                                        // name and address, so the style loader can fill in its
                                        // value and formatting.
                                        exportItem = new SearchResultItem
                                        {
                                            SheetName = item.SheetName,
                                            CellAddress = $"{XLHelper.GetColumnLetterFromNumber(evalCol)}{evalRow}"
                                        };
                                        var cell = outerWsView.Cell(evalRow, evalCol);

                                        // A cell inside a merged range other than its top-left
                                        // cell keeps an empty value, so the merged text is not
                                        // repeated across the block. Its style is still loaded.
                                        bool isMergedSlave = false;
                                        if (cell.IsMerged())
                                        {
                                            var master = cell.MergedRange().FirstCell();
                                            if (master.Address.RowNumber != evalRow || master.Address.ColumnNumber != evalCol)
                                            {
                                                isMergedSlave = true;
                                            }
                                        }

                                        if (!isMergedSlave)
                                        {
                                            exportItem.CellValue = cell.GetFormattedString() ?? "";
                                        }
                                        if (cell.HasComment)
                                        {
                                            exportItem.HasComment = true;
                                            exportItem.CommentText = cell.GetComment().Text;
                                        }

                                        Dictionary<string, int>? exportStyleMap = null;
                                        if (batchSrcStyleMap != null && batchSrcStyleMap.TryGetValue(item.SheetName, out var sm))
                                            exportStyleMap = sm;

                                        ExcelStyleLoader.PopulateSearchResultItemStyle(
                                            exportItem, srcWorkbook, outerWsView, srcDoc, stylesheetCellFormats,
                                            stylesheetFills, exportStyleMap, srcSharedStringTable,
                                            sourceCellMap, "Transparent", true);

                                        // Rich text runs that use the automatic colour take the
                                        // cell's foreground brush. ApplyCellValueAndStyle then
                                        // writes an explicit colour for every run.
                                        if (exportItem.HasRichText && exportItem.RichTextParts != null)
                                        {
                                            foreach (var part in exportItem.RichTextParts)
                                            {
                                                if (part.IsForegroundAuto)
                                                {
                                                    part.IsForegroundAuto = false;
                                                    part.Foreground = exportItem.CellForegroundBrush;
                                                }
                                            }
                                        }
                                    }
                                    else if (!isCenterHit && cachedW != null && isInRangeForSheet)
                                    {
                                        // The fallback from the search cache supplies value and
                                        // comment text only, with no styling. A cell entry with a
                                        // null Address means the address was not found in the
                                        // cache.
                                        exportItem = new SearchResultItem
                                        {
                                            SheetName = item.SheetName,
                                            CellAddress = $"{XLHelper.GetColumnLetterFromNumber(evalCol)}{evalRow}"
                                        };

                                        var cachedSheet = cachedW.Sheets.FirstOrDefault(s => s.Name == item.SheetName);
                                        if (cachedSheet != null)
                                        {
                                            var cachedCell = cachedSheet.Cells.FirstOrDefault(mc => mc.Address == exportItem.CellAddress);
                                            if (cachedCell.Address != null)
                                            {
                                                exportItem.CellValue = cachedCell.Content ?? "";
                                                exportItem.CommentText = cachedCell.Comment ?? "";
                                                exportItem.HasComment = !string.IsNullOrEmpty(exportItem.CommentText);
                                            }
                                        }
                                    }
                                    else if (!isCenterHit && !isInRangeForSheet)
                                    {
                                        // An address outside the worksheet gets an empty item.
                                        // Writing it still applies default formatting: black font,
                                        // size 11 and black border colours.
                                        exportItem = new SearchResultItem
                                        {
                                            SheetName = item.SheetName,
                                            CellAddress = "OUT_OF_BOUNDS",
                                            CellValue = ""
                                        };
                                    }

                                    // The returned length feeds the fallback width when no source
                                    // width is sampled for this column.
                                    int appliedTextLength = ApplyCellValueAndStyle(ws.Cell(currentRow, targetCol), exportItem, isCenterHit, false, isExpanded: isExpandEnabled);

                                    if (!fallbackWidthColumns.ContainsKey(targetCol))
                                        fallbackWidthColumns[targetCol] = new List<int>();
                                    fallbackWidthColumns[targetCol].Add(appliedTextLength);

                                    // The source width of the neighbour's column is sampled per
                                    // output column. Later, the most frequent sampled value is
                                    // used as that column's width.
                                    if (outerWsView != null && evalCol > 0 && !isShape && !isComment)
                                    {
                                        if (!autoWidthColumns.ContainsKey(targetCol))
                                            autoWidthColumns[targetCol] = new List<double>();
                                        if (!columnWidths.TryGetValue(evalCol, out double w))
                                        {
                                            w = outerWsView.Column(evalCol).Width;
                                            columnWidths[evalCol] = w;
                                        }
                                        autoWidthColumns[targetCol].Add(w);
                                    }
                                }
                            }

                            // Hits outside the print area are marked with a grey fill in column
                            // 13, the cell-address column before any columns are deleted.
                            if (notInPrintArea)
                            {
                                ws.Cell(currentRow, 13).Style.Fill.BackgroundColor = XLColor.LightGray;
                            }
                            // currentRow advances once per output row, keeping step with the rows
                            // InsertData wrote.
                            currentRow++;
                        }

                        // Progress counts items, not rows, so the total matches items.Count even
                        // when each item spans several rows.
                        processedCount++;
                        progressCallback?.Invoke(processedCount, totalItemsCount);
                    }

                    if (srcWorkbook != null) srcWorkbook.Dispose();
                    if (srcDoc != null) srcDoc.Dispose();
                    if (fs != null) fs.Dispose();

                    if (sheetStartRow != -1 && currentRow - 1 >= sheetStartRow + 1)
                    {
                        placeholderSpans.Add((sheetStartRow + 1, currentRow - 1));
                    }
                    // A file span covers all of the file's rows after its first, but only when the
                    // file produced at least two rows.
                    if (currentRow - 1 >= fileStartRow + 1)
                    {
                        filePlaceholderSpans.Add((fileStartRow + 1, currentRow - 1));
                    }
                }

                // Runs still open after the last file are closed at the last written row.
                if (rowSpanStart != -1)
                {
                    rowHeightSpans.Add((rowSpanStart, currentRow - 1, rowSpanHeight));
                }

                if (annotSpanStart != -1 && annotSpanBg != null && annotSpanFg != null)
                {
                    annotSpans.Add((annotSpanStart, currentRow - 1, annotSpanBg, annotSpanFg));
                }

                if (bgSpanStart != -1)
                {
                    bgSpans.Add((bgSpanStart, currentRow - 1));
                }

                foreach (var span in rowHeightSpans)
                {
                    ws.Rows(span.Item1, span.Item2).Height = span.Item3;
                }
                foreach (var ann in annotSpans)
                {
                    // Only runs that differ from the defaults are styled. Column 10 is the
                    // sheet-name column before any columns are deleted.
                    if (ann.Bg != XLColor.NoColor || ann.Fg != XLColor.Black)
                    {
                        var annRange = ws.Range(ann.Start, 10, ann.End, 10);
                        if (ann.Bg != XLColor.NoColor) annRange.Style.Fill.BackgroundColor = ann.Bg;
                        if (ann.Fg != XLColor.Black) annRange.Style.Font.FontColor = ann.Fg;
                    }
                }

                // One decimal place is shown only when vertical expansion produced fractional
                // numbers.
                ws.Column(1).Style.NumberFormat.Format = isAroundEnabled ? "0.0" : "0";
                ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Column(7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Column(11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                if (LicenseHelper.AllowHyperlinks(null))
                {
                    ws.Column(3).Style.Font.FontColor = XLColor.Blue;
                    ws.Column(3).Style.Font.Underline = XLFontUnderlineValues.Single;
                    ws.Column(7).Style.Font.FontColor = XLColor.Blue;
                    ws.Column(7).Style.Font.Underline = XLFontUnderlineValues.Single;
                }

                // A thin grid is drawn over all data rows in columns 1–14, before any columns are
                // deleted.
                if (currentRow > 2)
                {
                    var dataRange = ws.Range(2, 1, currentRow - 1, 14);
                    dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                }

                // allHeaders lists columns 1–13 in the InsertData order. Deleting from column 13
                // down to column 1 keeps the indexes of lower columns valid while columns are
                // removed. Kept link columns get the short headers "1" and "2" and a width of 3.
                string[] allHeaders = { "No", "フルパス", "リンク1", "パス", "置換後パス", "ファイル名", "リンク2", "更新日付", "更新者", "シート名", "隠", "検索単語", "セル番地" };
                int deletedKeyHeadersCount = 0;
                for (int col = 13; col >= 1; col--)
                {
                    if (!activeHeaders.Contains(allHeaders[col - 1]))
                    {
                        ws.Column(col).Delete();
                        deletedKeyHeadersCount++;
                    }
                    else
                    {
                        if (allHeaders[col - 1] == "リンク1")
                        {
                            ws.Cell(1, col).Value = "1";
                            ws.Column(col).Width = 3;
                        }
                        if (allHeaders[col - 1] == "リンク2")
                        {
                            ws.Cell(1, col).Value = "2";
                            ws.Column(col).Width = 3;
                        }
                    }
                }

                // The value column started at 14 and has moved left by one for each deleted key
                // column, so that is where it is deleted.
                bool isValCellMissing = !activeHeaders.Contains("セルの値");
                if (isValCellMissing)
                {
                    ws.Column(14 - deletedKeyHeadersCount).Delete();
                }

                // Widths are set by original index and mapped to the current column. The mapping
                // subtracts the deleted key columns, and one more for detail columns if the value
                // column was removed. For example, with 3 key columns deleted and the value column
                // kept, original 15 becomes 12.
                int colEndForWidth = isExpandEnabled ? startDetailCol + aroundCount - 1 : 14;
                for (int exactColIdx = 14; exactColIdx <= colEndForWidth; exactColIdx++)
                {
                    if (exactColIdx is 14 && isValCellMissing)
                    {
                        continue;
                    }

                    int mappedDesiredCol = exactColIdx - deletedKeyHeadersCount;
                    if (exactColIdx > 14 && isValCellMissing)
                    {
                        mappedDesiredCol--;
                    }

                    if (autoWidthColumns.ContainsKey(exactColIdx) && autoWidthColumns[exactColIdx].Count > 0)
                    {
                        // The width is the most frequent sampled source width. On a tie,
                        // OrderByDescending keeps the group that appeared first.
                        double fileBaseWidth = autoWidthColumns[exactColIdx]
                            .GroupBy(w => w)
                            .OrderByDescending(g => g.Count())
                            .First().Key;

                        ws.Column(mappedDesiredCol).Width = fileBaseWidth;
                    }
                    else
                    {
                        // Without source samples, the width is the longest written text × 1.2,
                        // clamped to 10–40. Lengths 5 and 30 give 36, and a column with no entries
                        // gets 10.
                        double calcW = 10.0;
                        if (fallbackWidthColumns.ContainsKey(exactColIdx) && fallbackWidthColumns[exactColIdx].Count > 0)
                            calcW = fallbackWidthColumns[exactColIdx].Max() * 1.2;

                        ws.Column(mappedDesiredCol).Width = Math.Clamp(calcW, 10, 40);
                    }

                    // The value column is kept at least 8 wide, and every column in this range is
                    // capped at 60.
                    if (exactColIdx == 14 && !isValCellMissing && ws.Column(mappedDesiredCol).Width < 8.0)
                    {
                        ws.Column(mappedDesiredCol).Width = 8.0;
                    }

                    if (ws.Column(mappedDesiredCol).Width > 60)
                        ws.Column(mappedDesiredCol).Width = 60;
                }

                // Borders are cleared around the "1" and "2" link headers and on the edges of the
                // cells next to them, so the narrow link headers have no dividing borders.
                int extentCol = ws.LastColumnUsed()?.ColumnNumber() ?? 14;
                for (int col = 1; col <= extentCol; col++)
                {
                    string hVal = ws.Cell(1, col).GetString();
                    if (hVal == "1" || hVal == "2")
                    {
                        ws.Cell(1, col).Style.Border.LeftBorder = XLBorderStyleValues.None;
                        ws.Cell(1, col).Style.Border.RightBorder = XLBorderStyleValues.None;
                        if (col > 1) ws.Cell(1, col - 1).Style.Border.RightBorder = XLBorderStyleValues.None;
                        ws.Cell(1, col + 1).Style.Border.LeftBorder = XLBorderStyleValues.None;
                    }
                }

                if (activeHeaders.Contains("No"))
                {
                    ws.Column(1).Width = 8;
                }

                // Conditional formats carried over from the template are dropped.
                ws.ConditionalFormats.RemoveAll();

                // These positions are taken from activeHeaders. They equal sheet columns only when
                // activeHeaders lists the kept headers in the same order as the remaining columns.
                // A missing header gives 0, which skips its step.
                int outerColGrey = activeHeaders.IndexOf("フルパス") + 1;
                int sheetNameCol = activeHeaders.IndexOf("シート名") + 1;
                int hiddenColBoundary = activeHeaders.IndexOf("隠") + 1;

                // In a file's follow-up rows, the columns from the full path up to just before the
                // sheet name are greyed and their horizontal borders removed, so repeated file
                // data looks continued. Sheet follow-up rows get the same treatment from the
                // sheet-name column to the hidden-mark column, or on the sheet-name column alone
                // when the hidden-mark column is gone.
                if (outerColGrey > 0 && sheetNameCol > 0 && currentRow > 2)
                {
                    if (sheetNameCol - 1 >= outerColGrey)
                    {
                        foreach (var span in filePlaceholderSpans)
                        {
                            ws.Range(span.Start, outerColGrey, span.End, sheetNameCol - 1).Style.Font.FontColor = XLColor.FromHtml("#BFBFBF");
                            for (int i = span.Start; i <= span.End; i++)
                            {
                                ws.Range(i, outerColGrey, i, sheetNameCol - 1).Style.Border.TopBorder = XLBorderStyleValues.None;
                                ws.Range(i - 1, outerColGrey, i - 1, sheetNameCol - 1).Style.Border.BottomBorder = XLBorderStyleValues.None;
                            }
                        }
                    }

                    int lastEvalCol = hiddenColBoundary > 0 ? hiddenColBoundary : sheetNameCol;
                    if (lastEvalCol >= sheetNameCol)
                    {
                        foreach (var span in placeholderSpans)
                        {
                            ws.Range(span.Start, sheetNameCol, span.End, lastEvalCol).Style.Font.FontColor = XLColor.FromHtml("#BFBFBF");
                            for (int i = span.Start; i <= span.End; i++)
                            {
                                ws.Range(i, sheetNameCol, i, lastEvalCol).Style.Border.TopBorder = XLBorderStyleValues.None;
                                ws.Range(i - 1, sheetNameCol, i - 1, lastEvalCol).Style.Border.BottomBorder = XLBorderStyleValues.None;
                            }
                        }
                    }
                }

                // The screen log shows the count and the first affected file name, while the file
                // log lists every distinct skipped target.
                if (pathLengthFailedCount > 0)
                {
                    ExcelParser.Log($"[WARN] ファイルパスが長すぎるため、{pathLengthFailedCount:N0} 個の" +
                        $"リンクが無効化（テキスト化）されました。（例: {firstUnlinkedFileName}）",
                        ExcelParser.WarnBrush);
                    FileLogger.Log($"[WARN] ファイルパス長超過によるリンク無効化（{pathLengthFailedCount}件）" +
                        $"\n▼ 無効化されたファイルパス一覧 ▼\n" +
                        string.Join("\n", skippedPaths));
                }

                // Finds the first kept column specific to the hit, trying search word, then cell
                // address, then cell value. If none is kept, the start falls past the headers and
                // the border step below is skipped.
                int cellValFrom;
                if (activeHeaders.Contains("検索単語"))
                {
                    cellValFrom = activeHeaders.IndexOf("検索単語") + 1;
                }
                else if (activeHeaders.Contains("セル番地"))
                {
                    cellValFrom = activeHeaders.IndexOf("セル番地") + 1;
                }
                else if (activeHeaders.Contains("セルの値"))
                {
                    cellValFrom = activeHeaders.IndexOf("セルの値") + 1;
                }
                else
                {
                    cellValFrom = activeHeaders.Count + 1;
                }

                // The block ends at the column whose header in row 1 reads "セルの値". If no header
                // matches, it ends at the smaller of the last used column and the header count.
                // Horizontal borders between rows of each vertical block are removed over this
                // column range.
                if (cellValFrom <= extentCol && bgSpans.Count > 0)
                {
                    int valColForBg = -1;
                    for (int c = 1; c <= extentCol; c++)
                    {
                        if (ws.Cell(1, c).GetString() == "セルの値")
                        {
                            valColForBg = c;
                            break;
                        }
                    }
                    if (valColForBg == -1) valColForBg = Math.Min(extentCol, activeHeaders.Count);
                    if (cellValFrom <= valColForBg)
                    {
                        foreach (var span in bgSpans)
                        {
                            for (int i = span.Start; i <= span.End; i++)
                            {
                                ws.Range(i, cellValFrom, i, valColForBg).Style.Border.TopBorder = XLBorderStyleValues.None;
                                ws.Range(i - 1, cellValFrom, i - 1, valColForBg).Style.Border.BottomBorder = XLBorderStyleValues.None;
                            }
                        }
                    }
                }

                // The selection is reset so the file opens at A1.
                ws.SelectedRanges.RemoveAll();
                ws.Cell("A1").Select();
                ws.Cell("A1").SetActive();

                // Document properties record the current user name, with a fixed fallback when it
                // is blank.
                var exportUser = !string.IsNullOrWhiteSpace(Environment.UserName) ? Environment.UserName : "lanravia.apps";
                wb.Properties.Author = exportUser;
                wb.Properties.LastModifiedBy = exportUser;
                wb.Properties.Company = "lanravia.apps";
                // Saving is the last step, so a cancelled or failed export never writes a file at
                // outputPath.
                wb.SaveAs(outputPath);
            }
        }

        /// <summary>
        /// Accepts colour strings with or without a leading '#'. An empty string, "Transparent" or
        /// a string that does not parse returns the given default.
        /// </summary>
        private static XLColor ParseClosedXmlColor(string hex, XLColor defaultColor)
        {
            if (string.IsNullOrEmpty(hex) || hex == "Transparent") return defaultColor;
            try
            {
                if (hex.StartsWith("#")) return XLColor.FromHtml(hex);
                return XLColor.FromHtml("#" + hex);
            }
            catch
            {
                return defaultColor;
            }
        }

        /// <summary>
        /// Copies one item into one cell: value or rich text, comment, fill, font, alignment,
        /// number format and borders. It returns the length of the written text, which callers use
        /// as a fallback width. A null cell or item returns 0 and writes nothing.
        /// </summary>
        private static int ApplyCellValueAndStyle(IXLCell outCell, SearchResultItem item, bool isHitCell, bool isDedicatedValueCol, bool isExpanded = false)
        {
            if (outCell == null || item == null) return 0;

            string valStr = item.CellValue ?? "";
            // Cell text is cut to 32,700 characters, below the format's limit of 32,767 characters
            // per cell.
            if (valStr.Length > 32700)
            {
                valStr = valStr.Substring(0, 32700);
            }

            bool hasRichText = item.HasRichText && item.RichTextParts != null && item.RichTextParts.Count > 0;
            if (hasRichText)
            {
                // 空文字だけを保持するパーツ構成の場合（長いセルの値を切り捨てて生成された残骸など）は一切触らない
                if (item.RichTextParts!.Any(p => !string.IsNullOrEmpty(p.Text)))
                {
                    // Existing rich text is cleared first, so the runs replace the cell content
                    // instead of being appended to it.
                    outCell.GetRichText().ClearText();
                    RichTextAdapter.ApplyToClosedXml(outCell, item.RichTextParts!);
                }
            }
            else if (!string.IsNullOrEmpty(valStr))
            {
                // An empty plain value leaves whatever the cell already holds.
                outCell.Value = valStr;
            }

            // Comment runs share one 32,700-character budget. For example, with 32,000 characters
            // already written, a 1,000-character run is cut to 700 and the loop stops. Empty runs
            // are skipped.
            if (item.HasCommentRichText && item.CommentRichTextParts != null && item.CommentRichTextParts.Count > 0)
            {
                var comment = outCell.GetComment();
                comment.ClearText();
                int commentTotalLength = 0;
                foreach (var part in item.CommentRichTextParts)
                {
                    if (string.IsNullOrEmpty(part.Text)) continue;
                    string fText = part.Text;
                    if (commentTotalLength + fText.Length > 32700)
                    {
                        fText = fText.Substring(0, 32700 - commentTotalLength);
                    }
                    var richTextRun = comment.AddText(fText);
                    // Runs with the automatic colour keep the comment's default font colour. Other
                    // runs take their RGB colour, and the alpha channel is dropped.
                    if (!part.IsForegroundAuto)
                    {
                        if (part.Foreground is SolidColorBrush fBrush && fBrush.Color != Colors.Transparent)
                        {
                            richTextRun.FontColor = XLColor.FromHtml($"#{fBrush.Color.R:X2}{fBrush.Color.G:X2}{fBrush.Color.B:X2}");
                        }
                    }
                    richTextRun.Bold = part.IsBold;
                    richTextRun.Italic = part.IsItalic;
                    richTextRun.Strikethrough = part.HasStrikethrough;
                    richTextRun.Underline = part.HasUnderline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
                    commentTotalLength += fText.Length;
                    if (commentTotalLength >= 32700) break;
                }
            }
            else if (item.HasComment && !string.IsNullOrEmpty(item.CommentText))
            {
                // A plain comment is used only when there is no rich comment, and it is cut to the
                // same 32,700-character limit.
                string cText = item.CommentText.Length > 32700 ? item.CommentText.Substring(0, 32700) : item.CommentText;
                outCell.GetComment().AddText(cText);
            }

            if (item.CellBackgroundBrush is SolidColorBrush bgBrush && bgBrush.Color != Colors.Transparent)
            {
                outCell.Style.Fill.BackgroundColor = XLColor.FromArgb(bgBrush.Color.A, bgBrush.Color.R, bgBrush.Color.G, bgBrush.Color.B);
            }

            // Solid and None are skipped because a solid fill is set through the background colour
            // above. Any other pattern name is parsed ignoring case, and the pattern colour is set
            // only when its brush is opaque enough to be non-transparent.
            if (!string.IsNullOrEmpty(item.CellPatternType) &&
                item.CellPatternType != "Solid" &&
                item.CellPatternType != "None" &&
                Enum.TryParse<XLFillPatternValues>(item.CellPatternType, true, out XLFillPatternValues patVal))
            {
                outCell.Style.Fill.PatternType = patVal;

                if (item.CellPatternColorBrush is System.Windows.Media.SolidColorBrush pcBrush && pcBrush.Color != System.Windows.Media.Colors.Transparent)
                {
                    outCell.Style.Fill.PatternColor = XLColor.FromArgb(pcBrush.Color.A, pcBrush.Color.R, pcBrush.Color.G, pcBrush.Color.B);
                }
            }

            // An explicit foreground colour is written from its RGB values without alpha. The
            // automatic colour becomes black, so the template's column styling does not show
            // through.
            if (!item.IsForegroundAuto)
            {
                if (item.CellForegroundBrush is SolidColorBrush fgBrush && fgBrush.Color != Colors.Transparent)
                {
                    outCell.Style.Font.FontColor = XLColor.FromHtml($"#{fgBrush.Color.R:X2}{fgBrush.Color.G:X2}{fgBrush.Color.B:X2}");
                }
            }
            else
            {
                outCell.Style.Font.FontColor = XLColor.Black;
            }

            outCell.Style.Font.Bold = item.IsBold;
            outCell.Style.Font.Italic = item.IsItalic;
            outCell.Style.Font.Strikethrough = item.HasStrikethrough;
            outCell.Style.Font.Underline = item.HasUnderline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
            // A font size of zero or less falls back to 11.
            outCell.Style.Font.FontSize = item.CellFontSize > 0 ? item.CellFontSize : 11;
            if (item.CellFontFamily != null) outCell.Style.Font.FontName = item.CellFontFamily.ToString();

            if (Enum.TryParse<XLAlignmentVerticalValues>(item.CellVerticalAlignment, true, out XLAlignmentVerticalValues vert))
            {
                outCell.Style.Alignment.Vertical = vert;
            }

            // Text never wraps. Shrink-to-fit is on only for the dedicated value column, and only
            // when expansion is on.
            outCell.Style.Alignment.WrapText = false;
            if (isExpanded)
            {
                outCell.Style.Alignment.ShrinkToFit = isDedicatedValueCol;
            }
            else
            {
                outCell.Style.Alignment.ShrinkToFit = false;
            }

            if (!string.IsNullOrEmpty(item.CellNumberFormat))
            {
                outCell.Style.NumberFormat.Format = item.CellNumberFormat;
            }

            // Each border side is set only when its style name parses. Border colours are always
            // set, and black is used when the colour is empty or invalid.
            if (Enum.TryParse<XLBorderStyleValues>(item.CellBorderTopStyle, true, out XLBorderStyleValues bt)) outCell.Style.Border.TopBorder = bt;
            if (Enum.TryParse<XLBorderStyleValues>(item.CellBorderBottomStyle, true, out XLBorderStyleValues bb)) outCell.Style.Border.BottomBorder = bb;
            if (Enum.TryParse<XLBorderStyleValues>(item.CellBorderLeftStyle, true, out XLBorderStyleValues bl)) outCell.Style.Border.LeftBorder = bl;
            if (Enum.TryParse<XLBorderStyleValues>(item.CellBorderRightStyle, true, out XLBorderStyleValues br)) outCell.Style.Border.RightBorder = br;

            outCell.Style.Border.TopBorderColor = ParseClosedXmlColor(item.CellBorderTopColor, XLColor.Black);
            outCell.Style.Border.BottomBorderColor = ParseClosedXmlColor(item.CellBorderBottomColor, XLColor.Black);
            outCell.Style.Border.LeftBorderColor = ParseClosedXmlColor(item.CellBorderLeftColor, XLColor.Black);
            outCell.Style.Border.RightBorderColor = ParseClosedXmlColor(item.CellBorderRightColor, XLColor.Black);

            // In the dedicated value column, the source's vertical alignment, font and size are
            // overridden and a thin outline is drawn, so column 14 looks the same for every row.
            if (isDedicatedValueCol)
            {
                outCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                outCell.Style.Font.FontName = "BIZ UDPゴシック";
                outCell.Style.Font.FontSize = 11;
                outCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }

            // With rich text, the length is the sum of all run lengths, even if none were written.
            // Otherwise it is the length of the plain value after the cut to 32,700 characters.
            return hasRichText ? item.RichTextParts!.Sum(p => p.Text?.Length ?? 0) : valStr.Length;
        }

    }
}
