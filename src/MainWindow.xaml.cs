/*
 * Code-behind for the main window. It creates MainViewModel as the data context, saves settings
 * and closes every other window when closing, and fits the window to small screens once its handle
 * exists. One ScaleTransform, MainScaleTransform, is shared by the startup fit and Ctrl+wheel
 * zoom, so both change the same scale. Keys go to GlobalShortcutHandler before normal handling,
 * and clicks outside input controls send focus back to the results grid. BulkObservableCollection
 * adds many items with a single Reset notification.
 */
using System.Windows;

using System.Windows.Controls;


using System.Windows.Input;


using System.Windows.Interop;

using System.Windows.Threading;

using Microsoft.Win32;

using System.Collections.ObjectModel;



using System.Linq;

using System;


using System.Collections.Concurrent;



using ClosedXML.Excel;

using DocumentFormat.OpenXml;

using DocumentFormat.OpenXml.Packaging;

using DocumentFormat.OpenXml.Spreadsheet;

using MaterialDesignThemes.Wpf;



namespace KensakuKun

{
    public partial class MainWindow : Window

    {

        /// <summary>
        /// The view model is created here, so its constructor starts the memory timer and
        /// subscribes to the parser's log events as the window is built.
        /// </summary>
        public MainWindow()

        {

            InitializeComponent();

            // Applied after InitializeComponent, once the window's content exists.
            WindowThemeHelper.ApplyTitleBarColor(this);

            // メインビューモデルを設定

            DataContext = new MainViewModel();

            // On Loaded, the license item and its separator take one shared visibility, so they
            // hide or show together.
            this.Loaded += (s, e) =>

            {

                // ライセンスメニューの見出しと表示状態を設定

                MenuLicense.Header = LicenseHelper.LicenseMenuHeader;

                var vis = LicenseHelper.IsLicenseActionVisible ? Visibility.Visible : Visibility.Collapsed;

                MenuLicense.Visibility = vis;

                MenuLicenseSeparator.Visibility = vis;

            };

            // フォーカス遷移のデバッグログ用

            this.Activated += (s, e) => {

                FileLogger.Log("[FocusTrace] MainWindow: Activated発火. FocusedElement=" + System.Windows.Input.Keyboard.FocusedElement?.GetType().Name);

            };

            // ウィンドウクローズ時に開いている子ウィンドウも閉じる、かつ設定を保存

            this.Closing += (s, e) =>

            {

                FileLogger.Log("[MainWindow_Closing] イベント発火");

                Console.WriteLine("[MainWindow_Closing] イベント発火");

                // The view-model path also copies the replace strings before saving. Without a
                // MainViewModel, only the configuration as loaded is saved.
                if (DataContext is MainViewModel vm)

                {

                    FileLogger.Log("[MainWindow_Closing] vm.SyncConfigAndSave() を呼び出します");

                    Console.WriteLine("[MainWindow_Closing] vm.SyncConfigAndSave() を呼び出します");

                    vm.SyncConfigAndSave();

                }

                else

                {

                    FileLogger.Log("[MainWindow_Closing] ConfigLoader.SaveConfig() を呼び出します");

                    Console.WriteLine("[MainWindow_Closing] ConfigLoader.SaveConfig() を呼び出します");

                    ConfigLoader.SaveConfig();

                }



                // Closes every other open window of the application so none outlives the main one.
                foreach (Window win in Application.Current.Windows)

                {

                    if (win != this)

                    {

                        // An exception from one window is ignored so the remaining windows still
                        // close.
                        try { win.Close(); } catch { }

                    }

                }

            };

        }

        /// <summary>

        /// ウインドウ起動直後に画面サイズが小さい場合に自動で拡大率を調整するイベントハンドラ

        /// </summary>

        private void Window_SourceInitialized(object sender, EventArgs e)

