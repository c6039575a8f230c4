using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KensakuKun
{
    // SKELETON: to be implemented (issue 4)
    public static class ExcelOpener
    {
        public class LaunchInfo { public bool IsError { get; set; } }
        public static ConcurrentDictionary<string, LaunchInfo> LaunchedItemsMap { get; } = new();
        public static event Action? OnHistoryChanged;
        public static string GetLaunchKey(string displayFilterMode, string fullPath, string sheetName, string cellAddress) => throw new NotImplementedException();
        public static Task ExecuteOpenExcelAsync(SearchResultItem item, string linkType, MainViewModel vm) => throw new NotImplementedException();
        public static void OpenDirectoryAndSelectFile(string path) => throw new NotImplementedException();
        public static void OpenFileWithFallback(string path) => throw new NotImplementedException();
        public static Task OpenExportedFileAsync(string path) => throw new NotImplementedException();
        public static void RemoveLaunchHistory(string mode, SearchResultItem item) => throw new NotImplementedException();
        public static void RemoveLaunchHistories(string mode, List<SearchResultItem> items) => OnHistoryChanged?.Invoke();
        public static void ClearLaunchHistory() => throw new NotImplementedException();
    }

    // SKELETON: to be implemented (issue 4)
    public static class ExcelLauncher
    {
        public static bool IsWindowIconic(IntPtr hwnd) => throw new NotImplementedException();
        public static void ActivateWindow(IntPtr hwnd, bool force) => throw new NotImplementedException();
        public static bool TryGetActiveExcelLocation(out string? workbookPath, out string? sheetName, out string? cellAddress) => throw new NotImplementedException();
        public static bool TryGetActiveExcelSelectionBounds(out int minRow, out int maxRow, out int minCol, out int maxCol) => throw new NotImplementedException();
    }
}
