/*
 * Scans a folder's Excel workbooks in parallel, keeps a static in-memory model of each parsed
 * workbook keyed by full path, and searches those models for cell, comment and shape text.
 * ScanAllFilesOrdered first lists the target files through Util.GetSortedFiles and drops cache
 * entries for paths that no longer exist. It then runs every file through a Parallel.For that
 * reuses a cached model when its LastUpdate equals the file's last-write ticks and otherwise
 * re-parses it with ParseAndCacheExcelFile. Per-file hits are stored by list index, so the
 * flattened result keeps the listed file order. Sheets flagged IsTooLarge are searched by
 * reopening the package in SearchInFileSheetOnDemand. The cache maps, the key queue and the
 * total-cell counter are shared by all workers, and status and log text leave through the view
 * model's dispatcher and the two logging events.
 */
using ClosedXML.Excel;
using System.Collections.Concurrent;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DrawingText = DocumentFormat.OpenXml.Drawing.Text;
using FromMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker;
using ToMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System;

namespace KensakuKun;

/// <summary>
/// Excelパース処理のロジックをMainWindowから分離したクラス
/// </summary>
public static class ExcelParser
{
    /// <summary>
    /// 静的メモリキャッシュをすべてクリアする
    /// </summary>
    public static void ClearCache()
    {
        // The four collections are emptied together so that no map keeps an entry for a path the
        // others have dropped; the queue in particular would otherwise feed stale paths to the
        // next memory purge.
        _workbookCache.Clear();
        _sheetStructureCache.Clear();
        _processedFiles.Clear();
        _cacheKeysQueue.Clear();
        
        // キャッシュをクリアしたため合計セル数もリセット
        Interlocked.Exchange(ref _totalCachedCells, 0);
    }

    #region ロジック
    /// <summary>
    /// Parsed workbook per full path. A value is reused only while its LastUpdate equals the file's
    /// current LastWriteTime ticks; otherwise the scan replaces it with a fresh parse.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MemoryWorkbook> _workbookCache = new();
    /// <summary>
    /// Sheet names per path in workbook order, rewritten next to every fresh parse and read back
    /// through GetSheetStructure. The memory purge removes workbooks only, so entries here can
    /// outlive the workbook they describe.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<string>> _sheetStructureCache = new();
    /// <summary>
    /// Path to the last-write ticks recorded after a parse. It is handed to Util.GetSortedFiles on
    /// each scan and pruned for files that no longer exist on disk.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _processedFiles = new();
    /// <summary>
    /// Running sum of cells over all cached workbooks. Every add, replace, deletion purge and
    /// memory purge adjusts it with Interlocked, and the cancellation paths return its current
    /// value.
    /// </summary>
    private static long _totalCachedCells = 0L;
    /// <summary>
    /// Paths in the order they were first cached. A path is enqueued only on its first insert, so a
    /// re-parse keeps its old place, and the memory purge dequeues from the front to evict the
    /// oldest entries first.
    /// </summary>
    private static readonly ConcurrentQueue<string> _cacheKeysQueue = new();
    /// <summary>
    /// Taken with Monitor.TryEnter, so only one worker evicts at a time and the others skip the
    /// purge without waiting, going straight to the second memory check.
    /// </summary>
    private static readonly object _purgeLock = new();
    private static readonly object _progressLock = new();
    /// <summary>
    /// Environment.TickCount of the last progress post. Being static, it carries over between
    /// scans; it is swapped with CompareExchange so that only one worker posts per 200 ms window.
    /// </summary>
    private static int _lastReportTick = 0;

    /// <summary>キャッシュからワークブックを取得する（なければ null）</summary>
    public static MemoryWorkbook? GetCachedWorkbook(string path)
        => _workbookCache.TryGetValue(path, out var wb) ? wb : null;

    /// <summary>キャッシュからシート構造を取得する（なければ null）</summary>
    public static List<string>? GetSheetStructure(string path)
        => _sheetStructureCache.TryGetValue(path, out var s) ? s : null;