        {

            try

            {

                // The screen lookup needs a window handle, which exists from SourceInitialized
                // onward, before the window is first shown.
                var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);

                // The working area is in physical pixels; it is turned into device-independent
                // units so it compares with Width, Height, Left and Top at any display scaling.
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                var workingArea = new System.Windows.Rect(screen.WorkingArea.Left / dpi.DpiScaleX, screen.WorkingArea.Top / dpi.DpiScaleY, screen.WorkingArea.Width / dpi.DpiScaleX, screen.WorkingArea.Height / dpi.DpiScaleY);

                

                // 最小適正サイズ (1700 x 950) を目指す

                double minWidth = 1700;

                double minHeight = 950;

                // Horizontal room kept free; the vertical check uses a fixed 50 instead.
                double maxTaskbarMargin = 20; // タスクバー等の隙間を考慮

                

                // Example: a 1366×728 working area fails both tests. Width becomes min(1700, 1346)
                // = 1346 and height min(950, 678) = 678. The scales are 0.79 and 0.71, so the
                // smaller one, 0.71, is raised to the 0.8 floor.
                if (workingArea.Width < minWidth + maxTaskbarMargin || workingArea.Height < minHeight + 50)

                {

                    // 物理画面が小さい場合の調整

                    // 画面に収まるようにまずウインドウ実サイズを調整

                    double newWidth = Math.Min(minWidth, workingArea.Width - maxTaskbarMargin);

                    double newHeight = Math.Min(minHeight, workingArea.Height - 50);

                    

                    this.Width = newWidth;    // 最大サイズを上限に適用

                    this.Height = newHeight;  // 最大サイズを上限に適用

                    

                    // ウインドウ実サイズが確定した後の「十分なコントロールサイズ」へのスケール計算

                    // 実際に表示可能なピクセルサイズが指標幅小なら縮小して見えるようにする

                    double scaleW = newWidth / minWidth;

                    double scaleH = newHeight / minHeight;

                    double scale = Math.Min(scaleW, scaleH);

                    

                    // 読める最低限の縮小倍率を確保 (80%を下回らないように)

                    if (scale < 0.8) scale = 0.8;

                    

                    // Scaling is skipped if the named transform is absent; the size and position
                    // changes still apply.
                    if (MainScaleTransform != null)

                    {

                        MainScaleTransform.ScaleX = scale;

                        MainScaleTransform.ScaleY = scale;

                    }

                    

                    // 作業領域の中央に配置

                    this.Left = workingArea.Left + (workingArea.Width - newWidth) / 2;

                    // In the example above, Left = 0 + (1366 − 1346) / 2 = 10, and Top is centred
                    // the same way.
                    this.Top = workingArea.Top + (workingArea.Height - newHeight) / 2;

                    

                    FileLogger.Log($"[Window_SourceInitialized] 画面が小さいため自動縮尺を適用: {newWidth}x{newHeight}, Scale={scale}");

                }

            }

            catch (Exception ex)

            {

                // On any failure the window keeps its designed size and position, and only the
                // message is logged.
                FileLogger.Log($"[Window_SourceInitialized] 初期サイズ調整エラー: {ex.Message}");

            }

        }



