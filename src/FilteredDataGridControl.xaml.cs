/*
 * Code-behind for a result grid control that adds header filter popups, selection-mode switching,
 * copying, opening and focus handling on top of the XAML-defined ResultGrid. It watches the
 * DataContext's IsSearching change. When a search starts it restores the XAML column widths, and
 * once the search ends it freezes the measured widths as pixels. Header toggle buttons open one
 * shared filter popup (FilterOverlayLayer holding FilterPopupBorder). _activeFilterButton tracks
 * which button owns it, and the popup closes on Escape, on an outside click in the window, or on
 * the overlay itself. Mouse handlers switch ResultGrid between full-row and cell selection
 * depending on where the press lands, and the copy, select-all, Enter and context-menu handlers
 * act on whichever selection is current, mostly by delegating to MainViewModel, ClipboardExporter,
 * ExcelOpener and ResultWindowHelper.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace KensakuKun
{
    public partial class FilteredDataGridControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Column widths as declared in XAML, captured once in the constructor and matched to
        /// columns by index when ResetColumnWidths restores them.
        /// </summary>
        private DataGridLength[] _initialWidths;
        /// <summary>
        /// Whatever DataContext currently raises PropertyChanged; kept so the handler can be
        /// detached from the old context when the DataContext changes.
        /// </summary>
        private INotifyPropertyChanged? _vm; // ViewModel参照
        /// <summary>
        /// Window that PreviewMouseDown was attached to on Loaded, kept so Unloaded can detach from
        /// the same instance.
        /// </summary>
        private Window? _mainWindow;
        /// <summary>
        /// Header toggle button whose filter popup is open, or null when closed; every close path
        /// unchecks it and clears this field.
        /// </summary>
        private ToggleButton? _activeFilterButton;

        // FilteredDataGridControl.Grid プロパティ（外部参照用）
        public DataGrid Grid => ResultGrid;

        /// <summary>
        /// Wires size, lifetime and DataContext events; the initial widths must be read after
        /// InitializeComponent because the columns only exist once the XAML has been loaded.
        /// </summary>
        public FilteredDataGridControl()
        {
            InitializeComponent();

            _initialWidths = ResultGrid.Columns.Select(c => c.Width).ToArray();

            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
            
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Moves the IsSearching subscription from the old DataContext to the new one. Without the
        /// unsubscribe, a replaced view model would keep resizing this grid and keep this control
        /// reachable from it.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
            }

            // A DataContext that does not implement INotifyPropertyChanged yields null here, and
            // column widths are then never reset or locked.
            _vm = e.NewValue as INotifyPropertyChanged;
            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
            }
        }

        /// <summary>
        /// Reacts only to IsSearching. A true value puts the columns back to their initial widths
        /// so the new results can size freely, and a false value pins the widths once layout
        /// settles.
        /// </summary>
        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {   // ViewModel 参照に依存しない。リフレクションで IsSearching プロパティの値を参照する。
            if (e.PropertyName == "IsSearching")
            {
                // A missing property makes the null-conditional produce null, and ?? false then
                // treats it as "not searching", so the widths get locked.
                var isSearching = (bool)(sender.GetType().GetProperty("IsSearching")?.GetValue(sender) ?? false);
                if (isSearching)
                {
                    ResetColumnWidths();
                }
                else
                {
                    // ContextIdle runs after pending layout and render work, so ActualWidth
                    // already reflects the finished result set when the widths are fixed.
                    Dispatcher.InvokeAsync(() => LockColumnWidths(), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
        }

        /// <summary>
        /// Restores widths by position; columns beyond the captured array (for example ones added
        /// after construction) keep their current width.
        /// </summary>
        private void ResetColumnWidths()
        {
            for (int i = 0; i < ResultGrid.Columns.Count; i++)
            {
                if (i < _initialWidths.Length)
                {
                    ResultGrid.Columns[i].Width = _initialWidths[i];
                }
            }
        }

        /// <summary>
        /// Converts each column's rendered width into a fixed pixel width so later data or
        /// scrolling cannot resize it. Columns whose ActualWidth is 0 (not yet measured or
        /// collapsed) are left as they are so they are not pinned at zero.
        /// </summary>
        private void LockColumnWidths()
        {
            foreach (var col in ResultGrid.Columns)
            {
                if (col.ActualWidth > 0)
                {
                    col.Width = new DataGridLength(col.ActualWidth, DataGridLengthUnitType.Pixel);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null if the control is not hosted in a window, in which
            // case outside-click closing is not available.
            _mainWindow = Window.GetWindow(this);
            if (_mainWindow != null)
            {
                _mainWindow.PreviewMouseDown += MainWindow_PreviewMouseDown;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_mainWindow != null)
            {
                _mainWindow.PreviewMouseDown -= MainWindow_PreviewMouseDown;
            }
        }

        /// <summary>
        /// Closes the filter popup when a press anywhere in the window lands outside both the popup
        /// and the button that opened it. Because this is a preview (tunnelling) handler, it runs
        /// before the press reaches its target.
        /// </summary>
        private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (FilterOverlayLayer.Visibility == Visibility.Visible)
            {
                var originalSource = e.OriginalSource as DependencyObject;
                var parent = originalSource;
                // Walks up from the pressed element. Content elements such as Run are not Visual,
                // so when there is no visual parent the logical parent is used to keep climbing.
                while (parent != null)
                {
                    // The active button is excluded so its own Click handler decides what to do.
                    // If this handler closed the popup first, that Click would see a collapsed
                    // overlay and open it again instead of toggling it shut.
                    if (parent == FilterPopupBorder || parent == _activeFilterButton)
                    {
                        return;
                    }
                    DependencyObject? nextParent = null;
                    if (parent is System.Windows.Media.Visual || parent is System.Windows.Media.Media3D.Visual3D)
                    {
                        nextParent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                    }
                    nextParent ??= LogicalTreeHelper.GetParent(parent);
                    
                    parent = nextParent;
                }

                // 外部クリックでポップアップを閉じる
                CloseFilterPopup_Click(null, null);
            }
        }

        /// <summary>
        /// Shared close routine; also called with null arguments from the outside-click handler, so
        /// it must not touch sender or e.
        /// </summary>
        private void CloseFilterPopup_Click(object? sender, RoutedEventArgs? e)
        {
            FilterOverlayLayer.Visibility = Visibility.Collapsed;
            // Puts the hosting SearchResultView back to Z-index 0, undoing the raise done when the
            // popup opened.
            SetHighestZIndex(false);
            if (_activeFilterButton != null)
            {
                _activeFilterButton.IsChecked = false;
                _activeFilterButton = null;
            }
        }

        /// <summary>
        /// Keeps at most one of the background and foreground colour expanders open; the null
        /// checks cover events raised while the XAML is still being built and the other expander's
        /// field is not yet assigned.
        /// </summary>
        private void BgColorFilterExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (FgColorFilterExpander != null)
            {
                FgColorFilterExpander.IsExpanded = false;
            }
        }

        private void FgColorFilterExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (BgColorFilterExpander != null)
            {
                BgColorFilterExpander.IsExpanded = false;
            }
        }

        /// <summary>
        /// A press on the overlay backdrop outside the popup closes it with the same steps as
        /// CloseFilterPopup_Click.
        /// </summary>
        private void FilterOverlayLayer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FilterOverlayLayer.Visibility = Visibility.Collapsed;
            SetHighestZIndex(false);
            if (_activeFilterButton != null)
            {
                _activeFilterButton.IsChecked = false;
                _activeFilterButton = null;
            }
        }

        /// <summary>
        /// Marking the press handled stops it from bubbling further, so an enclosing overlay's
        /// MouseDown close handler is not reached by presses inside the popup.
        /// </summary>
        private void FilterPopupBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Escape closes the popup and is marked handled so the key does not also reach controls
        /// underneath.
        /// </summary>
        private void FilterOverlayLayer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                FilterOverlayLayer.Visibility = Visibility.Collapsed;
                SetHighestZIndex(false);
                if (_activeFilterButton != null)
                {
                    _activeFilterButton.IsChecked = false;
                    _activeFilterButton = null;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks the visual tree upward to the first ancestor whose runtime type name is
        /// SearchResultView and sets its Panel Z-index to 999 or 0, so the popup can draw above
        /// sibling panels. If no such ancestor exists, nothing changes.
        /// </summary>
        private void SetHighestZIndex(bool isHighest)
        {
            DependencyObject? p = this;
            while (p != null)
            {
                // The match is by type name string, so a renamed or subclassed view with another
                // name is not found.
                if (p.GetType().Name == "SearchResultView")
                {
                    System.Windows.Controls.Panel.SetZIndex((UIElement)p, isHighest ? 999 : 0);
                    break;
                }
                p = VisualTreeHelper.GetParent(p);
            }
        }

        /// <summary>
        /// Opens, switches or closes the filter popup for the header whose toggle button was
        /// clicked. It sizes the popup in two layout passes, positions it under the button, and
        /// moves focus into it. Any exception is logged and shown instead of escaping the click
        /// handler.
        /// </summary>
        private void HeaderFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            string columnName = "";
            try
            {
                if (sender is ToggleButton btn && btn.TemplatedParent is DataGridColumnHeader header)
                {
                    // The column name comes from the header's content text, and that same text is
                    // passed to the view model's filter and sort calls.
                    columnName = header.Content?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(columnName) && DataContext is MainViewModel vm)
                    {
                        // The No column never shows a filter; its button only sorts, so it is
                        // unchecked again straight away.
                        if (columnName == "No")
                        {
                            btn.IsChecked = false;
                            vm.Filter.ToggleSortCommand.Execute(columnName);
                            e.Handled = true;
                            return;
                        }

                        // Clicking the button of the column whose popup is already open closes it,
                        // giving toggle behaviour.
                        if (FilterOverlayLayer.Visibility == Visibility.Visible && vm.Filter.CurrentFilterColumnName == columnName)
                        {
                            FilterOverlayLayer.Visibility = Visibility.Collapsed;
                            SetHighestZIndex(false);
                            btn.IsChecked = false;
                            _activeFilterButton = null;
                            return;
                        }

                        // Switching to another column unchecks the previous button; the popup
                        // itself is reused and refilled below.
                        if (_activeFilterButton != null)
                        {
                            _activeFilterButton.IsChecked = false;
                        }

                        BgColorFilterExpander.IsExpanded = false;
                        FgColorFilterExpander.IsExpanded = false;

                        // Reloads the filter entries for this column before measuring, so the
                        // popup's auto size reflects the new content.
                        vm.Filter.UpdateFilterList(columnName);
                        
                        // First pass: the popup is allowed to auto-size within 230x300.
                        // UpdateLayout forces a measure now so the limits set next start from a
                        // real size.
                        FilterPopupBorder.MaxWidth = 230;
                        FilterPopupBorder.MaxHeight = 300;
                        FilterPopupBorder.Width = double.NaN; // Auto
                        FilterPopupBorder.Height = double.NaN; // Auto
                        
                        FilterPopupBorder.UpdateLayout(); 
                        
                        FilterPopupBorder.MinWidth = 170;
                        FilterPopupBorder.MinHeight = 150;
                        FilterPopupBorder.Height = double.NaN;
                        FilterPopupBorder.MaxWidth = double.PositiveInfinity;
                        // Caps the height at 330 but never below 200, and otherwise uses the
                        // control height minus 30; for example, an ActualHeight of 400 gives
                        // min(330, 370) = 330, and 180 gives min(330, 200) = 200.
                        FilterPopupBorder.MaxHeight = Math.Min(330, Math.Max(200, ActualHeight - 30)); // ヘッダー高さを引いた値(ウィンドウ高さ-30)をMaxHeightの上限とする。ただし200未満にはしない。

                        // ==========================================
                        // 列幅に応じたポップアップ幅の調整
                        // ==========================================
                        if (columnName == "フルパス" || columnName == "置換後パス" || columnName == "パス" || columnName == "ファイル名" || columnName == "セルの値")
                        {
                            // Width follows the column's current width, clamped to 250..450; for
                            // example, a 600-pixel column gives 450 and a 120-pixel one gives 250.
                            FilterPopupBorder.MinWidth = 250;
                            double targetW = header.Column.ActualWidth; // 現在の列幅を取得
                            if (targetW < 250) targetW = 250; 
                            if (targetW > 450) targetW = 450; // 長いフルパス等でもマウスカーソルで調整できるよう十分な大きさに変更
                            FilterPopupBorder.Width = targetW;
                            FilterPopupBorder.MaxWidth = double.PositiveInfinity; // ユーザーがドラッグで広げられるよう制限解除
                        }
                        else if (columnName == "更新日付")
                        {
                            // The 更新日付 column gets a fixed 180-pixel popup.
                            FilterPopupBorder.MaxWidth = 180;
                            FilterPopupBorder.MinWidth = 180;
                            FilterPopupBorder.Width = 180;
                        }
                        else
                        {
                            FilterPopupBorder.MaxWidth = 230;
                            FilterPopupBorder.MinWidth = 170;
                            FilterPopupBorder.Width = double.NaN; // Auto
                        }

                        // Second pass: measure again, then turn the result into an explicit width
                        // of at least 170. The placement below subtracts FilterPopupBorder.Width,
                        // which would be NaN while the width is Auto.
                        FilterPopupBorder.UpdateLayout();
                        FilterPopupBorder.Width = Math.Max(170, FilterPopupBorder.ActualWidth);
                        FilterPopupBorder.MaxWidth = double.PositiveInfinity; // リサイズできるように制限解除
                        FilterOverlayLayer.Visibility = Visibility.Visible;
                        SetHighestZIndex(true);

                        // Gets the button's bottom-left corner in this control's coordinates, so
                        // the popup opens just below the button.
                        var pt = btn.TransformToAncestor(this).Transform(new Point(0, btn.ActualHeight));
                        // Aligns the popup's right edge with the button's right edge plus 15; for
                        // example, a button at X 500 and 16 wide with a 250-wide popup gives 500 +
                        // 16 - 250 + 15 = 281.
                        double targetX = pt.X + btn.ActualWidth - FilterPopupBorder.Width + 15;
                        double targetY = pt.Y;
                        
                        // Clamps the popup inside the control: not left of 0, and shifted up if
                        // its bottom would pass the control's height, but never above 0.
                        if (targetX < 0) targetX = 0;
                        if (targetY + FilterPopupBorder.ActualHeight > this.ActualHeight)
                        {
                            targetY = this.ActualHeight - FilterPopupBorder.ActualHeight;
                            if (targetY < 0) targetY = 0;
                        }

                        Canvas.SetLeft(FilterPopupBorder, targetX);
                        Canvas.SetTop(FilterPopupBorder, targetY);
                        
                        btn.IsChecked = true;
                        _activeFilterButton = btn;

                        // Focus is deferred to Input priority so it runs after the overlay, which
                        // has just become visible, has been laid out and can accept focus. 更新日付
                        // focuses the OK button because that column's popup is not driven by the
                        // search box.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (columnName != "更新日付")
                            {
                                FilterSearchTextBox?.Focus();
                                Keyboard.Focus(FilterSearchTextBox);
                            }
                            else
                            {
                                FilterOkButton?.Focus();
                            }
                        }), System.Windows.Threading.DispatcherPriority.Input);

                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log($"HeaderFilterBtn Error: {ex.ToString()}");
                MessageBox.Show("フィルタ表示時にエラーが発生しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For a three-state filter checkbox, a click that lands on the indeterminate state is
        /// turned into unchecked, so user clicks only move between checked and unchecked.
        /// </summary>
        private void FilterCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.DataContext is FilterItem)
            {
                if (cb.IsChecked != true && cb.IsChecked != false)
                {
                    cb.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Keeps the colour filter lists consistent after a click. It finds whether the item
        /// belongs to the background or the foreground list, then either propagates a select-all
        /// click to every entry or recomputes the select-all entry from the others, and finally
        /// notifies the view model.
        /// </summary>
        private void ColorFilterCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.DataContext is ColorFilterItem clickedItem)
            {
                if (cb.IsChecked != true && cb.IsChecked != false)
                {
                    cb.IsChecked = false;
                }

                if (DataContext is MainViewModel vm)
                {
                    var allItems = vm.Filter.CurrentAvailableBackgroundColors;
                    var allFgItems = vm.Filter.CurrentAvailableForegroundColors;
                    // Identifies the list by reference equality, checking background first; an
                    // item found in neither leaves currentItems null, and only the notification
                    // below runs.
                    var currentItems = allItems.Any(x => x == clickedItem) ? allItems : (allFgItems.Any(x => x == clickedItem) ? allFgItems : null);

                    if (currentItems != null)
                    {
                        if (clickedItem.Type == ColorFilterType.SelectAll)
                        {
                            // An indeterminate select-all counts as not checked, so it clears
                            // every entry rather than checking them.
                            bool check = clickedItem.IsChecked == true;
                            clickedItem.IsChecked = check;
                            foreach (var item in currentItems.Where(i => i.Type != ColorFilterType.SelectAll))
                            {
                                item.IsChecked = check;
                            }
                        }
                        else
                        {
                            var selectAllItem = currentItems.FirstOrDefault(i => i.Type == ColorFilterType.SelectAll);
                            if (selectAllItem != null)
                            {
                                // The select-all entry becomes true when all entries are checked,
                                // indeterminate when some are, and false when none are; for
                                // example, 2 of 3 checked gives null. With no other entries, All
                                // is true and Any is false, so it becomes true.
                                bool allChecked = currentItems.Where(i => i.Type != ColorFilterType.SelectAll).All(i => i.IsChecked == true);
                                bool anyChecked = currentItems.Where(i => i.Type != ColorFilterType.SelectAll).Any(i => i.IsChecked == true);
                                selectAllItem.IsChecked = allChecked ? true : (anyChecked ? (bool?)null : false);
                            }
                        }
                    }

                    vm.Filter.NotifyColorFilterStateChanged();
                }
            }
        }

        /// <summary>
        /// Resizes the popup from a drag on one of its thumbs. The thumb's Cursor tells which edges
        /// move: SizeWE changes the width, SizeNS the height, and SizeNWSE both.
        /// </summary>
        private void PopupResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is Thumb thumb)
            {
                DependencyObject? parent = thumb;
                // Climbs the visual tree to the element named FilterPopupBorder; if none is found,
                // parent ends as null and nothing is resized.
                while (parent != null && (!(parent is FrameworkElement fe) || fe.Name != "FilterPopupBorder"))
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }

                if (parent is FrameworkElement target)
                {
                    // An Auto (NaN) width or height is first replaced by the rendered size,
                    // because adding the drag delta to NaN would keep it NaN.
                    if (double.IsNaN(target.Width))
                    {
                        target.Width = target.ActualWidth;
                    }
                    if (double.IsNaN(target.Height))
                    {
                        target.Height = target.ActualHeight;
                    }

                    if (thumb.Cursor == System.Windows.Input.Cursors.SizeWE || thumb.Cursor == System.Windows.Input.Cursors.SizeNWSE)
                    {
                        // Each drag step is applied to the current explicit size, with a 150-pixel
                        // floor on both axes.
                        target.Width = Math.Max(150, target.Width + e.HorizontalChange);
                    }
                    if (thumb.Cursor == System.Windows.Input.Cursors.SizeNS || thumb.Cursor == System.Windows.Input.Cursors.SizeNWSE)
                    {
                        // The height limit set when the popup opened is lifted so a drag can make
                        // it taller than 330.
                        target.MaxHeight = double.PositiveInfinity;
                        target.Height = Math.Max(150, target.Height + e.VerticalChange);
                    }
                }
            }
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the double-clicked result through the view model's OpenExcelCommand. A
            // DataContext of another type is only written to the log.
            if (sender is DataGridRow row && row.Item is SearchResultItem item)
            {
                if (!LicenseHelper.CanOpenExcel(null))
                {
                    MessageDialog.Show(Window.GetWindow(this), "試用期間が終了しています。\n製品版ライセンスのご登録をご検討ください", "試用期間終了", MessageDialog.MessageType.Ok, false);
                }

                if (DataContext is MainViewModel vm)
                {
                    vm.OpenExcelCommand.Execute(item);
                }
                else ExcelParser.Log("[ERROR] DataContext が MainViewModel ではありません", Brushes.Red);
            }
        }

        /// <summary>
        /// Double-clicking a header gripper sizes the column to its cells. It is marked handled so
        /// the header does not also treat the press as a click.
        /// </summary>
        private void OnHeaderGripperDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Thumb thumb && thumb.TemplatedParent is DataGridColumnHeader header)
            {
                if (header.Column != null)
                {
                    header.Column.Width = DataGridLength.SizeToCells;

                    // セルの値（コメント）列は折り返しを維持するため、最大幅を制限するコール バックを登録
                    if (header.Column.Header?.ToString() == "セルの値")
                    {
                        // The cap is applied at Loaded priority, after SizeToCells has produced an
                        // ActualWidth. For a 1000-pixel control, any width over 700 is cut to 700.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            double limit = this.ActualWidth * 0.7;
                            if (header.Column.ActualWidth > limit)
                            {
                                header.Column.Width = new DataGridLength(limit);
                            }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles every left press in the grid before the DataGrid does. Header presses sort or
        /// toggle select-all, a press on link text opens the link target, and any other cell press
        /// switches the selection unit depending on the column.
        /// </summary>
        private void ResultGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse.DirectlyOver is used instead of e.OriginalSource; when it is null nothing is
            // handled and the grid behaves normally.
            var src = Mouse.DirectlyOver as DependencyObject;
            if (src == null) return; // マウスがウィンドウ外にある場合のフォーカス喪失防止

            var modifiers = Keyboard.Modifiers;

            // Ctrlキーが押されている場合は、クリックを処理済みとして扱う
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                return;
            }

            var headerPtr = GetParent<DataGridColumnHeader>(src);

            // Any press inside a header returns here, so the cell logic below never runs for
            // headers. The toggle button and the resize thumb are left to their own handlers.
            if (headerPtr != null)
            {
                if (GetParent<ToggleButton>(src) == null && GetParent<Thumb>(src) == null)
                {
                    if (DataContext is MainViewModel vm)
                    {
                        string columnName = headerPtr.Column.Header?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(columnName))
                        {
                            if (columnName == "No")
                            {
                                // The No header toggles between select all and select none; it
                                // unselects only when every item is already selected, so an empty
                                // grid always takes the select-all path.
                                if (ResultGrid.Items.Count > 0 && ResultGrid.SelectedItems.Count == ResultGrid.Items.Count)
                                {
                                    ResultGrid.UnselectAll();
                                }
                                else
                                {
                                    SelectAllCommand_Executed(sender, null);
                                }
                            }
                            else
                            {
                                vm.Filter.ToggleSortCommand.Execute(columnName);
                            }
                            e.Handled = true;
                        }
                    }
                }
                return;
            }

            var cellPtr = GetParent<DataGridCell>(src);
            if (cellPtr != null)
            {
                string colHeader = cellPtr.Column.Header?.ToString() ?? "";
                if (colHeader == "リンク1" || colHeader == "リンク2")
                {
                    // Only a press on the link cell's text opens it; a press on empty space in the
                    // cell falls through to normal selection.
                    if (cellPtr.DataContext is SearchResultItem item)
                    {
                        if (DataContext is MainViewModel vm)
                        {
                            if (src is TextBlock || GetParent<TextBlock>(src) != null)
                            {
                                // When hyperlinks are not allowed by the license, the press is
                                // swallowed, so it neither opens the link nor selects the cell.
                                if (!LicenseHelper.AllowHyperlinks(null))
                                {
                                    e.Handled = true;
                                    return;
                                }
                                else
                                {
                                    // フォーカス中のテキストボックスの入力内容を確定させる
                                    if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox tb)
                                    {
                                        // Pushes a focused TextBox's text into its binding source
                                        // first; the TextBox would otherwise commit only on losing
                                        // focus, which happens after the open has run.
                                        tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                                    }

                                    vm.ExecuteOpenExcel(item, colHeader);
                                
                                    e.Handled = true;
                                    return;
                                }
                            }
                        }
                    }
                }

                // The column at display position 0 acts as a row selector and selects whole rows,
                // while any other column selects single cells. The event is left unhandled so the
                // DataGrid still processes the press.
                if (cellPtr.Column.DisplayIndex == 0)
                {
                    SwitchSelectionMode(DataGridSelectionUnit.FullRow, cellPtr);
                }
                else
                {
                    SwitchSelectionMode(DataGridSelectionUnit.Cell, cellPtr);
                }
            }
        }

        /// <summary>
        /// Changes SelectionUnit only when needed, clearing the other kind of selection first. It
        /// then selects and focuses the pressed row or cell at Input priority, after the DataGrid
        /// has finished with the current press. When the unit and mode already match, nothing is
        /// done and the DataGrid's own selection applies.
        /// </summary>
        private void SwitchSelectionMode(DataGridSelectionUnit targetUnit, DataGridCell cell)
        {
            if (ResultGrid.SelectionUnit != targetUnit || ResultGrid.SelectionMode != DataGridSelectionMode.Extended)
            {
                if (targetUnit == DataGridSelectionUnit.FullRow)
                {
                    ResultGrid.SelectedCells.Clear();
                    ResultGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
                    ResultGrid.SelectionMode = DataGridSelectionMode.Extended;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The unit is checked again because another handler may have changed it
                        // before this deferred call runs.
                        if (ResultGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
                        {
                            var row = GetParent<DataGridRow>(cell);
                            if (row != null) row.IsSelected = true;
                        }
                        cell.Focus();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    ResultGrid.SelectedItems.Clear();
                    ResultGrid.SelectionUnit = DataGridSelectionUnit.Cell;
                    ResultGrid.SelectionMode = DataGridSelectionMode.Extended;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ResultGrid.SelectionUnit == DataGridSelectionUnit.Cell || ResultGrid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
                        {
                            cell.IsSelected = true;
                        }
                        cell.Focus();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Selects a whole column by adding one DataGridCellInfo per item for the pressed header's
        /// column. Presses on the gripper thumb or the filter button are left alone.
        /// </summary>
        private void DataGridColumnHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GetParent<Thumb>(e.OriginalSource as DependencyObject) != null) return;
            if (GetParent<ToggleButton>(e.OriginalSource as DependencyObject) != null) return;

            if (sender is DataGridColumnHeader header && header.Column != null)
            {
                // セル選択モードでない場合は、列選択のためにセル選択モードへ切り替える
                if (ResultGrid.SelectionUnit != DataGridSelectionUnit.CellOrRowHeader &&
                    ResultGrid.SelectionUnit != DataGridSelectionUnit.Cell)
                {
                    ResultGrid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
                    ResultGrid.SelectionMode = DataGridSelectionMode.Extended;
                }
                    
                ResultGrid.SelectedCells.Clear();
                foreach (var item in ResultGrid.Items)
                {
                    ResultGrid.SelectedCells.Add(new DataGridCellInfo(item, header.Column));
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// On a right press over an item that is already selected, focuses it and marks the press
        /// handled so the DataGrid does not replace a multi-selection with just that row or cell.
        /// Unselected targets fall through to normal selection.
        /// </summary>
        private void ResultGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? src = Mouse.DirectlyOver as DependencyObject;
            // Climbs from the element under the mouse until a row or a cell is reached, or the
            // tree runs out.
            while (src != null && !(src is DataGridRow) && !(src is DataGridCell))
            {
                // セルの文字は Visual ではない Run のため、論理ツリーでもたどれる GetParentStep を使う
                src = ResultWindowHelper.GetParentStep(src);
            }

            if (src is DataGridRow row && row.Item is SearchResultItem item)
            {
                var selectedItems = ResultWindowHelper.GetSelectedItems(ResultGrid);
                if (selectedItems.Contains(item)) // すでに選択中のアイテムなら選択状態を維持
                {
                    row.Focus();
                    e.Handled = true; 
                }
            }
            else if (src is DataGridCell cell && cell.DataContext is SearchResultItem item2)
            {
                // セル選択モードでセルが右クリックされたとき
                var selectedItems = ResultWindowHelper.GetSelectedItems(ResultGrid);
                if (selectedItems.Contains(item2))
                {
                    cell.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Enables the open-folder entry only when exactly one item is selected, because opening a
        /// folder targets a single file. The entry is matched by name or by header text.
        /// </summary>
        private void RowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu) return;

            var openFolderMenu = menu.Items.OfType<MenuItem>()
                                     .FirstOrDefault(m => m.Name == "OpenFolderMenuItem" || m.Header?.ToString() == "フォルダを開く");
            
            if (openFolderMenu != null)
            {
                var selItems = ResultWindowHelper.GetSelectedItems(ResultGrid);
                openFolderMenu.IsEnabled = (selItems.Count == 1);
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyCommand_Executed(sender, null);
        }

        /// <summary>
        /// Opens the folder of the single selected item and selects the file in it; other selection
        /// counts do nothing, matching the menu state set on open.
        /// </summary>
        private void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selItems = ResultWindowHelper.GetSelectedItems(ResultGrid);
            if (selItems.Count == 1)
            {
                string filePath = selItems.First().FullPath;
                ExcelOpener.OpenDirectoryAndSelectFile(filePath);
            }
        }

        /// <summary>
        /// Handles the keyboard shortcuts. These checks are not exclusive: after Ctrl+C or Ctrl+A,
        /// the delete helper and the Enter check still run for the same key.
        /// </summary>
        private void ResultGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CopyCommand_Executed(sender, null);
                e.Handled = true;
            }
            if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                SelectAllCommand_Executed(sender, null);
                e.Handled = true;
            }

            if (DataContext is MainViewModel vm)
            {
                // Every key press is passed to the shared delete handler together with the view
                // model; the helper decides whether the key applies.
                ResultWindowHelper.HandleDeleteKey(e, ResultGrid, vm);
            }

            if (e.Key == Key.Enter)
            {
                bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                
                // The target is the selected row item in full-row mode, otherwise the item of the
                // first selected cell. Shift+Enter opens its folder and plain Enter opens it
                // through the view model.
                SearchResultItem? targetItem = null;
                if (ResultGrid.SelectedItem is SearchResultItem rowItem)
                {
                    targetItem = rowItem;
                }
                else if (ResultGrid.SelectedCells.Count > 0 && ResultGrid.SelectedCells[0].Item is SearchResultItem cellItem)
                {
                    targetItem = cellItem;
                }

                if (targetItem != null)
                {
                    if (!LicenseHelper.CanOpenExcel(null))
                    {
                        MessageDialog.Show(Window.GetWindow(this), "試用期間が終了しています。\n製品版ライセンスのご登録をご検討ください", "試用期間終了", MessageDialog.MessageType.Ok, false);
                    }

                    if (isShift)
                    {
                        ExcelOpener.OpenDirectoryAndSelectFile(targetItem.FullPath);
                    }
                    else if (DataContext is MainViewModel vm2)
                    {
                        vm2.OpenExcelCommand.Execute(targetItem);
                    }
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Clears launch history for the selected items. When the right-clicked row is not part of
        /// the selection, only that row is cleared. A confirmation is asked only when more than one
        /// item is affected.
        /// </summary>
        private void ClearHistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                var selItems = ResultWindowHelper.GetSelectedItems(ResultGrid);
                
                // 右クリックされた行が含まれていない場合はそれのみを削除対象にする
                if (sender is MenuItem menuItem && menuItem.DataContext is SearchResultItem item)
                {
                    if (!selItems.Contains(item))
                    {
                        // The list returned by GetSelectedItems is edited in place, so the helper
                        // must return a modifiable list.
                        selItems.Clear();
                        selItems.Add(item);
                    }
                }

                if (selItems.Count == 0) return;

                if (selItems.Count > 1)
                {
                    var result = MessageDialog.Show(Window.GetWindow(this), "選択した行の履歴をクリアしますか？", "クリア", MessageDialog.MessageType.YesNo, true);
                    if (result != MessageBoxResult.Yes) return;
                }

                // The current DisplayFilterMode is passed along with the items, so the removal is
                // scoped to the mode shown now.
                ExcelOpener.RemoveLaunchHistories(vm.Filter.DisplayFilterMode, selItems);
            }
        }

        /// <summary>
        /// Thin wrapper so the handlers can call GetParent&lt;T&gt; directly; the ancestor search
        /// itself is in ResultWindowHelper.GetParentSafe.
        /// </summary>
        private static T? GetParent<T>(DependencyObject child) where T : DependencyObject
        {
            return ResultWindowHelper.GetParentSafe<T>(child);
        }

        /// <summary>
        /// Select-all always works in full-row extended mode, so any cell selection is dropped
        /// before SelectAll runs.
        /// </summary>
        private void SelectAllCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs? e)
        {
            if (ResultGrid.SelectionUnit != DataGridSelectionUnit.FullRow || ResultGrid.SelectionMode != DataGridSelectionMode.Extended)
            {
                ResultGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
                ResultGrid.SelectionMode = DataGridSelectionMode.Extended;
            }
            ResultGrid.SelectAll();
        }

        /// <summary>
        /// Copies the current selection through ClipboardExporter. Full-row mode copies whole rows
        /// with the visible column headers, while cell mode copies either a single cell or a block
        /// of cells. Nothing is copied unless the DataContext is a MainViewModel.
        /// </summary>
        private void CopyCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs? e)
        {
            if (ResultGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                var selected = ResultGrid.SelectedItems;
                if (selected.Count == 0) return;

                // HashSetに格納して参照を高速化
                var selectedSet = new HashSet<object>();
                foreach (var item in selected.Cast<object>()) selectedSet.Add(item);

                // 画面上で現在表示されている行（ソート・フィルタ適用済み）の順序で抽出
                var visibleItems = new List<SearchResultItem>();
                // Rows are gathered in the grid's current view order, not in the order they were
                // selected; for example, clicking row 5 and then row 2 copies 2 before 5.
                foreach (var item in ResultGrid.Items)
                {
                    if (selectedSet.Contains(item))
                    {
                        if (item is SearchResultItem ri)
                        {
                            visibleItems.Add(ri);
                        }
                    }
                }

                var cols = new List<string>();
                // Columns go in display order, so columns the user has reordered are copied as
                // shown; hidden columns are left out.
                foreach (var col in ResultGrid.Columns.OrderBy(c => c.DisplayIndex))
                {
                    if (col.Visibility == Visibility.Visible)
                    {
                        cols.Add(col.Header?.ToString() ?? "");
                    }
                }

                if (this.DataContext is MainViewModel)
                {
                    ClipboardExporter.CopyRows(visibleItems, cols);
                }
            }
            else
            {
                var selectedCells = ResultGrid.SelectedCells;
                if (selectedCells.Count == 0) return;

                // クリップボード書き込みはVMを介さずViewから直接実行
                if (selectedCells.Count == 1)
                {
                    var cellInfo = selectedCells[0];
                    if (cellInfo.Item is SearchResultItem ri)
                    {
                        string header = cellInfo.Column.Header?.ToString() ?? "";
                        if (this.DataContext is MainViewModel)
                        {
                            ClipboardExporter.CopyCell(ri, header);
                        }
                    }
                }
                else
                {
                    // 複数セルのコピー
                    if (this.DataContext is MainViewModel)
                    {
                        // The multi-cell copy receives the columns in display order and the grid's
                        // items, so the exporter can arrange the cells by visible position.
                        ClipboardExporter.CopyMultiCells(selectedCells.ToList(), ResultGrid.Columns.OrderBy(c => c.DisplayIndex).ToList(), ResultGrid.Items);
                    }
                }
            }
        }

        /// <summary>
        /// Lets the hosting view check and close the filter popup, for example before handling keys
        /// or focus at its own level.
        /// </summary>
        public bool IsFilterPopupVisible => FilterOverlayLayer.Visibility == Visibility.Visible;

        public void HideFilterPopup()
        {
            FilterOverlayLayer.Visibility = Visibility.Collapsed;
            SetHighestZIndex(false);
            if (_activeFilterButton != null)
            {
                _activeFilterButton.IsChecked = false;
                _activeFilterButton = null;
            }
        }

        /// <summary>
        /// Puts keyboard focus back on the grid at the current selection. In cell mode it uses the
        /// first selected cell, and in full-row mode the selected item's first visible column. With
        /// no selection it selects and focuses the first row, and if the row container cannot be
        /// found it falls back to focusing the grid itself.
        /// </summary>
        public void RestoreFocusToResultGrid()
        {
            FileLogger.Log($"[FocusTrace] DataGrid: RestoreFocusToResultGrid 開始. Items={ResultGrid.Items.Count}, Unit={ResultGrid.SelectionUnit}, SelectedItem={ResultGrid.SelectedItem != null}, SelectedCells={ResultGrid.SelectedCells.Count}");
            if (ResultGrid.Items.Count == 0) return;

            // In cell mode, a selected item whose row container is not generated (for example
            // scrolled out of view under virtualization) skips the inner branch and ends in the
            // fallback at the bottom.
            if (ResultGrid.SelectionUnit == DataGridSelectionUnit.Cell || ResultGrid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
            {
                if (ResultGrid.SelectedCells.Count > 0)
                {
                    var cellInfo = ResultGrid.SelectedCells[0];
                    // Setting CurrentCell before focusing makes keyboard navigation continue from
                    // the selected cell.
                    ResultGrid.CurrentCell = cellInfo;
                    ResultGrid.Focus();

                    var container = ResultGrid.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
                    FileLogger.Log($"[FocusTrace] DataGrid: セル選択モード ContainerFromItem(item)={container != null}");
                    if (container is DataGridRow row)
                    {
                        // A column's cell content is hosted directly by its DataGridCell, so the
                        // content's Parent gives the cell to focus; when that fails, the row is
                        // focused instead.
                        var visualCell = cellInfo.Column.GetCellContent(row)?.Parent as DataGridCell;
                        if (visualCell != null)
                        {
                            visualCell.Focus();
                            Keyboard.Focus(visualCell);
                            FileLogger.Log($"[FocusTrace] DataGrid: セル選択モード cell.Focus成功. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                        }
                        else
                        {
                            row.Focus();
                            Keyboard.Focus(row);
                            FileLogger.Log($"[FocusTrace] DataGrid: セル選択モード cell取得失敗、row.Focus実行. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                        }
                        return;
                    }
                }
                else
                {
                    FileLogger.Log("[FocusTrace] DataGrid: セル未選択のため SetFirstRowSelectedAndFocus 呼び出し");
                    SetFirstRowSelectedAndFocus();
                    return;
                }
            }
            else // DataGridSelectionUnit.FullRow
            {
                if (ResultGrid.SelectedItem != null)
                {
                    var targetItem = ResultGrid.SelectedItem;
                    ResultGrid.Focus();

                    // Prefers the visible column at display position 0 and otherwise takes the
                    // first visible column in collection order.
                    var firstCol = ResultGrid.Columns.FirstOrDefault(c => c.DisplayIndex == 0 && c.Visibility == Visibility.Visible) ?? ResultGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                    if (firstCol != null)
                    {
                        ResultGrid.CurrentCell = new DataGridCellInfo(targetItem, firstCol);
                    }

                    var container = ResultGrid.ItemContainerGenerator.ContainerFromItem(targetItem);
                    FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード ContainerFromItem(item)={container != null}, targetCol={firstCol?.Header}");
                    if (container is DataGridRow row)
                    {
                        if (firstCol != null)
                        {
                            var cellContent = firstCol.GetCellContent(row);
                            var visualCell = cellContent?.Parent as DataGridCell;
                            if (visualCell != null)
                            {
                                visualCell.Focus();
                                Keyboard.Focus(visualCell);
                                FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード cell.Focus成功. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                            }
                            else
                            {
                                FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード cellContent={cellContent != null}, Parent={cellContent?.Parent?.GetType().Name}");
                                row.Focus();
                                Keyboard.Focus(row);
                                FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード cell取得失敗、row.Focus実行. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                            }
                        }
                        else
                        {
                            row.Focus();
                            Keyboard.Focus(row);
                            FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード cell取得失敗、row.Focus実行. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                        }
                        return;
                    }
                    // row == null でもフォールバックは続行
                    FileLogger.Log($"[FocusTrace] DataGrid: 行選択モード DataGridRowコンテナ取得が null で空振り！");
                }
                else
                {
                    FileLogger.Log("[FocusTrace] DataGrid: 行未選択のため SetFirstRowSelectedAndFocus 呼び出し");
                    SetFirstRowSelectedAndFocus(); 
                    return;
                }
            }
            ResultGrid.Focus();
            FileLogger.Log($"[FocusTrace] DataGrid: フォールバック ResultGrid.Focus. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
        }

        /// <summary>
        /// Switches to full-row mode, selects the first item, and focuses its first visible cell,
        /// or else the row, or else the grid. It does nothing on an empty grid.
        /// </summary>
        private void SetFirstRowSelectedAndFocus()
        {
            if (ResultGrid.Items.Count == 0) return;

            if (ResultGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
            {
                ResultGrid.SelectedCells.Clear();
                ResultGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
                ResultGrid.SelectionMode = DataGridSelectionMode.Extended;
            }

            var firstItem = ResultGrid.Items[0];
            ResultGrid.SelectedItem = firstItem;
            // ScrollIntoView followed by UpdateLayout makes the grid generate the row container
            // now, so ContainerFromItem below can find it.
            ResultGrid.ScrollIntoView(firstItem);

            ResultGrid.UpdateLayout();

            var firstCol = ResultGrid.Columns.FirstOrDefault(c => c.DisplayIndex == 0 && c.Visibility == Visibility.Visible) ?? ResultGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
            if (firstCol != null)
            {
                ResultGrid.CurrentCell = new DataGridCellInfo(firstItem, firstCol);
            }

            var container = ResultGrid.ItemContainerGenerator.ContainerFromItem(firstItem);
            FileLogger.Log($"[FocusTrace] DataGrid: SetFirstRowSelectedAndFocus ContainerFromItem={container != null}");
            if (container is DataGridRow row)
            {
                // The row's IsSelected is set as well as SelectedItem, so the generated row
                // container shows as selected.
                row.IsSelected = true; 
                if (firstCol != null)
                {
                    var cellContent = firstCol.GetCellContent(row);
                    var visualCell = cellContent?.Parent as DataGridCell;
                    if (visualCell != null)
                    {
                        visualCell.Focus();
                        Keyboard.Focus(visualCell);
                        FileLogger.Log($"[FocusTrace] DataGrid: SetFirstRow cell.Focus成功. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                        return;
                    }
                }
                row.Focus();
                Keyboard.Focus(row);
                FileLogger.Log($"[FocusTrace] DataGrid: SetFirstRow row.Focus実行. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
                return;
            }
            ResultGrid.Focus();
            FileLogger.Log($"[FocusTrace] DataGrid: SetFirstRow フォールバック ResultGrid.Focus. FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
        }
    }
}
