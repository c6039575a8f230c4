/*
 * Holds the search screen's inputs and status, and drives two jobs through
 * ExcelParser.ScanAllFilesOrdered: a preload of the chosen path and a search built from the filter
 * boxes. Both set the IsPreloading, IsSearching and IsCanceling flags, which command CanExecute
 * checks read. A search waits for a running preload, and a path change during a preload cancels it
 * and queues another. The search's hits become the master list used by FilterHandler, path
 * replacement and ExcelStyleLoader. Parser log events are graded by severity, written to the file
 * log and forwarded through OnLogAdded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace KensakuKun
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Ticks every two seconds on the UI thread and samples memory only while a search or
        /// preload runs. The value appears in text the next time ReportProgress formats it.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _memoryUpdateTimer;
        /// <summary>
        /// Public field, reset to zero when each search starts. It raises no change notification.
        /// </summary>
        public int VolatileHitCount = 0;
        public FilterHandler Filter { get; }

        private string _statusText = "検索対象に検索対象のディレクトリまたは、ファイル一覧ファイルを指定してください";
        public string StatusText 
        { 
            get => _statusText; 
            // A null value is stored as an empty string. The change test runs first, so assigning
            // null while the text is already empty still raises a notification.
            set { if (_statusText != value) { _statusText = value ?? ""; OnPropertyChanged(nameof(StatusText)); } } 
        }
        public string BaseStatusText { get; set; } = ""; // メモリ表示を含まないベースの完了テキスト

        private long _currentMemoryMb = 0;
        public long CurrentMemoryMb
        {
            get => _currentMemoryMb;
            set { _currentMemoryMb = value; OnPropertyChanged(nameof(CurrentMemoryMb)); }
        }
        /// <summary>
        /// Counts are formatted with N0. Example: 1234 of 5000 books with 12 hits reads "1,234 /
        /// 5,000 … 12", with separators from the current culture. The status bar changes only
        /// during a preload with no search, so search progress never overwrites it.
        /// </summary>
        public void ReportProgress(int processed, int total, int hits)
        {
            string prefix = IsPreloading ? "ファイル解析状況" : "ファイル検索状況";
            OverlaySubText = $"{prefix}: {processed:N0} / {total:N0} ブック (メモリ: {CurrentMemoryMb:N0} MB) ｜ 検索ヒット: {hits:N0} 件";

            if (IsPreloading && !IsSearching)
            {
                // 解析中のみメインのステータスバーも更新 (検索中は干渉しない)
                StatusText = $"解析中... {processed:N0} / {total:N0} ブック (メモリ: {CurrentMemoryMb:N0} MB)";
            }
        }

        private void UpdateMemoryStatus(object sender, EventArgs e)
        {
            if (IsSearching || IsPreloading)
            {
                using var proc = Process.GetCurrentProcess();
                // Integer division truncates, so a working set of 524,288,000 bytes becomes 500
                // MB.
                CurrentMemoryMb = proc.WorkingSet64 / 1024 / 1024;
                // テキストの更新は ReportProgress に任せ、ここでは値の更新のみ行う
            }
        }

        private string _overlaySubText = "";
        public string OverlaySubText
        {
            get => _overlaySubText;
            set { if (_overlaySubText != value) { _overlaySubText = value; OnPropertyChanged(nameof(OverlaySubText)); } }
        }

        private Brush _statusTextBrush = Brushes.Black;
        public Brush StatusTextBrush 
        { 
            get => _statusTextBrush; 
            set { if (_statusTextBrush != value) { _statusTextBrush = value; OnPropertyChanged(nameof(StatusTextBrush)); } } 
        }

        private string _statusTextHit = "";
        public string StatusTextHit 
        { 
            get => _statusTextHit; 
            set { if (_statusTextHit != value) { _statusTextHit = value; OnPropertyChanged(nameof(StatusTextHit)); } } 
        }
        
        private Brush _statusHitBrush = Brushes.Black;
        public Brush StatusHitBrush 
        { 
            get => _statusHitBrush; 
            set { if (_statusHitBrush != value) { _statusHitBrush = value; OnPropertyChanged(nameof(StatusHitBrush)); } } 
        }

        private string _resultWindowTitle = "検索結果";
        public string ResultWindowTitle 
        { 
            get => _resultWindowTitle; 
            set { if (_resultWindowTitle != value) { _resultWindowTitle = value; OnPropertyChanged(nameof(ResultWindowTitle)); } } 
        }
        public int TotalTargetBookCount { get; set; } = 0;
        private CharOption3 _charAttribute;
        public CharOption3 CharAttribute 
        { 
            get => _charAttribute; 
            set 
            { 
                // Setting the same option again raises no notification.
                if (_charAttribute == value) return;
                _charAttribute = value; 
                OnPropertyChanged(nameof(CharAttribute)); 
            } 
        }
        private bool _includeCommentAndShape = true;
        public bool IncludeCommentAndShape
        {
            get => _includeCommentAndShape;
            set { _includeCommentAndShape = value; OnPropertyChanged(nameof(IncludeCommentAndShape)); }
        }
        public string MatchText { get; set; } = "";
        public string ExceptText { get; set; } = "";

        public string BookSearchText { get; set; } = "";
        public string BookExceptText { get; set; } = "";
        public string SheetSearchText { get; set; } = "";
        public string SheetExceptText { get; set; } = "";

        private string _cellMatchFilter = "";
        public string CellMatchFilter { get => _cellMatchFilter; set { _cellMatchFilter = value; OnPropertyChanged(nameof(CellMatchFilter)); } }

        private string _lastSearchedCellMatchFilter = "";
        public string LastSearchedCellMatchFilter 
        { 
            get => _lastSearchedCellMatchFilter; 
            set { _lastSearchedCellMatchFilter = value; OnPropertyChanged(nameof(LastSearchedCellMatchFilter)); } 
        }

        private string _cellExcludeFilter = "";
        public string CellExcludeFilter { get => _cellExcludeFilter; set { _cellExcludeFilter = value; OnPropertyChanged(nameof(CellExcludeFilter)); } }

        private bool _isExSearchActive = false;
        /// <summary>
        /// Invalidating requery makes WPF re-check ClearExSearchCommand, whose CanExecute reads
        /// this flag.
        /// </summary>
        public bool IsExSearchActive { get => _isExSearchActive; set { _isExSearchActive = value; OnPropertyChanged(nameof(IsExSearchActive)); CommandManager.InvalidateRequerySuggested(); } }

        /// <summary>
        /// True when any of the six sheet-cell, book or sheet filters has text. The main cell match
        /// and exclude filters do not count.
        /// </summary>
        private void UpdateExSearchActive() => IsExSearchActive = !string.IsNullOrEmpty(_sheetCellMatchFilter) || 
                                                                  !string.IsNullOrEmpty(_sheetCellExcludeFilter) || 
                                                                  !string.IsNullOrEmpty(_bookMatchFilter) || 
                                                                  !string.IsNullOrEmpty(_bookExcludeFilter) || 
                                                                  !string.IsNullOrEmpty(_sheetMatchFilter) || 
                                                                  !string.IsNullOrEmpty(_sheetExcludeFilter);

        private string _sheetCellMatchFilter = "";
        public string SheetCellMatchFilter { get => _sheetCellMatchFilter; set { _sheetCellMatchFilter = value; OnPropertyChanged(nameof(SheetCellMatchFilter)); UpdateExSearchActive(); } }

        private string _sheetCellExcludeFilter = "";
        public string SheetCellExcludeFilter { get => _sheetCellExcludeFilter; set { _sheetCellExcludeFilter = value; OnPropertyChanged(nameof(SheetCellExcludeFilter)); UpdateExSearchActive(); } }

        private string _bookMatchFilter = "";
        public string BookMatchFilter { get => _bookMatchFilter; set { _bookMatchFilter = value; OnPropertyChanged(nameof(BookMatchFilter)); UpdateExSearchActive(); } }

        private string _bookExcludeFilter = "";
        public string BookExcludeFilter { get => _bookExcludeFilter; set { _bookExcludeFilter = value; OnPropertyChanged(nameof(BookExcludeFilter)); UpdateExSearchActive(); } }

        private string _sheetMatchFilter = "";
        public string SheetMatchFilter { get => _sheetMatchFilter; set { _sheetMatchFilter = value; OnPropertyChanged(nameof(SheetMatchFilter)); UpdateExSearchActive(); } }

        private string _sheetExcludeFilter = "";
        public string SheetExcludeFilter { get => _sheetExcludeFilter; set { _sheetExcludeFilter = value; OnPropertyChanged(nameof(SheetExcludeFilter)); UpdateExSearchActive(); } }

        // 各セクションの「厳密一致」フラグ
        private bool _cellMatchExact = false;
        public bool CellMatchExact { get => _cellMatchExact; set { _cellMatchExact = value; OnPropertyChanged(nameof(CellMatchExact)); } }

        private bool _isRowSearchMode = false;
        public bool IsRowSearchMode { get => _isRowSearchMode; set { _isRowSearchMode = value; OnPropertyChanged(nameof(IsRowSearchMode)); } }

        private bool _cellExcludeExact = false;
        public bool CellExcludeExact { get => _cellExcludeExact; set { _cellExcludeExact = value; OnPropertyChanged(nameof(CellExcludeExact)); } }

        private bool _sheetCellMatchExact = false;
        public bool SheetCellMatchExact { get => _sheetCellMatchExact; set { _sheetCellMatchExact = value; OnPropertyChanged(nameof(SheetCellMatchExact)); } }

        private bool _sheetCellExcludeExact = false;
        public bool SheetCellExcludeExact { get => _sheetCellExcludeExact; set { _sheetCellExcludeExact = value; OnPropertyChanged(nameof(SheetCellExcludeExact)); } }

        private bool _bookMatchExact = false;
        public bool BookMatchExact { get => _bookMatchExact; set { _bookMatchExact = value; OnPropertyChanged(nameof(BookMatchExact)); } }

        private bool _bookExcludeExact = false;
        public bool BookExcludeExact { get => _bookExcludeExact; set { _bookExcludeExact = value; OnPropertyChanged(nameof(BookExcludeExact)); } }

        private bool _sheetMatchExact = false;
        public bool SheetMatchExact { get => _sheetMatchExact; set { _sheetMatchExact = value; OnPropertyChanged(nameof(SheetMatchExact)); } }

        private bool _sheetExcludeExact = false;
        public bool SheetExcludeExact { get => _sheetExcludeExact; set { _sheetExcludeExact = value; OnPropertyChanged(nameof(SheetExcludeExact)); } }

        /// <summary>
        /// Field initialisers read the saved replace strings directly, so no setter runs and
        /// UpdateReplacePaths is not triggered at construction.
        /// </summary>
        private string _pathSearchString = ConfigLoader.Current.ReplaceSource;
        public string PathSearchString 
        { 
            get => _pathSearchString; 
            set 
            { 
                // Only a real change re-applies the replacement to the master results.
                if (_pathSearchString != value) 
                { 
                    _pathSearchString = value; 
                    OnPropertyChanged(nameof(PathSearchString));
                    // 置換文字の変更は即座に反映（ローカル置換のため高速）
                    UpdateReplacePaths();
                } 
            } 
        }
        
        private string _pathReplaceString = ConfigLoader.Current.ReplaceDist;
        public string PathReplaceString 
        { 
            get => _pathReplaceString; 
            set 
            { 
                if (_pathReplaceString != value) 
                { 
                    _pathReplaceString = value; 
                    OnPropertyChanged(nameof(PathReplaceString));
                    // 置換文字の変更は即座に反映（ローカル置換のため高速）
                    UpdateReplacePaths();
                } 
            } 
        }

        private string _searchPath = "";
        public string SearchPath 
        { 
            get => _searchPath; 
            set 
            { 
                if (_searchPath != value) 
                { 
                    _searchPath = value; 
                    // Validation runs before the change is announced, so IsSearchPathValid and
                    // IsPathAccessError already match the new path when bindings react.
                    ValidateSearchPath(); // 保存前バリデーション
                    OnPropertyChanged(nameof(SearchPath)); 
                    // Clearing LastPreloadedPath makes the next PreloadCacheAsync treat this path
                    // as new, even if it was preloaded before.
                    ExcelParser.ClearCache(); 
                    ClearLastPreloadedPath(); 
                } 
            } 
        }

        private bool _isFilterApplied = false;
        public bool IsFilterApplied { get => _isFilterApplied; set { _isFilterApplied = value; OnPropertyChanged(nameof(IsFilterApplied)); } }

        public ICommand SearchCommand { get; }
        /// <summary>
        /// Each read creates a new RelayCommand, enabled only while the path is valid. On success
        /// the favourites list is rebuilt from configuration rather than appended to.
        /// </summary>
        public ICommand AddFavoriteCommand => new RelayCommand(
            _ => {
                var path = this.SearchPath?.Trim() ?? "";
                if (ConfigLoader.TryAddFavorite(path, out var validationError))
                {
                    SyncFavoritesFromConfig();
                    OnLogAdded?.Invoke("[INFO] お気に入り検索対象に登録しました: " + path, null, null);
                    StatusText = "お気に入りを追加しました。";
                    OnFavoriteAdded?.Invoke();
                }
                else
                {
                    // A failure with an empty error text shows nothing.
                    if (!string.IsNullOrEmpty(validationError))
                    {
                        KensakuKun.MessageDialog.Show(System.Windows.Application.Current.MainWindow, validationError, "確認", KensakuKun.MessageDialog.MessageType.Ok, true);
                    }
                }
            },
            _ => IsSearchPathValid);
        public ICommand BrowseCommand => new RelayCommand(_ => ExecuteBrowse(), _ => !IsCanceling);
        /// <summary>
        /// Enabled while a search or preload runs, and disabled once cancellation has begun so it
        /// cannot be requested twice.
        /// </summary>
        public ICommand CancelCommand => new RelayCommand(_ => CancelSearch(), _ => (IsSearching || IsPreloading) && !IsCanceling);
        
        /// <summary>
        /// Each assignment goes through its setter, so IsExSearchActive is recomputed six times and
        /// ends false.
        /// </summary>
        public ICommand ClearExSearchCommand => new RelayCommand(_ => {
            SheetCellMatchFilter = "";
            SheetCellExcludeFilter = "";
            SheetMatchFilter = "";
            SheetExcludeFilter = "";
            BookMatchFilter = "";
            BookExcludeFilter = "";
        }, _ => IsExSearchActive);
        /// <summary>
        /// Export needs at least one filtered result and no search in progress. The command only
        /// raises OnDownloadRequested for a listener to act on.
        /// </summary>
        public ICommand DownloadCommand => new RelayCommand(
            _ => ExecuteDownload(),
            _ => Filter.Results.Count > 0 && !IsSearching);

        public event Action<string, Brush?, string?>? OnLogAdded;
        public event Action? OnSearchFinished;
        public event Action? OnDownloadRequested;
        public event Action<SearchResultItem>? OnExcelOpened;
        public event Action? OnFavoriteAdded;

        public ObservableCollection<string> FavoritePaths { get; } = new();
        public bool HasFavorites => FavoritePaths.Count > 0;

        

        private string _cancelButtonText = "検索待ち";
        public string CancelButtonText
        {
            get => _cancelButtonText;
            set { _cancelButtonText = value; OnPropertyChanged(nameof(CancelButtonText)); }
        }

        private string _downloadButtonText = "Excel出力 (F9)";
        public string DownloadButtonText
        {
            get => _downloadButtonText;
            set { _downloadButtonText = value; OnPropertyChanged(nameof(DownloadButtonText)); }
        }

        /// <summary>
        /// Levels run from 0 to 3. The setter re-derives IsLogBlinking on every assignment, true
        /// only for 2 and 3.
        /// </summary>
        private int _unreadLogState = 0; // 0: None, 1: Info, 2: Warn, 3: Error
        public int UnreadLogState
        {
            get => _unreadLogState;
            set { _unreadLogState = value; IsLogBlinking = _unreadLogState == 2 || _unreadLogState == 3; OnPropertyChanged(nameof(UnreadLogState)); }
        }

        private bool _isLogBlinking = false;
        public bool IsLogBlinking
        {
            get => _isLogBlinking;
            set { _isLogBlinking = value; OnPropertyChanged(nameof(IsLogBlinking)); }
        }

        private bool _isLogDrawerOpen = false;
        public bool IsLogDrawerOpen
        {
            get => _isLogDrawerOpen;
            // Opening the drawer clears the unread level, which also stops the blinking.
            set { _isLogDrawerOpen = value; OnPropertyChanged(nameof(IsLogDrawerOpen)); if (value) UnreadLogState = 0; }
        }

        private bool _isLogTornOff = false;
        public bool IsLogTornOff
        {
            get => _isLogTornOff;
            set { _isLogTornOff = value; OnPropertyChanged(nameof(IsLogTornOff)); }
        }

        private bool _isLogWindowVisible = false;
        public bool IsLogWindowVisible
        {
            get => _isLogWindowVisible;
            set { _isLogWindowVisible = value; OnPropertyChanged(nameof(IsLogWindowVisible)); }
        }
        /// <summary>
        /// Set when a preload begins rather than when it ends. It is cleared whenever the path
        /// changes or Browse opens.
        /// </summary>
        public string LastPreloadedPath { get; private set; } = "";


        private bool _isSearchPathValid = false;
        public bool IsSearchPathValid
        {
            get => _isSearchPathValid;
            // Re-queries commands because AddFavoriteCommand's CanExecute reads this flag.
            set { _isSearchPathValid = value; OnPropertyChanged(nameof(IsSearchPathValid)); CommandManager.InvalidateRequerySuggested(); }
        }

        public void ValidateSearchPath()
        {
            // Trailing separators are trimmed, so "C:\data\" and "C:\data" are checked alike. A
            // path naming an existing file is accepted as well as a directory.
            string path = _searchPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "";
            bool isEmpty = string.IsNullOrWhiteSpace(path);
            bool isValid = !isEmpty && (Directory.Exists(path) || File.Exists(path));

            IsSearchPathValid = isValid;

            // An empty path is invalid but is not an access error. It leaves IsPathAccessError
            // false and shows no red text.
            if (!isEmpty && !isValid)
            {
                // 実際に存在しないパスが指定された場合のみ、エラー状態を優先
                IsPathAccessError = true; // 検索を抑止
                StatusTextBrush = Brushes.Red;
                
                // 解析や検索を中止した直後の既存ステータスメッセージを優先
                if (IsPreloading || IsSearching)
                    StatusText = "解析を中止しました。検索対象のフォルダまたはファイルにアクセスできません。";
                else
                    StatusText = "検索対象のフォルダまたはファイルにアクセスできません。";
            }
            else
            {
                IsPathAccessError = false; // 検索を解禁
                // 正規のパスが入力された場合、古いエラーステータスであれば自動回復
                if (StatusTextBrush == Brushes.Red)
                {
                    // The brush test is a reference comparison with Brushes.Red, so only the red
                    // error state is replaced by guidance. Other status messages are kept.
                    StatusTextBrush = Brushes.Black;
                    StatusText = "検索対象に検索対象のディレクトリまたは、ファイル一覧ファイルを指定してください";
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from the loaded configuration. Clear and each Add raise
        /// CollectionChanged, which the constructor turns into a HasFavorites notification.
        /// </summary>
        public void SyncFavoritesFromConfig()
        {
            FavoritePaths.Clear();
            if (ConfigLoader.System.TargetDirOrFileSelector != null)
            {
                foreach (var path in ConfigLoader.System.TargetDirOrFileSelector)
                    FavoritePaths.Add(path);
            }
        }

        

        public MainViewModel()
        {
            FileLogger.Log("=== Application Started ===");
            FileLogger.LogMemory("Startup");
            Filter = new FilterHandler(this);
            // _searchPath already holds an empty string, so this assignment fails the change test
            // and none of the setter's validation or clearing runs.
            SearchPath = string.Empty;
            // Stays enabled except during cancellation. ExecuteSearch itself ignores calls made
            // while a search is running.
            SearchCommand = new RelayCommand(async _ => await ExecuteSearch(), _ => !IsCanceling);
            
            // 二重購読防止：一度解除してから再登録
            ExcelParser.OnLogRequested -= HandleLogFromParser;
            // The parser events are static. Removing this instance's handlers first means they are
            // attached once, so each log line is not delivered twice.
            ExcelParser.OnLogRequested += HandleLogFromParser;
            ExcelParser.OnLogWithFileRequested -= HandleLogWithFileFromParser;
            ExcelParser.OnLogWithFileRequested += HandleLogWithFileFromParser;

            // メモリ監視タイマーの起動
            _memoryUpdateTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // The timer starts at construction and keeps running. Its tick handler does nothing
            // while idle.
            _memoryUpdateTimer.Tick += UpdateMemoryStatus;
            _memoryUpdateTimer.Start();

            // ExcelOpener からのイベントを購読して履歴件数を通知
            ExcelOpener.OnHistoryChanged += () => LaunchedCount = ExcelOpener.LaunchedItemsMap.Count;

            // favorite.ini のお気に入りパスを反映
            SyncFavoritesFromConfig();

            // HasFavorites is computed, so it needs this explicit notification whenever the
            // collection changes.
            FavoritePaths.CollectionChanged += (s, e) => OnPropertyChanged(nameof(HasFavorites));

            // ライセンス警告のログ出力
            if (ConfigLoader.LicenseWarnings.Count > 0)
            {
                // OnLogAdded can only gain subscribers after the constructor returns. The warnings
                // are therefore posted to the dispatcher at Loaded priority rather than raised
                // now, when no handler could receive them.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    foreach (var warning in ConfigLoader.LicenseWarnings)
                        OnLogAdded?.Invoke(warning, Brushes.Orange, null);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Applies the current replace pair in place to the master results. Before the first search
        /// the list is empty and nothing changes.
        /// </summary>
        private void UpdateReplacePaths()
        {
            // 生データからではなく、現在表示されている（または保持している）全マスターリストに対して置換を適用
            var source = PathSearchString ?? "";
            var dist = PathReplaceString ?? "";
            Util.ApplyPathReplacement(SafeMasterResults, source, dist);
        }

        /// <summary>
        /// Never null: before any search it returns a new empty list, so callers can enumerate
        /// without checks.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SearchResultItem> SafeMasterResults 
        { 
            get 
            { 
                return _allMasterResults ?? new System.Collections.Generic.List<SearchResultItem>(); 
            } 
        }

        /// <summary>
        /// True until a search or SetDummyResults assigns the master list.
        /// </summary>
        public bool IsInitialScreen => _allMasterResults == null;

        public void SetDummyResults(System.Collections.Generic.List<SearchResultItem> dummy)
        {
            // Swaps in the given list as the master results and announces only IsInitialScreen.
            _allMasterResults = dummy;
            OnPropertyChanged(nameof(IsInitialScreen));
        }

        private List<SearchResultItem>? _allMasterResults = null;
        private bool _isCanceling;
        private bool _isPathAccessError;
        private bool _isPreloading;
        private Task? _preloadTask;
        private CancellationTokenSource? _preloadCts;
        private string? _pendingPreloadPath;

        public Task? StyleLoadingTask { get; private set; }

        public bool IsCanceling
        {
            get => _isCanceling;
            set
            {
                _isCanceling = value;
                OnPropertyChanged(nameof(IsCanceling));
                // IsInputEnabled is derived from this flag, so both names are announced.
                OnPropertyChanged(nameof(IsInputEnabled)); // 連動通知
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool IsInputEnabled => !IsCanceling;

        public bool IsPathAccessError
        {
            get => _isPathAccessError;
            set { _isPathAccessError = value; OnPropertyChanged(nameof(IsPathAccessError)); }
        }

        public bool IsPreloading
        {
            get => _isPreloading;
            set
            {
                _isPreloading = value;
                OnPropertyChanged(nameof(IsPreloading));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public void ClearLastPreloadedPath() => LastPreloadedPath = "";

        /// <summary>
        /// Always returns a completed task; the real work is held in _preloadTask. The checks run
        /// in order: a cancellation in progress skips everything, a path already preloaded or
        /// queued is skipped, a running preload is cancelled with the new path queued, and an empty
        /// or inaccessible path starts nothing.
        /// </summary>
        public Task PreloadCacheAsync()
        {
            if (IsCanceling) return Task.CompletedTask;

            string path = SearchPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "";

            // 同じパス（すでにプリロード済み、または待機キュー中）ならスキップ
            if (LastPreloadedPath == path || _pendingPreloadPath == path)
                return Task.CompletedTask;

            // プリロード中なら：中止を依頼して「次の処理」に引き継ぎ
            if (IsPreloading)
            {
                // An empty path queues nothing, so the running preload is cancelled with no
                // follow-up. Example: while A preloads, choosing B queues B and cancels A, and A's
                // finally block starts the next preload.
                _pendingPreloadPath = string.IsNullOrWhiteSpace(path) ? null : path;
                if (_preloadCts != null && !_preloadCts.IsCancellationRequested)
                {
                    // Cancels only if not already requested, so repeated path changes log the
                    // warning once.
                    _preloadCts.Cancel();
                    ExcelParser.Log("[WARN] 解析の中止依頼を受け付けました…", KensakuKun.ExcelParser.WarnBrush);
                }
                return Task.CompletedTask;
            }

            if (string.IsNullOrWhiteSpace(path) || IsPathAccessError)
                return Task.CompletedTask;

            _pendingPreloadPath = null;
            // DoPreloadAsync runs synchronously up to its first await, so IsPreloading and
            // _preloadCts are already set when the task is stored here.
            _preloadTask = DoPreloadAsync(path);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one preload. The same scanner as a search is called with an empty SearchRequest and
        /// the preload's own token, and its returned counts and hits are discarded.
        /// </summary>
        private async Task DoPreloadAsync(string normalizedPath)
        {
            IsPreloading = true;
            _preloadCts = new CancellationTokenSource();

            // 実際に処理に入った時点でキャッシュ済み扱いにする
            LastPreloadedPath = normalizedPath;
            FileLogger.Log("[INFO] バックグラウンド解析を開始しました: " + normalizedPath);

            try
            {
                var dummyReq = new SearchRequest();
                await KensakuKun.ExcelParser.ScanAllFilesOrdered(normalizedPath, dummyReq, this, _preloadCts.Token);

                FileLogger.Log("[INFO] バックグラウンド解析が完了しました: " + normalizedPath);
            }
            catch (Exception ex)
            {
                // Every exception, including a cancellation thrown by the scanner, is only written
                // to the file log, so the preload task never faults.
                FileLogger.Log($"[FATAL] バックグラウンド解析中に予期せぬエラーが発生しました ({normalizedPath}):\n{ex}");
            }
            finally
            {
                // 中止されても完了しても、次の処理（検索待機中など）がブロックされないように必ず解放する
                IsPreloading = false;
                IsCanceling = false;
                CancelButtonText = "検索待ち"; // 明示的にステータスをクリア（検索無し時の取り残し防止）
                // Read before the token source is dropped, so a cancellation during the scan is
                // still detected.
                bool wasCancelled = _preloadCts?.IsCancellationRequested ?? false;
                _preloadCts = null;

                // 待機キューがあれば次の処理を起動（Dispatcherを通じてStackOverflow防止）
                if (_pendingPreloadPath != null)
                {
                    // The queued value is cleared, and PreloadCacheAsync re-reads SearchPath. The
                    // follow-up therefore uses whatever path is current when it runs, not the
                    // stored one.
                    _pendingPreloadPath = null;
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        await PreloadCacheAsync();
                    });
                }
                else if (wasCancelled)
                {
                    // Only a cancellation with no follow-up shows the cancelled message and its
                    // timed return to guidance.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        UpdateStatusTextToNextAction("解析を中止しました。");
                    });
                }
            }
        }

        

        /// <summary>
        /// 解析スレッドからのログ通知を受け取り、HistoryWindowへ転送すると同時にファイルにも記録する
        /// </summary>
        private void HandleLogFromParser(string message, System.Windows.Media.Brush? color)
        {
            // Severity comes from tag text: "[ERROR]" gives 3, otherwise "[WARN]" gives 2,
            // anything else 1. The unread level only rises, and only while neither the log window
            // nor the drawer is showing.
            if (message == null) return;

            int state = 1;
            if (message.Contains("[ERROR]")) state = 3;
            else if (message.Contains("[WARN]")) state = 2;

            if (state > UnreadLogState && !IsLogWindowVisible && !IsLogDrawerOpen)
            {
                UnreadLogState = state;
            }

            FileLogger.Log(message);

            string displayMessage = message;
            int newlineIndex = displayMessage.IndexOf('\n');
            // The file log keeps the full text, but the UI gets only the first line. Example:
            // "[ERROR] read failed\r\n   at …" is shown as "[ERROR] read failed".
            if (newlineIndex >= 0) displayMessage = displayMessage.Substring(0, newlineIndex).TrimEnd('\r');

            OnLogAdded?.Invoke(displayMessage, color, null);
        }

        /// <summary>
        /// Handled exactly like HandleLogFromParser, but also passes the related file path on to
        /// listeners.
        /// </summary>
        private void HandleLogWithFileFromParser(string message, System.Windows.Media.Brush? color, string? targetPath)
        {
            if (message == null) return;

            int state = 1;
            if (message.Contains("[ERROR]")) state = 3;
            else if (message.Contains("[WARN]")) state = 2;

            if (state > UnreadLogState && !IsLogWindowVisible && !IsLogDrawerOpen)
            {
                UnreadLogState = state;
            }

            FileLogger.Log(message);

            string displayMessage = message;
            int newlineIndex = displayMessage.IndexOf('\n');
            if (newlineIndex >= 0) displayMessage = displayMessage.Substring(0, newlineIndex).TrimEnd('\r');

            OnLogAdded?.Invoke(displayMessage, color, targetPath);
        }

        private bool _isSearching;
        public bool IsSearching 
        { 
            get => _isSearching; 
            // Every change re-queries commands, since the cancel and download commands read this
            // flag.
            set { _isSearching = value; OnPropertyChanged(nameof(IsSearching)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } 
        }

        private bool _isSearchWaiting;
        public bool IsSearchWaiting
        {
            get => _isSearchWaiting;
            set { _isSearchWaiting = value; OnPropertyChanged(nameof(IsSearchWaiting)); }
        }

        private CancellationTokenSource? _searchCts;
        private Task? _currentSearchTask;
        private string _searchButtonText = "検索実行 (F5)";
        public string SearchButtonText
        {
            get => _searchButtonText;
            set { _searchButtonText = value; OnPropertyChanged(nameof(SearchButtonText)); }
        }

        /// <summary>
        /// async void, so callers cannot await it. Once IsCanceling is set, further calls return at
        /// once until a finishing search or preload clears the flag.
        /// </summary>
        public async void CancelSearch()
        {
            if (IsCanceling) return;
            IsCanceling = true;
            // A preload with no search shows the analysis label; any running search shows the
            // search label.
            CancelButtonText = (IsPreloading && !IsSearching) ? "解析中止…" : "検索中止…";

            // Awaiting yields to the dispatcher for about 10 ms, so the flag and label bindings
            // can update before the tokens are cancelled.
            await Task.Delay(10);

            // The two tokens are checked independently, so a search waiting on a preload cancels
            // both in one call.
            if (_searchCts != null && !_searchCts.IsCancellationRequested)
            {
                _searchCts.Cancel();

                if (!IsPreloading) // プリロード中の検索キャンセルはログ抑止（解析スレッドが担当）
                    ExcelParser.Log("[WARN] 検索の中止依頼を受け付けました…", ExcelParser.WarnBrush);
            }

            if (_preloadCts != null && !_preloadCts.IsCancellationRequested)
            {
                _preloadCts.Cancel();
                ExcelParser.Log("[WARN] 解析の中止依頼を受け付けました…", ExcelParser.WarnBrush);
            }
        }

        /// <summary>
        /// Keep the last search's figures, so the status line can be rebuilt later when only the
        /// time or memory value changes.
        /// </summary>
        private int _lastFileCount = 0;
        private long _lastCellCount = 0;
        private long _lastMem = 0;
        private TimeSpan _lastSearchTime = TimeSpan.Zero;

        /// <summary>
        /// With a message, shows it in the warning colour and after 10 s swaps in guidance, but
        /// only if it is still shown and nothing is running. Without one, picks guidance in this
        /// order: empty path, missing path, empty cell filter, ready.
        /// </summary>
        public async void UpdateStatusTextToNextAction(string? cancelPhaseMessage = null)
        {
            if (cancelPhaseMessage != null)
            {
                StatusTextBrush = ExcelParser.WarnBrush;
                StatusText = cancelPhaseMessage;
                try
                {
                    // Any exception during the wait or the follow-up call is swallowed by the
                    // empty catch.
                    await Task.Delay(10000);
                    if (StatusText == cancelPhaseMessage && !IsSearching && !IsPreloading)
                        UpdateStatusTextToNextAction(null);
                }
                catch { }
                return;
            }

            // ステータスの判定
            string path = _searchPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "";
            bool isEmpty = string.IsNullOrWhiteSpace(path);
            bool isValid = !isEmpty && (Directory.Exists(path) || File.Exists(path));

            // Example: an existing folder with an empty cell match filter gets the prompt to fill
            // in the cell filter.
            if (isEmpty) 
            {
                StatusTextBrush = Brushes.Black;
                StatusText = "検索対象を入力してください。";
            }
            else if (!isValid) 
            {
                StatusTextBrush = Brushes.Black;
                StatusText = "検索対象にディレクトリまたは、ファイル一覧ファイルを指定してください";
            }
            else if (string.IsNullOrWhiteSpace(CellMatchFilter))
            {
                StatusTextBrush = Brushes.Black;
                StatusText = "セル対象フィルタに入力して、検索してください。";
            }
            else 
            {
                StatusTextBrush = Brushes.Black;
                StatusText = "検索実行をクリックまたは、F5で検索してください。";
            }
        }

        /// <summary>
        /// Returns at once while searching, cancelling or after a path access error. The loading
        /// overlay is created lazily on the first UpdateOverlay call.
        /// </summary>
        private async Task ExecuteSearch()
        {
            if (IsSearching || IsCanceling) return;
            // パスが無効な場合は検索させない
            if (IsPathAccessError) return;

            LoadingOverlayWindow? loadingOverlay = null;
            var swOverlay = new System.Diagnostics.Stopwatch();
            bool isSearchSuccessfullyCompleted = false;

            // The first call creates and shows the overlay and starts the stopwatch; later calls
            // only change its text. All of this runs on the UI thread through Dispatcher.Invoke.
            void UpdateOverlay(string text)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (loadingOverlay == null)
                    {
                        loadingOverlay = new LoadingOverlayWindow(() => CancelSearch());
                        loadingOverlay.UpdateProgressText(text);
                        // The completion log and final time are written only if CloseOverlay(true)
                        // set the flag before closing. Cancelled or failed runs close silently.
                        loadingOverlay.Closed += (s, e) => {
                            swOverlay.Stop();
                            if (isSearchSuccessfullyCompleted)
                            {
                                ExcelParser.Log($"[INFO] 検索が完了しました（{Util.FormatTime(swOverlay.Elapsed)}）", Brushes.Blue);
                                UpdateFinalProcessingTime(swOverlay.Elapsed);
                                // Later memory readings go into _lastMem, and the status is
                                // rebuilt with the stored search time.
                                Util.MonitorMemoryAsync(TimeSpan.FromSeconds(5), 5, () => IsSearching || IsPreloading, (newMem) => {
                                    _lastMem = newMem;
                                    UpdateFinalProcessingTime(_lastSearchTime);
                                });
                            }
                        };
                        swOverlay.Start();
                        loadingOverlay.ShowOverlay();
                        return;
                    }

                    loadingOverlay.UpdateProgressText(text);
                });
            }

            IsSearching = true;
            // A preload counts as active only if its task exists and is unfinished, not merely
            // because the flag is set.
            bool isPreloadingActive = IsPreloading && _preloadTask != null && !_preloadTask.IsCompleted;
            SearchButtonText = isPreloadingActive ? "解析中…" : "検索中…";
            
            StatusTextBrush = Brushes.Black;
            StatusTextHit = " ｜ 検索ヒット: 0 件";
            StatusHitBrush = Brushes.Black;

            if (!isPreloadingActive)
            {
                // Zeroes the progress line at once. During a preload the preload's own progress
                // keeps the line.
                ReportProgress(0, 0, 0); // 線分（0/0 ｜ 検索ヒット: 0件）をセット
            }

            UpdateOverlay(isPreloadingActive ? "解析中..." : "検索中...");

            // Repeat calls are harmless because the overlay reference is nulled, so the call in
            // finally does nothing after a close. The success flag is set before closing because
            // the Closed handler reads it.
            void CloseOverlay(bool isSuccess)
            {
                if (isSuccess) isSearchSuccessfullyCompleted = true;
                Application.Current.Dispatcher.Invoke(() => 
                {
                    loadingOverlay?.CloseOverlay();
                    loadingOverlay = null;
                });
            }

            try
            {
                // 古い検索タスクの終了を待機
                if (_currentSearchTask != null)
                {
                    // Any earlier search task is awaited to its end with its errors dropped, so it
                    // cannot overlap the new one.
                    try { await _currentSearchTask; } catch { }
                }

                _searchCts = new CancellationTokenSource();
                var ct = _searchCts.Token;

                // 解析中（プリロード中）の場合は解析完了を待機
                if (IsPreloading && _preloadTask != null && !_preloadTask.IsCompleted)
                {
                    IsSearchWaiting = true;
                    SearchButtonText = "解析中…";
                    UpdateOverlay("解析中...");
                    ExcelParser.Log($"[INFO] 検索は、バックグラウンド解析の完了を待機しています…", Brushes.Gray);
                    
                    try
                    {
                        // The infinite delay ends only through cancellation. WhenAny therefore
                        // completes when the preload finishes or the search is cancelled, and does
                        // not throw for the cancelled delay.
                        await Task.WhenAny(_preloadTask, Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, ct));
                    }
                    catch { }
                    
                    IsSearchWaiting = false;
                    if (!ct.IsCancellationRequested)
                    {
                        SearchButtonText = "検索中…";
                        UpdateOverlay("検索中...");
                        // Restarting the stopwatch keeps the preload wait out of the reported
                        // search time.
                        swOverlay.Restart();
                    }
                }
                else
                {
                    UpdateOverlay("検索中...");
                }

                // Returning here still runs the finally block, which shows the cancelled status.
                if (ct.IsCancellationRequested) return; // 待機中にキャンセルされたら何もしない


                // 重要: 新しい検索タスクを開始し、追跡
                _currentSearchTask = DoSearchInternalAsync(CloseOverlay, ct, swOverlay);
                try
                {
                    // The task is kept in _currentSearchTask so the next search can wait for it. A
                    // cancellation ends normally; any other exception leaves ExecuteSearch after
                    // the finally block runs.
                    await _currentSearchTask;
                }
                catch (OperationCanceledException)
                {
                    // キャンセルされた場合は正常な終了扱い
                }
                
                FileLogger.LogMemory("Search Finished");
            }
            finally
            {
                // Closes an overlay still open on cancel or error paths, without marking success.
                CloseOverlay(false);

                IsSearching = false;
                IsCanceling = false;
                SearchButtonText = "検索実行 (F5)";
                CancelButtonText = "検索待ち";
                // Read before the token source is dropped, so the cancelled message is shown when
                // it should be.
                bool wasCancelled = _searchCts?.IsCancellationRequested ?? false;
                _searchCts = null;
                
                if (wasCancelled)
                {
                    Application.Current.Dispatcher.Invoke(() => UpdateStatusTextToNextAction("検索を中止しました。"));
                }
            }
        }

        /// <summary>
        /// Resets all result state, builds the request and scans. It then publishes the hits on the
        /// UI thread, numbers them, updates the status and starts style loading.
        /// </summary>
        private async Task DoSearchInternalAsync(Action<bool> closeOverlay, CancellationToken ct, System.Diagnostics.Stopwatch searchStopwatch)
        {
            Filter.Results.Clear(); 
            // A new empty list rather than null, so IsInitialScreen turns false as soon as the
            // search starts.
            _allMasterResults = new List<SearchResultItem>();
            OnPropertyChanged(nameof(IsInitialScreen));
            
            TotalTargetBookCount = 0; // 初回結果要求の「総件数不明時のヒット件数」精度向上のため再初期化

            VolatileHitCount = 0;
            ResultWindowTitle = "検索結果　ー　検索中...";


            // 検索実行時に置換先を固定
            PathSearchString = SearchPath;

            // 今回の検索基準となったセル対象フィルタ記録
            LastSearchedCellMatchFilter = CellMatchFilter;

            // GetLines splits each filter box into trimmed, non-empty lines, and an empty box
            // gives an empty list.
            var req = new SearchRequest { 
                CellMatchLines = GetLines(CellMatchFilter).ToList(), 
                CellExcludeLines = GetLines(CellExcludeFilter).ToList(), 
                SheetCellMatchLines = GetLines(SheetCellMatchFilter).ToList(),
                SheetCellExcludeLines = GetLines(SheetCellExcludeFilter).ToList(),
                BookMatchLines = GetLines(BookMatchFilter).ToList(),
                BookExcludeLines = GetLines(BookExcludeFilter).ToList(),
                SheetMatchLines = GetLines(SheetMatchFilter).ToList(),
                SheetExcludeLines = GetLines(SheetExcludeFilter).ToList(),
                
                // 各セクションの厳密一致状態を渡す
                CellMatchExact = CellMatchExact,
                CellExcludeExact = CellExcludeExact,
                SheetCellMatchExact = SheetCellMatchExact,
                SheetCellExcludeExact = SheetCellExcludeExact,
                BookMatchExact = BookMatchExact,
                BookExcludeExact = BookExcludeExact,
                SheetMatchExact = SheetMatchExact,
                SheetExcludeExact = SheetExcludeExact,
                IsRowSearchMode = IsRowSearchMode,

                Option3 = CharAttribute
            };
            FileLogger.Log($"[Search] Request Path={SearchPath}, Parallel={ConfigLoader.System.MaxDegreeOfParallelism}, MemLimit={ConfigLoader.System.MaxMemorySizeMb}MB");
            FileLogger.LogMemory("Before ScanAllFilesOrdered");
            
            // 検索処理開始
            var (fileCount, cellCount, rawHits) = await KensakuKun.ExcelParser.ScanAllFilesOrdered(SearchPath, req, this, ct);
            // Elapsed here covers the scan measured from the overlay's start, or from the restart
            // after a preload wait.
            var ScanTime = searchStopwatch.Elapsed;
            
            // A cancelled scan leaves Filter.Results and the master list empty.
            if (ct.IsCancellationRequested) { ResultWindowTitle = "検索結果"; closeOverlay(false); return; }

            TotalTargetBookCount = fileCount;
            
            FileLogger.LogMemory("After ScanAllFilesOrdered");
            FileLogger.Log($"[Search] ScanAllFilesOrdered Completed in {Util.FormatTime(ScanTime)}. Targets: {fileCount} books.");

            // UI スレッドで反映
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Re-checked because cancellation can arrive while this action waits in the
                // dispatcher queue. The token passed to InvokeAsync also aborts the action if it
                // is cancelled before starting, and the awaited operation then ends as cancelled.
                if (ct.IsCancellationRequested) { closeOverlay(false); return; }

                // 通し番号 (No) を再計算
                int no = 1;
                // Numbering starts at 1 in scanner order, so three hits get No and OriginalNo 1, 2
                // and 3.
                foreach (var item in rawHits) { item.No = no; item.OriginalNo = no; no++; }
                _allMasterResults = rawHits;
                
                // 初回画面カウント要因を通知
                OnPropertyChanged(nameof(IsInitialScreen));
                
                using var proc = Process.GetCurrentProcess();
                long memMb = proc.WorkingSet64 / 1024 / 1024;

                _lastFileCount = fileCount;
                _lastCellCount = cellCount;
                _lastMem = memMb;
                BaseStatusText = $"検索完了 - 対象: {_lastFileCount:N0} ブック, {_lastCellCount:N0} セル (処理: {Util.FormatTime(searchStopwatch.Elapsed)} / メモリ: {_lastMem:N0} MB)"; 

                // 検索結果を反映した結果表示集合（結果要求パネル用）を初期化
                Filter.DisplayFilterMode = "AllCells";
                // The display mode is set to "AllCells" before ResetAfterSearch runs.
                Filter.ResetAfterSearch();

                // 結果表示時にも取得元パスを置換
                UpdateReplacePaths();

                // UI にレンダリングさせてからオーバーレイを閉じる
                closeOverlay(true);
                // Raised after the overlay has closed as a success.
                OnSearchFinished?.Invoke();

                // UI が確実に描画された後にスタイル情報を付与
                StyleLoadingTask = ExcelStyleLoader.LoadStylesAsync(SafeMasterResults.ToList(), req, ct);

                FileLogger.LogMemory("After UI ContextIdle");
                FileLogger.Log($"[Search] UI Render & Style Load Triggered. Total time: {Util.FormatTime(searchStopwatch.Elapsed)}");

                CommandManager.InvalidateRequerySuggested();

                // The blocking full collection runs only when the working set sampled above has
                // reached the configured MaxMemorySizeMb.
                if (memMb >= ConfigLoader.System.MaxMemorySizeMb)
                {
                    // 結果表示直後の同期的GCでメモリピーク回避
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    FileLogger.LogMemory("After Post-Search Sync GC");
                }

            }, System.Windows.Threading.DispatcherPriority.Background, ct);
        }

        /// <summary>
        /// Records the time and rebuilds the completion status only when idle, so a late overlay
        /// close or memory reading cannot overwrite a running job's status. Example: with
        /// MaxDisplayResults 10000 and 12000 results, the display-limit note is appended.
        /// </summary>
        private void UpdateFinalProcessingTime(TimeSpan finalTime)
        {
            _lastSearchTime = finalTime;
            if (!IsSearching && !IsPreloading)
            {
                BaseStatusText = $"検索完了 - 対象: {_lastFileCount:N0} ブック, {_lastCellCount:N0} セル (処理: {Util.FormatTime(finalTime)} / メモリ: {_lastMem:N0} MB)";
                if (Filter.Results.Count > ConfigLoader.System.MaxDisplayResults)
                    StatusText = $"{BaseStatusText} ｜ ※表示上限到達";
                else
                    StatusText = BaseStatusText;
            }
        }
        private bool _isBrowsing = false;
        public bool IsBrowsing
        {
            get => _isBrowsing;
            set { _isBrowsing = value; OnPropertyChanged(nameof(IsBrowsing)); }
        }

        /// <summary>
        /// Uses a file dialog as a folder picker. Name validation and file-existence checks are off
        /// so the placeholder file name is accepted, and the directory part of the returned name
        /// becomes the path. Example: "D:\books\フォルダ選択" gives "D:\books".
        /// </summary>
        private void ExecuteBrowse()
        {
            // Opens in the user profile folder when no path is set yet.
            string initialDir = string.IsNullOrWhiteSpace(SearchPath) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : SearchPath;
            var dialog = new OpenFileDialog
            {
                ValidateNames = false,
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = "フォルダ選択",
                InitialDirectory = initialDir
            };


            IsBrowsing = true;
            // Clearing before the dialog lets the same folder be preloaded again once it is
            // picked.
            ClearLastPreloadedPath(); // ダイアログを開く前にクリア

            if (dialog.ShowDialog() == true)
            {
                SearchPath = Path.GetDirectoryName(dialog.FileName) ?? "";
                // Runs only when a folder was chosen. PreloadCacheAsync returns at once while its
                // work continues in the background.
                PreloadCacheAsync(); // 即時プリロードを再開
            }

            IsBrowsing = false;
        }

        private void ExecuteDownload()
        {
            OnDownloadRequested?.Invoke();
        }

        /// <summary>
        /// Splits on CR and LF separately, then trims and drops empty entries. Example: "abc\r\n
        /// def \n\n" gives ["abc", "def"].
        /// </summary>
        private static string[] GetLines(string text) =>
            string.IsNullOrEmpty(text) ? Array.Empty<string>() :
            text.Split(Separators, System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        private static readonly string[] Separators = new[] { "\r", "\n" };

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when no argument is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private int _launchedCount = 0;
        public int LaunchedCount
        {
            get => _launchedCount;
            set
            {
                _launchedCount = value;
                OnPropertyChanged(nameof(LaunchedCount));
            }
        }

        private RelayCommand? _openExcelCommand;
        public ICommand OpenExcelCommand
        {
            get
            {
                // Created once and cached, unlike the other commands. It has no CanExecute
                // condition, and any parameter that is not a SearchResultItem is ignored.
                return _openExcelCommand ??= new RelayCommand(
                    (param) =>
                    {
                        if (param is SearchResultItem item)
                        {
                            ExecuteOpenExcel(item, "Default");
                        }
                    });
            }
        }

        /// <summary>
        /// async void. OnExcelOpened is raised synchronously through the dispatcher before the open
        /// starts, and exceptions from the opener cannot reach the caller.
        /// </summary>
        public async void ExecuteOpenExcel(SearchResultItem item, string linkType)
        {
            if (item == null) return;

            // イベント通知はメインスレッド（UI）で行う
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                OnExcelOpened?.Invoke(item);
            });

            await ExcelOpener.ExecuteOpenExcelAsync(item, linkType, this);
        }

        private bool _isRowHeightFixed = ConfigLoader.Current.IsRowHeightFixed;
        public bool IsRowHeightFixed
        {
            get => _isRowHeightFixed;
            set
            {
                _isRowHeightFixed = value;
                // Writes through to the loaded configuration at once; it reaches disk when the
                // configuration is saved.
                ConfigLoader.Current.IsRowHeightFixed = value;
                OnPropertyChanged(nameof(IsRowHeightFixed));
            }
        }

        /// <summary>
        /// Created with the view model and never replaced.
        /// </summary>
        public ExportRangeSettingsViewModel ExportRange { get; } = new ExportRangeSettingsViewModel();

        /// <summary>ConfigLoader の値を画面の編集値で確定させてから INI へ永続化する</summary>
        public void SyncConfigAndSave()
        {
            // 表示上限：数値以外が入力されていても、読み込み時・保存時に最大値へ補正する
            ConfigLoader.System.MaxDisplayResults =
                int.TryParse(ConfigLoader.System.MaxDisplayResults.ToString(), out int maxDisplayResults)
                    ? maxDisplayResults
                    : 10000;
            // The replace pair is copied from the view model into the configuration just before
            // saving.
            ConfigLoader.Current.ReplaceSource = PathSearchString;
            ConfigLoader.Current.ReplaceDist = PathReplaceString;
            ConfigLoader.SaveConfig();
        }
    }
}
