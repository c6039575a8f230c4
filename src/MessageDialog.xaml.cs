/*
 * Shows a modal message box with one of four button layouts and an optional error style, and
 * reports through Result the choice that closed it. Each button, the close button and the Escape
 * and Enter keys set Result before closing, and Escape and the close button pick the most negative
 * visible choice. While the dialog is open it also closes itself with Cancel when the main
 * window's view model ends a search or preload or starts canceling. Show picks an owner and runs
 * the dialog through DialogHelper, which keeps it in front by reactivating it whenever another
 * window of the application is activated or clicked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace KensakuKun
{
    public partial class MessageDialog : DialogWindowBase
    {
        /// <summary>
        /// Cancel stays the result when the dialog closes without a button choosing another value,
        /// including the automatic close.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;
        private readonly bool _isErrorDialog;

        private readonly LinearGradientBrush _errorColor = new LinearGradientBrush(
            Color.FromRgb(198, 40, 40),
            Color.FromRgb(255, 82, 82),
            new Point(0, 0.5),
            new Point(1, 0.5));

        private readonly SolidColorBrush _normalColor = new SolidColorBrush(Color.FromRgb(200, 230, 201));
        private readonly SolidColorBrush _deactivatedColor = new SolidColorBrush(Color.FromRgb(207, 216, 220));

        // ボタンの表示パターンを定義する列挙型
        public enum MessageType
        {
            YesNo,         // [はい][いいえ] (確認・曖昧な質問)
            Ok,            // [OK] (通知・回答可能な質問)
            YesNoCancel,   // [はい][いいえ][キャンセル] (確認・曖昧な質問)
            YesCancel,     // [はい][キャンセル] (選択・明確な質問)
        }

        // メッセージタイプ指定対応版のコンストラクタ
        public MessageDialog(string message, string title = "確認", MessageType type = MessageType.YesNo, bool isError = false)
        {
            InitializeComponent();
            WindowThemeHelper.ApplyTitleBarColor(this);

            // 明示的にTopmostをオフにしておく
            this.Topmost = false;

            TitleBlock.Text = title;
            MessageBlock.Text = message;
            _isErrorDialog = isError;

            if (isError)
            {
                HeaderBorder.Background = _errorColor;
                MessageIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.AlertCircle;
                MessageIcon.Foreground = _errorColor;
            }

            // タイプに応じたデフォルトアイコンとボタン表示の設定
            if (type == MessageType.YesNo || type == MessageType.YesNoCancel || type == MessageType.YesCancel)
            {
                // YesNo shows Yes and No, YesNoCancel shows all three, YesCancel shows Yes and
                // Cancel, and Ok shows only OK. An error dialog keeps the alert icon for every
                // type.
                YesButton.Visibility = Visibility.Visible;
                NoButton.Visibility = (type == MessageType.YesNo || type == MessageType.YesNoCancel) ? Visibility.Visible : Visibility.Collapsed;
                CancelButton.Visibility = (type == MessageType.YesNoCancel || type == MessageType.YesCancel) ? Visibility.Visible : Visibility.Collapsed;
                OkButton.Visibility = Visibility.Collapsed;

                if (!isError)
                {
                    MessageIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.QuestionCircle;
                }
            }
            else // MessageType.Ok
            {
                YesButton.Visibility = Visibility.Collapsed;
                NoButton.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Collapsed;
                OkButton.Visibility = Visibility.Visible;

                if (!isError)
                {
                    MessageIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Information;
                }
            }

            // Initial keyboard focus goes to Yes or OK, which makes that button the Enter default
            // in OnPreviewKeyDown.
            this.Loaded += (s, e) => {
                if (type == MessageType.YesNo || type == MessageType.YesNoCancel || type == MessageType.YesCancel)
                    System.Windows.Input.Keyboard.Focus(YesButton);
                else
                    System.Windows.Input.Keyboard.Focus(OkButton);
            };

            // 検索・事前読み込みが終了したら自動でこのダイアログも閉じる監視ロジック
            SetupAutoClose();
        }

        /// <summary>
        /// Yes and OK pass true to CloseWithDelayAsync, and No and Cancel pass false. Result is
        /// always set before the close begins.
        /// </summary>
        private async void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            await CloseWithDelayAsync(true);
        }

        private async void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            await CloseWithDelayAsync(false);
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            await CloseWithDelayAsync(false);
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            await CloseWithDelayAsync(true);
        }

        private async void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancel wins whenever a Cancel button exists, No is chosen for YesNo, and OK
            // otherwise. Escape follows the same order.
            if (CancelButton.Visibility == Visibility.Visible)
                Result = MessageBoxResult.Cancel;
            else if (YesButton.Visibility == Visibility.Visible)
                Result = MessageBoxResult.No;
            else
                Result = MessageBoxResult.OK;

            await CloseWithDelayAsync(false);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled) return;

            if (e.Key == Key.Escape)
            {
                // すでに閉じる処理中であれば何もしない
                if (!_isClosing)
                {
                    if (CancelButton.Visibility == Visibility.Visible)
                    {
                        CancelButton_Click(this, new RoutedEventArgs());
                    }
                    else if (YesButton.Visibility == Visibility.Visible)
                    {
                        NoButton_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        OkButton_Click(this, new RoutedEventArgs());
                    }
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // すでに閉じる処理中であれば何もしない
                if (!_isClosing)
                {
                    // With a Yes button, Enter runs Cancel or No if that button has keyboard
                    // focus, and runs Yes otherwise, including when focus is elsewhere.
                    if (YesButton.Visibility == Visibility.Visible)
                    {
                        // 現在フォーカスがあるボタンが実行される（Yesがデフォルト）
                        if (CancelButton.IsKeyboardFocused) CancelButton_Click(this, new RoutedEventArgs());
                        else if (NoButton.IsKeyboardFocused) NoButton_Click(this, new RoutedEventArgs());
                        else YesButton_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        OkButton_Click(this, new RoutedEventArgs());
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// 検索や事前読み込みが終了した際、またはキャンセルが開始された際に
        /// 自動でこのダイアログを閉じるための監視ロジック
        /// </summary>
        private void SetupAutoClose()
        {
            // Without a MainViewModel behind the main window, no auto-close is set up and the
            // dialog waits for the user.
            if (Application.Current.MainWindow?.DataContext is MainViewModel vm)
            {
                System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => {
                    // The dialog closes when IsSearching or IsPreloading becomes false or
                    // IsCanceling becomes true, whatever was running when it opened.
                    if ((e.PropertyName == nameof(MainViewModel.IsSearching) && !vm.IsSearching) ||
                        (e.PropertyName == nameof(MainViewModel.IsPreloading) && !vm.IsPreloading) ||
                        (e.PropertyName == nameof(MainViewModel.IsCanceling) && vm.IsCanceling))
                    {
                        // UIスレッドで確実に処理（すでに閉じている場合は何もしない）
                        this.Dispatcher.Invoke(() => {
                            // Dispatcher.Invoke runs the close on the dialog's thread whichever
                            // thread raised the change, and blocks that thread until the close is
                            // done. The IsActive or IsVisible check skips a dialog that has
                            // already closed.
                            if (this.IsActive || this.IsVisible)
                            {
                                this.Result = MessageBoxResult.Cancel;
                                this.DialogResult = false;
                                this.Close();
                            }
                        });
                    }
                };

                vm.PropertyChanged += handler;
                // Unsubscribing on Closed stops the view model from holding a reference to a
                // closed dialog and notifying it.
                this.Closed += (s, e) => vm.PropertyChanged -= handler;
            }
        }

        public static MessageBoxResult Show(Window? owner, string message, string title = "確認", MessageType type = MessageType.YesNo, bool isError = false)
        {
            // ownerが指定されていない場合は、現在アクティブなウィンドウを優先
            if (owner == null)
            {
                // Without an owner, the first active window of the application is used, with
                // MainWindow as the fallback.
                owner = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
            }

            var dialog = new MessageDialog(message, title, type, isError) { Owner = owner };
            // ShowDialogWithBlock returns only after the dialog closes, so Result holds the final
            // choice here.
            DialogHelper.ShowDialogWithBlock(dialog);
            return dialog.Result;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }

    // ============================================
    // ダイアログモーダル排他制御用ヘルパー
    // ============================================
    public static class DialogHelper
    {
        public static bool? ShowDialogWithBlock(Window dialog)
        {
            // The dialog state is reported as true here and as false in the finally block, so the
            // two calls pair up even if ShowDialog throws.
            WindowThemeHelper.NotifyDialogState(true);
            // Runs when the application or one of the hooked windows is activated, and hands
            // activation back to the dialog while it is visible.
            void antiFocus(object? s, EventArgs e)
            {
                if (dialog.IsVisible && !dialog.IsActive)
                {
                    dialog.Activate();
                }
            }

            // Clicks on other windows are consumed while the dialog is visible. Briefly setting
            // Topmost lifts the dialog in front before activation, then returns it to normal
            // stacking.
            void antiMouse(object? s, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (dialog.IsVisible)
                {
                    if (!dialog.IsActive)
                    {
                        dialog.Topmost = true;
                        dialog.Activate();
                        dialog.Topmost = false;
                    }
                    e.Handled = true;
                }
            }

            Application.Current.Activated += antiFocus;
            // Only windows already open at this point are hooked, and the dialog itself is
            // skipped. An outer dialog that is already open gets hooked too, so it also defers to
            // this one.
            foreach (Window win in Application.Current.Windows)
            {
                if (win != dialog)
                {
                    win.Activated += antiFocus;
                    win.PreviewMouseDown += antiMouse;
                }
            }

            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                WindowThemeHelper.NotifyDialogState(false);
                Application.Current.Activated -= antiFocus;
                // Handlers are removed from every window open at the end. For a window opened
                // during the dialog, the removal finds no handler and changes nothing.
                foreach (Window win in Application.Current.Windows)
                {
                    if (win != dialog)
                    {
                        win.Activated -= antiFocus;
                        win.PreviewMouseDown -= antiMouse;
                    }
                }
            }
        }
    }

}
