/*
 * Code-behind for the search result grid. Load and unload attach and detach view-model and
 * parent-window events. When a search finishes, it sizes the columns and selects the first row.
 * When the view model reports an opened Excel file, it selects that row and stores it as pending;
 * the next activation of the parent window advances the selection to the following row. Column
 * visibility and export-column popups are delegated to ColumnSettingsManager, exports to
 * XlsxExporter, and context-menu copy and open actions use ResultWindowHelper and ExcelOpener.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Specialized;
using Button = System.Windows.Controls.Button;

namespace KensakuKun
{
    public partial class SearchResultView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Row whose successor is selected on the next parent-window activation. MoveToNextRow sets
        /// it and ParentWindow_Activated clears it. It stays set while the mouse is over
        /// RangePasteButton, so a later activation can still consume it.
        /// </summary>
        private SearchResultItem? _pendingNextRowItem;

        /// <summary>
        /// Column of the first selected cell, recorded by the SelectedCellsChanged handler only
        /// while the grid uses the Cell selection unit.
        /// </summary>
        private DataGridColumn? _lastSelectedColumn;
        /// <summary>
        /// Created once, on the first Loaded. Until then it is null, so every popup handler calls
        /// it with ?. and export falls back to the grid's own visible columns.
        /// </summary>
        private ColumnSettingsManager? _columnSettingsManager;

        /// <summary>
        /// Base cell for rectangular selection. The setter stores a value only when Equals reports
        /// a change, and default means there is no anchor.
        /// </summary>
        public DataGridCellInfo AnchorCell
        {
            get => _anchorCell;
            set
            {
                if (!_anchorCell.Equals(value))
                {
                    _anchorCell = value;
                }
            }
        }
        private DataGridCellInfo _anchorCell;
        /// <summary>
        /// Kept from Loaded so that Unloaded can detach Activated from the same window instance.
        /// </summary>
        private Window? _parentWindow;
        /// <summary>
        /// Makes the automatic walk-in animation run at most once per view instance. Clicking the
        /// icon replays it without checking this flag.
        /// </summary>
        private bool _hasPlayedWalkIn;

        public SearchResultView()
        {
            InitializeComponent();

            // Event wiring happens on Loaded and Unloaded rather than here, so it follows the view
            // entering and leaving the visual tree.
            this.Loaded += SearchResultView_Loaded;
            this.Unloaded += SearchResultView_Unloaded;

            // 矩形選択の基点更新
            this.FilteredDataGrid.Grid.SelectedCellsChanged += (s, e) =>
            {
                // In Cell mode with a selection, the first entry of SelectedCells becomes the
                // anchor. In any other unit, or when the selection is empty, the anchor is reset
                // to default.
                if (this.FilteredDataGrid.Grid.SelectionUnit == DataGridSelectionUnit.Cell && this.FilteredDataGrid.Grid.SelectedCells.Count > 0)
                {
                    this._lastSelectedColumn = this.FilteredDataGrid.Grid.SelectedCells[0].Column;
                    this.AnchorCell = this.FilteredDataGrid.Grid.SelectedCells[0];
                }
                else
                {
                    this.AnchorCell = default;
                }
            };
        }

        /// <summary>
        /// Hooks the view model's three events and the parent window's Activated event, then builds
        /// the column settings manager on the first load.
        /// </summary>
        private void SearchResultView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                // Each handler is removed before it is added because Loaded can fire again when
                // the control re-enters the tree. Without this, one Excel open would call
                // MoveToNextRow twice.
                vm.OnExcelOpened -= MoveToNextRow;
                vm.OnExcelOpened += MoveToNextRow;

                vm.OnSearchFinished -= Vm_OnSearchFinished;
                vm.OnSearchFinished += Vm_OnSearchFinished;

                vm.OnDownloadRequested -= Vm_OnDownloadRequested;
                vm.OnDownloadRequested += Vm_OnDownloadRequested;
            }

            _parentWindow = Window.GetWindow(this);

            if (_parentWindow != null)
            {
                _parentWindow.Activated -= ParentWindow_Activated;
                _parentWindow.Activated += ParentWindow_Activated;
            }

            if (_columnSettingsManager == null)
            {
                // If the view has no window yet, the popup owner falls back to the application's
                // main window. A manager built earlier keeps whichever owner it received at that
                // time.
                var parentForPopup = _parentWindow ?? Application.Current.MainWindow;
                _columnSettingsManager = new ColumnSettingsManager(parentForPopup, FilteredDataGrid.Grid, ColumnVisibilityPopup, ColumnVisibilityItemsControl, ExportColumnPopup, ExportColumnItemsControl);
            }
        }

        /// <summary>
        /// Undoes the subscriptions from Loaded, using the DataContext and window that are current
        /// at unload.
        /// </summary>
        private void SearchResultView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                vm.OnExcelOpened -= MoveToNextRow;
                vm.OnSearchFinished -= Vm_OnSearchFinished;
                vm.OnDownloadRequested -= Vm_OnDownloadRequested;
            }

            if (_parentWindow != null)
            {
                _parentWindow.Activated -= ParentWindow_Activated;
            }
        }

        /// <summary>
        /// Posted at Background priority, so the sizing and selection run on the UI thread after
        /// higher-priority work already queued, such as layout of the newly bound rows.
        /// </summary>
        private void Vm_OnSearchFinished()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.FilteredDataGrid.Grid.Items.Count > 0)
                {
                    double totalFixedWidth = 0;
                    DataGridColumn? flexibleShortColumn = null;
                    DataGridColumn? dataColumn = null;

                    foreach (var column in this.FilteredDataGrid.Grid.Columns)
                    {
                        string header = column.Header?.ToString() ?? "";
                        // These two headers get fixed widths before measuring, so their new widths
                        // count toward the fixed total below.
                        if (header == "更新日付")
                        {
                            column.Width = new DataGridLength(135);
                        }
                        else if (header == "更新者")
                        {
                            column.Width = new DataGridLength(80);
                        }
                    }

                    // Forces a layout pass so that ActualWidth in the next loop reflects the
                    // widths just assigned.
                    this.FilteredDataGrid.Grid.UpdateLayout();

                    foreach (var column in this.FilteredDataGrid.Grid.Columns)
                    {
                        // Only visible columns are measured. フルパス and セルの値 are kept out of the
                        // fixed total because they share the leftover width.
                        if (column.Visibility == Visibility.Visible)
                        {
                            string header = column.Header?.ToString() ?? "";
                            if (header == "フルパス")
                            {
                                flexibleShortColumn = column;
                            }
                            else if (header == "セルの値")
                            {
                                dataColumn = column;
                            }
                            else
                            {
                                totalFixedWidth += column.ActualWidth;
                            }
                        }
                    }

                    if (dataColumn != null)
                    {
                        // The 25-pixel allowance is taken from the leftover for the vertical
                        // scrollbar.
                        double scrollBarWidth = 25;
                        double remainingWidth = this.FilteredDataGrid.Grid.ActualWidth - totalFixedWidth - scrollBarWidth;
                        const double minWidth = 150;

                        // Example: grid width 1200 and fixed columns 500 give a remainder of 1200
                        // − 500 − 25 = 675. With フルパス visible, it gets 270 (40%) and セルの値 gets 405
                        // (60%). With a remainder of 300, the 40% share is 120, which is raised to
                        // 150. If the remainder is 150 or less, neither column is touched.
                        if (remainingWidth > minWidth)
                        {
                            if (flexibleShortColumn != null)
                            {
                                double flexibleWidth = Math.Max(minWidth, remainingWidth * 0.4);
                                double dataWidth = Math.Max(minWidth, remainingWidth * 0.6);
                                flexibleShortColumn.Width = new DataGridLength(flexibleWidth);
                                dataColumn.Width = new DataGridLength(dataWidth);
                            }
                            else
                            {
                                // Without a visible フルパス column, セルの値 takes the whole remainder.
                                double dataWidth = Math.Max(minWidth, remainingWidth);
                                dataColumn.Width = new DataGridLength(dataWidth);
                            }
                        }
                    }

                    // The grid takes focus first so the row and cell focus set below land inside
                    // an active grid.
                    this.FilteredDataGrid.Grid.Focus();
                    var firstItem = this.FilteredDataGrid.Grid.Items[0];

                    // 選択状態を行単位にリセットしてから最初の行を選択する
                    if (this.FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        this.FilteredDataGrid.Grid.SelectedCells.Clear();
                        this.FilteredDataGrid.Grid.SelectionUnit = DataGridSelectionUnit.FullRow;
                        this.FilteredDataGrid.Grid.SelectionMode = DataGridSelectionMode.Extended;
                    }
                    // UnselectAll clears any rows still selected from the previous result before
                    // the first row is chosen.
                    this.FilteredDataGrid.Grid.UnselectAll();
                    this.FilteredDataGrid.Grid.SelectedItem = firstItem;

                    // With virtualization, a row container exists only once the row is scrolled
                    // into view and laid out. Without these two calls, ContainerFromItem can
                    // return null and the focus steps are skipped.
                    this.FilteredDataGrid.Grid.ScrollIntoView(firstItem);
                    this.FilteredDataGrid.Grid.UpdateLayout();
                    var container = this.FilteredDataGrid.Grid.ItemContainerGenerator.ContainerFromItem(firstItem) as DataGridRow;
                    if (container != null)
                    {
                        container.IsSelected = true;

                        // DisplayIndex が 0（一番左の列）を取得します。
                        DataGridColumn? firstCol = this.FilteredDataGrid.Grid.Columns.FirstOrDefault(c => c.DisplayIndex == 0);

                        if (firstCol != null)
                        {
                            // The current cell is set to the leftmost displayed column, not to
                            // column index 0, so keyboard navigation starts at the visible left
                            // edge after columns have been reordered.
                            this.FilteredDataGrid.Grid.CurrentCell = new DataGridCellInfo(firstItem, firstCol);
                        }

                        // フォーカスを該当の行（あるいは現在の列のセル）に持たせます
                        if (firstCol != null)
                        {
                            // GetCellContent returns the element inside the cell, whose parent is
                            // the DataGridCell. If that chain fails, focus falls back to the row.
                            var currentCellContent = firstCol.GetCellContent(container);
                            if (currentCellContent?.Parent is DataGridCell cell)
                            {
                                cell.Focus();
                            }
                            else
                            {
                                container.Focus();
                            }
                        }
                        else
                        {
                            container.Focus();
                        }
                    }
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Export columns come from the manager's export selection. If the manager is missing or
        /// returns null, the visible headers are used in display order, with a missing header
        /// becoming an empty string.
        /// </summary>
        private void Vm_OnDownloadRequested()
        {
            if (this.DataContext is MainViewModel vm)
            {
                var exportColumns = _columnSettingsManager?.GetExportColumns() 
                                    ?? FilteredDataGrid.Grid.Columns
                                    .Where(c => c.Visibility == Visibility.Visible)
                                    .OrderBy(c => c.DisplayIndex)
                                    .Select(c => c.Header?.ToString() ?? "")
                                    .ToList();

                // ToList copies the filtered results into a new list, so later filter changes do
                // not alter what is handed to the exporter.
                var itemsToExport = vm.Filter.FilteredMasterResults.ToList();
                var (inputRowStart, inputRowEnd, inputColStart, inputColEnd) = vm.ExportRange.GetActualRange();
                bool missingZero = vm.ExportRange.IsMissingZero();

                // エクスポート処理は XlsxExporter に委譲
                _ = XlsxExporter.ExecuteExportFlowAsync(vm, itemsToExport, exportColumns, (inputRowStart, inputRowEnd, inputColStart, inputColEnd), missingZero);
            }
        }

        /// <summary>
        /// Hit-tests the mouse against the button's own bounds in its coordinate space. It returns
        /// false when the button is hidden or missing, or when the position query throws.
        /// </summary>
        private bool IsMouseOverRangeButton()
        {
            try
            {
                if (RangePasteButton == null || !RangePasteButton.IsVisible) return false;
                var pos = Mouse.GetPosition(RangePasteButton);
                return pos.X >= 0 && pos.X <= RangePasteButton.ActualWidth &&
                       pos.Y >= 0 && pos.Y <= RangePasteButton.ActualHeight;
            }
            catch { return false; }
        }

        /// <summary>
        /// On reactivation, this brings the application's window forward through ExcelLauncher
        /// unless the window is minimized, then performs any pending row advance.
        /// </summary>
        private void ParentWindow_Activated(object? sender, EventArgs e)
        {
            FileLogger.Log($"[FocusTrace] SearchResultView: ParentWindow_Activated発火. PendingItem={_pendingNextRowItem != null}");

            var window = _parentWindow ?? Window.GetWindow(this) ?? Application.Current.MainWindow;
            if (window != null && window.WindowState != WindowState.Minimized)
            {
                try
                {
                    IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    // A zero handle or an iconic window is skipped. Any failure while activating
                    // is swallowed, so the pending-row logic below still runs.
                    if (hwnd != IntPtr.Zero && !ExcelLauncher.IsWindowIconic(hwnd))
                    {
                        ExcelLauncher.ActivateWindow(hwnd, false);
                    }
                }
                catch { /* ignore */ }
            }

            if (_pendingNextRowItem != null)
            {
                // RANGE貼り付けボタン上のクリックで発火した場合は、行送りを行わない
                if (IsMouseOverRangeButton())
                {
                    FileLogger.Log("[FocusTrace] SearchResultView: RANGEボタン上のクリックを検知 - 行送りを保留 (PendingItem=" + _pendingNextRowItem.FileName + ")");
                    // Returning here leaves _pendingNextRowItem set, so a later activation that is
                    // not over the button still advances the row.
                    return;
                }

                // The pending field is cleared before the posted work runs, so a second activation
                // arriving before idle cannot advance twice for the same open.
                var itemToMove = _pendingNextRowItem;
                _pendingNextRowItem = null;

                // アイドル時まで遅らせて次行へ移動します
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ExecuteMoveToNextRow(itemToMove);
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Handles OnExcelOpened by selecting the opened row itself. Moving to the next row is
        /// deferred until the parent window is activated, through _pendingNextRowItem.
        /// </summary>
        private void MoveToNextRow(SearchResultItem openedItem)
        {
            FileLogger.Log("[FocusTrace] SearchResultView: MoveToNextRow 呼び出し openedItem=" + openedItem?.FileName);
            // On an empty grid, no row is selected and no advance is scheduled.
            if (this.FilteredDataGrid.Grid.Items.Count == 0) return;

            // Cell or CellOrRowHeader selection is dropped so that SelectedItem selects a whole
            // row.
            if (this.FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.FullRow)
            {
                this.FilteredDataGrid.Grid.SelectedCells.Clear();
                this.FilteredDataGrid.Grid.SelectionUnit = DataGridSelectionUnit.FullRow;
                this.FilteredDataGrid.Grid.SelectionMode = DataGridSelectionMode.Extended;
            }

            // 基準セル（フォーカスセル）は行送り時に解除しない。
            this.FilteredDataGrid.Grid.UnselectAll();

            // 開いた行を選択
            this.FilteredDataGrid.Grid.SelectedItem = openedItem;
            this.FilteredDataGrid.Grid.ScrollIntoView(openedItem);
            this.FilteredDataGrid.Grid.UpdateLayout();

            // Focus goes back to the grid before the pending advance is recorded. The advance
            // itself waits for ParentWindow_Activated.
            this.FilteredDataGrid.RestoreFocusToResultGrid();

            // アプリ側へフォーカスを戻すことをトリガーに次行へ移動する予約
            _pendingNextRowItem = openedItem;

            // The opened item is also stored on a static property of ExportRangeSettingsViewModel,
            // which is shared across instances.
            ExportRangeSettingsViewModel.LastOpenedItem = openedItem;
        }

        /// <summary>
        /// Selects the row after openedItem. Example: with 10 rows and the opened item at index 4,
        /// index 5 is selected. At index 9, or −1 when the item is no longer in the grid, no row
        /// stays selected because UnselectAll has already run.
        /// </summary>
        private void ExecuteMoveToNextRow(SearchResultItem openedItem)
        {
            FileLogger.Log("[FocusTrace] SearchResultView: ExecuteMoveToNextRow 開始 openedItem=" + openedItem?.FileName);
            if (this.FilteredDataGrid.Grid.Items.Count == 0) return;

            // それまでの選択状態をリセットする
            if (this.FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.FullRow)
            {
                // SelectedCells is cleared only outside FullRow mode. The unit itself is switched
                // only when a next row exists, so at the end the grid keeps its current unit.
                this.FilteredDataGrid.Grid.SelectedCells.Clear();
            }
            this.FilteredDataGrid.Grid.UnselectAll();

            int currentIndex = this.FilteredDataGrid.Grid.Items.IndexOf(openedItem);
            if (currentIndex >= 0 && currentIndex < this.FilteredDataGrid.Grid.Items.Count - 1)
            {
                // 行単位で次行を選択
                this.FilteredDataGrid.Grid.SelectionUnit = DataGridSelectionUnit.FullRow;
                this.FilteredDataGrid.Grid.SelectionMode = DataGridSelectionMode.Extended;

                var nextItem = this.FilteredDataGrid.Grid.Items[currentIndex + 1];
                this.FilteredDataGrid.Grid.SelectedItem = nextItem;
                this.FilteredDataGrid.Grid.ScrollIntoView(nextItem);
                this.FilteredDataGrid.Grid.UpdateLayout();

                FileLogger.Log($"[FocusTrace] SearchResultView: 次行選択完了 index={currentIndex + 1}, nextItem={(nextItem as SearchResultItem)?.FileName}. RestoreFocus呼び出し");
                this.FilteredDataGrid.RestoreFocusToResultGrid();
            }
            else
            {
                // 次行がない場合もフォーカスを結果グリッドへ戻す
                FileLogger.Log($"[FocusTrace] SearchResultView: 次行なし index={currentIndex}. RestoreFocus呼び出し");
                this.FilteredDataGrid.RestoreFocusToResultGrid();
            }
        }

        /// <summary>
        /// Fires for a double-click on a row bound to a SearchResultItem. The license check shows a
        /// dialog, and the item is then handed to OpenExcelCommand when a MainViewModel is bound.
        /// </summary>
        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.Item is SearchResultItem item)
            {
                if (!LicenseHelper.CanOpenExcel())
                {
                    MessageDialog.Show(Window.GetWindow(this), "試用期間が終了しています。\n製品版ライセンスのご登録をご検討ください", "試用期間終了", MessageDialog.MessageType.Ok);
                }

                if (this.DataContext is MainViewModel vm)
                {
                    vm.OpenExcelCommand.Execute(item);
                }
            }
        }

        private void RowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu)) return;
            // The folder item is found either by its name or by its header text. Without a match,
            // the menu is left unchanged.
            var menuItem = menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Name == "OpenFolderMenuItem" || m.Header?.ToString() == "フォルダを開く");
            if (menuItem != null)
            {
                var selectedItems = ResultWindowHelper.GetSelectedItems(FilteredDataGrid.Grid);
                // Enabled only for exactly one selected item, which is the same condition
                // OpenFolderMenuItem_Click checks.
                menuItem.IsEnabled = selectedItems.Count == 1;
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Path copying works only in FullRow mode. In cell selection modes this handler does
            // nothing.
            if (FilteredDataGrid.Grid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                var selectedItems = ResultWindowHelper.GetSelectedItems(FilteredDataGrid.Grid);
                if (selectedItems.Count > 0)
                {
                    // Empty paths are dropped and duplicates removed, and the rest are joined one
                    // per line. If nothing remains, the clipboard is not changed.
                    var paths = selectedItems.Select(item => item.FullPath).Where(p => !string.IsNullOrEmpty(p)).Distinct();
                    if (paths.Any())
                    {
                        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths));
                    }
                }
            }
        }

        private void CopyFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = ResultWindowHelper.GetSelectedItems(FilteredDataGrid.Grid);
            if (selectedItems.Count > 0)
            {
                var fileCollection = new System.Collections.Specialized.StringCollection();
                foreach (var item in selectedItems)
                {
                    // Only files that exist on disk at click time are added, each path once. If
                    // none exist, the clipboard is left unchanged.
                    if (System.IO.File.Exists(item.FullPath) && !fileCollection.Contains(item.FullPath))
                    {
                        fileCollection.Add(item.FullPath);
                    }
                }

                if (fileCollection.Count > 0)
                {
                    System.Windows.Clipboard.SetFileDropList(fileCollection);
                }
            }
        }

        private void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = ResultWindowHelper.GetSelectedItems(FilteredDataGrid.Grid);
            // With zero or several selected items, nothing is opened.
            if (selectedItems.Count == 1)
            {
                ExcelOpener.OpenDirectoryAndSelectFile(selectedItems.First().FullPath);
            }
        }

        private void ClearLaunchColorBtn_Click(object sender, RoutedEventArgs e)
        {
            ExcelOpener.ClearLaunchHistory();
        }

        private void FixedRowHeightToggle_Click(object sender, RoutedEventArgs e)
        {
            // Refresh rebuilds the grid's view of its items, so the rows are regenerated after the
            // toggle changes.
            FilteredDataGrid.Grid.Items.Refresh();
        }

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ポップアップ外の任意のクリックでポップアップを閉じる
            // ただし、ボタン自体のクリックは除く（ボタンのイベントに任せる）

            if (ColumnVisibilityPopup.IsOpen)
            {
                // クリック位置がボタン上かチェック (ボタンのクリックイベントで扱うため)
                if (!ShowColumnVisibilityBtn.IsMouseOver)
                {
                    // ポップアップのChild要素(Border)がマウス下にあるか確認
                    var popupChild = ColumnVisibilityPopup.Child;
                    if (popupChild == null || !popupChild.IsMouseOver)
                    {
                        ColumnVisibilityPopup.IsOpen = false;
                    }
                }
            }

            // The export-column popup follows the same rule as the visibility popup: a click on
            // its own button or inside its content keeps it open.
            if (ExportColumnPopup.IsOpen)
            {
                if (!ShowExportColumnBtn.IsMouseOver)
                {
                    var popupChild = ExportColumnPopup.Child;
                    if (popupChild == null || !popupChild.IsMouseOver)
                    {
                        ExportColumnPopup.IsOpen = false;
                    }
                }
            }
        }

        private void ShowColumnVisibilityBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // トグル処理は Click 時に一本化しています
        }

        /// <summary>
        /// A click on an open popup closes it. Otherwise the manager opens it, and focus is moved
        /// into the popup at Input priority, after the open has been processed. The child is made
        /// focusable first so that Keyboard.Focus can take effect there.
        /// </summary>
        private void ShowColumnVisibilityBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ColumnVisibilityPopup.IsOpen)
            {
                ColumnVisibilityPopup.IsOpen = false;
                return;
            }

            _columnSettingsManager?.ShowVisibilityPopup();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var popupChild = ColumnVisibilityPopup.Child;
                if (popupChild != null)
                {
                    popupChild.Focusable = true;
                    Keyboard.Focus(popupChild);
                }
            }), DispatcherPriority.Input);
        }

        private void ShowExportColumnBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // トグル処理は Click 時に一本化しています
        }

        /// <summary>
        /// Mirrors ShowColumnVisibilityBtn_Click for the export-column popup and its manager calls.
        /// </summary>
        private void ShowExportColumnBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ExportColumnPopup.IsOpen)
            {
                ExportColumnPopup.IsOpen = false;
                return;
            }

            _columnSettingsManager?.ShowExportPopup();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var popupChild = ExportColumnPopup.Child;
                if (popupChild != null)
                {
                    popupChild.Focusable = true;
                    Keyboard.Focus(popupChild);
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Enter closes whichever popup raised the event and marks the key handled. Keyboard focus
        /// then returns to that popup's toggle button once input processing allows it.
        /// </summary>
        private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is Popup popup)
                {
                    popup.IsOpen = false;
                    e.Handled = true;

                    if (popup == ColumnVisibilityPopup)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Keyboard.Focus(ShowColumnVisibilityBtn);
                        }), DispatcherPriority.Input);
                    }
                    else if (popup == ExportColumnPopup)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Keyboard.Focus(ShowExportColumnBtn);
                        }), DispatcherPriority.Input);
                    }
                }
            }
        }

        private void ColumnVisibilityPopup_Closed(object? sender, EventArgs e)
        {
            // Closing by any route (Enter, an outside click, OK or Cancel) reaches the manager
            // here, with UpdateFrozenColumnBorder as the callback.
            _columnSettingsManager?.HandleVisibilityPopupClosed(UpdateFrozenColumnBorder);
        }

        private void ColumnVisibilityPopup_DragDelta(object sender, DragDeltaEventArgs e)
        {
            _columnSettingsManager?.HandlePopupDragDelta(ColumnVisibilityPopup, e);
        }

        private void ColumnVisibilitySelectAll_Click(object sender, RoutedEventArgs e)
        {
            _columnSettingsManager?.SelectAllVisibility();
        }

        /// <summary>
        /// The manager applies the selection before IsOpen is set to false, so the apply step comes
        /// before the close handling. Focus then returns to the toggle button.
        /// </summary>
        private void ColumnVisibilityOk_Click(object sender, RoutedEventArgs e)
        {
            _columnSettingsManager?.OkVisibilityPopup();
            ColumnVisibilityPopup.IsOpen = false;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(ShowColumnVisibilityBtn);
            }), DispatcherPriority.Input);
        }

        private void ColumnVisibilityCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel follows the same order as OK: the manager reverts first, then the popup
            // closes, so the Closed handler still runs afterwards.
            _columnSettingsManager?.CancelVisibility();
            ColumnVisibilityPopup.IsOpen = false;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(ShowColumnVisibilityBtn);
            }), DispatcherPriority.Input);
        }

        private void ExportColumnPopup_Closed(object? sender, EventArgs e)
        {
            _columnSettingsManager?.HandleExportPopupClosed();
        }

        private void ExportColumnPopup_DragDelta(object sender, DragDeltaEventArgs e)
        {
            _columnSettingsManager?.HandlePopupDragDelta(ExportColumnPopup, e);
        }

        private void ExportColumnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            _columnSettingsManager?.SelectAllExport();
        }

        private void ExportColumnOk_Click(object sender, RoutedEventArgs e)
        {
            // Same order as the visibility OK: the export selection is committed before the popup
            // closes and the Closed handler runs.
            _columnSettingsManager?.OkExportPopup();
            ExportColumnPopup.IsOpen = false;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(ShowExportColumnBtn);
            }), DispatcherPriority.Input);
        }

        private void ExportColumnCancel_Click(object sender, RoutedEventArgs e)
        {
            _columnSettingsManager?.CancelExport();
            ExportColumnPopup.IsOpen = false;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(ShowExportColumnBtn);
            }), DispatcherPriority.Input);
        }

        private void UpdateFrozenColumnBorder()
        {
            // 静的なボーダーのため処理は不要ですが、
            // 列表示ポップアップを閉じた際のコールバックとして渡されるため、空のメソッドとして残しています。
        }

        private void WatermarkBorder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only on a change to visible, and only until the first play. If the icon is
            // missing, the flag stays false so that a later visibility change can still play it.
            if (e.NewValue is bool isVisible && isVisible && !_hasPlayedWalkIn)
            {
                if (KensakukunIcon != null)
                {
                    _hasPlayedWalkIn = true;
                    ResultWindowHelper.PlayWalkInAnimation(KensakukunIcon);
                }
            }
        }

        private void KensakukunIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResultWindowHelper.PlayWalkInAnimation(KensakukunIcon);
        }

        /// <summary>
        /// Clicking a column header selects instead of sorting. The No header selects every row.
        /// Any other header selects that column's cell in every item: for 100 items, 100 cell infos
        /// are added. Clicks inside a resize thumb or filter toggle inside the header are left to
        /// default handling.
        /// </summary>
        private void DataGridColumnHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 列幅リサイズ用のThumb（つまみ）やフィルターボタンのクリックは無視して標準動作に任せる
            if (ResultWindowHelper.GetParentSafe<Thumb>(e.OriginalSource as DependencyObject) != null) return;
            if (ResultWindowHelper.GetParentSafe<ToggleButton>(e.OriginalSource as DependencyObject) != null) return;

            if (sender is DataGridColumnHeader header && header.Column != null)
            {
                string? columnName = header.Column.Header?.ToString();
                if (columnName == "No")
                {
                    if (FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.FullRow || FilteredDataGrid.Grid.SelectionMode != DataGridSelectionMode.Extended)
                    {
                        FilteredDataGrid.Grid.SelectionUnit = DataGridSelectionUnit.FullRow;
                        FilteredDataGrid.Grid.SelectionMode = DataGridSelectionMode.Extended;
                    }
                    FilteredDataGrid.Grid.SelectAll();
                }
                else
                {
                    // The selection unit is switched only when it is neither Cell nor
                    // CellOrRowHeader, because SelectedCells can take cell infos in either of
                    // those.
                    if (FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.CellOrRowHeader && FilteredDataGrid.Grid.SelectionUnit != DataGridSelectionUnit.Cell)
                    {
                        FilteredDataGrid.Grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
                        FilteredDataGrid.Grid.SelectionMode = DataGridSelectionMode.Extended;
                    }
                    FilteredDataGrid.Grid.SelectedCells.Clear();
                    foreach (var item in FilteredDataGrid.Grid.Items)
                    {
                        FilteredDataGrid.Grid.SelectedCells.Add(new DataGridCellInfo(item, header.Column));
                    }
                }
                
                e.Handled = true; // 標準のソートを抑止して独自の列選択を適用する
            }
        }

        private void OnHeaderGripperDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ダブルクリックのイベントキャンセルによる問題を防ぐためハンドラーは残しますが、
            // 独自の列幅自動調整は呼びません。
        }

        // 結果グリッドにフォーカスを戻すメソッド
        public void RestoreFocus()
        {
            // Same focus restore that row selection uses after an Excel open, made available to
            // callers outside this view.
            this.FilteredDataGrid.RestoreFocusToResultGrid();
        }
    }
}
