/*
 * Collects log messages raised by the main view model and shows them in three rich text boxes:
 * every message, warnings plus errors, and errors only. Each box is capped at 2000 paragraphs.
 * AddLogToUI only adds to a concurrent queue, and a 100 ms dispatcher timer empties it on the UI
 * thread as one batched change per box. Paragraphs that carry a path in Tag let the caret, the
 * Enter key and the buttons open that file or its folder. The view can also be moved from its
 * parent content control into its own window and docked back later; _isDocking tells the window's
 * Closing handler whether to hide the window or dock the view.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace KensakuKun
{
    public partial class LogDrawerView : UserControl
    {
        /// <summary>
        /// Empties _logQueue every 100 ms, so a burst of messages becomes one document change per
        /// tick instead of one change per message.
        /// </summary>
        private readonly DispatcherTimer _logTimer;
        /// <summary>
        /// True only while ReDockIfTornOff closes the window; the Closing handler then docks the
        /// view instead of cancelling and hiding the window.
        /// </summary>
        private bool _isDocking;
        /// <summary>
        /// AddLogToUI fills this queue and OnLogTimerTick empties it. A null or blank TargetPath
        /// means the paragraph gets no Tag and cannot be opened.
        /// </summary>
        private readonly ConcurrentQueue<(string Message, Brush? Color, string? TargetPath)> _logQueue = new();

        public LogDrawerView()
        {
            InitializeComponent();

            _logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _logTimer.Tick += OnLogTimerTick;
            _logTimer.Start();

            // The subscription follows the DataContext, so a new view model takes over the
            // OnLogAdded handler and the old one is not left attached.
            DataContextChanged += LogDrawerView_DataContextChanged;
        }

        private void LogDrawerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not a MainViewModel is neither subscribed nor unsubscribed.
            if (e.OldValue is MainViewModel oldVm)
            {
                oldVm.OnLogAdded -= AddLogToUI;
            }
            if (e.NewValue is MainViewModel newVm)
            {
                newVm.OnLogAdded += AddLogToUI;
            }
        }

        /// <summary>
        /// Only enqueues and touches no UI element; the timer tick does all rendering.
        /// </summary>
        public void AddLogToUI(string message, Brush? color, string targetPath)
        {
            _logQueue.Enqueue((message, color, targetPath));
        }

        private void OnLogTimerTick(object? sender, EventArgs e)
        {
            // Returning early avoids the BeginChange/EndChange pairs and three ScrollToEnd calls
            // on the ten ticks per second when nothing was logged.
            if (_logQueue.IsEmpty) return;

            // All paragraphs added in this tick form one change per box; the finally block matches
            // every BeginChange even if adding a block throws.
            LogRichTextBox_All.BeginChange();
            LogRichTextBox_Warn.BeginChange();
            LogRichTextBox_Error.BeginChange();

            try
            {
                while (_logQueue.TryDequeue(out var log))
                {
                    // The match is an ordinal, case-sensitive substring test. "[ERROR] x" sets
                    // isError and lands in all three boxes, while "[warn] x" matches neither tag
                    // and appears only in All.
                    bool isWarn = log.Message.Contains("[WARN]");
                    bool isError = log.Message.Contains("[ERROR]");

                    // All タブには無条件で表示
                    var all = CreateLogParagraph(log);
                    // Each box gets its own paragraph because a WPF block can belong to only one
                    // document at a time.
                    LogRichTextBox_All.Document.Blocks.Add(all);
                    // Adding the 2001st block removes the oldest one, so the box stays at 2000
                    // lines and drops one old line per new message.
                    if (LogRichTextBox_All.Document.Blocks.Count > 2000) LogRichTextBox_All.Document.Blocks.Remove(LogRichTextBox_All.Document.Blocks.FirstBlock);

                    // Warn タブには警告とエラーを表示
                    if (isWarn || isError)
                    {
                        var warn = CreateLogParagraph(log);
                        LogRichTextBox_Warn.Document.Blocks.Add(warn);
                        if (LogRichTextBox_Warn.Document.Blocks.Count > 2000) LogRichTextBox_Warn.Document.Blocks.Remove(LogRichTextBox_Warn.Document.Blocks.FirstBlock);
                    }

                    // Error タブにはエラーのみ表示
                    if (isError)
                    {
                        var err = CreateLogParagraph(log);
                        LogRichTextBox_Error.Document.Blocks.Add(err);
                        if (LogRichTextBox_Error.Document.Blocks.Count > 2000) LogRichTextBox_Error.Document.Blocks.Remove(LogRichTextBox_Error.Document.Blocks.FirstBlock);
                    }
                }
            }
            finally
            {
                LogRichTextBox_All.EndChange();
                LogRichTextBox_Warn.EndChange();
                LogRichTextBox_Error.EndChange();
            }

            // Scrolling happens after EndChange, and hidden viewers are scrolled too, so switching
            // the filter shows the newest lines.
            LogScrollViewer_All.ScrollToEnd();
            LogScrollViewer_Warn.ScrollToEnd();
            LogScrollViewer_Error.ScrollToEnd();
        }

        /// <summary>
        /// A null Color leaves the Run with its inherited foreground. The Tag set here is what
        /// LogRichTextBox_SelectionChanged reads to find the path.
        /// </summary>
        private Paragraph CreateLogParagraph((string Message, Brush? Color, string? TargetPath) log)
        {
            var run = new Run(log.Message);
            if (log.Color != null)
                run.Foreground = log.Color;

            var para = new Paragraph(run)
            {
                Margin = new Thickness(0, 0, 0, 2)
            };

            // パスがあれば Tag に保持
            if (!string.IsNullOrWhiteSpace(log.TargetPath))
            {
                // A whitespace-only path is treated like no path, so the line cannot be opened.
                para.Tag = log.TargetPath;
            }
            return para;
        }

        /// <summary>
        /// Set by the selection handler; ExecuteOpenAction tints the stored paragraph after acting
        /// on the stored path.
        /// </summary>
        private string? _currentActiveLogPath;
        private Paragraph? _currentActiveParagraph;

        /// <summary>
        /// Shared by all three boxes, with the box taken from sender. If the caret's paragraph
        /// holds a file, both buttons are enabled; a folder enables only the folder button; a path
        /// that no longer exists disables both, but the path is still stored.
        /// </summary>
        private void LogRichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is RichTextBox rtb)
            {
                var caretParagraph = rtb.CaretPosition.Paragraph;
                if (caretParagraph != null && caretParagraph.Tag is string path && !string.IsNullOrWhiteSpace(path))
                {
                    _currentActiveLogPath = path;
                    _currentActiveParagraph = caretParagraph;
                    
                    bool isFile = System.IO.File.Exists(path);
                    bool isDir = System.IO.Directory.Exists(path);
                    
                    // ボタンの状態更新
                    OpenLogFileBtn?.SetValue(UIElement.IsEnabledProperty, isFile);
                    OpenLogFolderBtn?.SetValue(UIElement.IsEnabledProperty, isFile || isDir);
                }
                else
                {
                    // Moving to an untagged line clears the path, so Enter and both buttons do
                    // nothing until a tagged line is selected again.
                    _currentActiveLogPath = null;
                    OpenLogFileBtn?.SetValue(UIElement.IsEnabledProperty, false);
                    OpenLogFolderBtn?.SetValue(UIElement.IsEnabledProperty, false);
                }
            }
        }

        /// <summary>
        /// Existence is checked again because the path may have changed since it was selected. File
        /// mode needs an existing file. Folder mode accepts an existing directory or file and hands
        /// it to ExcelOpener unchanged. A missing path does nothing and leaves the line untinted.
        /// </summary>
        private void ExecuteOpenAction(bool isFileMode)
        {
            if (string.IsNullOrEmpty(_currentActiveLogPath)) return;

            // isFileMode が true かつ ファイルが存在する場合はファイルを開く（Excelなど関連付けられたアプリで開く）
            if (isFileMode && System.IO.File.Exists(_currentActiveLogPath))
            {
                ExcelOpener.OpenFileWithFallback(_currentActiveLogPath);
                
                // 視覚的フィードバック: 背景色を青くする
                if (_currentActiveParagraph != null)
                {
                    // The tint stays on the paragraph, marking lines that were already opened; it
                    // is replaced only if the line is opened again in the other mode.
                    _currentActiveParagraph.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD"));
                }
            }
            // isFileMode が false（フォルダボタンまたはCtrl+Enter押下時）の場合はエクスプローラーを起動する
            else if (!isFileMode && (System.IO.Directory.Exists(_currentActiveLogPath) || System.IO.File.Exists(_currentActiveLogPath)))
            {
                ExcelOpener.OpenDirectoryAndSelectFile(_currentActiveLogPath);
                
                // 視覚的フィードバック: 背景色を黄色くする
                if (_currentActiveParagraph != null)
                {
                    _currentActiveParagraph.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9C4"));
                }
            }
        }

        /// <summary>
        /// Enter is always marked handled, so it never inserts a line break, even when no path is
        /// selected. Plain Enter opens an existing file, shows an existing directory, or does
        /// nothing; Ctrl+Enter always uses folder mode.
        /// </summary>
        private void LogRichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // The modifier state is read from the keyboard at the moment the key is pressed.
                bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (!string.IsNullOrEmpty(_currentActiveLogPath))
                {
                    if (isCtrl)
                    {
                        // Ctrl + Enter でエクスプローラーでコンテナのパスまたはフォルダを表示
                        ExecuteOpenAction(false);
                    }
                    else
                    {
                        if (System.IO.File.Exists(_currentActiveLogPath))
                        {
                            // ファイルが存在する場合は該当ファイルを開く
                            ExecuteOpenAction(true);
                        }
                        else if (System.IO.Directory.Exists(_currentActiveLogPath))
                        {
                            // フォルダが存在する場合はエクスプローラーで開く
                            ExecuteOpenAction(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The button is enabled by the selection handler, but ExecuteOpenAction still checks that
        /// the file exists.
        /// </summary>
        private void OpenLogFileBtn_Click(object sender, RoutedEventArgs e)
        {
            ExecuteOpenAction(true);
        }

        private void OpenLogFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            ExecuteOpenAction(false);
        }

        /// <summary>
        /// Opens the fixed log folder under LocalApplicationData through the shell. If the folder
        /// is missing, nothing happens; a failure to start the process is logged rather than
        /// thrown.
        /// </summary>
        private void OpenLogDirBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Kensaku-kun", "logs");
                if (System.IO.Directory.Exists(logDir))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = logDir,
                        UseShellExecute = true,
                        Verb = "open"
                    });
                }
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[LogDrawerView] OpenLogDir Error: {ex.Message}");
            }
        }

        private void FilterRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before every viewer and radio
            // exists; the IsLoaded guard and the null-conditional calls skip that case.
            if (!IsLoaded) return;
            // Only the checked filter's viewer is shown. Hidden viewers keep their content and
            // still receive lines from the timer.
            LogScrollViewer_All?.SetValue(UIElement.VisibilityProperty, FilterAllRadio?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed);
            LogScrollViewer_Warn?.SetValue(UIElement.VisibilityProperty, FilterWarnRadio?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed);
            LogScrollViewer_Error?.SetValue(UIElement.VisibilityProperty, FilterErrorRadio?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed);
        }


        /// <summary>
        /// ログ抽出孔から物理的なWindowへ切り離します
        /// </summary>
        private System.Windows.Window _logWindow;
        /// <summary>
        /// Captured on the first tear-off and reused, so docking returns the view to the same host.
        /// A non-null _logWindow is what IsTornOff reports.
        /// </summary>
        private System.Windows.Controls.ContentControl _originalParent;

        /// <summary>
        /// The order matters: remember the parent, then clear its Content before making this view
        /// the new window's Content, since an element can have only one logical parent. If the
        /// parent is not a ContentControl, the method returns without changing anything.
        /// </summary>
        private void TearOffBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_originalParent == null)
            {
                _originalParent = this.Parent as ContentControl;
                if (_originalParent == null) return;
            }

            // The DataContext is saved before detaching, because detaching may drop an inherited
            // context. Setting it on the new window keeps the bindings and the view model checks
            // below working.
            var dataContext = this.DataContext;

            // 親から遊離させる
            _originalParent.Content = null;

            // ドロワーを畳む
            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            // The drawer is closed through the main window's RootDrawerHost; the routed close
            // command is used only when the main window is not a MainWindow.
            if (mainWindow != null)
            {
                mainWindow.RootDrawerHost.IsLeftDrawerOpen = false;
            }
            else if (MaterialDesignThemes.Wpf.DrawerHost.CloseDrawerCommand.CanExecute(null, this))
            {
                MaterialDesignThemes.Wpf.DrawerHost.CloseDrawerCommand.Execute(null, this);
            }

            _logWindow = new System.Windows.Window
            {
                Title = "実行ログ - けんさくくん",
                Width = 600,
                Height = 800,
                Background = System.Windows.Media.Brushes.White,
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MyResources/Pics/kensaku-kun.ico")),
                Content = this,
                DataContext = dataContext
            };

            // このビュー内の UI レイアウトを切り離し時の見栄えに調整
            ((Grid)Content).ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            // Hides the tear-off and close buttons, shows Dock, hides the splitter and moves the
            // title in; PerformDock reverses each of these settings.
            TearOffBtn.Visibility = Visibility.Collapsed;
            CloseDrawerBtn.Visibility = Visibility.Collapsed;
            DockBtn.Visibility = Visibility.Visible;
            DrawerSplitter.Visibility = Visibility.Collapsed;
            LogTitleText.Margin = new Thickness(30, 0, 0, 0);

            // ウィンドウを閉じる時に UI を親に戻す
            _logWindow.Closing += (s, ev) => {
                // A user close such as the title bar button is cancelled and the window is only
                // hidden, so its content survives and ToggleTornOffWindowVisibility can show it
                // again. When ReDockIfTornOff has set _isDocking, the close goes ahead and the
                // view returns to its parent.
                if (_logWindow != null)
                {
                    if (!_isDocking)
                    {
                        // ×ボタンなどでの閉じる操作は、切り離しウィンドウを非表示（Hide）にしてキャッシュを維持する
                        ev.Cancel = true;
                        _logWindow.Hide();
                        if (this.DataContext is MainViewModel vm)
                        {
                            vm.IsLogWindowVisible = false;
                        }
                    }
                    else
                    {
                        PerformDock();
                    }
                }
            };

            if (this.DataContext is MainViewModel vmTear)
            {
                vmTear.IsLogTornOff = true;
                vmTear.IsLogWindowVisible = true;
                vmTear.UnreadLogState = 0; // 確認済みにする
            }

            // ウィンドウが表示される（アクティブになる）タイミングで未読状態をクリア
            _logWindow.Activated += (s, ev) => {
                // Each activation clears the unread state, since the log window is now in front.
                if (this.DataContext is MainViewModel vm)
                {
                    vm.UnreadLogState = 0;
                }
            };

            // Activate after Show brings the new window to the front.
            _logWindow.Show();
            _logWindow.Activate();
        }

        private void DockBtn_Click(object sender, RoutedEventArgs e)
        {
            ReDockIfTornOff();
        }

        /// <summary>
        /// Does nothing when the log is not torn off. The view model flags are reset first;
        /// _isDocking is then raised around Close so the Closing handler runs PerformDock, and it
        /// is lowered again afterwards.
        /// </summary>
        public void ReDockIfTornOff()
        {
            if (_logWindow != null)
            {
                if (this.DataContext is MainViewModel vm)
                {
                    vm.IsLogTornOff = false;
                    vm.IsLogWindowVisible = false;
                    vm.UnreadLogState = 0;
                }

                _isDocking = true;
                _logWindow.Close();
                _isDocking = false;
            }
        }

        /// <summary>
        /// ログウィンドウが切り離されているかどうか
        /// </summary>
        public bool IsTornOff => _logWindow != null;

        /// <summary>
        /// 切り離されたログウィンドウの表示状態を排他反転させます
        /// </summary>
        public void ToggleTornOffWindowVisibility()
        {
            if (_logWindow != null)
            {
                // A minimized window counts as not shown. Toggling a minimized window restores it
                // to Normal and shows it instead of hiding it.
                if (_logWindow.Visibility == Visibility.Visible && _logWindow.WindowState != System.Windows.WindowState.Minimized)
                {
                    _logWindow.Hide();
                    if (this.DataContext is MainViewModel vm)
                    {
                        vm.IsLogWindowVisible = false;
                    }
                }
                else
                {
                    if (_logWindow.WindowState == System.Windows.WindowState.Minimized)
                    {
                        _logWindow.WindowState = System.Windows.WindowState.Normal;
                    }
                    _logWindow.Show();
                    _logWindow.Activate();
                    if (this.DataContext is MainViewModel vm)
                    {
                        vm.IsLogWindowVisible = true;
                        vm.UnreadLogState = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside the Closing handler. Clearing the window's Content frees this view to rejoin
        /// _originalParent. Setting _logWindow to null makes IsTornOff false, so the next tear-off
        /// builds a new window. The first column goes back to a fixed 400 px width.
        /// </summary>
        private void PerformDock()
        {
            if (_logWindow != null)
            {
                _logWindow.Content = null;
            }
            _logWindow = null;

            // 親へ戻し、ドッキング前のサイズ設定へ再設定（Width=400）
            if (_originalParent != null)
            {
                _originalParent.Content = this;
            }
            ((Grid)Content).ColumnDefinitions[0].Width = new GridLength(400);
            TearOffBtn.Visibility = Visibility.Visible;
            CloseDrawerBtn.Visibility = Visibility.Visible;
            DockBtn.Visibility = Visibility.Collapsed;
            DrawerSplitter.Visibility = Visibility.Visible;
            LogTitleText.Margin = new Thickness(10, 0, 0, 0);
        }

        /// <summary>
        /// Only lines already displayed are removed; messages still queued appear on the next tick.
        /// </summary>
        private void ClearLogBtn_Click(object sender, RoutedEventArgs e)
        {
            LogRichTextBox_All.Document.Blocks.Clear();
            LogRichTextBox_Warn.Document.Blocks.Clear();
            LogRichTextBox_Error.Document.Blocks.Clear();
        }
    }
}
