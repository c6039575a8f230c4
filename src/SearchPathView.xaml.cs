/*
 * Code-behind for a search-path input: a text box where a path is typed, dropped or picked, with a
 * popup list of folder, file and drive suggestions and a second popup of favorite paths. Typing,
 * Backspace, arrows, Tab, Enter and Escape are routed among the text box, the suggestion list, the
 * favorite list and the cell filter box, so focus moves along a fixed path. When a path is
 * committed (by Tab, by Escape with nothing selected, by a favorite pick, by a drop, or by focus
 * leaving the grid), the text is pushed to the MainViewModel and its PreloadCacheAsync is called.
 * The _isDropping and _isInitialFocus flags keep the suggestion popup from opening during a drop
 * or on the first focus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using KensakuKun.Models;

namespace KensakuKun
{
    /// <summary>
    /// SearchPathView.xaml の相互作用ロジック
    /// </summary>
    public partial class SearchPathView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only while a dropped path is being written into the text box, so
        /// SearchPathTextBox_TextChanged closes the suggestion popup instead of filling it; it is
        /// cleared in a Background-priority callback after focus settles.
        /// </summary>
        private bool _isDropping = false;

        public SearchPathView()
        {
            InitializeComponent();
            // The Loaded handler moves focus into the path box when the control first appears.
            this.Loaded += SearchPathView_Loaded;
        }

        /// <summary>
        /// Clicks anywhere in the control pass through here first. A click that lands on neither
        /// the favorite toggle nor the popup content unchecks the toggle, which is how this code
        /// closes the favorite popup everywhere.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // クリックオフ判定（お気に入りポップアップ）
            if (FavoritePopup.IsOpen)
            {
                if (FavoriteToggle.IsMouseOver || (FavoritePopup.Child != null && FavoritePopup.Child.IsMouseOver))
                {
                    return;
                }
                FavoriteToggle.IsChecked = false;
            }
        }

        private void FavoritePopup_Closed(object sender, EventArgs e)
        {
        }

        private void SearchPathView_Loaded(object sender, RoutedEventArgs e)
        {
            SearchPathTextBox.Focus();
        }
        /// <summary>
        /// Stays true until the first GotFocus of the path box, usually the one requested in the
        /// Loaded handler, so that this first focus does not pop up the drive list.
        /// </summary>
        private bool _isInitialFocus = true;

        /// <summary>
        /// One brush is reused whenever the path box background is reset: on text change, Tab,
        /// Escape and focus loss.
        /// </summary>
        private readonly SolidColorBrush _creamBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFD, 0xE7));

        /// <summary> テキストボックスにフォーカスが当たると強制的に全角（日本語）に切り替える </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Works for any sender that is a DependencyObject. It sets the preferred IME state to
            // on with full-width native conversion, and it also switches on the current input
            // method directly if one exists.
            if (sender is DependencyObject d)
            {
                InputMethod.SetPreferredImeState(d, System.Windows.Input.InputMethodState.On);
                InputMethod.SetPreferredImeConversionMode(d, System.Windows.Input.ImeConversionModeValues.FullShape | System.Windows.Input.ImeConversionModeValues.Native);

                // 現在の入力メソッドが有効な場合は即座に変更を適用
                if (InputMethod.Current != null)
                {
                    InputMethod.Current.ImeState = System.Windows.Input.InputMethodState.On;
                }
            }
        }

        private void LogButton_Click(object sender, RoutedEventArgs e)
        {
            // The unread indicator is cleared even when the main window cannot be found.
            var vm = this.DataContext as MainViewModel;
            if (vm != null)
            {
                vm.UnreadLogState = 0; // 未読インジケータをリセット
            }

            if (Application.Current.MainWindow is MainWindow mw)
            {
                // A torn-off drawer toggles its separate window and leaves IsLogDrawerOpen
                // unchanged; an embedded drawer only flips the view-model flag.
                if (mw.LogDrawerView.IsTornOff)
                {
                    // 切り離されている場合は、別ウィンドウの表示を切り替える
                    mw.LogDrawerView.ToggleTornOffWindowVisibility();
                }
                else
                {
                    // 埋め込み表示の場合
                    if (vm != null)
                    {
                        vm.IsLogDrawerOpen = !vm.IsLogDrawerOpen;
                    }
                }
            }
        }

        private void FavoriteMaintenanceBtn_Click(object sender, RoutedEventArgs e)
        {
            // NotifyDialogState(true) runs before the modal FavoriteDialog opens. ShowDialog
            // blocks, so the false call runs only after the dialog has closed.
            WindowThemeHelper.NotifyDialogState(true);
            var dlg = new FavoriteDialog
            {
                Owner = Application.Current.MainWindow
            };
            dlg.ShowDialog();
            WindowThemeHelper.NotifyDialogState(false);
        }

        private void CellMatchFilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Tab from the cell filter box is taken over and sends focus straight back to
            // the path box. This pairs with SearchPathTextBox_KeyDown, which sends Tab forward to
            // the filter box.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                e.Handled = true;
                SearchPathTextBox.Focus();
            }
        }

        private void TextBox_RemoveEmptyLines_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && !string.IsNullOrEmpty(tb.Text))
            {
                // Splits on CRLF, CR and LF, drops blank or whitespace-only lines, and rejoins the
                // rest with CRLF; the kept lines are not trimmed. Example: "a\n\n  \r\nb" becomes
                // "a\r\nb".
                var lines = tb.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                                   .Where(line => !string.IsNullOrWhiteSpace(line));
                string normalizedText = string.Join("\r\n", lines);

                // Writes back only when something changed, so already clean text does not raise
                // TextChanged or lose its caret position.
                if (tb.Text != normalizedText)
                {
                    tb.Text = normalizedText;
                    // キャレットを文末に移動
                    tb.CaretIndex = tb.Text.Length;
                }
            }
        }

        private void FavoriteListBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem, so clicks
            // on an item's inner parts still count; a click on empty list space gives null and is
            // ignored.
            var item = ItemsControl.ContainerFromElement(FavoriteListBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && item.Content is string path)
            {
                if (this.DataContext is MainViewModel vm)
                {
                    // Picking a favorite sets the path, starts preloading, closes the popup and
                    // moves on to the cell filter box, the same end state as the Enter branch of
                    // FavoriteListBox_KeyDown.
                    vm.SearchPath = path;
                    vm.PreloadCacheAsync();
                }

                FavoriteToggle.IsChecked = false;
                CellMatchFilterTextBox.Focus();
            }
        }

        private void FavoriteListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts only when a string item is selected; otherwise the key is left unhandled.
            if (e.Key == Key.Enter)
            {
                if (FavoriteListBox.SelectedItem is string path)
                {
                    if (this.DataContext is MainViewModel vm)
                    {
                        vm.SearchPath = path;
                        vm.PreloadCacheAsync();
                    }

                    FavoriteToggle.IsChecked = false;
                    CellMatchFilterTextBox.Focus();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // 一覧で Esc：お気に入りポップアップを閉じる（ESCで閉じるフォルダ・アシストポップアップと統一）
                FavoriteToggle.IsChecked = false;
                e.Handled = true;
                // ポップアップを閉じた後にトグルボタンへフォーカスを戻す
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Queued at Input priority rather than run inline, so the popup close is
                    // processed before focus returns to the toggle.
                    Keyboard.Focus(FavoriteToggle);
                }), DispatcherPriority.Input);
            }
        }

        private void FavoriteToggle_Checked(object sender, RoutedEventArgs e)
        {
            // ポップアップ表示後に先頭要素へフォーカスを移す（依存関係プロパティのアニメ適用完了を待つ）
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // FocusItemInListBox selects and focuses the first favorite; with an empty list it
                // does nothing.
                FocusItemInListBox(FavoriteListBox, 0);
            }), DispatcherPriority.Input);
        }

        private void FavoriteToggle_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // トグルボタンにフォーカスがある状態で ↓ キーが来た場合
            if (e.Key == Key.Down)
            {
                // ポップアップが閉じている場合は開いて、本来の ↓ の効果を面倒なく得るために
                // ポップアップのたたみ動作は行わず表示するのみとする
                if (FavoriteToggle.IsChecked != true)
                {
                    // Down only opens a closed popup and is consumed. When the popup is already
                    // open, Down is left unhandled.
                    FavoriteToggle.IsChecked = true;
                    e.Handled = true;
                }
            }
        }

        private void SearchPathTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file-drop data is accepted, advertised as a copy; other drags get the text
            // box's default handling.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void SearchPathTextBox_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string? path = null;
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    _isDropping = true; // Drop処理中はポップアップ検知をパスする

                    // Only the first dropped path is used; a multi-item drop ignores the rest.
                    path = files[0];
                    if (this.DataContext is MainViewModel vm)
                    {
                        // The path is set through the view model. The TextChanged this raises sees
                        // _isDropping and keeps the popup closed.
                        vm.SearchPath = path ?? "";

                        // TextBox にフォーカスをあてて背景を白に戻す
                        SearchPathTextBox.Focus();

                        // キャレットを文末に移動
                        SearchPathTextBox.CaretIndex = SearchPathTextBox.Text.Length;

                        // 念のためフォーカス後に再度アシスト表示を停止
                        Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            // Background priority runs this after the focus and caret work above
                            // has been processed, so the flag is cleared only once those events
                            // are done; then the popup is forced closed again and preloading
                            // starts.
                            _isDropping = false;
                            AssistPopup.IsOpen = false;
                            vm.PreloadCacheAsync();
                        }), DispatcherPriority.Background);
                    }
                    else
                    {
                        // With no view model nothing is written, so the flag is cleared at once.
                        _isDropping = false;
                    }
                }
            }
        }

        private void SearchPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // テキストが変わったら背景をクリーム色（アクティブカラー）に戻す
            this.SearchPathTextBox.Background = _creamBrush;

            // Suggestions are built only for changes made while the box has focus. Programmatic
            // changes made while another element holds focus stop here.
            if (!SearchPathTextBox.IsFocused || _isDropping)
            {
                if (_isDropping) AssistPopup.IsOpen = false;
                return;
            }

            string currentText = SearchPathTextBox.Text;

            if (string.IsNullOrWhiteSpace(currentText))
            {
                AssistPopup.IsOpen = false;
                return;
            }

            try
            {
                // The text is split into a folder to list (pathDir) and a name prefix (filter); an
                // empty filter lists the whole folder.
                string pathDir = "";
                string filter = "";

                // ドライブレター単独（"c"）の場合はルート候補を提示
                if (currentText.Length == 1 && char.IsLetter(currentText[0]))
                {
                    // Example: "c" gives pathDir "c:\" with no filter, so the drive root is
                    // listed.
                    pathDir = $"{currentText}:{Path.DirectorySeparatorChar}";
                    filter = "";
                }
                // ドライブレター＋区切り（"c:"）またはディレクトリ区切りで終わる
                else if (currentText.EndsWith(Path.DirectorySeparatorChar) || (currentText.Length == 2 && currentText.EndsWith(':')))
                {
                    // Examples: "c:" becomes "c:\", and "C:\Users\" is used as it is.
                    pathDir = currentText.EndsWith(':') ? currentText + Path.DirectorySeparatorChar : currentText;
                    filter = "";
                }
                // 区切りなしで既存のディレクトリを指している場合
                else if (Directory.Exists(currentText))
                {
                    // Example: "C:\Users" is an existing folder, so it becomes "C:\Users\" with no
                    // filter, and its contents are listed rather than siblings starting with
                    // "Users".
                    pathDir = currentText.EndsWith(Path.DirectorySeparatorChar) ? currentText : currentText + Path.DirectorySeparatorChar;
                    filter = "";
                }
                else
                {
                    // Otherwise the last segment is the prefix: "C:\Users\fo" gives pathDir
                    // "C:\Users" and filter "fo".
                    pathDir = Path.GetDirectoryName(currentText) ?? "";
                    filter = Path.GetFileName(currentText) ?? "";

                    // Path.GetDirectoryName が空を返す場合の補正
                    if (string.IsNullOrEmpty(pathDir) && currentText.Contains(':'))
                    {
                        // C:Folder と C:\Folder の違いなどを吸収
                        int lastSep = currentText.LastIndexOf(Path.DirectorySeparatorChar);
                        // With no separator in the text, pathDir stays empty and UpdateAssistList
                        // closes the popup.
                        if (lastSep >= 0)
                        {
                            pathDir = currentText.Substring(0, lastSep + 1);
                        }
                    }
                }

                UpdateAssistList(pathDir, filter);
            }
            catch
            {
                // Any exception from path parsing or directory listing, such as bad path
                // characters or denied access, closes the popup instead of propagating.
                AssistPopup.IsOpen = false;
            }
        }

        private void UpdateAssistList(string pathDir, string filter)
        {
            // Items are collected in a fixed order: the parent folder first, then subfolders, then
            // files. Each group is sorted by name with NaturalStringComparer.Default.
            var matchItems = new List<AssistItem>();

            // A missing or empty pathDir yields no items, which closes the popup below.
            if (!string.IsNullOrEmpty(pathDir) && Directory.Exists(pathDir))
            {
                // GetDirectories and GetFiles take "{filter}*" as the search pattern, so the
                // prefix is matched against the start of each name. Entries with the Hidden or
                // System attribute are dropped before sorting.
                var di = new DirectoryInfo(pathDir);

                // 親ディレクトリへの ".." 移動を提供（検索条件入力中は出さない；ドライブルートの"c:\"はDirectoryInfo.Parentがnullになるため除外）
                if (di.Parent != null && string.IsNullOrEmpty(filter))
                {
                    matchItems.Add(new AssistItem(di.Parent.FullName, MaterialDesignThemes.Wpf.PackIconKind.FolderOpenOutline));
                }

                // サブディレクトリ候補
                foreach (var subDi in di.GetDirectories($"{filter}*")
                    .Where(d => (d.Attributes & FileAttributes.Hidden) == 0 && (d.Attributes & FileAttributes.System) == 0)
                    .OrderBy(d => d.Name, NaturalStringComparer.Default))
                {
                    matchItems.Add(new AssistItem(subDi.FullName, MaterialDesignThemes.Wpf.PackIconKind.Folder));
                }

                // ファイル候補
                foreach (var file in di.GetFiles($"{filter}*")
                    .Where(f => (f.Attributes & FileAttributes.Hidden) == 0 && (f.Attributes & FileAttributes.System) == 0)
                    .OrderBy(f => f.Name, NaturalStringComparer.Default))
                {
                    matchItems.Add(new AssistItem(file.FullName, MaterialDesignThemes.Wpf.PackIconKind.File));
                }
            }

            // The 30-item cap is applied after grouping, so folders fill it first. With a parent
            // entry and 40 subfolders, the list shows the parent and the first 29 folders and no
            // files.
            if (matchItems.Count > 0)
            {
                // 最大30件に絞る（パフォーマンス配慮）
                AssistListBox.ItemsSource = matchItems.Take(30).ToList();
                if (IsVisible) AssistPopup.IsOpen = true; // ボール窓最小化時等の非表示時は Popup だけ開くと独立ウィンドウとして浮上するのを防ぐ
                // When a whole folder is listed, nothing is preselected (-1), so Tab and Escape in
                // the text box commit the typed path instead of replacing it. With a prefix, the
                // first match is preselected so that Tab completes it.
                int defaultIdx = -1;
                if (!string.IsNullOrEmpty(filter))
                {
                    defaultIdx = 0;
                    if (matchItems.Count > 1 && matchItems[0].Icon == MaterialDesignThemes.Wpf.PackIconKind.FolderOpenOutline)
                    {
                        defaultIdx = 1;
                    }
                }

                // IsSynchronizedWithCurrentItem="False" 設定済みなので直接セットしてよい
                AssistListBox.SelectedIndex = defaultIdx;
            }
            else
            {
                AssistPopup.IsOpen = false;
            }
        }

        private static void FocusItemInListBox(ListBox listBox, int index)
        {
            // An out-of-range index, which includes any index on an empty list, returns without
            // touching the selection.
            if (listBox.Items.Count <= index || index < 0) return;

            // UpdateLayout forces containers to be generated so ContainerFromIndex can find the
            // item. If it still returns null, only the selection changes and focus stays where it
            // was.
            listBox.UpdateLayout();
            listBox.SelectedIndex = index;

            if (listBox.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem listBoxItem)
            {
                listBoxItem.Focus();
            }
        }

        private void SearchPathTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key other than Escape, Enter and Tab, including arrows and Backspace, calls
            // ClearLastPreloadedPath before any other handling.
            if (e.Key != Key.Escape && e.Key != Key.Enter && e.Key != Key.Tab)
            {
                if (this.DataContext is MainViewModel vm)
                {
                    vm.ClearLastPreloadedPath();
                }
            }

            // ディレクトリ区切り（\ または /）まで戻る
            if (e.Key == Key.Back && SearchPathTextBox.SelectionLength == 0 && SearchPathTextBox.CaretIndex > 0)
            {
                // Backspace with no selection deletes back to the previous separator, one folder
                // level at a time. Example: "C:\Users\foo" with the caret at the end becomes
                // "C:\Users\"; a second press gives "C:\"; a third press finds no earlier
                // separator and clears everything before the caret.
                int caretIndex = SearchPathTextBox.CaretIndex;
                string text = SearchPathTextBox.Text;

                int i = caretIndex - 1;
                // 直前が区切り文字の場合、それを飛ばして検索開始（X:/X:\ などの連続処理用）
                if (text[i] == '\\' || text[i] == '/')
                {
                    i--;
                }

                // A lone separator at position 0 leaves i at -1, so the key falls through to the
                // normal one-character Backspace.
                if (i >= 0)
                {
                    int sepIdx = text.LastIndexOfAny(new char[] { '\\', '/' }, i);
                    if (sepIdx >= 0)
                    {
                        // 最後の区切り (sepIdx) の直後からキャレットまでを削除
                        SearchPathTextBox.Text = text.Remove(sepIdx + 1, caretIndex - sepIdx - 1);
                        SearchPathTextBox.CaretIndex = sepIdx + 1;
                    }
                    else
                    {
                        // 区切りがなければキャレットより前を全消し
                        SearchPathTextBox.Text = text.Substring(caretIndex);
                        SearchPathTextBox.CaretIndex = 0;
                    }

                    // Marking the key handled stops the text box from also deleting a character.
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Escape)
            {
                if (AssistPopup.IsOpen && AssistListBox.Items.Count > 0)
                {
                    if (AssistListBox.SelectedItem != null && AssistListBox.SelectedIndex >= 0)
                    {
                        ApplyAssist();
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        // アシストリストが開いているが選択されていない場合は閉じる
                        AssistPopup.IsOpen = false;
                        // お気に入りポップアップが開いていたらそれも閉じる
                        if (FavoriteToggle.IsChecked == true)
                        {
                            FavoriteToggle.IsChecked = false;
                        }
                        // Closing without a choice commits the typed text: the binding is pushed
                        // explicitly, preloading starts and focus moves to the cell filter box,
                        // the same steps as Tab in SearchPathTextBox_KeyDown.
                        this.SearchPathTextBox.Background = _creamBrush;
                        SearchPathTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        if (this.DataContext is MainViewModel vm)
                        {
                            vm.PreloadCacheAsync();
                        }
                        CellMatchFilterTextBox.Focus();
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    // With no list of items showing, Escape only closes the popup and is left
                    // unhandled, so other Escape handlers still receive it.
                    if (AssistPopup.IsOpen)
                    {
                        AssistPopup.IsOpen = false;
                    }
                    return;
                }
            }

            if (e.Key == Key.Down)
            {
                // 入力欄が空または空白のみの場合、お気に入りが存在すればお気に入りポップアップを開く
                if (string.IsNullOrWhiteSpace(SearchPathTextBox.Text))
                {
                    // Down on an empty or whitespace-only box prefers the favorites when the view
                    // model reports any; otherwise it falls through to the drive list.
                    if (this.DataContext is MainViewModel vm && vm.HasFavorites)
                    {
                        // お気に入りポップアップを開いてフォーカスを移す
                        FavoriteToggle.IsChecked = true;
                        Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            FocusItemInListBox(FavoriteListBox, 0);
                        }), DispatcherPriority.Input);
                        e.Handled = true;
                        return;
                    }
                }

                // アシストが開いていればリストへフォーカスを移す
                if (AssistPopup.IsOpen)
                {
                    // When the list is open, Down jumps into it at the first item instead of
                    // moving the caret.
                    FocusItemInListBox(AssistListBox, 0);
                    e.Handled = true;
                    return;
                }
                else
                {
                    // リストが閉じていても↓を押したら開く
                    if (string.IsNullOrWhiteSpace(SearchPathTextBox.Text))
                    {
                        // When the list is closed, an empty box shows the drives and other text is
                        // parsed as if it had just changed. Focus enters the list only if this
                        // actually opened it, and Down is consumed either way.
                        ShowDriveList();
                    }
                    else
                    {
                        TriggerAssistExplicitly();
                    }

                    if (AssistPopup.IsOpen)
                    {
                        FocusItemInListBox(AssistListBox, 0);
                    }
                    e.Handled = true;
                    return;
                }
            }

            // Enter ではアシストポップアップを閉じてキー処理を終える
            if (e.Key == Key.Enter)
            {
                // Enter closes the list without applying the highlighted suggestion, so the typed
                // text stays as it is.
                AssistPopup.IsOpen = false;
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Passes a null event argument; the handler reads only the text box, not the argument.
        /// </summary>
        private void TriggerAssistExplicitly()
        {
            // 手動起動時でも、テキスト変更時と同じ判定ロジックを通す
            SearchPathTextBox_TextChanged(SearchPathTextBox, null);
        }

        private void SearchPathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab arrives here because SearchPathTextBox_PreviewKeyDown leaves it unhandled.
            // Marking it handled replaces normal Tab navigation with the explicit focus moves
            // below.
            if (e.Key == Key.Tab)
            {
                e.Handled = true;

                if (AssistPopup.IsOpen && AssistListBox.Items.Count > 0)
                {
                    if (AssistListBox.SelectedItem != null && AssistListBox.SelectedIndex >= 0)
                    {
                        ApplyAssist();
                        return;
                    }
                    else
                    {
                        // A list with nothing selected is closed, and the typed text is committed
                        // as for a plain Tab.
                        AssistPopup.IsOpen = false;
                    }
                }

                if (FavoriteToggle.IsChecked == true)
                {
                    FavoriteToggle.IsChecked = false;
                }
                this.SearchPathTextBox.Background = _creamBrush;
                // The binding is pushed before PreloadCacheAsync, so the view model holds the
                // current text when preloading starts.
                SearchPathTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (this.DataContext is MainViewModel vm)
                {
                    vm.PreloadCacheAsync();
                }
                CellMatchFilterTextBox.Focus();
            }
        }

        private async void AssistListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the list but leaves focus where it is. Enter below also closes it and
            // returns focus to the path box without applying the highlighted item; only Tab
            // applies it.
            if (e.Key == Key.Escape)
            {
                AssistPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab)
            {
                ApplyAssist();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                AssistPopup.IsOpen = false;
                SearchPathTextBox.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up and Down are left unhandled so the ListBox moves its own selection.
                return;
            }

            if (IsTextEntryKey(e.Key))
            {
                // Typing while in the list sends focus back to the path box, with the caret at the
                // end and no selection, so further typing extends the path. The key itself is not
                // marked handled, and errors from the caret setup are swallowed.
                SearchPathTextBox.Focus();
                try
                {
                    SearchPathTextBox.SelectionLength = 0;
                    SearchPathTextBox.CaretIndex = SearchPathTextBox.Text?.Length ?? 0;
                }
                catch { }
            }
        }

        private static bool IsTextEntryKey(Key key)
        {
            // Letters, top-row and numpad digits, Backspace and the listed OEM and numpad symbol
            // keys count as text entry. Other keys such as Space, Shift or function keys do not.
            return key >= Key.A && key <= Key.Z ||
                   key >= Key.D0 && key <= Key.D9 ||
                   key >= Key.NumPad0 && key <= Key.NumPad9 ||
                   key == Key.Back ||
                   key == Key.OemPeriod ||
                   key == Key.OemQuestion ||
                   key == Key.OemBackslash ||
                   key == Key.OemMinus ||
                   key == Key.Divide ||
                   key == Key.Subtract ||
                   key == Key.Decimal;
        }

        private void AssistListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The clicks of a double-click have already selected the item under the mouse, so
            // ApplyAssist uses that item.
            ApplyAssist();
        }

        private void ApplyAssist()
        {
            // Does nothing unless an AssistItem is selected.
            if (AssistListBox.SelectedItem is AssistItem sel)
            {
                if (this.DataContext is MainViewModel vm)
                {
                    vm.ClearLastPreloadedPath();
                }

                // Text is set before the box takes focus, so if the list still holds focus,
                // TextChanged returns early and the chosen name alone does not reopen the list.
                SearchPathTextBox.Text = sel.Name;
                SearchPathTextBox.Focus();

                // キャレットを文末に移動
                SearchPathTextBox.CaretIndex = SearchPathTextBox.Text.Length;

                AssistPopup.IsOpen = false;

                // A file only fills the box and leaves the popup closed; a folder continues
                // browsing.
                if (Directory.Exists(sel.Name))
                {
                    // ディレクトリを選択した場合、末尾に区切り文字を付けて即座に配下のサジェストを更新し遷移を快適にする
                    if (!sel.Name.EndsWith(Path.DirectorySeparatorChar))
                    {
                        // Appending the separator raises TextChanged with the box focused, which
                        // lists the chosen folder's contents. TriggerAssistExplicitly then runs
                        // the same parsing again, which also covers names that already end in a
                        // separator, such as drive roots like "C:\".
                        SearchPathTextBox.Text += Path.DirectorySeparatorChar;
                        SearchPathTextBox.CaretIndex = SearchPathTextBox.Text.Length;
                    }
                    TriggerAssistExplicitly();
                }
            }
        }

        /// <summary>
        /// TextBoxにフォーカスが当たった時の処理です。初回を除き、入力欄が空ならドライブ候補を一覧表示します。
        /// </summary>
        private void SearchPathTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isInitialFocus)
            {
                _isInitialFocus = false;
                return;
            }

            if (this.DataContext is MainViewModel vm)
            {
                // Every later focus clears the last preloaded path.
                vm.ClearLastPreloadedPath();
            }

            // Esc で一時的にフォーカスが移った場合には一覧表示しない
            if (Keyboard.IsKeyDown(Key.Escape)) return;

            // テキストボックスが空（初期状態）ならドライブ一覧を表示する
            if (string.IsNullOrEmpty(SearchPathTextBox.Text))
            {
                // Only truly empty text shows the drives here, unlike the Down key, which also
                // treats whitespace-only text as empty.
                ShowDriveList();
            }
        }

        /// <summary>
        /// 使用可能なドライブの一覧をアシスト候補として表示する
        /// </summary>
        private void ShowDriveList()
        {
            try
            {
                // Only drives that report IsReady are listed, by their root names. The list is not
                // capped, and SelectedIndex is not set here.
                var drives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new AssistItem(d.Name, MaterialDesignThemes.Wpf.PackIconKind.HardDrive))
                    .ToList();

                if (drives.Count > 0)
                {
                    AssistListBox.ItemsSource = drives;
                    if (IsVisible) AssistPopup.IsOpen = true; // ボール窓最小化時等の非表示時は Popup だけ開くと独立ウィンドウとして浮上するのを防ぐ
                }
            }
            catch
            {
                // Errors while enumerating drives close the popup.
                AssistPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// グリッド外（UserControl 外を含む）のフォーカスアウトを検知してプリロードを実行
        /// </summary>
        private void SearchPathGrid_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The background is reset only when focus leaves the path box itself.
            if (e.OldFocus == SearchPathTextBox)
            {
                this.SearchPathTextBox.Background = _creamBrush;
            }

            // UI同期をわずかに待機するために Input 優先度で遅延評価する
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // The work is deferred at Input priority so the new focus target has settled. It
                // is then skipped while the view model is canceling, or while any visible window's
                // type is named MessageDialog.
                if (this.DataContext is MainViewModel vm && vm.IsCanceling) return;

                // MessageDialog が表示されている場合は無視する
                if (Application.Current.Windows.OfType<Window>().Any(w => w.GetType().Name == "MessageDialog" && w.IsVisible)) return;

                // The popups are separate visual trees outside the grid, so focus inside an open
                // suggestion or favorite popup must count as still being in the control.
                bool isAssistOpen = AssistPopup.IsOpen && AssistPopup.IsKeyboardFocusWithin;
                bool isFavoriteOpen = FavoritePopup.IsOpen && FavoritePopup.IsKeyboardFocusWithin;

                // Only a real departure closes the suggestions, commits the typed text through the
                // binding and starts PreloadCacheAsync.
                if (!SearchPathGrid.IsKeyboardFocusWithin && !isAssistOpen && !isFavoriteOpen)
                {
                    if (AssistPopup.IsOpen)
                    {
                        AssistPopup.IsOpen = false;
                    }
                    SearchPathTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    if (this.DataContext is MainViewModel vm2)
                    {
                        vm2.PreloadCacheAsync();
                    }
                }
            }), DispatcherPriority.Input);
        } // SearchPathGrid_LostKeyboardFocus
    } // class SearchPathView
} // namespace KensakuKun