        // Ctrl+マウスホイールで画面全体の表示倍率を変更

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)

        {

            // Ctrlキーが押されている場合のみズーム

            if (Keyboard.Modifiers == ModifierKeys.Control)

            {

                if (MainScaleTransform != null)

                {

                    // Each wheel notch moves the scale by 0.05 up or down. Example: five notches
                    // up from 1.0 give 1.25.
                    double zoomStep = e.Delta > 0 ? 0.05 : -0.05;

                    double newScale = MainScaleTransform.ScaleX + zoomStep;

                    

                    // 制限 (50% ~ 200%)

                    if (newScale >= 0.5 && newScale <= 2.0)

                    {

                        MainScaleTransform.ScaleX = newScale;

                        MainScaleTransform.ScaleY = newScale;

                    }

                }

                // Marked handled only while Ctrl alone is held, so an ordinary wheel still
                // scrolls. A zoom outside 50–200 % is consumed without changing the scale.
                e.Handled = true;

            }

        }

        private void MenuSystemConfig_Click(object sender, RoutedEventArgs e)

        {
            // The dialog-state notifications bracket the modal dialog; ShowDialog blocks until it
            // closes.
            WindowThemeHelper.NotifyDialogState(true);

            var dialog = new ConfigDialog { Owner = this };

            dialog.ShowDialog();
            WindowThemeHelper.NotifyDialogState(false);

        }



        private void MenuExit_Click(object sender, RoutedEventArgs e)

        {

            // Closing the main window raises the Closing handler above, which saves settings.
            Application.Current.MainWindow?.Close();

        }

        private void MenuHelp_Click(object sender, RoutedEventArgs e)

        {

            HelpWindow.ShowHelp();

        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e)

        {

            LicenseHelper.ExecuteLicenseAction(this);

        }

        private void MenuVersion_Click(object sender, RoutedEventArgs e)

        {

            WindowThemeHelper.NotifyDialogState(true);
            var dialog = new VersionDialog(false) { Owner = this };

            dialog.ShowDialog();
            WindowThemeHelper.NotifyDialogState(false);

        }

        private void FileMenuItem_PreviewKeyDown(object sender, KeyEventArgs e)

        {

            // Only Ctrl+F with no other modifier is consumed. Focus moves to the button named
            // "ExcelTransferBtn" in the first result view found, and nothing happens if none is
            // found.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)

            {

                e.Handled = true;

                var resultView = VisualTreeUtils.FindVisualChild<SearchResultView>(this);

                if (resultView != null)

                {

                    var btn = resultView.FindName("ExcelTransferBtn") as Button;

                    btn?.Focus();

                }

            }

        }

        



        // ステータスバーの件数をダブルクリックするとフィルタを解除

        private void HitCount_MouseDoubleClick(object sender, MouseButtonEventArgs e)

        {

            var vm = DataContext as MainViewModel;

            // Asks for confirmation only while a filter is applied, and clears all filters only on
            // Yes.
            if (vm != null && vm.IsFilterApplied)

            {

                var res = MessageDialog.Show(this, "フィルタの適用をすべてリセット（解除）しますか？", "フィルタ解除", MessageDialog.MessageType.YesNo);

                if (res == MessageBoxResult.Yes)

                {

                    vm.Filter.ClearAllFilters();

                }

            }

        }



        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Arrow keys are logged with the focused element before any handling.
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
            {
                FileLogger.Log($"[FocusTrace] MainWindow: OnPreviewKeyDown Key={e.Key}, FocusedElement={System.Windows.Input.Keyboard.FocusedElement?.GetType().Name}");
            }

            // When the global handler reports the key as consumed, the base call is skipped.
            if (GlobalShortcutHandler.HandlePreviewKeyDown(e, this.DataContext as MainViewModel))

            {

                return;

            }

            base.OnPreviewKeyDown(e);

        }
        
        // グリッド外クリックでフォーカス奪還（入力欄やボタン以外をクリックした場合）
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // クリック箇所が入力欄、ボタン、コンボボックスなどではない場合
            // つまりパンくずリストの空白などをクリックした場合
            if (e.OriginalSource is DependencyObject dependencyObj)
            {
                // The click counts as blank space only if none of these five control types is an
                // ancestor of the clicked element.
                var textBox = VisualTreeUtils.FindParent<TextBox>(dependencyObj);
                var button = VisualTreeUtils.FindParent<Button>(dependencyObj);
                var comboBox = VisualTreeUtils.FindParent<ComboBox>(dependencyObj);
                var menuItem = VisualTreeUtils.FindParent<MenuItem>(dependencyObj);
                var scrollBar = VisualTreeUtils.FindParent<System.Windows.Controls.Primitives.ScrollBar>(dependencyObj);

                if (textBox == null && button == null && comboBox == null && menuItem == null && scrollBar == null)
                {
                    RestoreFocusToResultGrid();
                }
            }
            else
            {
                // A source that is not a DependencyObject cannot be walked, so focus is restored
                // directly.
                RestoreFocusToResultGrid();
            }
        }

        // グリッドへフォーカスを戻す
        public void RestoreFocusToResultGrid()
        {
            FileLogger.Log("[FocusTrace] MainWindow: RestoreFocusToResultGrid 呼び出し. FocusedElement=" + System.Windows.Input.Keyboard.FocusedElement?.GetType().Name);
            // Asks the first SearchResultView in the visual tree to restore its focus; nothing
            // happens if there is none.
            var resultView = VisualTreeUtils.FindVisualChild<SearchResultView>(this);
            resultView?.RestoreFocus();
        }
    }

    /// <summary>

    /// 高速な一括追加をサポートする ObservableCollection

    /// </summary>

    public class BulkObservableCollection<T> : ObservableCollection<T>

    {

        /// <summary>
        /// Items are added to the protected Items list, which raises no per-item CollectionChanged,
        /// so bound views refresh once instead of once per item.
        /// </summary>
        public void AddRange(System.Collections.Generic.IEnumerable<T> items)

        {

            // CheckReentrancy throws if a CollectionChanged handler tries to change the collection
            // while an event is still being raised.
            CheckReentrancy();

            foreach (var item in items)

            {

                Items.Add(item);

            }

            // Reset is raised even when items is empty, after Count and the indexer are notified.
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));

        }

    }

}