    /// <summary>
    /// 指定されたフォルダ内のすべてのExcelファイルを解析（キャッシュ更新）し、結果更新に各ブック情報を用意する。
    /// 結果はファイル名順序を維持して返す。
    /// </summary>
    public static async Task<(int fileCount, long cellCount, List<SearchResultItem> hits)> ScanAllFilesOrdered(string rootPath, SearchRequest req, MainViewModel vm, CancellationToken ct = default)
    {
        // A blank root yields an empty result without touching the status text.
        if (string.IsNullOrWhiteSpace(rootPath))
            return (0, 0L, new List<SearchResultItem>());

        // An empty CellMatchLines list alone selects analysis mode; the other filter lists are not
        // consulted for this choice.
        bool isAnalyzing = req.CellMatchLines.Count == 0;

        FileLogger.Log($"[ExcelParser] ScanAllFilesOrdered Start. isAnalyzing={isAnalyzing}");
        var swExt = System.Diagnostics.Stopwatch.StartNew();

        // Invoke blocks until the UI thread has applied the status, so the text is visible before
        // the possibly long file listing starts.
        Application.Current.Dispatcher.Invoke(() => {
            vm.StatusText = "対象ファイルを抽出中...";
            vm.CancelButtonText = "抽出中";
        });

        bool isStarted = false;
        int updatedCount = 0;
        List<string> targetFiles = new List<string>();
        try
        {
            // File listing and the deleted-file purge run on a pool thread so the awaiting UI
            // thread stays responsive. If the token is already cancelled, Task.Run throws
            // OperationCanceledException, which is caught just below.
            targetFiles = await Task.Run(() =>
            {
                // Called for each file reported as updated and once per purged file. updatedCount
                // later decides whether analysis mode has anything to do, and the first call
                // writes the start message.
                Action onFileUpdated = () =>
                {
                    System.Threading.Interlocked.Increment(ref updatedCount);
                    if (!isStarted)
                    {
                        isStarted = true;
                        LogWithFile($"[INFO] 対象ファイル抽出を開始します（{rootPath}）…", Brushes.Gray, rootPath);
                    }
                };
                // The order of this list is the order in which hits are finally returned, because
                // results are stored by index into it.
                var sortedFiles = Util.GetSortedFiles(rootPath, onFileUpdated, _processedFiles, LogWithFile, ct);
                
                // A cancelled listing returns whatever was gathered; the token check after the
                // await then discards it.
                if (ct.IsCancellationRequested) return sortedFiles;

                int purgedCount = 0;
                long purgedCells = 0L;
                // Paths are collected into a list before any removal, so the loop does not
                // enumerate the dictionary it is modifying.
                foreach (var cachedFile in _processedFiles.Keys.Where(k => !File.Exists(k)).ToList())
                {
                    if (_workbookCache.TryRemove(cachedFile, out var removedWb))
                    {
                        // Only paths that still have a cached workbook contribute cells; a path
                        // present only in _processedFiles subtracts nothing.
                        purgedCells += removedWb.Sheets.Sum(s => s.Cells.Count);
                    }
                    _processedFiles.TryRemove(cachedFile, out _);
                    _sheetStructureCache.TryRemove(cachedFile, out _);
                    purgedCount++;
                }
                if (purgedCount > 0)
                {
                    // The counter is adjusted once with the summed total, instead of once per
                    // file.
                    System.Threading.Interlocked.Add(ref _totalCachedCells, -purgedCells);
                    FileLogger.Log($"[ExcelParser] Purged {purgedCount} deleted files from cache.");
                    // Each purged file counts as an update. For example, with 2 deleted files and
                    // no changed ones, updatedCount becomes 2, and analysis mode does not stop at
                    // the "no changed files" check.
                    for (int i = 0; i < purgedCount; i++)
                    {
                        onFileUpdated();
                    }
                    LogWithFile($"[INFO] 削除された {purgedCount:N0} 件のファイルをキャッシュから除外しました。", Brushes.Gray, rootPath);
                }

                return sortedFiles;
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // キャンセル済み
        }
        // Checking the token here covers both a thrown cancellation and a lambda that returned
        // early because cancellation was requested.
        if (ct.IsCancellationRequested)
        {
            LogWithFile("[WARN] 対象ファイルの抽出を中止しました。", WarnBrush, rootPath);
            Application.Current.Dispatcher.Invoke(() => vm.StatusText = "抽出を中止しました。");
            return (0, 0L, new List<SearchResultItem>());
        }

        swExt.Stop();
        // swExt covers only listing and purging; the parse and search phase is timed separately by
        // sw.
        FileLogger.Log($"[ExcelParser] File extraction finished. Count={targetFiles.Count}, Updated={updatedCount}, Time={Util.FormatTime(swExt.Elapsed)}");

        // With nothing to scan, the result carries zero counts and the status explains why.
        if (targetFiles.Count == 0)
        {
            Application.Current.Dispatcher.Invoke(() => vm.StatusText = "対象ファイルが見つかりませんでした。");
            return (0, 0L, new List<SearchResultItem>());
        }

        // The completion line is logged only when something changed, which keeps repeated scans of
        // an unchanged folder quiet.
        if (updatedCount > 0)
        {
            LogWithFile($"[INFO] 対象ファイル抽出完了（{targetFiles.Count:N0} 件, {Util.FormatTime(swExt.Elapsed)}）", Brushes.Gray, rootPath);
        }

        // 対象ファイル数の確認
        if (isAnalyzing && targetFiles.Count > ConfigLoader.System.WarnExcelCount)
        {
            // In analysis mode with more files than WarnExcelCount, the user must confirm. The
            // dialog runs on the UI thread and is awaited; if cancellation arrives first, the
            // dialog is skipped and continueAnalysis stays false.
            bool continueAnalysis = false;
            string phaseName = isAnalyzing ? "解析" : "検索";

            await Application.Current.Dispatcher.InvokeAsync(() => {
                if (ct.IsCancellationRequested) return;
                var result = MessageDialog.Show(Application.Current.MainWindow, $"対象ファイルが {targetFiles.Count:N0} 件あります。\n{phaseName}を続行しますか？", "確認", MessageDialog.MessageType.YesNo);
                continueAnalysis = result == MessageBoxResult.Yes;
            });
            // Cancellation is tested before the user's answer, so a cancelled run reports
            // cancellation rather than "too many files".
            if (ct.IsCancellationRequested)
            {
                LogWithFile($"[WARN] {phaseName}を中止しました。", WarnBrush, rootPath);
                Application.Current.Dispatcher.Invoke(() => vm.StatusText = "抽出を中止しました。");
                // The file count is still returned with zero cells, so the caller can show how
                // many files were found.
                return (targetFiles.Count, 0L, new List<SearchResultItem>());
            }
            if (!continueAnalysis)
            {
                LogWithFile($"[WARN] 対象ファイルが多すぎるため、{phaseName}を中止しました。", WarnBrush, rootPath);
                Application.Current.Dispatcher.Invoke(() => vm.StatusText = $"{phaseName}を中止しました。");
                return (targetFiles.Count, 0L, new List<SearchResultItem>());
            }
        }

        // Started after the confirmation dialog, so time spent waiting on the user is not counted
        // in the reported processing time.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        if (isAnalyzing)
        {
            // When no file was updated or purged, the cached data is taken as current and analysis
            // returns at once without walking the files.
            if (updatedCount == 0)
            {
                Application.Current.Dispatcher.Invoke(() => vm.StatusText = "変更されたファイルはありませんでした。");
                return (targetFiles.Count, 0L, new List<SearchResultItem>());
            }

            // 先にステータス表示を「解析中」にする
            Application.Current.Dispatcher.Invoke(() => vm.CancelButtonText = "解析中");
            LogWithFile($"[INFO] バックグラウンド解析を開始します（{rootPath}）…", Brushes.Blue, rootPath);
        }
        else
        {
            // Builds a readable summary of every non-empty condition list for the start log, with
            // labels naming each list and comma-joined words.
            List<string> reqParts = new List<string>();
            if (req.CellMatchLines.Count > 0) reqParts.Add("対象:" + string.Join(",", req.CellMatchLines));
            if (req.CellExcludeLines.Count > 0) reqParts.Add("除外:" + string.Join(",", req.CellExcludeLines));
            if (req.SheetCellMatchLines.Count > 0) reqParts.Add("同シート対象:" + string.Join(",", req.SheetCellMatchLines));
            if (req.SheetCellExcludeLines.Count > 0) reqParts.Add("同シート除外:" + string.Join(",", req.SheetCellExcludeLines));
            if (req.BookMatchLines.Count > 0) reqParts.Add("ブック対象:" + string.Join(",", req.BookMatchLines));
            if (req.BookExcludeLines.Count > 0) reqParts.Add("ブック除外:" + string.Join(",", req.BookExcludeLines));
            if (req.SheetMatchLines.Count > 0) reqParts.Add("シート対象:" + string.Join(",", req.SheetMatchLines));
            if (req.SheetExcludeLines.Count > 0) reqParts.Add("シート除外:" + string.Join(",", req.SheetExcludeLines));
            string reqStr = reqParts.Count > 0 ? string.Join(", ", reqParts) : "なし";

            // 先にステータス表示を「検索中」にする
            Application.Current.Dispatcher.Invoke(() => vm.CancelButtonText = "検索中");
            LogWithFile($"[INFO] 検索を開始します（{rootPath}）。検索条件＝「{reqStr}」…", Brushes.Blue, rootPath);
        }
        // 解析フェーズ・検索フェーズともに進捗バーを初期化
        vm.ReportProgress(0, targetFiles.Count, 0);

        // processedCount counts files that have finished, and startedCount counts files that have
        // begun; the progress display uses both.
        int processedCount = 0;
        int startedCount = 0;
        // Set by any worker that stops the loop at the memory limit; read after the loop to pick
        // the final log message.
        bool isMemoryLimitExceeded = false;
        List<SearchResultItem> flatHits = new List<SearchResultItem>();

        // The request is prepared once and passed to every worker, instead of being prepared for
        // each file.
        var prepReq = SearchEngine.PrepareRequest(req);
        try
        {
            // Parallel.For blocks its caller, so it is wrapped in Task.Run to keep the awaiting UI
            // thread free.
            await Task.Run(() =>
            {
                // データの集約（targetFiles に入っている順番通りになるようにインデックスでの保存）
                List<SearchResultItem>[] allHits = new List<SearchResultItem>[targetFiles.Count];

                // Shared by the workers, so the memory warning is logged at most once per scan
                // rather than once per file.
                bool memoryLimitWarned = false;
                // 並列メモリ枯渇（OutOfMemoryException）によるクラッシュを防ぐため、
                // 設定された並列数（未指定時はCPUコア数）を使用する
                int maxDegree = ConfigLoader.System.MaxDegreeOfParallelism > 0 ? ConfigLoader.System.MaxDegreeOfParallelism : Environment.ProcessorCount;
                // Cancelling through ParallelOptions makes Parallel.For throw
                // OperationCanceledException. Cancellation seen only after the loop ends is
                // handled after the loop.
                Parallel.For(0, targetFiles.Count, new ParallelOptions { MaxDegreeOfParallelism = maxDegree, CancellationToken = ct }, (i, loopState) =>
                {
                    // Each iteration owns index i, which later selects both the path and the
                    // result slot.
                    string path = targetFiles[i];
                    int fileHitCount = 0;
                    // The 1-based order in which files begin, used in the "(n/total)" parse log.
                    // It reflects start order, not list position.
                    int sCount = System.Threading.Interlocked.Increment(ref startedCount);
                    
                    // The finally block below counts the file however this body ends, including a
                    // return at the memory limit.
                    try
                    {
                        List<SearchResultItem> fileHits = new List<SearchResultItem>();
                        var fi = new FileInfo(path);
                        // Office lock files (names starting with "~$") and hidden files are
                        // skipped; they contribute no hits but are still counted as processed.
                        if (!fi.Name.StartsWith("~$") && (fi.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            try
                            {
                                // Last-write ticks act as the cache version: they are compared
                                // with the cached LastUpdate and stored with a fresh parse.
                                long ticks = fi.LastWriteTime.Ticks;
                                // Cache hit: the stored model is searched without opening the
                                // file.
                                if (_workbookCache.TryGetValue(path, out var cachedWb) && cachedWb.LastUpdate == ticks)
                                {
                                    SearchInMemoryWorkbook(cachedWb, req, prepReq, fileHits, vm);
                                }
                                else
                                {
                                    // キャッシュが存在しない新ファイルか、更新日時が古い場合のみ再解析して上書き
                                    // メモリ サイズ検査
                                    if (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024 > ConfigLoader.System.MaxMemorySizeMb)
                                    {
                                        // Working set in bytes divided twice by 1024 gives MiB,
                                        // e.g. 2,147,483,648 bytes gives 2048, compared with
                                        // MaxMemorySizeMb. Only the worker that wins TryEnter
                                        // evicts; the others skip ahead.
                                        if (Monitor.TryEnter(_purgeLock))
                                        {
                                            try
                                            {
                                                // Evicts one fifth of the cached workbook count,
                                                // rounded down, from the queue front. For example,
                                                // 103 cached gives 20 dequeues, while fewer than 5
                                                // gives 0, so nothing is evicted and no collection
                                                // is forced. A dequeued path that is no longer
                                                // cached still uses up one attempt.
                                                int toPurge = _workbookCache.Count / 5;
                                                if (toPurge > 0)
                                                {
                                                    for (int p = 0; p < toPurge; p++)
                                                    {
                                                        if (_cacheKeysQueue.TryDequeue(out var oldKey))
                                                        {
                                                            if (_workbookCache.TryRemove(oldKey, out var removedWb))
                                                            {
                                                                long removedCells = removedWb.Sheets.Sum(s => s.Cells.Count);
                                                                System.Threading.Interlocked.Add(ref _totalCachedCells, -removedCells);
                                                            }
                                                        }
                                                    }
                                                    // Collection is forced so that the working-set check
                                                    // right after reflects the memory just released.
                                                    GC.Collect();
                                                    GC.WaitForPendingFinalizers();
                                                }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(_purgeLock);
                                            }
                                        }

                                        // Rechecked after the purge, since eviction may have freed
                                        // enough memory, or another worker's purge may still be
                                        // pending.
                                        if (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024 > ConfigLoader.System.MaxMemorySizeMb)
                                        {
                                            // Logs once per scan, and not at all when another
                                            // worker has already set isMemoryLimitExceeded.
                                            if (!memoryLimitWarned)
                                            {
                                                memoryLimitWarned = true;
                                                if (!isMemoryLimitExceeded)
                                                {
                                                    LogWithFile($"[WARN] メモリ使用量が閾値（{ConfigLoader.System.MaxMemorySizeMb:N0} MB）に達しました。古いキャッシュを破棄しながら処理を続行します。", WarnBrush, rootPath);
                                                }
                                            }
                                            // In analysis mode the loop is stopped: Stop lets
                                            // running iterations finish but starts no new ones,
                                            // and this file is left unparsed. In search mode
                                            // parsing goes on despite the limit, because hits need
                                            // the data.
                                            if (isAnalyzing)
                                            {
                                                isMemoryLimitExceeded = true;
                                                loopState.Stop();
                                                // Returning here still runs the finally block, so
                                                // the file is counted as processed with zero hits.
                                                return;
                                            }
                                        }
                                    }

                                    LogWithFile($"[解析] ({sCount}/{targetFiles.Count}) {fi.Name}", Brushes.Gray, path);
                                    // The parse always returns a workbook. Encrypted, unreadable
                                    // or failing files come back with fewer or no sheets, and they
                                    // are cached with the current ticks like any other, so they
                                    // are not re-read until the file changes.
                                    var parsedWb = ParseAndCacheExcelFile(path, ticks);
                                    long newParsedCells = parsedWb.Sheets.Sum(s => s.Cells.Count);
                                    // A replaced entry changes the counter by the difference, e.g.
                                    // 1,200 old cells and 1,500 new ones gives +300. A new path
                                    // adds all its cells and joins the eviction queue.
                                    if (_workbookCache.TryGetValue(path, out var oldWb))
                                    {
                                        long oldCells = oldWb.Sheets.Sum(s => s.Cells.Count);
                                        System.Threading.Interlocked.Add(ref _totalCachedCells, newParsedCells - oldCells);
                                    }
                                    else
                                    {
                                        System.Threading.Interlocked.Add(ref _totalCachedCells, newParsedCells);
                                        _cacheKeysQueue.Enqueue(path);
                                    }
                                    // The workbook, its sheet names and its ticks are written for
                                    // the same path, so the three maps describe the same parse.
                                    _workbookCache[path] = parsedWb;
                                    _sheetStructureCache[path] = parsedWb.Sheets.Select(s => s.Name).ToList();
                                    _processedFiles[path] = ticks;
                                    // The fresh model is searched just as a cached one would be.
                                    SearchInMemoryWorkbook(parsedWb, req, prepReq, fileHits, vm);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in this file is logged against its path; the file
                                // then contributes no hits but is still counted.
                                LogWithFile($"[ERROR] [ExcelParser] Search Error at {path}:\n{ex}", Brushes.Red, path);
                            }
                        }
                        // Read in the finally block as this file's share of the running hit total.
                        fileHitCount = fileHits.Count;
                        if (fileHitCount > 0)
                        {
                            // Writing to slot i keeps results in the listed file order whatever
                            // the completion order. Slots without hits stay null and are filtered
                            // out when flattening.
                            allHits[i] = fileHits;
                        }
                    }
                    finally
                    {
                        // This runs in finally, so every file adds to the hit and processed counts
                        // exactly once, even when parsing throws or the file is skipped. Otherwise
                        // the last-item check below would never fire.
                        int currentHits = System.Threading.Interlocked.Add(ref vm.VolatileHitCount, fileHitCount);
                        // Adds this file's hits to the shared view-model total and counts it as
                        // processed; both happen for every iteration that ran.
                        int currentProcessed = System.Threading.Interlocked.Increment(ref processedCount);
                        
                        // Progress is posted at most every 200 ms, plus once for the final file.
                        // Unchecked int subtraction keeps the difference right when TickCount
                        // wraps.
                        int tick = System.Environment.TickCount;
                        int oldTick = _lastReportTick;
                        if (tick - oldTick > 200 || currentProcessed == targetFiles.Count)
                        {
                            // When two workers both see 200 ms elapsed, only the one whose
                            // CompareExchange swaps the tick posts; the final file posts
                            // regardless. Intermediate posts show started files, so the last post
                            // shows all files done.
                            if (System.Threading.Interlocked.CompareExchange(ref _lastReportTick, tick, oldTick) == oldTick || currentProcessed == targetFiles.Count)
                            {
                                // 最終表示は必ず「処理済件数 = 対象件数」になるように、
                                // 開始件数(startedCount)ではなく、確実に全件処理が完了した件数(currentProcessed)を表示する
                                int displayCount = (currentProcessed == targetFiles.Count)
                                    ? currentProcessed
                                    : Volatile.Read(ref startedCount);

                                // Posted without waiting, so workers are not held up by the UI
                                // thread. The null checks cover application shutdown, and any
                                // exception from ReportProgress is swallowed.
                                Application.Current?.Dispatcher?.InvokeAsync(() => {
                                    try
                                    {
                                        vm.ReportProgress(displayCount, targetFiles.Count, currentHits);
                                    }
                                    catch { }
                                }, DispatcherPriority.Normal);
                            }
                        }
                    }
                });

                // 結果を集約して返す
                flatHits = allHits.Where(list => list != null)
                                 .SelectMany(list => list)
                                 .ToList();
            }, ct);
        }
        catch (AggregateException aex) when 
            (aex.InnerExceptions.All(e => e is OperationCanceledException))
        {
            // Handles the case where every inner exception is a cancellation. The result keeps the
            // file count and the current cached-cell total and drops all hits.
            CancelPhaseHandling();
            return (targetFiles.Count, Interlocked.Read(ref _totalCachedCells), new List<SearchResultItem>());
        }
        catch (OperationCanceledException)
        {
            // Parallel.For given a cancelled token throws OperationCanceledException directly, and
            // Task.Run does the same if cancelled before it starts.
            CancelPhaseHandling();
            return (targetFiles.Count, Interlocked.Read(ref _totalCachedCells), new List<SearchResultItem>());
        }
        // キャンセル確認（AggregateExceptionをスローせず正常終了した場合）
        if (ct.IsCancellationRequested)
        {
            // Cancellation that arrives after the loop has finished normally still discards the
            // hits.
            CancelPhaseHandling();
            return (targetFiles.Count, Interlocked.Read(ref _totalCachedCells), new List<SearchResultItem>());
        }

        // --- キャンセル時の共通処理 ---
        void CancelPhaseHandling()
        {
            // Shared by the three cancellation exits. The status text is left alone while
            // vm.IsPathAccessError is set, so an access-error message is not overwritten.
            string phaseName = isAnalyzing ? "解析" : "検索";
            LogWithFile($"[WARN] {phaseName}を中止しました。", WarnBrush, rootPath);
            Application.Current?.Dispatcher?.InvokeAsync(() => {
                if (!vm.IsPathAccessError) vm.StatusText = $"{phaseName}を中止しました。";
            });
        }

        // Recounts cells across every cached workbook, including those from other folders, instead
        // of reading _totalCachedCells.
        var cells = 0L;
        sw.Stop();
        foreach (var wbCached in _workbookCache.Values)
        {
            foreach (var shCached in wbCached.Sheets)
            {
                cells += shCached.Cells.Count;
            }
        }

        if (isAnalyzing)
        {
            // Picks between the memory-limit message, which says files will be parsed on demand
            // during search, and the normal completion message.
            if (isMemoryLimitExceeded)
            {
                LogWithFile($"[WARN] メモリ使用量の閾値に達したため、解析を中止しました。検索実行時に随時解析を行います（{Util.FormatTime(sw.Elapsed)}）", WarnBrush, rootPath);
            }
            else
            {
                LogWithFile($"[INFO] バックグラウンド解析完了（{Util.FormatTime(sw.Elapsed)}）", Brushes.Blue, rootPath);
            }
            // Posted without waiting; in search mode the status text is not changed here.
            Application.Current.Dispatcher.InvokeAsync(() => vm.StatusText = $"解析完了 - 対象: {targetFiles.Count:N0} ブック, {cells:N0} セル (処理時間: {Util.FormatTime(sw.Elapsed)})");
        }

        // Returns the number of listed files, the cached cell total and the hits in file order.
        return (targetFiles.Count, cells, flatHits);
    }

    /// <summary>
    /// 単体のブック（メモリ内モデル）に対して検索実行
    /// </summary>
    private static void SearchInMemoryWorkbook(MemoryWorkbook wb, SearchRequest req, PreparedSearchRequest prepReq, List<SearchResultItem> hits, MainViewModel vm)
    {
        // The book-level check runs first, so a rejected workbook skips all of its sheets.
        if (!SearchEngine.CanProcessWorkbookPrepared(wb, prepReq, req.Option3)) return;
        foreach (var sheet in wb.Sheets)
        {
            // The sheet name is normalized with the same Option3 setting as the cell texts before
            // it is matched.
            string normName = SearchEngine.GetNormalized(sheet.Name, req.Option3);
            // Exclusion beats inclusion: an excluded sheet is skipped even if a match word also
            // fits it.
            if (SearchEngine.IsExcludedPrepared(normName, prepReq.SheetExclude)) continue; // シート名除外
            // Any single match word is enough to keep the sheet; an empty list keeps all sheets.
            if (prepReq.SheetMatch.Count > 0)
            {
                bool match = false;
                foreach (var word in prepReq.SheetMatch)
                {
                    if (SearchEngine.IsMatchPrepared(normName, word))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match) continue;
            }

            // Filter 1 または Filter 2 のいずれかが条件を満たすセルのみを有効とするリストを作成する
            var filter1Hits = new List<(MemoryCell Cell, string FoundWordsStr, bool IsCommentHit)>();
            // Records which same-sheet match words occur anywhere in the sheet. Together with
            // isSheetExcluded2, it decides after the cell pass whether any of the sheet's cell
            // hits are kept.
            var filter2FoundWords = new HashSet<string>();
            bool isSheetExcluded2 = false;

            // シート丸ごと解析の場合 (全文垂れ流し)
            if (sheet.IsTooLarge)
            {
                // A sheet flagged IsTooLarge is tested on its whole stored text first, so a sheet
                // that fails the same-sheet conditions is skipped without reopening the file.
                var normSheetText = SearchEngine.GetNormalized(sheet.FullText.ToString(), req.Option3);
                
                // Filter 2 ヒット確認
                foreach (var word in prepReq.SheetCellMatch)
                {
                    if (SearchEngine.IsMatchPrepared(normSheetText, word, true))
                        filter2FoundWords.Add(word.Original);
                }
                if (SearchEngine.IsExcludedPrepared(normSheetText, prepReq.SheetCellExclude, true))
                    isSheetExcluded2 = true;
                
                // Passes with no same-sheet words, or when any one of them was found. For example,
                // with words X and Y where only Y occurs, the sheet still passes.
                bool isFilter2Cleared = (prepReq.SheetCellMatch.Count == 0) || prepReq.SheetCellMatch.Any(p => filter2FoundWords.Contains(p.Original));
                if (isSheetExcluded2 || !isFilter2Cleared) continue;

                // Filter 1 も同時に行うために一度スキップして、下の SearchInFileSheetOnDemand に任せる
                bool isFilter1Cleared = (prepReq.CellMatch.Count == 0) || prepReq.CellMatch.Any(word => SearchEngine.IsMatchPrepared(normSheetText, word, true));
                // Reopening is skipped when no cell word occurs anywhere in the sheet text. Row
                // mode always reopens, because a match there can cross the boundary between two
                // cells.
                if (!isFilter1Cleared && !req.IsRowSearchMode) continue;

                // Hits come from the file on disk rather than the cache. filter2FoundWords already
                // holds the found words, so the final same-sheet check passes again for this
                // sheet.
                SearchInFileSheetOnDemand(wb, sheet, req, prepReq, filter1Hits, vm);
            }
            else if (req.IsRowSearchMode)
            {
                // 行検索モードの場合：同一行のセルを結合して検索
                // Shape entries ("[図形]") take part only when comments and shapes are included,
                // as in the per-cell mode below.
                var rowModeCells = sheet.Cells.Where(c => vm.IncludeCommentAndShape || c.Address?.EndsWith("[図形]") != true).ToList();
                // Groups by the stored Row value; each group is joined and searched as one row
                // text.
                foreach (var rowGroup in rowModeCells.GroupBy(c => c.Row))
                {
                    ProcessRowSearch(rowGroup, req, prepReq, filter1Hits);
                }

                // 同シート内ブック検索 (Filter 2) は通常のセル結合方式で実行
                if (prepReq.SheetCellMatch.Count > 0 || prepReq.SheetCellExclude.Count > 0)
                {
                    // In row mode the same-sheet words are tested per cell, on content only, never
                    // on comments.
                    foreach (var cell in rowModeCells)
                    {
                        // Cells with empty content add nothing to the same-sheet test.
                        string content = cell.Content ?? "";
                        if (string.IsNullOrWhiteSpace(content)) continue;
                        
                        string normCellText = SearchEngine.GetNormalized(content, req.Option3);

                        foreach (var pattern in prepReq.SheetCellMatch)
                        {
                            if (SearchEngine.IsMatchPrepared(normCellText, pattern, false))
                            {
                                filter2FoundWords.Add(pattern.Original);
                            }
                        }
                        if (SearchEngine.IsExcludedPrepared(normCellText, prepReq.SheetCellExclude))
                            isSheetExcluded2 = true;
                    }
                }
            }
            else
            {
                // 通常（個別セル）検索モードの場合
                foreach (var cell in sheet.Cells)
                {
                    // Shape entries are recognized only by the "[図形]" suffix on their address.
                    bool isShape = cell.Address?.EndsWith("[図形]") == true;
                    if (!vm.IncludeCommentAndShape && isShape) continue;

                    // Content and comment are normalized lazily, at most once each, and only when
                    // needed.
                    string rawText = cell.Content ?? "";
                    string normCellText = "";
                    bool isNormContentInited = false;

                    string rawComment = cell.Comment ?? "";
                    string normCommentText = "";
                    bool isCommentInited = false;

                    List<string> foundWordsList = new List<string>();

                    bool isContentHit = false; // セル本文ヒット
                    bool isCommentHit = false; // コメントヒット

                    // Each match word is tested on content and comment separately, and each text
                    // is also tested against the cell exclusions. For example, with content "A B",
                    // match A and exclude B, a comment containing "A" still counts, as a
                    // comment-only hit.
                    foreach (var word in prepReq.CellMatch)
                    {
                        bool wordFoundInContent = false;
                        if (!string.IsNullOrWhiteSpace(rawText))
                        {
                            if (!isNormContentInited)
                            {
                                normCellText = SearchEngine.GetNormalized(rawText, req.Option3);
                                isNormContentInited = true;
                            }
                            wordFoundInContent = SearchEngine.IsMatchPrepared(normCellText, word, false) &&
                                                 !SearchEngine.IsExcludedPrepared(normCellText, prepReq.CellExclude);
                        }

                        bool wordFoundInComment = false;
                        // Comments are searched only when comments and shapes are included.
                        if (vm.IncludeCommentAndShape && !string.IsNullOrWhiteSpace(rawComment))
                        {
                            if (!isCommentInited)
                            {
                                normCommentText = SearchEngine.GetNormalized(rawComment, req.Option3);
                                isCommentInited = true;
                            }
                            wordFoundInComment = SearchEngine.IsMatchPrepared(normCommentText, word, false) &&
                                                 !SearchEngine.IsExcludedPrepared(normCommentText, prepReq.CellExclude);
                        }

                        if (wordFoundInContent) isContentHit = true;
                        if (wordFoundInComment) isCommentHit = true;

                        if (wordFoundInContent || wordFoundInComment)
                        {
                            if (!foundWordsList.Contains(word.Original))
                                foundWordsList.Add(word.Original);
                        }
                    }

                    // セル固有の検索条件（Filter 1）にマッチしたか判定
                    if (foundWordsList.Count > 0)
                    {
                        // A cell matched only through its comment is flagged, which later adds
                        // "[コメント]" to its reported address.
                        bool isCommentOnlyHit = !isContentHit && isCommentHit;
                        filter1Hits.Add((cell, string.Join(", ", foundWordsList.Distinct()), isCommentOnlyHit));
                    }

                    // Filter 2 用バッファ (セル本文)
                    if (!string.IsNullOrWhiteSpace(rawText))
                    {
                        // The same-sheet test uses the cell content only; shape entries carry
                        // their text as content, so they take part when included.
                        if (!isNormContentInited)
                        {
                            normCellText = SearchEngine.GetNormalized(rawText, req.Option3);
                            isNormContentInited = true;
                        }
                        foreach (var pattern in prepReq.SheetCellMatch)
                        {
                            if (SearchEngine.IsMatchPrepared(normCellText, pattern, false))
                            {
                                filter2FoundWords.Add(pattern.Original);
                            }
                        }
                        if (SearchEngine.IsExcludedPrepared(normCellText, prepReq.SheetCellExclude))
                            isSheetExcluded2 = true;
                    }
                }
            }

            // Same-sheet conditions: no words given, or at least one found, and no exclusion seen
            // anywhere in the sheet.
            bool isSheetCellMatchCleared = (prepReq.SheetCellMatch.Count == 0) || prepReq.SheetCellMatch.Any(p => filter2FoundWords.Contains(p.Original));

            // Cell hits are only collected during the pass; they reach the result only when the
            // whole sheet clears both same-sheet conditions.
            if (!isSheetExcluded2 && isSheetCellMatchCleared)
            {
                if (filter1Hits.Count > 0)
                {
                    foreach (var fh in filter1Hits)
                    {
                        // Each stored hit carries the cell, its comma-joined match words and the
                        // comment-only flag.
                        var (cell, keySearch, isCommentOnlyHit) = fh;
                        // Suffixes are appended to an address that may already end in "[非表示]". For
                        // example, B3 hidden, comment-only and outside the print area gives
                        // "B3[非表示][コメント][印刷外]".
                        hits.Add(new SearchResultItem
                        {
                            FileName = Path.GetFileName(wb.FullPath),
                            FullPath = wb.FullPath, 
                            DirectoryPath = Path.GetDirectoryName(wb.FullPath) ?? "",
                            ReplacePath = "",
                            UpdateDate = wb.UpdateDate,
                            Updater = wb.Updater,
                            SheetName = sheet.Name,
                            SheetIndex = sheet.SheetIndex,
                            IsHiddenSheet = sheet.IsHidden,
                            CellAddress = cell.Address + (isCommentOnlyHit ? "[コメント]" : "") + (cell.IsOutOfPrintArea ? "[印刷外]" : ""),
                            SearchKey = keySearch,
                            CellValue = cell.Content ?? "",
                            HasComment = !string.IsNullOrWhiteSpace(cell.Comment),
                            CommentText = cell.Comment ?? ""
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// 同一行のセル群を結合して検索（行検索モード用）
    /// </summary>
    private static void ProcessRowSearch(IEnumerable<MemoryCell> rowCells, SearchRequest req, PreparedSearchRequest prepReq, List<(MemoryCell Cell, string FoundWordsStr, bool IsCommentHit)> filter1Hits)
    {
        // OrderBy is stable, so cells sharing a Col value keep their incoming order; parsed cells
        // all carry column 0 here, while shape entries carry their column.
        var orderedCells = rowCells.OrderBy(c => c.Col).ToList();
        if (orderedCells.Count == 0) return;

        // Contents are joined without a separator, so a word can match across two adjacent cells,
        // with each cell's start offset and length recorded. For example, "ab" at offset 0 and
        // "cd" at offset 2 let "bc" match at index 1, which falls inside the first cell.
        StringBuilder sbRow = new StringBuilder();
        List<(int StartIdx, int Length, MemoryCell Cell)> cellOffsets = new List<(int StartIdx, int Length, MemoryCell Cell)>();
        
        foreach (var cell in orderedCells)
        {
            if (!string.IsNullOrEmpty(cell.Content))
            {
                cellOffsets.Add((sbRow.Length, cell.Content.Length, cell));
                sbRow.Append(cell.Content);
            }
        }
        
        string rowText = sbRow.ToString();
        // A row whose cells have no content (comment-only cells, for instance) yields no hits.
        if (string.IsNullOrEmpty(rowText)) return;

        string normRow = SearchEngine.GetNormalized(rowText, req.Option3);

        // 行全体として除外ワードにかかるかどうかを先にチェック
        if (SearchEngine.IsExcludedPrepared(normRow, prepReq.CellExclude, true))
            return;

        var matchedCellsToPopulate = new HashSet<MemoryCell>();
        var matchedKeywords = new Dictionary<MemoryCell, List<string>>();

        // With no match words, a non-excluded row is reported once, through its first non-empty
        // cell, with an empty word list.
        if (prepReq.CellMatch.Count == 0)
        {
            // 行に含まれるキーワードが検索条件（CellMatch）指定なし、かつ除外も行全体にヒットしない場合
            // 行の先頭の有効なセルを出力する
            if (cellOffsets.Count > 0)
            {
                var firstCell = cellOffsets[0].Cell;
                matchedCellsToPopulate.Add(firstCell);
                matchedKeywords[firstCell] = new List<string>();
            }
        }
        else
        {
            // キーワードが指定されている場合は、そのキーワードを含むセルを出力
            bool anyMatch = false;
            foreach (var pattern in prepReq.CellMatch)
            {
                // Each returned tuple's Item1 is a start index into the joined row text, which is
                // mapped back to a cell using the recorded offsets.
                var matches = SearchEngine.GetMatchIndicesPrepared(normRow, pattern, true);
                if (matches.Count > 0)
                {
                    anyMatch = true;
                    foreach (var match in matches)
                    {
                        var target = cellOffsets.FirstOrDefault(m => match.Item1 >= m.StartIdx && match.Item1 < (m.StartIdx + m.Length));
                        var realCell = target.Cell;
                        
                        // A cell without an address is reported as the row's first non-empty cell.
                        var tCell = realCell.Address != null ? realCell : cellOffsets[0].Cell;
                        matchedCellsToPopulate.Add(tCell);
                        if (!matchedKeywords.ContainsKey(tCell)) 
                            matchedKeywords[tCell] = new List<string>();
                        if (!matchedKeywords[tCell].Contains(pattern.Original))
                            matchedKeywords[tCell].Add(pattern.Original);
                    }
                }
            }
            // When no match word occurs anywhere in the row, nothing is added.
            if (!anyMatch) return;
        }

        // The HashSet keeps each cell once, and its word list keeps each word once, so two matches
        // of the same word in one cell give a single hit.
        foreach (var cell in matchedCellsToPopulate)
        {
            filter1Hits.Add((cell, string.Join(", ", matchedKeywords[cell]), false));
        }
    }

    /// <summary>
    /// 指定シートの Excel 展開XMLスキャン (XML表記・実セルベースの高速スキャン・目視非表示探知・隠し図形探知)
    /// </summary>
    private static void SearchInFileSheetOnDemand(MemoryWorkbook wb, MemorySheet sheet, SearchRequest req, PreparedSearchRequest prepReq, List<(MemoryCell Cell, string FoundWordsStr, bool IsCommentHit)> filter1Hits, MainViewModel vm)
    {
        // Any failure is logged with path and sheet name; hits added before the failure stay in
        // filter1Hits.
        try
        {
            // FileShare.ReadWrite allows opening a file that another process holds open for
            // writing.
            using var fs = new FileStream(wb.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            SpreadsheetDocument document;
            MemoryStream? msFallback = null;
            try
            {
                // If the package cannot be opened from the file stream, it is copied into memory
                // and opened again; a failure there is wrapped with the inner message.
                document = SpreadsheetDocument.Open(fs, false);
            }
            catch
            {
                fs.Position = 0;
                msFallback = new MemoryStream();
                try
                {
                    fs.CopyTo(msFallback);
                    msFallback.Position = 0;
                    document = SpreadsheetDocument.Open(msFallback, false);
                }
                catch (Exception ex)
                {
                    msFallback.Dispose();
                    throw new Exception($"Fallback memory stream open failed: {ex.Message}", ex);
                }
            }
            // Document and fallback stream are disposed when this block ends, the document first;
            // the file stream closes when the method scope ends.
            using (msFallback)
            using (document)
            {
                var wbPart = document.WorkbookPart;
                if (wbPart?.Workbook == null) return;

                // --- 事前ロード: [印刷範囲] 定義 (高速化) ---
                var printAreaMap = Util.ParsePrintAreas(wbPart.Workbook.DefinedNames?.Elements<DefinedName>());

                // The sheet is found by matching its name with the cached sheet's name; the first
                // equal name is used.
                var sheets = wbPart.Workbook.Descendants<Sheet>();
                var sheetInfo = sheets.FirstOrDefault(s => (string?)s.Name == sheet.Name);
                if (sheetInfo == null) return;

                // The shared-string texts are copied to an array once, so GetCellValue can look
                // them up by index.
                var sharedStrings = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i => i.InnerText).ToArray() ?? Array.Empty<string>();

                string sheetRelId = sheetInfo.Id?.Value ?? "";
                // The worksheet part is found through the sheet's relationship id; a sheet without
                // one ends the method with no hits.
                var wsPart = wbPart.Parts.FirstOrDefault(p => p.RelationshipId == sheetRelId).OpenXmlPart as WorksheetPart;
                if (wsPart != null)
                {
                    // --- マージ情報とセル参照座標の事前計算 ---
                    var (mergedSet, mergedTopLeft) = GetMergeCellsInfo(wsPart);

                    // --- コメント（ノート）を抽出して保持 ---
                    var comments = new Dictionary<string, string>();
                    // Comments are read only when comments and shapes are included, keyed by cell
                    // reference and cut to 32,700 characters.
                    if (vm.IncludeCommentAndShape)
                    {
                        if (wsPart.WorksheetCommentsPart?.Comments?.CommentList != null)
                        {
                            foreach (var c in wsPart.WorksheetCommentsPart.Comments.CommentList.Elements<Comment>())
                            {
                                if (c.Reference?.Value != null)
                                {
                                    string text = c.CommentText?.InnerText ?? "";
                                    if (text.Length > 32700) text = text.Substring(0, 32700);
                                    comments[c.Reference.Value] = text;
                                }
                            }
                        }
                    }

                    // Addresses that have a cell element are recorded, so the comment pass below
                    // skips them; the set stays null when comments are excluded.
                    HashSet<string>? handledCellFallbackAddrs = vm.IncludeCommentAndShape ? new HashSet<string>() : null;

                    // =========================================================================
                    // 目視非表示（フィルタ・オートフィルタ・隠し列）の事前完全スキャン
                    // =========================================================================
                    HashSet<int> hiddenCols = new HashSet<int>();
                    // Hidden column ranges are expanded to single 1-based columns; for example,
                    // Min 3 and Max 5 hidden adds 3, 4 and 5.
                    var cols = wsPart.Worksheet?.Elements<Columns>().FirstOrDefault();
                    if (cols != null)
                    {
                        foreach (var col in cols.Elements<Column>())
                        {
                            if (col.Hidden != null && col.Hidden.Value)
                            {
                                uint min = col.Min?.Value ?? 1;
                                uint max = col.Max?.Value ?? 1;
                                for (int c2 = (int)min; c2 <= (int)max; c2++)
                                {
                                    hiddenCols.Add(c2);
                                }
                            }
                        }
                    }

                    // =========================================================================
                    // --- 本文セル処理 (XMLの行数分置き) ---
                    // =========================================================================
                    var rows = wsPart.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>();
                    if (rows != null)
                    {
                        // 非表示行（表示判定用）を先に事前走査
                        HashSet<int> hiddenRows = new HashSet<int>();
                        // First pass over the rows, collecting hidden row numbers. A row without
                        // RowIndex takes the previous row plus one, so rows 2, (none), 7 are read
                        // as 2, 3 and 7.
                        int filterRowIndexPre = 1;
                        foreach (var r in rows)
                        {
                            int rIndex = (int)(r.RowIndex?.Value ?? (uint)filterRowIndexPre);
                            filterRowIndexPre = rIndex + 1;
                            if (r.Hidden != null && r.Hidden.Value)
                            {
                                hiddenRows.Add(rIndex);
                            }
                        }

                        // Second pass. It needs the complete hiddenRows set, because a merged
                        // range that starts on an early row is judged against later rows too.
                        int filterRowIndex = 1;
                        foreach (var r in rows)
                        {
                            bool isRowHidden = r.Hidden != null && r.Hidden.Value;
                            int actualRowIndex = (int)(r.RowIndex?.Value ?? (uint)filterRowIndex);
                            filterRowIndex = actualRowIndex + 1;

                            // The column counter supplies addresses for cells without a reference
                            // and positions for the hidden and print-area tests.
                            int filterColIndex = 1;
                            // Row mode collects this row's cells here and hands them to
                            // ProcessRowSearch once the row is finished.
                            List<MemoryCell>? rowCellsForScan = req.IsRowSearchMode ? new List<MemoryCell>() : null;
                            
                            foreach (var c in r.Elements<Cell>())
                            {
                                string addr = c.CellReference?.Value ?? "";
                                if (string.IsNullOrEmpty(addr))
                                {
                                    // A cell without a reference is given one built from the
                                    // running column and the row, e.g. column 3 on row 5 gives
                                    // "C5".
                                    addr = CellAddressUtil.GetColumnLetterFrom1Based(filterColIndex) + actualRowIndex.ToString();
                                }
                                else
                                {
                                    // An explicit reference resets the counter, so gaps between
                                    // written cells do not shift later positions.
                                    filterColIndex = CellAddressUtil.GetColumn1Based(addr);
                                }
                                // Recorded before the merge check, so comments on covered merged
                                // cells are not added again by the comment pass.
                                handledCellFallbackAddrs?.Add(addr);

                                // マージセル（左上以外）のフィルタ
                                if (mergedSet.Contains(addr))
                                {
                                    // Cells covered by a merge, other than its top-left cell, are
                                    // skipped, but the column still advances.
                                    filterColIndex++;
                                    continue;
                                }

                                // Formula cells yield their stored cached value, not the formula
                                // text.
                                string content = GetCellValue(c, sharedStrings);
                                string? rawComment = null;
                                if (vm.IncludeCommentAndShape)
                                    comments.TryGetValue(addr, out rawComment);

                                // Cells with neither content nor comment are ignored, even in row
                                // mode.
                                if (!string.IsNullOrWhiteSpace(content) || !string.IsNullOrWhiteSpace(rawComment))
                                {
                                    string normText = "";
                                    bool isNormContentInited = false;

                                    string normComment = "";
                                    bool isNormCommentInited = false;

                                    List<string> foundWordsList = new List<string>();
                                    bool isContentHit = false;
                                    bool isCommentHit = false;

                                    // The same per-word test as the cached per-cell search, so
                                    // on-demand and cached results agree.
                                    foreach (var pattern in prepReq.CellMatch)
                                    {
                                        bool wordFoundInContent = false;
                                        if (!string.IsNullOrWhiteSpace(content))
                                        {
                                            if (!isNormContentInited)
                                            {
                                                normText = SearchEngine.GetNormalized(content, req.Option3);
                                                isNormContentInited = true;
                                            }
                                            wordFoundInContent = SearchEngine.IsMatchPrepared(normText, pattern, false) &&
                                                                 !SearchEngine.IsExcludedPrepared(normText, prepReq.CellExclude);
                                        }

                                        bool wordFoundInComment = false;
                                        if (vm.IncludeCommentAndShape && !string.IsNullOrWhiteSpace(rawComment))
                                        {
                                            if (!isNormCommentInited)
                                            {
                                                normComment = SearchEngine.GetNormalized(rawComment, req.Option3);
                                                isNormCommentInited = true;
                                            }
                                            wordFoundInComment = SearchEngine.IsMatchPrepared(normComment, pattern, false) &&
                                                                 !SearchEngine.IsExcludedPrepared(normComment, prepReq.CellExclude);
                                        }

                                        if (wordFoundInContent) isContentHit = true;
                                        if (wordFoundInComment) isCommentHit = true;

                                        if (wordFoundInContent || wordFoundInComment)
                                        {
                                            if (!foundWordsList.Contains(pattern.Original))
                                                foundWordsList.Add(pattern.Original);
                                        }
                                    }

                                    if (foundWordsList.Count > 0)
                                    {
                                        // The hidden suffix is set here, because the stored
                                        // large-sheet text has no per-cell addresses. The cell's
                                        // row comes from RowIndex, or 0 when that is absent.
                                        string adrCalc = addr + (IsCellVisuallyHidden(addr, isRowHidden, filterColIndex, hiddenRows, hiddenCols, mergedTopLeft) ? "[非表示]" : "");
                                        var hCell = new MemoryCell(adrCalc, (int)(r.RowIndex?.Value ?? 0), 0)
                                        {
                                            Content = content,
                                            Comment = string.IsNullOrWhiteSpace(rawComment) ? null : rawComment,
                                            IsOutOfPrintArea = Util.IsOutOfPrintArea(actualRowIndex - 1, filterColIndex - 1, printAreaMap, sheet.SheetIndex)
                                        };
                                        
                                        // Row mode buffers matching cells; the hits then come from
                                        // the joined-row search rather than from this per-cell
                                        // test.
                                        if (req.IsRowSearchMode)
                                        {
                                            rowCellsForScan!.Add(hCell);
                                        }
                                        else
                                        {
                                            bool isCommentOnlyHit = !isContentHit && isCommentHit;
                                            filter1Hits.Add((hCell, string.Join(", ", foundWordsList.Distinct()), isCommentOnlyHit));
                                        }
                                    }
                                    else if (req.IsRowSearchMode)
                                    {
                                        // 条件非一致でも行結合用にセルを保持する
                                        string adrCalc = addr + (IsCellVisuallyHidden(addr, isRowHidden, filterColIndex, hiddenRows, hiddenCols, mergedTopLeft) ? "[非表示]" : "");
                                        // In row mode non-matching cells are kept too, because
                                        // their text may complete a match across cell boundaries.
                                        var hCell = new MemoryCell(adrCalc, (int)(r.RowIndex?.Value ?? 0), 0)
                                        {
                                            Content = content,
                                            Comment = string.IsNullOrWhiteSpace(rawComment) ? null : rawComment,
                                            IsOutOfPrintArea = Util.IsOutOfPrintArea(actualRowIndex - 1, filterColIndex - 1, printAreaMap, sheet.SheetIndex)
                                        };
                                        rowCellsForScan!.Add(hCell);
                                    }
                                }
                                // Advances for every cell element, including cells that were
                                // skipped as empty.
                                filterColIndex++;
                            }
                            
                            if (req.IsRowSearchMode)
                            {
                                // Runs once per row. Only cells with content affect the joined
                                // text; cells holding just a comment add nothing to it.
                                ProcessRowSearch(rowCellsForScan!, req, prepReq, filter1Hits);
                            }
                        }
                    }

                    // =========================================================================
                    // --- 手動コメント（ノート）と座標図形を Filter 1 にマージ ---
                    // =========================================================================
                    if (vm.IncludeCommentAndShape && !req.IsRowSearchMode)
                    {
                        // [手動コメント] 処理（本文セルで処理済みのものはスキップ）
                        foreach (var kvp in comments)
                        {
                            // These are comments whose address had no cell element in the sheet
                            // data.
                            var addrRef = kvp.Key;
                            var rawText = kvp.Value;

                            // The set is non-null here, since this block runs only when comments
                            // are included.
                            if (handledCellFallbackAddrs != null && handledCellFallbackAddrs.Contains(addrRef)) continue;
                            if (string.IsNullOrWhiteSpace(rawText)) continue;

                            // Normalized once, then tested against every match word.
                            string text = SearchEngine.GetNormalized(rawText, req.Option3);

                            List<string> foundWordsList = new List<string>();
                            foreach (var pattern in prepReq.CellMatch)
                            {
                                if (SearchEngine.IsMatchPrepared(text, pattern, false) &&
                                    !SearchEngine.IsExcludedPrepared(text, prepReq.CellExclude))
                                {
                                    if (!foundWordsList.Contains(pattern.Original))
                                        foundWordsList.Add(pattern.Original);
                                }
                            }

                            if (foundWordsList.Count == 0) continue;

                            // The Util row and column indices feed only the print-area test; the
                            // cell's own row comes from CellAddressUtil.GetRow1Based.
                            int rIndex = Util.GetRowIndexFromAddress(addrRef);
                            int cIndex = Util.GetColumnIndexFromAddress(addrRef);
                            var hCell = new MemoryCell(addrRef, CellAddressUtil.GetRow1Based(addrRef), 0)
                            {
                                Content = "",
                                Comment = rawText,
                                IsOutOfPrintArea = Util.IsOutOfPrintArea(rIndex, cIndex, printAreaMap, sheet.SheetIndex)
                            };
                            // Comment-only entries are always flagged, so their address is
                            // reported with "[コメント]".
                            filter1Hits.Add((hCell, string.Join(", ", foundWordsList.Distinct()), true));
                        }

                        // [隠し図形テキストボックス 絶対座標スキャン] 
                        if (wsPart.DrawingsPart?.WorksheetDrawing != null)
                        {
                            // Each child of the drawing is treated as one shape, its non-blank
                            // text runs joined with newlines and cut to 32,700 characters.
                            var wsDrawing = wsPart.DrawingsPart.WorksheetDrawing;
                            foreach (var element in wsDrawing.ChildElements)
                            {
                                string shapeText = string.Join("\n", element.Descendants<DrawingText>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
                                if (shapeText.Length > 32700) shapeText = shapeText.Substring(0, 32700);
                                if (string.IsNullOrWhiteSpace(shapeText)) continue;

                                // 座標取得（twoCellAnchor）
                                var fromMarker = element.GetFirstChild<FromMarker>();
                                var toMarker = element.GetFirstChild<ToMarker>();

                                // The shape's position is the midpoint of its from and to markers,
                                // by integer division. From column 2, row 4 to column 5, row 9
                                // gives column 3, row 6, reported as "D7[図形]". An unreadable to
                                // marker leaves the from marker; with no from marker, the shape
                                // sits at A1.
                                int colVal = 0;
                                int rowVal = 0;
                                // 中心値を算出
                                if (fromMarker != null)
                                {
                                    int.TryParse(fromMarker.ColumnId?.Text, out colVal);
                                    int.TryParse(fromMarker.RowId?.Text, out rowVal);
                                    if (toMarker != null)
                                    {
                                        if (int.TryParse(toMarker.ColumnId?.Text, out int cTo) && int.TryParse(toMarker.RowId?.Text, out int rTo))
                                        {
                                            colVal = (colVal + cTo) / 2;
                                            rowVal = (rowVal + rTo) / 2;
                                        }
                                    }
                                }

                                // Markers are 0-based, so one is added to both before the address
                                // is built.
                                string refStr = CellAddressUtil.GetColumnLetterFrom1Based(colVal + 1) + (rowVal + 1) + "[図形]";

                                string normText = SearchEngine.GetNormalized(shapeText, req.Option3);

                                List<string> foundWordsList = new List<string>();
                                foreach (var pattern in prepReq.CellMatch)
                                {
                                    // Shape text is tested with the same flag as whole-sheet text,
                                    // unlike single cells, which use false.
                                    if (SearchEngine.IsMatchPrepared(normText, pattern, true) && 
                                        !SearchEngine.IsExcludedPrepared(normText, prepReq.CellExclude, true))
                                    {
                                        if (!foundWordsList.Contains(pattern.Original))
                                            foundWordsList.Add(pattern.Original);
                                    }
                                }

                                if (foundWordsList.Count == 0) continue;

                                // Shape entries carry a real column, unlike parsed cells, which
                                // carry 0.
                                var hCell = new MemoryCell(refStr, rowVal + 1, colVal + 1)
                                {
                                    Content = shapeText,
                                    IsOutOfPrintArea = Util.IsOutOfPrintArea(rowVal, colVal, printAreaMap, sheet.SheetIndex)
                                };
                                // Shape hits are never comment-only.
                                filter1Hits.Add((hCell, string.Join(", ", foundWordsList.Distinct()), false));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged against the workbook path so it can be traced to its file.
            LogWithFile($"[ERROR] [ExcelParser] SearchInFileSheetOnDemand Error ({wb.FullPath} - {sheet.Name}):\n{ex}", Brushes.Red, wb.FullPath);
        }
    }

    /// <summary>
    /// Excel（OpenXML）ライブラリ読み込み不可の暗号化ブックか否かを判定（ファイルシグネチャチェック）
    /// </summary>
    private static bool IsEncryptedExcel(string filePath)
    {
        // Reads the first eight bytes and reports true when they match the compound-file
        // signature. Files shorter than eight bytes, short reads and any I/O error give false.
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Too short to hold the signature, so it cannot be a compound file.
            if (fs.Length < 8) return false;
            var buffer = new byte[8];
            if (fs.Read(buffer, 0, 8) < 8) return false;

            // OLE2 Compound File Header: D0 CF 11 E0 A1 B1 1A E1
            return buffer[0] == 0xD0 && buffer[1] == 0xCF &&
                   buffer[2] == 0x11 && buffer[3] == 0xE0 &&
                   buffer[4] == 0xA1 && buffer[5] == 0xB1 &&
                   buffer[6] == 0x1A && buffer[7] == 0xE1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 1ファイルを DocumentFormat.OpenXml で XML直接スキャン・展開（ClosedXMLの重い読み込みを完全にスキップ）
    /// </summary>
    private static MemoryWorkbook ParseAndCacheExcelFile(string filePath, long ticks)
    {
        // Created before any check, so every early return still hands back a workbook stamped with
        // the path and ticks; the caller caches it like any other.
        var memBook = new MemoryWorkbook(filePath, ticks);
        string fileName = Path.GetFileName(filePath);

        // --- パスワード保護（暗号化）ブックの判別 ---
        if (IsEncryptedExcel(filePath))
        {
            // An encrypted file is cached as a workbook without sheets, so it is not re-read until
            // its last-write time changes.
            LogWithFile($"[WARN] パスワード保護（暗号化）されているため解析をスキップしました: {fileName}", WarnBrush, filePath);
            return memBook;
        }

        string dir = Path.GetDirectoryName(filePath) ?? "";
        // ReplacePath holds just the name of the folder that contains the file.
        memBook.ReplacePath = new DirectoryInfo(dir).Name;
        // The update date is kept as formatted text ("yyyy/MM/dd HH:mm") for display.
        memBook.UpdateDate = new FileInfo(filePath).LastWriteTime.ToString("yyyy/MM/dd HH:mm");

        FileStream? fs = null;
        MemoryStream? ms = null;
        SpreadsheetDocument? document = null;
        try
        {
            Exception? lastEx = null;
            // Up to five attempts, 150 ms apart, at most 600 ms of waiting in all. A zero-length
            // file is closed and retried. If all attempts find it empty, lastEx stays null and the
            // error log has no detail.
            for (int retry = 1; retry <= 5; retry++)
            {
                try
                {
                    fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    if (fs.Length > 0)
                    {
                        try
                        {
                            // A successful open, direct or through the memory copy, leaves the
                            // retry loop before the wait.
                            document = SpreadsheetDocument.Open(fs, false);
                            break;
                        }
                        catch
                        {
                            fs.Position = 0;
                            // The memory copy is a second try for a package that cannot be opened
                            // from the file stream; if it fails too, the catch below clears
                            // everything.
                            ms = new MemoryStream();
                            fs.CopyTo(ms);
                            ms.Position = 0;
                            document = SpreadsheetDocument.Open(ms, false);
                            break;
                        }
                    }
                    else
                    {
                        fs.Dispose();
                        fs = null;
                    }
                }
                catch (Exception ex)
                {
                    // Everything opened in this attempt is disposed and cleared, so the next
                    // attempt starts from scratch and the finally block does not dispose anything
                    // twice.
                    lastEx = ex;
                    document?.Dispose();
                    document = null;
                    ms?.Dispose();
                    ms = null;
                    fs?.Dispose();
                    fs = null;
                }

                if (retry < 5)
                {
                    System.Threading.Thread.Sleep(150); // リトライ待機
                }
            }

            // After five failures the error is logged and the workbook is returned without sheets.
            if (document == null)
            {
                LogWithFile($"[ERROR] {fileName} はファイルが壊れているか、ロック中のため読み取れませんでした。\n詳細エラー: {lastEx}", Brushes.Red, filePath);
                return memBook;
            }

            var wbPart = document.WorkbookPart;

            // The package's last-modified-by value, trimmed, becomes the workbook's updater.
            memBook.Updater = document.PackageProperties?.LastModifiedBy?.Trim() ?? "";

            if (wbPart?.Workbook == null) return memBook;

            // --- 事前ロード: [印刷範囲] 定義 ---
            var printAreaMap = Util.ParsePrintAreas(wbPart.Workbook.DefinedNames?.Elements<DefinedName>());

            // 共有文字列
            var sharedStrings = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i => i.InnerText).ToArray() ?? Array.Empty<string>();

            // Sheets are read in workbook order, and sheetIdCounter gives the 0-based position
            // used as SheetIndex and as the print-area lookup key.
            var sheets = wbPart.Workbook.Descendants<Sheet>();
            int sheetIdCounter = 0;

            foreach (var sheetInfo in sheets)
            {
                string sheetName = sheetInfo.Name?.Value ?? "Sheet";
                // Any state other than Visible counts as hidden; a missing state counts as
                // visible.
                bool isHidden = sheetInfo.State != null && sheetInfo.State.Value != SheetStateValues.Visible;
                int sheetId = sheetIdCounter++;

                // The sheet is added to the workbook even when its worksheet part cannot be found,
                // in which case it has no cells.
                var memSheet = new MemorySheet(sheetId, sheetName) { IsHidden = isHidden };
                string sheetRelId = sheetInfo.Id?.Value ?? "";
                var wsPart = wbPart.Parts.FirstOrDefault(p => p.RelationshipId == sheetRelId).OpenXmlPart as WorksheetPart;
                if (wsPart != null)
                {
                    // --- マージ情報とセル参照座標の事前計算 ---
                    var (mergedSet, mergedTopLeft) = GetMergeCellsInfo(wsPart);

                    // --- コメント XML 抽出 ---
                    var comments = new Dictionary<string, string>();
                    // Comments are stored whatever the view model's include setting, because the
                    // cache is shared; the setting is applied when searching.
                    if (wsPart.WorksheetCommentsPart?.Comments?.CommentList != null)
                    {
                        foreach (var c in wsPart.WorksheetCommentsPart.Comments.CommentList.Elements<Comment>())
                        {
                            if (c.Reference?.Value != null)
                            {
                                string text = c.CommentText?.InnerText ?? "";
                                if (text.Length > 32700) text = text.Substring(0, 32700);
                                comments[c.Reference.Value] = text;
                            }
                        }
                    }

                    // Addresses with a cell element, recorded so their comments are not added a
                    // second time.
                    HashSet<string> handledCellFallbackAddrs = new HashSet<string>();

                    // =========================================================================
                    // 目視非表示（フィルタ・オートフィルタ・隠し列）の事前完全スキャン
                    // =========================================================================
                    HashSet<int> hiddenRows = new HashSet<int>();
                    HashSet<int> hiddenCols = new HashSet<int>();

                    // Same hidden-column expansion as in the on-demand scan, giving 1-based column
                    // numbers.
                    var cols = wsPart.Worksheet?.Elements<Columns>().FirstOrDefault();
                    if (cols != null)
                    {
                        foreach (var col in cols.Elements<Column>())
                        {
                            if (col.Hidden != null && col.Hidden.Value)
                            {
                                uint min = col.Min?.Value ?? 1;
                                uint max = col.Max?.Value ?? 1;
                                for (int c = (int)min; c <= (int)max; c++)
                                {
                                    hiddenCols.Add(c);
                                }
                            }
                        }
                    }

                    // =========================================================================
                    // --- 本文セル (XMLの行数分のみ走査) ---
                    // =========================================================================
                    var rows = wsPart.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>();
                    if (rows != null)
                    {
                        // 非表示行（表示判定用）を先に事前走査
                        int filterRowIndexPre = 1;
                        // A first pass collects hidden rows, because hidden checks on merged
                        // ranges need every row of the range.
                        foreach (var r in rows)
                        {
                            int rIndex = (int)(r.RowIndex?.Value ?? (uint)filterRowIndexPre);
                            filterRowIndexPre = rIndex + 1;
                            if (r.Hidden != null && r.Hidden.Value)
                            {
                                hiddenRows.Add(rIndex);
                            }
                        }

                        int filterRowIndex = 1;
                        foreach (var r in rows)
                        {
                            bool isRowHidden = r.Hidden != null && r.Hidden.Value;
                            // A missing RowIndex continues from the previous row, matching the
                            // first pass.
                            int actualRowIndex = (int)(r.RowIndex?.Value ?? (uint)filterRowIndex);
                            filterRowIndex = actualRowIndex + 1;

                            int filterColIndex = 1;
                            foreach (var c in r.Elements<Cell>())
                            {
                                string addr = c.CellReference?.Value ?? "";
                                if (string.IsNullOrEmpty(addr))
                                {
                                    addr = CellAddressUtil.GetColumnLetterFrom1Based(filterColIndex) + actualRowIndex.ToString();
                                }
                                else
                                {
                                    // An explicit reference resets the running column, so gaps
                                    // between written cells do not shift positions.
                                    filterColIndex = CellAddressUtil.GetColumn1Based(addr);
                                }
                                // Recorded before the merge check, so comments on covered merged
                                // cells are dropped too.
                                handledCellFallbackAddrs.Add(addr);

                                // マージセル（左上以外）のフィルタ
                                if (mergedSet.Contains(addr))
                                {
                                    // Covered merge cells are skipped; only the top-left cell of a
                                    // merge is stored.
                                    filterColIndex++;
                                    continue;
                                }

                                string content = GetCellValue(c, sharedStrings);

                                string? rawComment = null;
                                comments.TryGetValue(addr, out rawComment);

                                // 本文またはコメントのあるセルをメモリに格納（静的キャッシュ用）
                                if (!string.IsNullOrWhiteSpace(content) || !string.IsNullOrWhiteSpace(rawComment))
                                {
                                    // The hidden suffix becomes part of the stored address, and
                                    // the cell is stored with column 0.
                                    string xmlAddr = addr + (IsCellVisuallyHidden(addr, isRowHidden, filterColIndex, hiddenRows, hiddenCols, mergedTopLeft) ? "[非表示]" : "");
                                    var memCell = new MemoryCell(xmlAddr, actualRowIndex, 0)
                                    {
                                        Content = content,
                                        Comment = string.IsNullOrWhiteSpace(rawComment) ? null : rawComment,
                                        IsOutOfPrintArea = Util.IsOutOfPrintArea(actualRowIndex - 1, filterColIndex - 1, printAreaMap, sheetId)
                                    };
                                    // Only cells with content or a comment are stored, which keeps
                                    // the cached sheets small.
                                    memSheet.AddCell(memCell);
                                }
                                filterColIndex++;
                            }
                        }
                    }

                    // --- コメント（ノート） XMLのみの空セルのメモリ格納 ---
                    foreach (var kvp in comments)
                    {
                        string addrRef = kvp.Key;
                        string rawText = kvp.Value;

                        // Skips comments whose address had a cell element, whether that cell was
                        // stored, was empty or was a covered merge cell.
                        if (handledCellFallbackAddrs.Contains(addrRef)) continue;
                        if (string.IsNullOrWhiteSpace(rawText)) continue;

                        int rIndex = Util.GetRowIndexFromAddress(addrRef);
                        int cIndex = Util.GetColumnIndexFromAddress(addrRef);
                        // A comment-only cell has empty content, so per-cell search can match it
                        // only through its comment.
                        var memCell = new MemoryCell(addrRef, CellAddressUtil.GetRow1Based(addrRef), 0)
                        {
                            Content = "",
                            Comment = rawText,
                            IsOutOfPrintArea = Util.IsOutOfPrintArea(rIndex, cIndex, printAreaMap, sheetId)
                        };
                        memSheet.AddCell(memCell);
                    }

                    // =========================================================================
                    // --- 隠し図形テキストボックス 絶対座標スキャン（twoCellAnchorの座標中心を抽出） ---
                    // =========================================================================
                    if (wsPart.DrawingsPart?.WorksheetDrawing != null)
                    {
                        var wsDrawing = wsPart.DrawingsPart.WorksheetDrawing;
                        foreach (var element in wsDrawing.ChildElements)
                        {
                            // Non-blank text runs of the shape are joined with newlines and cut to
                            // 32,700 characters; shapes without text are not stored.
                            string shapeText = string.Join("\n", element.Descendants<DrawingText>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
                            if (shapeText.Length > 32700) shapeText = shapeText.Substring(0, 32700);
                            if (string.IsNullOrWhiteSpace(shapeText)) continue;

                            var fromMarker = element.GetFirstChild<FromMarker>();
                            var toMarker = element.GetFirstChild<ToMarker>();

                            int colVal = 0;
                            int rowVal = 0;
                            // 座標中心を算出
                            if (fromMarker != null)
                            {
                                int.TryParse(fromMarker.ColumnId?.Text, out colVal);
                                int.TryParse(fromMarker.RowId?.Text, out rowVal);
                                if (toMarker != null)
                                {
                                    if (int.TryParse(toMarker.ColumnId?.Text, out int cTo) && int.TryParse(toMarker.RowId?.Text, out int rTo))
                                    {
                                        colVal = (colVal + cTo) / 2;
                                        rowVal = (rowVal + rTo) / 2;
                                    }
                                }
                            }

                            // 0-based から 1-based アドレス文字列へ
                            string refStr = CellAddressUtil.GetColumnLetterFrom1Based(colVal + 1) + (rowVal + 1) + "[図形]";

                            // Stored with the midpoint address plus "[図形]" and 1-based row and
                            // column, so the search code can tell it from ordinary cells.
                            var memCell = new MemoryCell(refStr, rowVal + 1, colVal + 1)
                            {
                                Content = shapeText,
                                IsOutOfPrintArea = Util.IsOutOfPrintArea(rowVal, colVal, printAreaMap, sheetId)
                            };
                            // Shape entries are added after all cells and comments of the sheet.
                            memSheet.AddCell(memCell);
                        }
                    }
                }

                // --- シートキャッシュを追加 ---
                memBook.AddSheet(memSheet);
            }
        }
        catch (Exception ex)
        {
            // On an unexpected error, the sheets added so far are kept and returned with the
            // workbook.
            LogWithFile($"[ERROR] {fileName} の解析中に予期せぬエラーが発生しました:\n{ex}", Brushes.Red, filePath);
        }
        finally
        {
            // Disposed in reverse order of opening; each may be null, depending on how far the
            // retries got.
            document?.Dispose();
            ms?.Dispose();
            fs?.Dispose();
        }

        // Always non-null; callers tell failures apart only by the missing sheets.
        return memBook;
    }

    /// <summary>
    /// セルの共有文字列・インライン文字列・数式文字列・リッチテキストを展開して取得
    /// </summary>
    private static string GetCellValue(Cell cell, string[] sharedStrings)
    {
        string val = "";
        // A shared-string cell holds an index into the table; an unparsable or out-of-range index
        // leaves the value empty.
        if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
        {
            if (int.TryParse(cell.CellValue?.Text, out int ssIdx) && ssIdx >= 0 && ssIdx < sharedStrings.Length)
            {
                val = sharedStrings[ssIdx];
            }
        }
        else if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
        {
            // InnerText joins all text runs of the inline string.
            val = cell.InlineString?.InnerText ?? "";
        }
        else
        {
            // 数値、日付、論理値、数式など
            val = cell.CellValue?.Text ?? "";
        }
        // Every value is cut to 32,700 characters, the same cap used for comments and shapes.
        if (val.Length > 32700) val = val.Substring(0, 32700);
        return val;
    }

    /// <summary>
    /// セル結合情報（結合範囲セットと、結合主左上→範囲マップ）を事前ロードする
    /// </summary>
    private static (HashSet<string> mergedSet, Dictionary<string, (int minR, int maxR, int minC, int maxC)> mergeMap) GetMergeCellsInfo(WorksheetPart wsPart)
    {
        // Both collections ignore case, so "b2" and "B2" name the same cell.
        var mergedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mergeMap = new Dictionary<string, (int minR, int maxR, int minC, int maxC)>(StringComparer.OrdinalIgnoreCase);

        var mergeCells = wsPart.Worksheet?.Elements<MergeCells>().FirstOrDefault();
        if (mergeCells != null)
        {
            foreach (var mc in mergeCells.Elements<MergeCell>())
            {
                string refRange = mc.Reference?.Value ?? "";
                // References without a colon, or with more than two parts, are ignored.
                if (!string.IsNullOrEmpty(refRange) && refRange.Contains(':'))
                {
                    string[] parts = refRange.Split(':');
                    if (parts.Length == 2)
                    {
                        // For "B2:D3" the top-left B2 maps to rows 2 to 3 and columns 2 to 4. The
                        // covered set then gains C2, D2, B3, C3 and D3, five cells.
                        int minC = CellAddressUtil.GetColumn1Based(parts[0]);
                        int minR = CellAddressUtil.GetRow1Based(parts[0]);
                        int maxC = CellAddressUtil.GetColumn1Based(parts[1]);
                        int maxR = CellAddressUtil.GetRow1Based(parts[1]);

                        // Addresses that cannot be parsed give 0, and the whole range is then
                        // skipped.
                        if (minC > 0 && minR > 0 && maxC > 0 && maxR > 0)
                        {
                            string topLeftAddr = parts[0];
                            // Keyed by the top-left text as written in the file; a later duplicate
                            // range overwrites an earlier one.
                            mergeMap[topLeftAddr] = (minR, maxR, minC, maxC);

                            for (int r = minR; r <= maxR; r++)
                            {
                                for (int c = minC; c <= maxC; c++)
                                {
                                    if (r == minR && c == minC) continue;
                                    // Covered addresses are rebuilt in column-letter plus row
                                    // form, matching the form cell references use.
                                    mergedSet.Add(CellAddressUtil.GetColumnLetterFrom1Based(c) + r);
                                }
                            }
                        }
                    }
                }
            }
        }
        return (mergedSet, mergeMap);
    }

    /// <summary>
    /// セルの最終的な目視非表示状態を解析
    /// </summary>
    private static bool IsCellVisuallyHidden(string cellRef, bool isRowHidden, int colIndex, HashSet<int> hiddenRows, HashSet<int> hiddenColumns, Dictionary<string, (int minR, int maxR, int minC, int maxC)> mergeMap)
    {
        // A cell counts as hidden when its row element is hidden or its column is in the hidden
        // set.
        bool isHidden = isRowHidden || hiddenColumns.Contains(colIndex);
        // For a merge's top-left cell, the whole range decides. With B2:D3, row 2 hidden but row 3
        // visible, and all columns visible, the cell counts as visible.
        if (isHidden && mergeMap.TryGetValue(cellRef, out var range))
        {
            // 結合セルは、その範囲全体が非表示の場合のみ非表示とみなす
            bool isRowAllHidden = true;
            for (int r = range.minR; r <= range.maxR; r++)
            {
                if (!hiddenRows.Contains(r)) { isRowAllHidden = false; break; }
            }
            bool isColAllHidden = true;
            for (int c = range.minC; c <= range.maxC; c++)
            {
                if (!hiddenColumns.Contains(c)) { isColAllHidden = false; break; }
            }
            // Hidden only when every row of the range, or every column of it, is hidden.
            isHidden = isRowAllHidden || isColAllHidden;
        }
        return isHidden;
    }


    #endregion

    #region ログ

    /// <summary>
    /// ロギング要求のイベント通知
    /// </summary>
    public static event Action<string, Brush>? OnLogRequested;

    /// <summary>
    /// ロギング要求のイベント通知（ファイルパス付き）
    /// </summary>
    public static event Action<string, Brush, string>? OnLogWithFileRequested;

    /// <summary>
    /// ロギング要求の通知実行
    /// </summary>
    public static void Log(string message, Brush color)
    {
        // With no subscribers the message is dropped.
        OnLogRequested?.Invoke(message, color);
    }

    /// <summary>
    /// ロギング要求の通知実行（ファイルパス付き）
    /// </summary>
    public static void LogWithFile(string message, Brush color, string targetPath)
    {
        // The path lets subscribers tie the message to a file or folder; with no subscribers it is
        // dropped.
        OnLogWithFileRequested?.Invoke(message, color, targetPath);
    }

    /// <summary>
    /// 警告表示用のブラシ
    /// </summary>
    public static readonly Brush WarnBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#D97706"));

    #endregion
}
