/*
 * Turns the view model's master hit list into the paged grid contents and drives the per-column
 * filter popups. ApplyManualFilter is the central step. It picks one hit per file or sheet when a
 * grouped mode is on, passes the rows to SearchEngine.FilterAndSortResults with the text boxes and
 * the saved ColumnFilterState entries, caps the count, renumbers the rows and lets UpdatePage
 * slice one page into Results. When a popup opens, UpdateFilterList gathers the column's distinct
 * values and colour candidates. ApplyTextFilter then builds the checklist, paired handlers keep
 * text and colour checks in step, and CommitFilterCommand writes the choices back and refilters.
 * UpdateFilterList must run for a column before ApplyTextFilter or the commit, since it fills the
 * value list and colour maps they read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace KensakuKun
{
    /// <summary>
    /// 検索結果の絞り込み・ソート・表示・ページング制御を一元管理するハンドラ
    /// </summary>
    public class FilterHandler : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of SafeMasterResults, CharAttribute and book count, and the target of the status,
        /// hit and window-title texts this class writes.
        /// </summary>
        private readonly MainViewModel _vm;

        /// <summary>
        /// Starts in "AllCells" mode with every text filter empty, so the first ApplyManualFilter
        /// shows every hit unchanged.
        /// </summary>
        public FilterHandler(MainViewModel vm)
        {
            _vm = vm;
            // Results is get-only, so each page change clears and refills this one instance
            // instead of replacing it.
            Results = new ObservableCollection<SearchResultItem>();
            CurrentFilterItems = new ObservableCollection<FilterItem>();
            _filteredMasterResults = new List<SearchResultItem>();
            _currentPage = 1;
            _totalPages = 1;
            // Starts as {1} to match _totalPages = 1; UpdatePage rebuilds this list only when the
            // page count differs from the stored one.
            PageNumbers = new ObservableCollection<int> { 1 };
            _displayFilterMode = "AllCells";
            _displayDirectoryFilterText = string.Empty;
            _fileNameFilterText = string.Empty;
            _sheetNameFilterText = string.Empty;
            _searchKeyFilterText = string.Empty;
            _cellAddressFilterText = string.Empty;
            CurrentAvailableBackgroundColors = new ObservableCollection<ColorFilterItem>();
            CurrentAvailableForegroundColors = new ObservableCollection<ColorFilterItem>();
        }

        // --- 検索結果・表示関連 ---
        public ObservableCollection<SearchResultItem> Results { get; }
        /// <summary>
        /// Checklist for the column whose popup is open. When any value matches, the first entry is
        /// the "(すべて選択)" item.
        /// </summary>
        public ObservableCollection<FilterItem> CurrentFilterItems { get; }

        /// <summary>
        /// Every row that passed the current mode and filters, across all pages. ApplyManualFilter
        /// replaces it with a new list and UpdatePage only reads slices of it.
        /// </summary>
        private List<SearchResultItem> _filteredMasterResults;
        /// <summary>
        /// 現在の表示モード・フィルタ等を適用した結果リスト（全ページ分）
        /// </summary>
        public IReadOnlyList<SearchResultItem> FilteredMasterResults => _filteredMasterResults;

        /// <summary>
        /// Raised at the end of every UpdatePage, after Results holds the new page.
        /// </summary>
        public event Action OnPageChanged;

        private int _currentPage;
        /// <summary>
        /// The setter rebuilds the page only when the number actually changes. Clamping inside
        /// UpdatePage writes _currentPage directly, so it does not re-enter here.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged();
                    // Setting the same page again does nothing. For that reason ApplyManualFilter
                    // calls UpdatePage itself after setting CurrentPage = 1.
                    UpdatePage();
                }
            }
        }

        private int _totalPages;
        public int TotalPages
        {
            get => _totalPages;
            // Raises a change notification on every set but does not rebuild anything. UpdatePage
            // keeps the backing field current itself.
            set { _totalPages = value; OnPropertyChanged(); }
        }

        public ObservableCollection<int> PageNumbers { get; }
        /// <summary>
        /// The CanExecute checks read CurrentPage and TotalPages. Their enabled state refreshes
        /// through the CommandManager.InvalidateRequerySuggested call at the end of UpdatePage.
        /// </summary>
        public ICommand FirstPageCommand => new RelayCommand(_ => CurrentPage = 1, _ => CurrentPage > 1);
        public ICommand PrevPageCommand => new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);
        public ICommand NextPageCommand => new RelayCommand(_ => CurrentPage++, _ => CurrentPage < TotalPages);
        public ICommand LastPageCommand => new RelayCommand(_ => CurrentPage = TotalPages, _ => CurrentPage < TotalPages);

        /// <summary>
        /// Recomputes the page count from _filteredMasterResults and rebuilds PageNumbers if it
        /// changed. It then pulls the current page back into range and copies that slice into
        /// Results.
        /// </summary>
        private void UpdatePage()
        {
            // A configured page size of zero or less falls back to 1000, which keeps the division
            // below from being by zero.
            var pageSize = ConfigLoader.System.PageSize > 0 ? ConfigLoader.System.PageSize : 1000;
            // Example: 2500 rows at 1000 per page gives ceil(2.5) = 3 pages. For 0 rows the
            // ceiling is 0, and Math.Max raises it to 1, so there is always one page, possibly
            // empty.
            var newTotalPages = Math.Max(1, (int)Math.Ceiling((double)_filteredMasterResults.Count / pageSize));
            
            // Compares against the old count before overwriting it, so PageNumbers and the
            // TotalPages notification are touched only when the count really changes.
            bool pageNumbersChanged = _totalPages != newTotalPages;
            _totalPages = newTotalPages;

            if (pageNumbersChanged)
            {
                PageNumbers.Clear();
                for (int i = 1; i <= _totalPages; i++) PageNumbers.Add(i);
                OnPropertyChanged(nameof(TotalPages));
            }

            // Clamps into 1..TotalPages through the backing field. For example, page 3 with a new
            // total of 2 becomes page 2 without calling the setter again.
            if (_currentPage > _totalPages) _currentPage = _totalPages;
            if (_currentPage < 1) _currentPage = 1;

            // Raised unconditionally because the clamp above may have changed _currentPage without
            // going through the setter.
            OnPropertyChanged(nameof(CurrentPage));

            // Page 2 at size 1000 skips 1000 rows and takes rows 1001 to 2000. The last page takes
            // whatever remains.
            var pagedResults = _filteredMasterResults.Skip((_currentPage - 1) * pageSize).Take(pageSize).ToList();
            
            Results.Clear();
            // A BulkObservableCollection gets the whole page in one AddRange. A plain
            // ObservableCollection gets one Add, and one change notification, per row.
            if (Results is BulkObservableCollection<SearchResultItem> bulk)
            {
                bulk.AddRange(pagedResults);
            }
            else
            {
                foreach (var item in pagedResults) Results.Add(item);
            }

            OnPageChanged?.Invoke();
            // Makes WPF re-query the paging commands so First/Prev/Next/Last enable or disable for
            // the new position.
            CommandManager.InvalidateRequerySuggested();
        }

        // --- 除外フィルタ・直接入力フィルタ（簡易検索タブ用） ---
        private string _displayFilterMode;
        /// <summary>
        /// A mode change discards every column filter, including sort flags, and the popup search
        /// text before refiltering. The mode changes which rows exist, so saved exclusions would
        /// otherwise refer to a different row set.
        /// </summary>
        public string DisplayFilterMode
        {
            get => _displayFilterMode;
            set
            {
                if (_displayFilterMode != value)
                {
                    _displayFilterMode = value;
                    OnPropertyChanged();
                    _columnFilters.Clear();
                    FilterSearchText = "";
                    ApplyManualFilter();
                }
            }
        }

        /// <summary>
        /// Sheet and book modes keep the first hit, by scan order (OriginalNo), of each run of the
        /// same file (and sheet). Equal paths that are not adjacent form a new run.
        /// </summary>
        private List<SearchResultItem> GetModeFilteredResults()
        {
            // No hits gives an empty list in every mode.
            if (_vm.SafeMasterResults.Count == 0)
                return new List<SearchResultItem>();

            // "AllCells" returns a new list holding every master item in master order, without
            // grouping.
            if (_displayFilterMode == "AllCells")
                return _vm.SafeMasterResults.ToList();

            var filtered = new List<SearchResultItem>();
            string lastFilePath = "";
            string lastSheetName = "";

            // Sorted by OriginalNo so the representative is the first hit in scan order; No itself
            // is renumbered afterwards for the representatives only, so it can't order the runs.
            var sorted = _vm.SafeMasterResults.OrderBy(x => x.OriginalNo).ToList();

            // Example in scan order: A/S1, A/S1, A/S2, B/S1, A/S1. SheetUnit keeps A/S1, A/S2,
            // B/S1 and the final A/S1, which is 4 rows. BookUnit keeps A, B and the final A, which
            // is 3 rows.
            foreach (var item in sorted)
            {
                // A mode string other than "AllCells", "SheetUnit" or "BookUnit" never marks a
                // representative, so the result is empty.
                bool isRepresentative = false;
                if (_displayFilterMode == "SheetUnit")
                {
                    if (item.FullPath != lastFilePath || item.SheetName != lastSheetName)
                        isRepresentative = true;
                }
                else if (_displayFilterMode == "BookUnit")
                {
                    if (item.FullPath != lastFilePath)
                        isRepresentative = true;
                }

                // The "last" markers change only on a representative. Later rows in the same run
                // share its path and sheet, so this tracks the run exactly as updating on every
                // row would.
                if (isRepresentative)
                {
                    filtered.Add(item);
                    lastFilePath = item.FullPath;
                    lastSheetName = item.SheetName;
                }
            }
            return filtered;
        }

        /// <summary>
        /// Each text-box setter stores the value and refilters right away, even when the value is
        /// unchanged.
        /// </summary>
        private string _displayDirectoryFilterText;
        public string DisplayDirectoryFilterText
        {
            get => _displayDirectoryFilterText;
            set { _displayDirectoryFilterText = value; OnPropertyChanged(); ApplyManualFilter(); }
        }

        private string _fileNameFilterText;
        public string FileNameFilterText
        {
            get => _fileNameFilterText;
            set { _fileNameFilterText = value; OnPropertyChanged(); ApplyManualFilter(); }
        }

        private string _sheetNameFilterText;
        public string SheetNameFilterText
        {
            get => _sheetNameFilterText;
            set { _sheetNameFilterText = value; OnPropertyChanged(); ApplyManualFilter(); }
        }

        private string _searchKeyFilterText;
        public string SearchKeyFilterText
        {
            get => _searchKeyFilterText;
            set { _searchKeyFilterText = value; OnPropertyChanged(); ApplyManualFilter(); }
        }

        private string _cellAddressFilterText;
        public string CellAddressFilterText
        {
            get => _cellAddressFilterText;
            set { _cellAddressFilterText = value; OnPropertyChanged(); ApplyManualFilter(); }
        }

        /// <summary>
        /// Writes the backing fields directly and raises each notification by hand, so none of the
        /// setters' ApplyManualFilter calls run. The single call at the end refilters once.
        /// </summary>
        public void ClearAllFilters()
        {
            _displayFilterMode = "AllCells";
            OnPropertyChanged(nameof(DisplayFilterMode));
            _displayDirectoryFilterText = "";
            OnPropertyChanged(nameof(DisplayDirectoryFilterText));
            _fileNameFilterText = "";
            OnPropertyChanged(nameof(FileNameFilterText));
            _sheetNameFilterText = "";
            OnPropertyChanged(nameof(SheetNameFilterText));
            _searchKeyFilterText = "";
            OnPropertyChanged(nameof(SearchKeyFilterText));
            _cellAddressFilterText = "";
            OnPropertyChanged(nameof(CellAddressFilterText));
            // Removes every saved column state, which also drops any sort.
            _columnFilters.Clear();
            FilterSearchText = "";
            ApplyManualFilter();
        }

        // --- 列フィルタ・ソート状態 ---
        public class ColumnFilterState
        {
            /// <summary>
            /// Saved popup state for one column, keyed by column name in _columnFilters. It
            /// survives closing and reopening the popup.
            /// </summary>
            public string ColumnName { get; set; } = "";
            public string SearchText { get; set; } = "";
            public string Condition { get; set; } = "Contains";
            /// <summary>
            /// Compared case-insensitively, the same way as the distinct-value sets it is filled
            /// from, so "ABC" excluded also matches "abc".
            /// </summary>
            public HashSet<string> ExcludedValues { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// An empty set means no colour restriction. UpdateFilterList treats empty as "all
            /// checked" and CommitFilterCommand clears the set when everything is checked.
            /// </summary>
            public HashSet<ColorFilterItem> SelectedBackgroundColors { get; set; } = new HashSet<ColorFilterItem>();
            public HashSet<ColorFilterItem> SelectedForegroundColors { get; set; } = new HashSet<ColorFilterItem>();
            /// <summary>
            /// At most one column has a sort flag set at a time, because SortResults clears every
            /// column's flags before setting one.
            /// </summary>
            public bool IsSortAscending { get; set; } = false;
            public bool IsSortDescending { get; set; } = false;

            /// <summary>
            /// A sort alone counts as active, so a sorted but unfiltered column still reports
            /// IsColumnFiltered true. A non-default Condition with empty SearchText does not.
            /// </summary>
            public bool IsActive => !string.IsNullOrEmpty(SearchText) || ExcludedValues.Count > 0 || IsSortAscending || IsSortDescending || SelectedBackgroundColors.Count > 0 || SelectedForegroundColors.Count > 0;
        }

        /// <summary>
        /// Keyed by column display name such as "セル番地". Entries are created by opening a popup,
        /// committing or sorting, and are removed only by a mode change or ClearAllFilters.
        /// </summary>
        private readonly Dictionary<string, ColumnFilterState> _columnFilters = new Dictionary<string, ColumnFilterState>();
        /// <summary>
        /// Ordered distinct values of the open column, built by UpdateFilterList. ApplyTextFilter
        /// filters it for display and CommitFilterCommand uses it to find values hidden by the
        /// search box.
        /// </summary>
        private List<string> _currentColumnUniqueValues = new List<string>();
        /// <summary>
        /// Text-to-colour and colour-to-text maps for the open column only, cleared and rebuilt by
        /// UpdateFilterList. Text keys ignore case. Colour keys rely on ColorFilterItem equality,
        /// the same equality AddColorPair uses to deduplicate.
        /// </summary>
        private readonly Dictionary<string, HashSet<ColorFilterItem>> _textToBgColors = new Dictionary<string, HashSet<ColorFilterItem>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<ColorFilterItem>> _textToFgColors = new Dictionary<string, HashSet<ColorFilterItem>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<ColorFilterItem, HashSet<string>> _bgColorToTexts = new Dictionary<ColorFilterItem, HashSet<string>>();
        private readonly Dictionary<ColorFilterItem, HashSet<string>> _fgColorToTexts = new Dictionary<ColorFilterItem, HashSet<string>>();
        /// <summary>
        /// Set while one side (text or colour) is being pushed into the other, so the resulting
        /// check changes do not push back the other way.
        /// </summary>
        private bool _isSyncingFilters = false;
        /// <summary>
        /// Incremented after every refilter and sort change, so anything bound to it is notified
        /// even when no other property changed.
        /// </summary>
        private int _filterStateVersion;
        public int FilterStateVersion
        {
            get => _filterStateVersion;
            set { _filterStateVersion = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Only UpdateFilterList assigns this, when a popup opens for a column.
        /// </summary>
        private string _currentFilterColumnName = "";
        public string CurrentFilterColumnName
        {
            get => _currentFilterColumnName;
            private set
            {
                _currentFilterColumnName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// False when the open column has no saved state.
        /// </summary>
        public bool IsCurrentSortAscending
        {
            get
            {
                if (_columnFilters.TryGetValue(CurrentFilterColumnName, out var state))
                    return state.IsSortAscending;
                return false;
            }
        }

        public bool IsCurrentSortDescending
        {
            get
            {
                if (_columnFilters.TryGetValue(CurrentFilterColumnName, out var state))
                    return state.IsSortDescending;
                return false;
            }
        }

        /// <summary>
        /// Returns one of three strings; ToggleSortCommand cycles on exactly these values.
        /// </summary>
        public string GetSortDirection(string col)
        {
            if (_columnFilters.TryGetValue(col, out var state))
            {
                if (state.IsSortAscending) return "Asc";
                if (state.IsSortDescending) return "Desc";
            }
            return "None";
        }

        /// <summary>
        /// False for a column with no saved state. Otherwise it defers to
        /// ColumnFilterState.IsActive.
        /// </summary>
        public bool IsColumnFiltered(string col)
        {
            if (_columnFilters.TryGetValue(col, out var state))
                return state.IsActive;
            return false;
        }

        /// <summary>
        /// Every change rebuilds the checklist from _currentColumnUniqueValues. UpdateFilterList
        /// writes the backing field instead, so no rebuild runs on the previous column's values.
        /// </summary>
        private string _filterSearchText = "";
        public string FilterSearchText
        {
            get => _filterSearchText;
            set
            {
                _filterSearchText = value;
                OnPropertyChanged();
                ApplyTextFilter();
            }
        }

        /// <summary>
        /// Like FilterSearchText, a change in condition immediately rebuilds the visible checklist.
        /// </summary>
        private string _filterCondition = "Contains";
        public string FilterCondition
        {
            get => _filterCondition;
            set
            {
                _filterCondition = value;
                OnPropertyChanged();
                ApplyTextFilter();
            }
        }

        public ObservableCollection<ColorFilterItem> CurrentAvailableBackgroundColors { get; }
        public ObservableCollection<ColorFilterItem> CurrentAvailableForegroundColors { get; }

        /// <summary>
        /// True when any real candidate is unchecked or indeterminate, since a null IsChecked
        /// counts as unchecked here. The SelectAll entry is ignored.
        /// </summary>
        public bool IsBgColorFilterActive => CurrentAvailableBackgroundColors.Any(c => c.Type != ColorFilterType.SelectAll && !(c.IsChecked ?? false));
        public bool IsFgColorFilterActive => CurrentAvailableForegroundColors.Any(c => c.Type != ColorFilterType.SelectAll && !(c.IsChecked ?? false));

        public void NotifyColorFilterStateChanged()
        {
            OnPropertyChanged(nameof(IsBgColorFilterActive));
            OnPropertyChanged(nameof(IsFgColorFilterActive));
        }

        /// <summary>
        /// Set while code changes many checks in one pass. The per-item handlers skip their
        /// recomputation during that time, and the pass recomputes once at the end.
        /// </summary>
        private bool _isUpdatingAllCheck = false;

        /// <summary>
        /// Rebuilds CurrentFilterItems from the unique values that pass the popup search, restoring
        /// each value's check from the saved ExcludedValues. It produces a flat list, a flat list
        /// headed by tag groups for "セル番地", or a year/month/day/time tree for "更新日付".
        /// </summary>
        private void ApplyTextFilter()
        {
            CurrentFilterItems.Clear();

            var filteredValues = _currentColumnUniqueValues
                .Where(val => IsTextFilterMatch(val, FilterSearchText, FilterCondition))
                .ToList();

            // When no value matches, the list stays empty. CommitFilterCommand's CanExecute then
            // returns false.
            if (filteredValues.Count > 0)
            {
                // state stays null for a column that was never saved; every check below then
                // starts as true.
                _columnFilters.TryGetValue(_currentFilterColumnName, out var state);

                // Starts checked; SyncAllCheckState at the end replaces this with the real
                // aggregate of the entries.
                var allItem = new FilterItem { Name = "(すべて選択)", IsChecked = true };
                // Pushes a definite true or false to every other entry, including tag groups and
                // year nodes, under _isUpdatingAllCheck. It then syncs colours once. An
                // indeterminate value is ignored.
                allItem.AllCheckChanged += isChecked =>
                {
                    if (!isChecked.HasValue) return;
                    _isUpdatingAllCheck = true;
                    foreach (var item in CurrentFilterItems)
                    {
                        if (item.Name != "(すべて選択)")
                        {
                            item.IsChecked = isChecked;
                        }
                    }
                    _isUpdatingAllCheck = false;
                    if (!_isSyncingFilters)
                    {
                        _isSyncingFilters = true;
                        SyncColorsFromText();
                        _isSyncingFilters = false;
                    }
                };
                CurrentFilterItems.Add(allItem);

                // For the cell-address column, a tag entry is added only when at least one visible
                // value contains that tag text. Values still follow as a flat list in the else
                // branch further down.
                if (_currentFilterColumnName == "セル番地")
                {
                    string[] specialTags = { "[コメント]", "[図形]", "[印刷外]", "[非表示]" };
                    foreach (var tag in specialTags)
                    {
                        if (filteredValues.Any(v => v.Contains(tag)))
                        {
                            // Its check starts from whether the tag string itself was saved as
                            // excluded. It has no PropertyChanged subscription, and
                            // SyncAllCheckState later derives its state from its members.
                            var item = new FilterItem
                            {
                                Name = tag,
                                OriginalValue = tag,
                                IsChecked = state == null || !state.ExcludedValues.Contains(tag)
                            };
                            // Membership is by substring, so a value containing two tags is
                            // toggled by both groups. After the bulk change, the select-all state
                            // and the colour checks are recomputed once.
                            item.GroupCheckChanged += (sender, isChecked) =>
                            {
                                if (!isChecked.HasValue || _isUpdatingAllCheck) return;
                                _isUpdatingAllCheck = true;
                                foreach (var child in CurrentFilterItems)
                                {
                                    if (child.Name != "(すべて選択)" && !specialTags.Contains(child.Name) && child.Name.Contains(tag))
                                    {
                                        child.IsChecked = isChecked;
                                    }
                                }
                                _isUpdatingAllCheck = false;
                                SyncAllCheckState();
                                if (!_isSyncingFilters)
                                {
                                    _isSyncingFilters = true;
                                    SyncColorsFromText();
                                    _isSyncingFilters = false;
                                }
                            };
                            CurrentFilterItems.Add(item);
                        }
                    }
                }

                // Builds a tree where only the leaves carry OriginalValue, so commit and sync code
                // walk recursively down to the leaves.
                if (_currentFilterColumnName == "更新日付")
                {
                    var yearGroups = filteredValues.GroupBy(v =>
                    {
                        // Values DateTime.TryParse cannot read are grouped under "不明な日付" as direct
                        // children, with no month or day levels.
                        return DateTime.TryParse(v, out var dt) ? dt.Year.ToString() + "年" : "不明な日付";
                    }).OrderBy(g => g.Key).ToList();

                    foreach (var yearG in yearGroups)
                    {
                        var yearItem = new FilterItem { Name = yearG.Key };
                        // Only the year node is subscribed to FilterItem_PropertyChanged. The
                        // month, day and time items are not.
                        yearItem.PropertyChanged += FilterItem_PropertyChanged;
                        if (yearG.Key == "不明な日付")
                        {
                            foreach (var val in yearG)
                            {
                                var child = new FilterItem { Name = val, OriginalValue = val, IsChecked = state == null || !state.ExcludedValues.Contains(val), Parent = yearItem };
                                yearItem.Children.Add(child);
                            }
                        }
                        else
                        {
                            // Pads two-character keys for ordering: "3月" sorts as "03月", ahead of
                            // "12月". Day keys below use the same trick.
                            var monthGroups = yearG.GroupBy(v => DateTime.TryParse(v, out var dt) ? dt.Month.ToString() + "月" : v)
                                                   .OrderBy(g => g.Key.Length == 2 ? "0" + g.Key : g.Key).ToList();
                            foreach (var monthG in monthGroups)
                            {
                                var monthItem = new FilterItem { Name = monthG.Key, Parent = yearItem };
                                var dayGroups = monthG.GroupBy(v => DateTime.TryParse(v, out var dt) ? dt.Day.ToString() + "日" : v)
                                                      .OrderBy(g => g.Key.Length == 2 ? "0" + g.Key : g.Key).ToList();

                                foreach (var dayG in dayGroups)
                                {
                                    var dayItem = new FilterItem { Name = dayG.Key, Parent = monthItem };
                                    foreach (var val in dayG)
                                    {
                                        // Leaves show only HH:mm, so two values in the same minute
                                        // appear with identical labels. Each still keeps its own
                                        // OriginalValue.
                                        string timeName = DateTime.TryParse(val, out var dt) ? dt.ToString("HH:mm") : val;
                                        var child = new FilterItem { Name = timeName, OriginalValue = val, IsChecked = state == null || !state.ExcludedValues.Contains(val), Parent = dayItem };
                                        dayItem.Children.Add(child);
                                    }
                                    // Aggregates bottom-up. Children are added first, then each
                                    // day, month and year computes its own check from them.
                                    dayItem.UpdateParentCheckState();
                                    monthItem.Children.Add(dayItem);
                                }
                                monthItem.UpdateParentCheckState();
                                yearItem.Children.Add(monthItem);
                            }
                        }
                        yearItem.UpdateParentCheckState();
                        CurrentFilterItems.Add(yearItem);
                    }
                }
                else
                {
                    // Every matching value becomes one checkable entry, wired to
                    // FilterItem_PropertyChanged.
                    foreach (var val in filteredValues)
                    {
                        var item = new FilterItem
                        {
                            Name = val,
                            OriginalValue = val,
                            IsChecked = state == null || !state.ExcludedValues.Contains(val)
                        };
                        item.PropertyChanged += FilterItem_PropertyChanged;
                        CurrentFilterItems.Add(item);
                    }
                }

                // Sets "(すべて選択)", and any tag groups, from the restored value checks.
                SyncAllCheckState();
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A user toggle of one entry recomputes the tri-state select-all and then makes each
        /// colour candidate follow its texts. Changes made during bulk updates are ignored.
        /// </summary>
        private void FilterItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FilterItem.IsChecked) && !_isUpdatingAllCheck)
            {
                SyncAllCheckState();
                if (!_isSyncingFilters)
                {
                    _isSyncingFilters = true;
                    SyncColorsFromText();
                    _isSyncingFilters = false;
                }
            }
        }

        /// <summary>
        /// A colour toggle rewrites the text checks, unless the change came from
        /// SyncColorsFromText.
        /// </summary>
        private void ColorFilterItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ColorFilterItem.IsChecked) && !_isSyncingFilters)
            {
                _isSyncingFilters = true;
                SyncTextFromColors();
                _isSyncingFilters = false;
            }
        }

        /// <summary>
        /// Tri-state aggregation: true when every counted entry is checked, null when some are
        /// checked or any is indeterminate, false when none is. Example: three values with two
        /// checked gives null.
        /// </summary>
        private void SyncAllCheckState()
        {
            var all = CurrentFilterItems.FirstOrDefault(x => x.Name == "(すべて選択)");
            if (all == null) return;

            bool allChecked = true;
            bool anyChecked = false;

            // The same four tag strings as ApplyTextFilter. Tag entries are skipped in the overall
            // tally because their member values are counted individually.
            string[] specialTags = { "[コメント]", "[図形]", "[印刷外]", "[非表示]" };
            if (_currentFilterColumnName == "セル番地")
            {
                foreach (var tag in specialTags)
                {
                    var groupItem = CurrentFilterItems.FirstOrDefault(x => x.Name == tag);
                    if (groupItem != null)
                    {
                        bool grpAllChecked = true;
                        bool grpAnyChecked = false;
                        bool hasChildren = false;
                        // Members are found by substring on Name. A group with no members keeps
                        // whatever check it already had.
                        foreach (var child in CurrentFilterItems)
                        {
                            if (child.Name != "(すべて選択)" && !specialTags.Contains(child.Name) && child.Name.Contains(tag))
                            {
                                hasChildren = true;
                                if (child.IsChecked == true) grpAnyChecked = true;
                                else if (child.IsChecked == false) grpAllChecked = false;
                                else { grpAnyChecked = true; grpAllChecked = false; }
                            }
                        }
                        if (hasChildren)
                        {
                            groupItem.IsChecked = grpAllChecked ? true : (grpAnyChecked ? (bool?)null : false);
                        }
                    }
                }
            }

            // For the date tree only the year nodes sit at this level, so their aggregated,
            // possibly null, checks are what get counted.
            foreach (var item in CurrentFilterItems)
            {
                if (item.Name == "(すべて選択)" || specialTags.Contains(item.Name)) continue;
                if (item.IsChecked == true)
                    anyChecked = true;
                else if (item.IsChecked == false)
                    allChecked = false;
                else
                {
                    anyChecked = true;
                    allChecked = false;
                }
            }

            // The flag marks this write as programmatic for any handler that checks it.
            _isUpdatingAllCheck = true;
            all.IsChecked = allChecked ? true : (anyChecked ? (bool?)null : false);
            _isUpdatingAllCheck = false;
        }

        /// <summary>
        /// A colour candidate stays checked when at least one text linked to it is checked.
        /// Example: red links to "a" and "b"; unchecking only "a" keeps red checked, and unchecking
        /// both clears it.
        /// </summary>
        private void SyncColorsFromText()
        {
            var checkedTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Recurses through child items, so only leaf values of the date tree are collected.
            void BuildTexts(IEnumerable<FilterItem> items)
            {
                foreach (var item in items)
                {
                    if (item.Name == "(すべて選択)") continue;
                    if (item.Children.Count > 0) BuildTexts(item.Children);
                    else if (item.IsChecked == true && !string.IsNullOrEmpty(item.OriginalValue))
                        checkedTexts.Add(item.OriginalValue);
                }
            }
            BuildTexts(CurrentFilterItems);

            // Includes the "塗りつぶしなし" entry, which is mapped to its texts like any colour. The
            // SelectAll entry is left out.
            var colorItems = CurrentAvailableBackgroundColors.Where(c => c.Type != ColorFilterType.SelectAll).ToList();
            foreach (var colorItem in colorItems)
            {
                if (_bgColorToTexts.TryGetValue(colorItem, out var texts))
                    colorItem.IsChecked = texts.Any(t => checkedTexts.Contains(t));
                else
                    colorItem.IsChecked = false;
            }

            // Format-group entries are not keys in _fgColorToTexts, so they are excluded here
            // rather than forced to false. Their checks are not recomputed by this method.
            var fgColorItems = CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup).ToList();
            foreach (var colorItem in fgColorItems)
            {
                if (_fgColorToTexts.TryGetValue(colorItem, out var texts))
                    colorItem.IsChecked = texts.Any(t => checkedTexts.Contains(t));
                else
                    colorItem.IsChecked = false;
            }

            // --- 個別の色候補の変更を、「(すべて選択)」アイテムに確実に反映する ---
            bool visibleAllBg = colorItems.Count > 0 && colorItems.All(c => c.IsChecked == true);
            // visibleAllBg also requires at least one candidate, so an empty list yields false
            // rather than true.
            bool visibleAnyBg = colorItems.Any(c => c.IsChecked == true);
            var bgAllItem = CurrentAvailableBackgroundColors.FirstOrDefault(c => c.Type == ColorFilterType.SelectAll);
            if (bgAllItem != null)
                bgAllItem.IsChecked = visibleAllBg ? true : (visibleAnyBg ? (bool?)null : false);

            bool visibleAllFg = fgColorItems.Count > 0 && fgColorItems.All(c => c.IsChecked == true);
            bool visibleAnyFg = fgColorItems.Any(c => c.IsChecked == true);
            var fgAllItem = CurrentAvailableForegroundColors.FirstOrDefault(c => c.Type == ColorFilterType.SelectAll);
            if (fgAllItem != null)
                fgAllItem.IsChecked = visibleAllFg ? true : (visibleAnyFg ? (bool?)null : false);
        }

        /// <summary>
        /// Keeps a text checked only when it has a checked background (if background candidates
        /// exist) and a checked foreground (if foreground candidates exist). Any text found in
        /// neither map ends up unchecked.
        /// </summary>
        private void SyncTextFromColors()
        {
            var checkedBgColors = new HashSet<ColorFilterItem>(CurrentAvailableBackgroundColors.Where(c => c.Type != ColorFilterType.SelectAll && (c.IsChecked == true)));
            var checkedFgColors = new HashSet<ColorFilterItem>(CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup && (c.IsChecked == true)));

            var textsToKeep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // More than one entry means the SelectAll item plus at least one real candidate, since
            // SelectAll is only inserted when candidates exist.
            bool hasBgFilter = CurrentAvailableBackgroundColors.Count > 1;
            bool hasFgFilter = CurrentAvailableForegroundColors.Count(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup) > 0;

            foreach (var kvp in _textToBgColors)
            {
                string text = kvp.Key;
                // Example: "abc" has only a red background. Unchecking red drops "abc" even if its
                // foreground colour is still checked.
                bool bgMatch = hasBgFilter ? kvp.Value.Any(c => checkedBgColors.Contains(c)) : true;
                bool fgMatch = hasFgFilter ? (_textToFgColors.TryGetValue(text, out var fgColors) && fgColors.Any(c => checkedFgColors.Contains(c))) : true;

                if (bgMatch && fgMatch)
                    textsToKeep.Add(text);
            }

            // Texts that have a foreground but no background mapping survive only when there is no
            // background candidate list at all.
            foreach (var kvp in _textToFgColors)
            {
                if (!_textToBgColors.ContainsKey(kvp.Key))
                {
                    string text = kvp.Key;
                    bool fgMatch = hasFgFilter ? kvp.Value.Any(c => checkedFgColors.Contains(c)) : true;
                    bool bgMatch = !hasBgFilter;
                    if (bgMatch && fgMatch)
                    {
                        textsToKeep.Add(text);
                    }
                }
            }

            // Suppresses per-leaf handlers while every leaf is rewritten. SyncAllCheckState then
            // runs once at the end.
            _isUpdatingAllCheck = true;
            void UpdateTextChecks(IEnumerable<FilterItem> items)
            {
                foreach (var item in items)
                {
                    if (item.Name == "(すべて選択)") continue;
                    if (item.Children.Count > 0) UpdateTextChecks(item.Children);
                    else if (!string.IsNullOrEmpty(item.OriginalValue))
                    {
                        item.IsChecked = textsToKeep.Contains(item.OriginalValue);
                    }
                }
            }
            UpdateTextChecks(CurrentFilterItems);
            _isUpdatingAllCheck = false;

            SyncAllCheckState();
        }

        /// <summary>
        /// 「前方一致」などの文字カテゴリ判定を安全に行うヘルパー
        /// </summary>
        private static bool IsTextFilterMatch(string? value, string searchText, string condition)
        {
            // An empty search matches every value, and an unrecognised condition string also
            // matches every value. All comparisons ignore case.
            if (string.IsNullOrEmpty(searchText)) return true;
            value ??= "";
            var sc = StringComparison.OrdinalIgnoreCase;
            return condition switch
            {
                "Equals"      => value.Equals(searchText, sc),
                "NotEquals"   => !value.Equals(searchText, sc),
                "StartsWith"  => value.StartsWith(searchText, sc),
                "EndsWith"    => value.EndsWith(searchText, sc),
                "Contains"    => value.Contains(searchText, sc),
                "NotContains" => !value.Contains(searchText, sc),
                _             => true
            };
        }

        /// <summary>
        /// Prepares the popup for one column. It loads the saved search, gathers distinct values
        /// from rows that pass every other filter, builds colour candidates and both text/colour
        /// maps for the colour columns, orders the values and builds the checklist.
        /// </summary>
        public void UpdateFilterList(string columnName)
        {
            // With no results the method returns at once, leaving the popup collections as they
            // were.
            if (_vm.SafeMasterResults.Count == 0) return;

            CurrentFilterColumnName = columnName;
            // Backing fields are written directly so no ApplyTextFilter runs against the previous
            // column's value list. The notifications are raised by hand just below.
            _filterSearchText = "";
            // Opening a column creates an inactive state entry for it if none exists.
            if (!_columnFilters.TryGetValue(columnName, out var colFilter))
            {
                colFilter = new ColumnFilterState { ColumnName = columnName };
                _columnFilters[columnName] = colFilter;
            }
            _filterSearchText = colFilter.SearchText;
            _filterCondition = colFilter.Condition;

            OnPropertyChanged(nameof(FilterSearchText));
            OnPropertyChanged(nameof(FilterCondition));

            _textToBgColors.Clear();
            _textToFgColors.Clear();
            _bgColorToTexts.Clear();
            _fgColorToTexts.Clear();

            // The display mode is applied first, so in SheetUnit or BookUnit mode only the
            // representative rows contribute values and colours.
            var sourceItems = GetModeFilteredResults().Where(item => SearchEngine.IsMatchFilters(
                item,
                DisplayDirectoryFilterText,
                FileNameFilterText,
                SheetNameFilterText,
                SearchKeyFilterText,
                CellAddressFilterText,
                _vm.CharAttribute,
                _columnFilters,
                columnName
            )).ToList();

            // Case-insensitive, so "Abc" and "ABC" collapse into whichever spelling is seen first.
            var uniqueValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            CurrentAvailableBackgroundColors.Clear();
            CurrentAvailableForegroundColors.Clear();

            // "検索単語" enters this branch but has no AddColorPair calls below, so its colour lists
            // stay empty.
            if (columnName == "シート名" || columnName == "セルの値" || columnName == "検索単語")
            {
                var bgColorsSet = new HashSet<ColorFilterItem>();
                var fgColors = new HashSet<ColorFilterItem>();
                bool hasNoFill = false;
                var noFillTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Turns one brush into a deduplicated colour candidate and links it to the text in
                // both maps. A background with no visible fill and no pattern is tracked
                // separately as "no fill".
                void AddColorPair(Brush? mainBrush, Brush? patternBrush, string? patternType, ColorFilterType type, HashSet<ColorFilterItem> set, ref bool noFill, bool isBg, string textVal, bool isBold = false, bool isItalic = false, bool hasStrikethrough = false, bool hasUnderline = false)
                {
                    ColorFilterItem? targetColorItem = null;

                    // A background counts as "no fill" when the brush is missing, Transparent or
                    // fully transparent, and there is no pattern or the pattern is "None".
                    if (isBg && (mainBrush == null || mainBrush == Brushes.Transparent || (mainBrush is SolidColorBrush scb && scb.Color.A == 0)) &&
                        (string.IsNullOrEmpty(patternType) || patternType == "None"))
                    {
                        noFill = true;
                        noFillTexts.Add(textVal);
                        return;
                    }

                    // An invisible foreground adds nothing, so that text gets no foreground
                    // mapping from this call.
                    if (!isBg && (mainBrush == null || mainBrush == Brushes.Transparent || (mainBrush is SolidColorBrush scb2 && scb2.Color.A == 0)))
                        return;

                    var mainColor = (mainBrush as SolidColorBrush)?.Color;
                    // Only a SolidColorBrush yields a colour. Any other brush type registers
                    // nothing.
                    if (mainColor == null) return; // mainColorが不明な場合は登録不可

                    var newItem = new ColorFilterItem
                    {
                        Type = type,
                        TargetColor = mainColor,
                        PatternType = patternType,
                        PreviewBrush = mainBrush,
                        PreviewPatternBrush = patternBrush,
                        Name = isBg ? (string.IsNullOrEmpty(patternType) || patternType == "None" || patternType == "Solid" ? "単色" : $"パターン: {patternType}") : "AaBbYyZz",
                        IsBold = isBold,
                        IsItalic = isItalic,
                        HasStrikethrough = hasStrikethrough,
                        HasUnderline = hasUnderline
                    };

                    // An equal existing candidate is reused, so the maps and the displayed list
                    // refer to the same instance.
                    if (set.TryGetValue(newItem, out var existingColorItem))
                    {
                        targetColorItem = existingColorItem;
                    }
                    else
                    {
                        set.Add(newItem);
                        targetColorItem = newItem;
                    }

                    // Every text/colour link is stored in both directions, so each sync method can
                    // look up from its own side.
                    if (isBg)
                    {
                        if (!_textToBgColors.ContainsKey(textVal)) _textToBgColors[textVal] = new HashSet<ColorFilterItem>();
                        _textToBgColors[textVal].Add(targetColorItem);
                        if (!_bgColorToTexts.ContainsKey(targetColorItem)) _bgColorToTexts[targetColorItem] = new HashSet<string>();
                        _bgColorToTexts[targetColorItem].Add(textVal);
                    }
                    else
                    {
                        if (!_textToFgColors.ContainsKey(textVal)) _textToFgColors[textVal] = new HashSet<ColorFilterItem>();
                        _textToFgColors[textVal].Add(targetColorItem);
                        if (!_fgColorToTexts.ContainsKey(targetColorItem)) _fgColorToTexts[targetColorItem] = new HashSet<string>();
                        _fgColorToTexts[targetColorItem].Add(textVal);
                    }
                }

                // Adds a format group over the foreground candidates that match the condition. Its
                // check reflects theirs and toggling it sets all of them. Each group is inserted
                // at index 0, so the calls below end up ordered 太字, 斜体, 取消線, 下線.
                void AddFormatGroup(string name, Func<ColorFilterItem, bool> condition)
                {
                    var matchingColors = fgColors.Where(condition).ToList();
                    if (matchingColors.Count == 0) return;

                    bool allGroupChecked = matchingColors.All(c => c.IsChecked == true);
                    bool anyGroupChecked = matchingColors.Any(c => c.IsChecked == true);
                    var groupItem = new ColorFilterItem { Name = name, Type = ColorFilterType.FormatGroup };
                    groupItem.IsChecked = allGroupChecked ? true : (anyGroupChecked ? (bool?)null : false);

                    // Pushes a definite check to the matching candidates, then recomputes the
                    // text-side select-all and rewrites the text checks from the colours once.
                    groupItem.GroupCheckChanged += (sender, isChecked) =>
                    {
                        if (!isChecked.HasValue || _isUpdatingAllCheck) return;
                        _isUpdatingAllCheck = true;
                        foreach (var fg in CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup && condition(c)))
                        {
                            fg.IsChecked = isChecked;
                        }
                        _isUpdatingAllCheck = false;
                        SyncAllCheckState();
                        if (!_isSyncingFilters)
                        {
                            _isSyncingFilters = true;
                            SyncTextFromColors();
                            _isSyncingFilters = false;
                        }
                    };

                    CurrentAvailableForegroundColors.Insert(0, groupItem);
                }

                foreach (var item in sourceItems)
                {
                    var rawVal = SearchEngine.GetColumnValue(item, columnName);
                    var splitVals = new List<string>();

                    // The search-word column holds comma lists. "foo, bar,,baz" yields foo, bar
                    // and baz, with blanks dropped.
                    if (columnName == "検索単語" && !string.IsNullOrWhiteSpace(rawVal))
                    {
                        splitVals.AddRange(rawVal.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
                    }
                    else
                    {
                        // Blank or whitespace-only values are shown and stored as "(空白セル)". Other
                        // values are trimmed.
                        splitVals.Add(string.IsNullOrWhiteSpace(rawVal) ? "(空白セル)" : rawVal.Trim());
                    }

                    foreach (var val in splitVals)
                    {
                        uniqueValues.Add(val);
                        if (columnName == "シート名")
                        {
                            AddColorPair(item.SheetTabBrush, null, null, ColorFilterType.Background, bgColorsSet, ref hasNoFill, true, val);
                            AddColorPair(item.SheetTabForegroundBrush, null, null, ColorFilterType.Foreground, fgColors, ref hasNoFill, false, val, item.IsBold, item.IsItalic, item.HasStrikethrough, item.HasUnderline);
                        }
                        else if (columnName == "セルの値")
                        {
                            AddColorPair(item.CellBackgroundBrush, item.CellPatternColorBrush, item.CellPatternType, ColorFilterType.Background, bgColorsSet, ref hasNoFill, true, val);
                            // Rich text records one foreground entry per run. A cell with red and
                            // blue runs stays checked while either colour is checked.
                            if (item.HasRichText && item.RichTextParts != null)
                            {
                                foreach (var part in item.RichTextParts)
                                {
                                    AddColorPair(part.Foreground, null, null, ColorFilterType.Foreground, fgColors, ref hasNoFill, false, val, part.IsBold, part.IsItalic, part.HasStrikethrough, part.HasUnderline);
                                }
                            }
                            else
                            {
                                AddColorPair(item.CellForegroundBrush, null, null, ColorFilterType.Foreground, fgColors, ref hasNoFill, false, val, item.IsBold, item.IsItalic, item.HasStrikethrough, item.HasUnderline);
                            }
                        }
                    }
                }

                // All unfilled texts share one "塗りつぶしなし" entry, added ahead of the name-sorted
                // colours.
                if (hasNoFill)
                {
                    var noFillItem = new ColorFilterItem { Name = "塗りつぶしなし", Type = ColorFilterType.NoFill, PreviewBrush = Brushes.Transparent };
                    // Checked when no colour selection was saved, or when the saved selection
                    // contains an equal no-fill item.
                    noFillItem.IsChecked = colFilter.SelectedBackgroundColors.Count == 0 || colFilter.SelectedBackgroundColors.Contains(noFillItem);
                    noFillItem.PropertyChanged += ColorFilterItem_PropertyChanged;

                    // 全ての「塗りつぶしなし」テキストを透明色にリンク
                    foreach (var txt in noFillTexts)
                    {
                        if (!_textToBgColors.ContainsKey(txt)) _textToBgColors[txt] = new HashSet<ColorFilterItem>();
                        _textToBgColors[txt].Add(noFillItem);

                        if (!_bgColorToTexts.ContainsKey(noFillItem)) _bgColorToTexts[noFillItem] = new HashSet<string>();
                        _bgColorToTexts[noFillItem].Add(txt);
                    }

                    CurrentAvailableBackgroundColors.Add(noFillItem);
                }

                // An empty saved selection means every colour starts checked.
                bool bgAllChecked = colFilter.SelectedBackgroundColors.Count == 0;
                foreach (var item in bgColorsSet.OrderBy(c => c.Name))
                {
                    item.IsChecked = bgAllChecked || colFilter.SelectedBackgroundColors.Contains(item);
                    item.PropertyChanged += ColorFilterItem_PropertyChanged;
                    CurrentAvailableBackgroundColors.Add(item);
                }

                // The background SelectAll entry is created only when there is a candidate. Its
                // tri-state comes from the candidates' restored checks.
                if (bgColorsSet.Count > 0 || hasNoFill)
                {
                    bool allBgChecked = CurrentAvailableBackgroundColors.Where(c => c.Type != ColorFilterType.SelectAll).All(c => c.IsChecked == true);
                    bool anyBgChecked = CurrentAvailableBackgroundColors.Where(c => c.Type != ColorFilterType.SelectAll).Any(c => c.IsChecked == true);
                    var allBgItem = new ColorFilterItem { Name = "(すべて選択)", Type = ColorFilterType.SelectAll };
                    allBgItem.IsChecked = allBgChecked ? true : (anyBgChecked ? (bool?)null : false);
                    allBgItem.PropertyChanged += ColorFilterItem_PropertyChanged;
                    CurrentAvailableBackgroundColors.Insert(0, allBgItem);
                }

                // As with backgrounds, an empty saved foreground selection means every candidate
                // starts checked.
                bool fgAllChecked = colFilter.SelectedForegroundColors.Count == 0;
                foreach (var item in fgColors.OrderBy(c => c.Name))
                {
                    item.IsChecked = fgAllChecked || colFilter.SelectedForegroundColors.Contains(item);
                    item.PropertyChanged += ColorFilterItem_PropertyChanged;
                    CurrentAvailableForegroundColors.Add(item);
                }

                // These flags decide which format groups exist. The groups are built after the
                // candidates' checks are set, so each group's initial state matches them.
                bool hasStrike = fgColors.Any(c => c.HasStrikethrough);
                bool hasUnderline = fgColors.Any(c => c.HasUnderline);
                bool hasBold = fgColors.Any(c => c.IsBold);
                bool hasItalic = fgColors.Any(c => c.IsItalic);

                if (hasUnderline)
                {
                    AddFormatGroup("[下線]", c => c.HasUnderline);
                }

                if (hasStrike)
                {
                    AddFormatGroup("[取消線]", c => c.HasStrikethrough);
                }

                if (hasItalic)
                {
                    AddFormatGroup("[斜体]", c => c.IsItalic);
                }

                if (hasBold)
                {
                    AddFormatGroup("[太字]", c => c.IsBold);
                }

                // Inserted after the format groups at index 0, so SelectAll sits above them. Only
                // real colour candidates count toward its state.
                if (fgColors.Count > 0)
                {
                    bool allFgChecked = CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup).All(c => c.IsChecked == true);
                    bool anyFgChecked = CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && c.Type != ColorFilterType.FormatGroup).Any(c => c.IsChecked == true);
                    var allFgItem = new ColorFilterItem { Name = "(すべて選択)", Type = ColorFilterType.SelectAll };
                    allFgItem.IsChecked = allFgChecked ? true : (anyFgChecked ? (bool?)null : false);
                    allFgItem.PropertyChanged += ColorFilterItem_PropertyChanged;
                    CurrentAvailableForegroundColors.Insert(0, allFgItem);
                }
            }
            else
            {
                foreach (var item in sourceItems)
                {
                    var val = SearchEngine.GetColumnValue(item, columnName);
                    if (columnName == "検索単語" && !string.IsNullOrWhiteSpace(val))
                    {
                        foreach (var word in val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                            uniqueValues.Add(word);
                    }
                    else
                    {
                        uniqueValues.Add(string.IsNullOrWhiteSpace(val) ? "(空白セル)" : val.Trim());
                    }
                }
            }

            // Colour candidates were just rebuilt, so bindings to the two "active" flags are
            // refreshed.
            NotifyColorFilterStateChanged();

            IEnumerable<string> orderedValues;
            // "(空白セル)" gets key -1, so it always sorts first. The rest are ordered by cell
            // position via ParseCellAddress.
            if (columnName == "セル番地")
            {
                orderedValues = uniqueValues.OrderBy(x => x == "(空白セル)" ? -1 : 0).ThenBy(x => SearchEngine.ParseCellAddress(x));
            }
            else if (columnName == "シート名")
            {
                // Sheet names, like file names below, use natural ordering, so "Sheet2" comes
                // before "Sheet10".
                orderedValues = uniqueValues.OrderBy(x => x == "(空白セル)" ? -1 : 0).ThenBy(x => x, NaturalStringComparer.Default);
            }
            else if (columnName == "フルパス" || columnName == "パス" || columnName == "置換後パス")
            {
                // Path-valued columns use NaturalPathComparer.
                orderedValues = uniqueValues.OrderBy(x => x == "(空白セル)" ? -1 : 0).ThenBy(x => x, NaturalPathComparer.Default);
            }
            else if (columnName == "ファイル名")
            {
                orderedValues = uniqueValues.OrderBy(x => x == "(空白セル)" ? -1 : 0).ThenBy(x => x, NaturalStringComparer.Default);
            }
            else
            {
                // Any other column uses default string ordering after the blank marker.
                orderedValues = uniqueValues.OrderBy(x => x == "(空白セル)" ? -1 : 0).ThenBy(x => x);
            }

            // Materialised once, so ApplyTextFilter and CommitFilterCommand both see the same
            // order.
            _currentColumnUniqueValues = orderedValues.ToList();
            ApplyTextFilter();

            OnPropertyChanged(nameof(IsCurrentSortAscending));
            OnPropertyChanged(nameof(IsCurrentSortDescending));
        }

        /// <summary>
        /// Takes the column from the parameter, or else from the open popup. It saves the search
        /// text, condition, colour selections and excluded values into that column's state, then
        /// refilters.
        /// </summary>
        public ICommand CommitFilterCommand => new RelayCommand(columnNameObj =>
        {
            var columnName = columnNameObj?.ToString() ?? _currentFilterColumnName;
            if (string.IsNullOrEmpty(columnName)) return;
            if (!_columnFilters.TryGetValue(columnName, out var colFilter))
            {
                colFilter = new ColumnFilterState { ColumnName = columnName };
                _columnFilters[columnName] = colFilter;
            }
            colFilter.SearchText = FilterSearchText;
            colFilter.Condition = FilterCondition;

            // --- 個別チェックの解析 ---
            var checkedBgColors = CurrentAvailableBackgroundColors.Where(c => c.Type != ColorFilterType.SelectAll && (c.IsChecked == true)).ToList();
            // Everything checked is saved as an empty set, meaning no restriction. Example:
            // SelectAll plus 3 colours gives Count 4, and 3 checked equals 4 - 1, so the set is
            // cleared.
            if (checkedBgColors.Count == CurrentAvailableBackgroundColors.Count - 1)
                colFilter.SelectedBackgroundColors.Clear();
            else
                colFilter.SelectedBackgroundColors = new HashSet<ColorFilterItem>(checkedBgColors);

            // Format-group entries are counted on both sides here, and a partial selection can
            // include them in the saved set.
            var checkedFgColors = CurrentAvailableForegroundColors.Where(c => c.Type != ColorFilterType.SelectAll && (c.IsChecked == true)).ToList();
            if (checkedFgColors.Count == CurrentAvailableForegroundColors.Count - 1)
                colFilter.SelectedForegroundColors.Clear();
            else
                colFilter.SelectedForegroundColors = new HashSet<ColorFilterItem>(checkedFgColors);

            var excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Leaves that are unchecked or indeterminate are excluded. An indeterminate tag group
            // is skipped, so only a fully unchecked tag is saved as excluded.
            void CollectExcluded(IEnumerable<FilterItem> items)
            {
                foreach (var item in items)
                {
                    if (item.Name == "(すべて選択)") continue;
                    if (item.Children.Count > 0)
                    {
                        CollectExcluded(item.Children);
                    }
                    else
                    {
                        if (item.IsChecked != true && !string.IsNullOrEmpty(item.OriginalValue))
                        {
                            // Tag group entries have no children, so they arrive here as leaves
                            // whose OriginalValue is the tag string.
                            if (item.Name == "[コメント]" || item.Name == "[図形]" || item.Name == "[印刷外]" || item.Name == "[非表示]")
                            {
                                if (item.IsChecked == null) continue; // グレーの場合は排除対象にしない
                            }
                            excludedNames.Add(item.OriginalValue);
                        }
                    }
                }
            }
            CollectExcluded(CurrentFilterItems);

            // 現在リスト上に表示されていない値（検索ボックスで絞り込まれた値）は除外対象に加える
            var shownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void CollectShown(IEnumerable<FilterItem> items)
            {
                foreach (var item in items)
                {
                    if (item.Name == "(すべて選択)") continue;
                    if (item.Children.Count > 0) CollectShown(item.Children);
                    else if (!string.IsNullOrEmpty(item.OriginalValue)) shownNames.Add(item.OriginalValue);
                }
            }
            CollectShown(CurrentFilterItems);

            // Example: values a, b, c with the search showing only a. Then b and c are excluded
            // even though they were never unchecked.
            foreach (var val in _currentColumnUniqueValues.Where(x => !shownNames.Contains(x)))
            {
                excludedNames.Add(val);
            }

            // Replaces the saved set instead of merging, so the previous exclusions disappear.
            colFilter.ExcludedValues = excludedNames;

            ApplyManualFilter();
        }, _ =>
        {
            // Enabled only when the checklist has entries, "(すべて選択)" is not fully unchecked, and
            // neither colour SelectAll is fully unchecked.
            if (CurrentFilterItems.Count > 0)
            {
                var all = CurrentFilterItems.FirstOrDefault(x => x.Name == "(すべて選択)");
                if (all == null || all.IsChecked != false)
                {
                    if (CurrentAvailableBackgroundColors.Count > 0)
                    {
                        var bgAll = CurrentAvailableBackgroundColors.FirstOrDefault(x => x.Type == ColorFilterType.SelectAll);
                        if (bgAll != null && bgAll.IsChecked == false)
                            return false;
                    }
                    if (CurrentAvailableForegroundColors.Count > 0)
                    {
                        var fgAll = CurrentAvailableForegroundColors.FirstOrDefault(x => x.Type == ColorFilterType.SelectAll);
                        return fgAll == null || fgAll.IsChecked != false;
                    }
                    return true;
                }
            }
            return false;
        });

        /// <summary>
        /// Both commands pass the column parameter as a string. A null parameter makes SortResults
        /// return without changes.
        /// </summary>
        public ICommand SortAscendingCommand => new RelayCommand(col =>
        {
            SortResults(col?.ToString(), true);
        });

        public ICommand SortDescendingCommand => new RelayCommand(col =>
        {
            SortResults(col?.ToString(), false);
        });

        /// <summary>
        /// Cycles the sort on one column: none, ascending, descending, none. The last step clears
        /// the sort flags on every column.
        /// </summary>
        public ICommand ToggleSortCommand => new RelayCommand(col =>
        {
            var columnName = col?.ToString();
            if (string.IsNullOrEmpty(columnName)) return;

            var dir = GetSortDirection(columnName);
            if (dir == "None")
            {
                SortResults(columnName, true);
            }
            else if (dir == "Asc")
            {
                SortResults(columnName, false);
            }
            else
            {
                ClearSort();
            }
        });

        /// <summary>
        /// Clears the sort flags on every saved column and refilters, keeping all other filter
        /// settings.
        /// </summary>
        public void ClearSort()
        {
            foreach (var state in _columnFilters.Values)
            {
                state.IsSortAscending = false;
                state.IsSortDescending = false;
            }
            FilterStateVersion++;
            OnPropertyChanged(nameof(IsCurrentSortAscending));
            OnPropertyChanged(nameof(IsCurrentSortDescending));
            ApplyManualFilter();
        }

        /// <summary>
        /// Only one column is sorted at a time. Every sort flag is cleared before the chosen
        /// column's flag is set.
        /// </summary>
        private void SortResults(string? columnName, bool isAscending)
        {
            // Does nothing without a column name or without results.
            if (string.IsNullOrEmpty(columnName) || _vm.SafeMasterResults.Count == 0) return;

            foreach (var state in _columnFilters.Values)
            {
                state.IsSortAscending = false;
                state.IsSortDescending = false;
            }

            if (!_columnFilters.TryGetValue(columnName, out var colFilter))
            {
                colFilter = new ColumnFilterState { ColumnName = columnName };
                _columnFilters[columnName] = colFilter;
            }
            if (isAscending) colFilter.IsSortAscending = true;
            else colFilter.IsSortDescending = true;

            FilterStateVersion++;
            OnPropertyChanged(nameof(IsCurrentSortAscending));
            OnPropertyChanged(nameof(IsCurrentSortDescending));

            ApplyManualFilter();
        }

        /// <summary>
        /// Applies the mode and all filters to the master list and caps it at MaxDisplayResults. It
        /// then renumbers rows, resets to page 1 and refreshes the status, hit count and window
        /// title.
        /// </summary>
        public void ApplyManualFilter()
        {
            // Only search text or exclusions count toward the "列フィルタ" suffix; colour selections
            // and sorts do not.
            bool isFilterApplied = _columnFilters.Values.Any(f => !string.IsNullOrEmpty(f.SearchText) || f.ExcludedValues.Count > 0);
            string displayModeName = _displayFilterMode switch
            {
                "SheetUnit" => "シート単位表示",
                "BookUnit" => "ブック単位表示",
                _ => ""
            };
            List<string> activeFilters = new List<string>();
            if (!string.IsNullOrEmpty(displayModeName))
                activeFilters.Add(displayModeName);
            if (isFilterApplied)
                activeFilters.Add("列フィルタ");

            string filtersSuffix = activeFilters.Count > 0 
                ? $" （フィルタ適用中：{string.Join("、", activeFilters)}）" 
                : "";

            // With no results, paging is reset to one empty page and the title shows 0 hits.
            if (_vm.SafeMasterResults.Count == 0)
            {
                _filteredMasterResults = new List<SearchResultItem>();
                CurrentPage = 1;
                UpdatePage();
                _vm.ResultWindowTitle = $"検索　ー　対象: {_vm.TotalTargetBookCount:N0} ブック / ヒット: 0 件{filtersSuffix}";
                return;
            }

            // Mode grouping runs first, so text and column filters apply only to the
            // representative rows.
            var filtered = SearchEngine.FilterAndSortResults(
                GetModeFilteredResults(),
                DisplayDirectoryFilterText,
                FileNameFilterText,
                SheetNameFilterText,
                SearchKeyFilterText,
                CellAddressFilterText,
                _vm.CharAttribute,
                _columnFilters
            );

            // Compares against the full master count. Example: BookUnit with 10 hits in 2 books
            // leaves 2 rows, which counts as filtered.
            bool isFiltered = filtered.Count < _vm.SafeMasterResults.Count;

            bool isLimitReached = false;
            // Example: with a limit of 50,000 and 60,000 matches, only the first 50,000 in
            // filtered order are kept and a warning is logged.
            if (filtered.Count > ConfigLoader.System.MaxDisplayResults)
            {
                isLimitReached = true;
                filtered = filtered.Take(ConfigLoader.System.MaxDisplayResults).ToList();
            }

            // 表示件数に応じた連番(No)の再採番
            int repNo = 1;
            // Grouped modes number the shown rows 1..n in displayed order. "AllCells" restores
            // each row's OriginalNo.
            foreach (var f in filtered)
            {
                if (_displayFilterMode == "SheetUnit" || _displayFilterMode == "BookUnit")
                {
                    f.No = repNo++;
                }
                else
                {
                    f.No = f.OriginalNo;
                }
            }

            // Assigned before UpdatePage runs, because UpdatePage slices this list.
            _filteredMasterResults = filtered;
            CurrentPage = 1;
            UpdatePage();
            FilterStateVersion++;

            // フッターのステータスメッセージを更新
            if (isLimitReached)
            {
                _vm.StatusTextBrush = ExcelParser.WarnBrush;
                _vm.StatusText = $"{_vm.BaseStatusText} ｜ ※表示上限到達";
                ExcelParser.Log($"[WARN] 表示結果が上限（{ConfigLoader.System.MaxDisplayResults:N0} 件）に達したため、リストへの出力を打ち切りました。", ExcelParser.WarnBrush);
            }
            else
            {
                _vm.StatusTextBrush = Brushes.Black;
                _vm.StatusText = _vm.BaseStatusText;
            }

            // ヒット件数の表示テキストを更新
            string filterText = isFiltered ? "（フィルタ適用中）" : (isLimitReached ? "（最大件数）" : "（フィルタ未適用）");
            _vm.StatusTextHit = $" 💡 ヒット: {_filteredMasterResults.Count:N0} 件 / {_vm.SafeMasterResults.Count:N0} 件 {filterText}";
            _vm.IsFilterApplied = isFiltered;
            // Hit text turns red when nothing is shown; otherwise it uses the status colour set
            // just above.
            _vm.StatusHitBrush = _filteredMasterResults.Count == 0 
                ? Brushes.Red 
                : _vm.StatusTextBrush;

            // Shows a single count when nothing was removed, and "shown / total" otherwise.
            _vm.ResultWindowTitle = $"検索　ー　対象: {_vm.TotalTargetBookCount:N0} ブック / ヒット: " +
                                    (_filteredMasterResults.Count == _vm.SafeMasterResults.Count ? $"{_vm.SafeMasterResults.Count:N0} 件" : $"{_filteredMasterResults.Count:N0} / {_vm.SafeMasterResults.Count:N0} 件") +
                                    filtersSuffix;
        }

        /// <summary>
        /// Used after a new search. It drops every sort and colour selection, and prunes exclusions
        /// for values the new results no longer contain. Search texts and conditions are kept.
        /// </summary>
        public void ResetAfterSearch()
        {
            // --- ソート状態のみをリセット ---
            foreach (var state in _columnFilters.Values)
            {
                state.IsSortAscending = false;
                state.IsSortDescending = false;
            }

            // --- カラーフィルターの有効範囲を検索後の新しい結果セットで再検証・フィルタリング ---
            foreach (var colFilter in _columnFilters.Values)
            {
                colFilter.SelectedBackgroundColors.Clear();
                colFilter.SelectedForegroundColors.Clear();

                var uniqueValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Scans the full master list, not the mode-filtered one, so values that exist only
                // on non-representative rows are kept.
                foreach (var item in _vm.SafeMasterResults)
                {
                    var val = SearchEngine.GetColumnValue(item, colFilter.ColumnName);

                    if (colFilter.ColumnName == "検索単語" && !string.IsNullOrWhiteSpace(val))
                    {
                        foreach (var word in val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                            uniqueValues.Add(word);
                    }
                    else
                    {
                        uniqueValues.Add(string.IsNullOrWhiteSpace(val) ? "(空白セル)" : val.Trim());
                    }
                }

                // Example: excluded {x, y} with new results containing only y leaves {y}.
                colFilter.ExcludedValues.RemoveWhere(val => !uniqueValues.Contains(val));
            }

            FilterStateVersion++;
            OnPropertyChanged(nameof(IsCurrentSortAscending));
            OnPropertyChanged(nameof(IsCurrentSortDescending));

            ApplyManualFilter();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The caller's member name becomes the property name when none is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
