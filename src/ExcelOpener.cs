using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace KensakuKun
{
    /// <summary>
    /// 検索結果を Excel で開く（COM）、フォルダ・ファイルを開く、起動履歴（起動色）を管理する
    /// </summary>
    public static class ExcelOpener
    {
        public class LaunchInfo { public bool IsError { get; set; } }

        /// <summary>
        /// 起動履歴。キーは GetLaunchKey の値。ブック自体を開けなかったときは素の FullPath をキーに
        /// エラーを記録し、そのブックの全行を失敗表示にする（リンク2 の置換後パスのブックは行のキーに記録する）。
        /// </summary>
        public static ConcurrentDictionary<string, LaunchInfo> LaunchedItemsMap { get; } = new();

        /// <summary>
        /// 履歴の追加・削除・クリアのたびに通知する
        /// </summary>
        public static event Action? OnHistoryChanged;

        /// <summary>
        /// 表示モードごとの履歴キー。区切りの "::" はパスにもシート名にも現れないため、
        /// 素のパス（ブック単位のエラー）やほかの粒度のキーとは重ならない。
        /// </summary>
        public static string GetLaunchKey(string displayFilterMode, string fullPath, string sheetName, string cellAddress)
        {
            return displayFilterMode switch
            {
                "SheetUnit" => $"{fullPath}::{sheetName}",
                "BookUnit" => $"{fullPath}::",
                _ => $"{fullPath}::{sheetName}::{cellAddress}",
            };
        }

        /// <summary>
        /// 検索結果の行を Excel で開き、シートをアクティブにしてセル（結合セルなら結合範囲）を選択する。
        /// linkType が "リンク2" のときは置換後パスのブックを開く。
        /// </summary>
        public static async Task ExecuteOpenExcelAsync(SearchResultItem item, string linkType, MainViewModel vm)
        {
            // 試用期間終了の案内は呼び出し側で表示済みのため、ここでは開かずに終える
            if (!LicenseHelper.CanOpenExcel())
            {
                FileLogger.Log($"[ExcelOpener] 試用期間終了のためExcelを開きません: {item.FullPath}");
                return;
            }

            string path = linkType == ColumnNames.Link2 ? item.ReplacePath + item.PathSeparator + item.FileName : item.FullPath;
            string key = GetLaunchKey(vm.Filter.DisplayFilterMode, item.FullPath, item.SheetName, item.CellAddress);
            string sheetName = item.SheetName;
            string cellAddress = item.CleanCellAddress;

            var result = await Task.Run(() => OpenInExcel(path, sheetName, cellAddress));
            if (result.Hwnd != IntPtr.Zero) ExcelLauncher.ActivateWindow(result.Hwnd, true);

            if (result.BookError != null)
            {
                // リンク2 は置換後パスのブックのため、元のブックではなくその行のキーに記録する
                LaunchedItemsMap[linkType == ColumnNames.Link2 ? key : item.FullPath] = new LaunchInfo { IsError = true };
                ExcelParser.LogWithFile($"[ERROR] Excelでブックを開けませんでした: {path}\n{result.BookError}", System.Windows.Media.Brushes.Red, path);
            }
            else
            {
                // ブックを開けたので、以前のブック単位のエラーは消す
                LaunchedItemsMap.TryRemove(item.FullPath, out _);
                LaunchedItemsMap[key] = new LaunchInfo { IsError = result.CellError != null };
                if (result.CellError != null)
                {
                    ExcelParser.LogWithFile($"[ERROR] シート「{sheetName}」のセル {cellAddress} を選択できませんでした: {path}\n{result.CellError}", System.Windows.Media.Brushes.Red, path);
                }
                else
                {
                    FileLogger.Log($"[ExcelOpener] 起動: {path} '{sheetName}'!{cellAddress}");
                }
            }
            OnHistoryChanged?.Invoke();
        }

        /// <summary>
        /// 出力したブックを Excel で開いて前面に出す
        /// </summary>
        public static async Task OpenExportedFileAsync(string path)
        {
            var result = await Task.Run(() => OpenInExcel(path, null, null));
            if (result.Hwnd != IntPtr.Zero) ExcelLauncher.ActivateWindow(result.Hwnd, true);

            if (result.BookError != null)
            {
                ExcelParser.LogWithFile($"[ERROR] 出力したファイルをExcelで開けませんでした: {path}\n{result.BookError}", System.Windows.Media.Brushes.Red, path);
            }
        }

        private sealed class OpenResult
        {
            public IntPtr Hwnd;
            public string? BookError;
            public string? CellError;
        }

        /// <summary>
        /// 起動中の Excel（無ければ新規起動）でブックを開く（開いていればそれを使う）。
        /// sheetName が null のときはブックを開くだけ。COM オブジェクトはすべてここで解放する。
        /// </summary>
        private static OpenResult OpenInExcel(string path, string? sheetName, string? cellAddress)
        {
            var result = new OpenResult();
            if (!File.Exists(path))
            {
                result.BookError = "ファイルが見つかりません。";
                return result;
            }

            object? app = null, books = null, book = null, windows = null, window = null;
            object? sheets = null, sheet = null, cell = null, area = null, entireRow = null, entireColumn = null;
            try
            {
                try
                {
                    app = ExcelLauncher.GetActiveExcelApplication();
                    if (app == null)
                    {
                        Type? excelType = Type.GetTypeFromProgID("Excel.Application");
                        if (excelType == null)
                        {
                            result.BookError = "Excelがインストールされていません。";
                            return result;
                        }
                        app = Activator.CreateInstance(excelType);
                    }
                    dynamic xl = app!;
                    // 参照を解放しても Excel が終了しないよう、ユーザー操作中の扱いにする
                    xl.Visible = true;
                    xl.UserControl = true;

                    books = (object)xl.Workbooks;
                    book = FindOpenWorkbook(books, path) ?? (object)((dynamic)books).Open(path);
                    ((dynamic)book).Activate();

                    windows = (object)((dynamic)book).Windows;
                    window = ((Excel.Windows)windows)[1];
                    result.Hwnd = new IntPtr(((Excel.Window)window).Hwnd);
                }
                catch (Exception ex)
                {
                    result.BookError = ex.Message;
                    return result;
                }

                if (sheetName == null) return result;

                try
                {
                    sheets = (object)((dynamic)book).Worksheets;
                    sheet = ((Excel.Sheets)sheets)[sheetName];
                    // 非表示のシートはアクティブにできないため、表示してから開く（xlSheetVisible = -1）
                    if ((int)((dynamic)sheet).Visible != -1) ((dynamic)sheet).Visible = -1;
                    ((Excel.Worksheet)sheet).Activate();

                    cell = (object)((dynamic)sheet).Range[cellAddress];
                    var range = (Excel.Range)cell;
                    if (range.MergeCells is bool merged && merged) area = range.MergeArea;
                    var target = (Excel.Range)(area ?? cell);

                    // 非表示の行・列にあるセルは、その行・列を表示してから選択する
                    entireRow = target.EntireRow;
                    entireColumn = target.EntireColumn;
                    if (((Excel.Range)entireRow).Hidden is not false) ((Excel.Range)entireRow).Hidden = false;
                    if (((Excel.Range)entireColumn).Hidden is not false) ((Excel.Range)entireColumn).Hidden = false;
                    target.Select();
                }
                catch (Exception ex)
                {
                    result.CellError = ex.Message;
                }
                return result;
            }
            finally
            {
                ExcelLauncher.Release(entireColumn);
                ExcelLauncher.Release(entireRow);
                ExcelLauncher.Release(area);
                ExcelLauncher.Release(cell);
                ExcelLauncher.Release(sheet);
                ExcelLauncher.Release(sheets);
                ExcelLauncher.Release(window);
                ExcelLauncher.Release(windows);
                ExcelLauncher.Release(book);
                ExcelLauncher.Release(books);
                ExcelLauncher.Release(app);
            }
        }

        /// <summary>
        /// 既に開かれているブックからフルパスが一致するものを返す（大文字小文字は区別しない）
        /// </summary>
        private static object? FindOpenWorkbook(object books, string path)
        {
            string target = Path.GetFullPath(path);
            dynamic wbs = books;
            int count = wbs.Count;
            for (int i = 1; i <= count; i++)
            {
                object wb = wbs[i];
                if (string.Equals((string)((dynamic)wb).FullName, target, StringComparison.OrdinalIgnoreCase)) return wb;
                ExcelLauncher.Release(wb);
            }
            return null;
        }

        /// <summary>
        /// エクスプローラーでファイルを選択した状態で開く。フォルダのときはそのフォルダを開く。
        /// </summary>
        public static void OpenDirectoryAndSelectFile(string path)
        {
            try
            {
                string args = Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"";
                Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[ExcelOpener] OpenDirectoryAndSelectFile Error: {ex.Message}");
            }
        }

        /// <summary>
        /// 関連付けられたアプリでファイルを開く。開けなければフォルダで選択表示する。
        /// </summary>
        public static void OpenFileWithFallback(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[ExcelOpener] OpenFileWithFallback Error: {ex.Message}");
                OpenDirectoryAndSelectFile(path);
            }
        }

        public static void RemoveLaunchHistory(string mode, SearchResultItem item)
        {
            RemoveEntries(mode, item);
            OnHistoryChanged?.Invoke();
        }

        public static void RemoveLaunchHistories(string mode, List<SearchResultItem> items)
        {
            foreach (var item in items) RemoveEntries(mode, item);
            OnHistoryChanged?.Invoke();
        }

        /// <summary>
        /// 行の履歴と、そのブックのブック単位エラー（素のパスのキー）を消す
        /// </summary>
        private static void RemoveEntries(string mode, SearchResultItem item)
        {
            LaunchedItemsMap.TryRemove(GetLaunchKey(mode, item.FullPath, item.SheetName, item.CellAddress), out _);
            LaunchedItemsMap.TryRemove(item.FullPath, out _);
        }

        public static void ClearLaunchHistory()
        {
            LaunchedItemsMap.Clear();
            OnHistoryChanged?.Invoke();
        }
    }
}
