/*
 * Edits and registers a license key in a modal dialog. While a valid key is already stored, a mask
 * covers the box and shows only the key's last five characters, and the clear button removes the
 * mask so a new key can be typed. Typed characters are filtered before entry, pastes are reduced
 * to letters and digits, and each text change regroups the input into upper-case blocks of five
 * joined by hyphens, up to 20 characters. Register validates and saves the key, and Escape and
 * Enter drive the cancel and register handlers.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace KensakuKun
{
    public partial class LicenseDialog : DialogWindowBase
    {
        // 文字列整形時の再帰的なフォーマット（TextChanged イベント）を防止するためのフラグ
        private bool _isFormatting = false;

        /// <summary>
        /// Escape and Enter are marked handled even while closing, so neither key reaches the text
        /// box or a focused button once the dialog has begun to close.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled) return;

            if (e.Key == Key.Escape)
            {
                // すでに閉じる処理中であれば何もしない
                if (!_isClosing)
                {
                    CancelBtn_Click(this, new RoutedEventArgs());
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // すでに閉じる処理中であれば何もしない
                if (!_isClosing)
                {
                    RegisterBtn_Click(this, new RoutedEventArgs());
                }
                e.Handled = true;
            }
        }

        // 初期表示時に登録済みだったライセンスキー（ハイフン除去・大文字化済み）を保持する
        private string _originalKey = "";

        public LicenseDialog()
        {
            InitializeComponent();
            WindowThemeHelper.ApplyTitleBarColor(this);

            // ドラッグ可能領域であることを視覚的に示す
            this.Cursor = System.Windows.Input.Cursors.Hand;

            // ウィンドウドラッグ処理用
            this.MouseLeftButtonDown += (s, e) => this.DragMove();

            // キーボード編集補助ロジック（入力文字制限やペースト制御）
            LicenseKeyBox.PreviewTextInput += LicenseKeyBox_PreviewTextInput;
            // Paste runs as a command rather than as text input, so it skips PreviewTextInput and
            // has to be caught here before the text box performs it.
            CommandManager.AddPreviewExecutedHandler(LicenseKeyBox, LicenseKeyBox_PreviewExecuted);

            // ライセンスキーが登録済みの場合のセキュリティ対応
            string currentKey = ConfigLoader.System.LicenseKey ?? "";
            // The mask is built from an upper-cased copy with hyphens removed, so its last five
            // characters are the key's final block whatever case or grouping was stored.
            if (LicenseManager.ValidateKey(currentKey))
            {
                // 内部IDとして保持（純粋なアルファベット+数字の20文字）
                _originalKey = currentKey.Replace("-", "").ToUpperInvariant();

                if (_originalKey.Length >= 20)
                {
                    // 末尾5文字のみを表示し、残りはマスクする
                    MaskText.Text = $"●●●●●-●●●●●-●●●●●-{_originalKey.Substring(_originalKey.Length - 5)}";
                    MaskOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        // ライセンス解除（クリア）ボタンのクリック時の処理
        private void ClearLicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            // 内部保持用の記録をクリアし、マスク表示を解除
            _originalKey = "";
            // The overlay's visibility is the registered flag that RegisterBtn_Click reads, so
            // collapsing it moves registration onto the validate-and-save path.
            MaskOverlay.Visibility = Visibility.Collapsed;

            // 空の状態にしてフォーカスを移し、すぐに入力可能にする
            LicenseKeyBox.Text = "";
            LicenseKeyBox.Focus();
        }

        // 入力時のキーボード制限（英数字とハイフン以外をブロック）
        private void LicenseKeyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 許可する文字（英数字とハイフンのみ）
            if (!e.Text.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                // Handled input is dropped, but any Unicode letter or digit passes, including
                // full-width and non-Latin ones.
                e.Handled = true;
            }
        }

        // ペースト制御（PreviewTextInput を経由しないため、直接フィルタリングが必要）
        private void LicenseKeyBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                // Marking the command handled stops the default paste, so clipboard spaces and
                // symbols never reach the box; a clipboard with no letters or digits then changes
                // nothing.
                e.Handled = true; // 標準のペーストをキャンセル
                if (Clipboard.ContainsText())
                {
                    // クリップボードから有効な英数字のみを抽出して大文字化
                    string pasteText = new string(Clipboard.GetText().Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                    if (string.IsNullOrEmpty(pasteText)) return;

                    // 現在のキャレット位置にペースト対象の英数字を挿入し、TextChanged 側で整形をトリガーする
                    string newText = LicenseKeyBox.Text.Remove(LicenseKeyBox.SelectionStart, LicenseKeyBox.SelectionLength)
                                                       .Insert(LicenseKeyBox.SelectionStart, pasteText);
                    // Setting Text raises TextChanged synchronously, so the text is regrouped and
                    // cut to 20 characters before the next line moves the caret to the end.
                    LicenseKeyBox.Text = newText;
                    LicenseKeyBox.CaretIndex = LicenseKeyBox.Text.Length;
                }
            }
        }

        // 文字列変更時のリアルタイム整形処理
        private void LicenseKeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Writing Text below raises TextChanged again inside this call, and the flag makes
            // that nested call return at once.
            if (_isFormatting) return;

            string currentText = LicenseKeyBox.Text;
            int currentCaret = LicenseKeyBox.CaretIndex;

            // ハイフン挿入後もカーソル位置を保てるよう、カーソルより前にある英数字（全角・半角を問わない）の数を算出
            int rawEnCaretIndex = currentText.Substring(0, currentCaret).Count(c => char.IsLetterOrDigit(c));

            // 有効な英数字（大文字化済み）のみを抽出
            string validEn = new string(currentText.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

            // 最大20文字で切り捨て
            if (validEn.Length > 20) validEn = validEn.Substring(0, 20);

            StringBuilder sb = new StringBuilder();
            int formattedCaret = 0;
            bool caretSet = false;

            // Example: typing F after ABCDE gives ABCDEF with six letters before the caret. The
            // loop inserts a hyphen before index 5 and never reaches index 6, so the caret falls
            // to the end and the result is ABCDE-F with the caret at 7.
            for (int i = 0; i < validEn.Length; i++)
            {
                // A hyphen goes before every fifth character and never at the start or end. If the
                // caret's character starts a block, the caret lands after the hyphen: with five
                // letters before it, the caret ends at 6.
                if (i > 0 && i % 5 == 0)
                {
                    sb.Append('-');
                    if (i == rawEnCaretIndex && !caretSet) formattedCaret = sb.Length;
                }
                if (i == rawEnCaretIndex && !caretSet)
                {
                    formattedCaret = sb.Length;
                    caretSet = true;
                }
                sb.Append(validEn[i]);
            }
            
            // 末尾にカーソルがある場合
            if (!caretSet) formattedCaret = sb.Length;

            string newText = sb.ToString();

            // 変更があれば書き込み
            if (currentText != newText)
            {
                _isFormatting = true;
                LicenseKeyBox.Text = newText;
                LicenseKeyBox.CaretIndex = formattedCaret;
                _isFormatting = false;
            }

            // 文字数カウンタの更新
            CharCountBlock.Text = $"{validEn.Length} / 20";
        }

        // ハイフンをスキップするためのキー入力制御（Backspace、Delete）
        private void LicenseKeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 文字列選択中は抑制しない
            if (LicenseKeyBox.SelectionLength > 0) return;

            int pos = LicenseKeyBox.CaretIndex;
            string text = LicenseKeyBox.Text;

            // Only the caret moves and the event stays unhandled, so the default key action then
            // removes the character beyond the hyphen: Backspace at ABCDE-|F deletes E. Deleting
            // the hyphen itself would be undone at once by regrouping.
            if (e.Key == Key.Back && pos > 0 && text[pos - 1] == '-')
            {
                // Backspace押下時に直前がハイフンなら、カーソルをハイフンの手前へ移動する
                LicenseKeyBox.CaretIndex = pos - 1;
            }
            else if (e.Key == Key.Delete && pos < text.Length && text[pos] == '-')
            {
                // Delete押下時に直後がハイフンなら、カーソルをハイフンの後ろへ移動する
                LicenseKeyBox.CaretIndex = pos + 1;
            }
        }

        // 登録ボタンのクリック時の処理
        private async void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            // After the clear button the mask is collapsed, so the typed key is checked instead of
            // the stored one.
            bool isAlreadyRegistered = MaskOverlay.Visibility == Visibility.Visible;

            // 既に登録済みの状態で「登録する」が押された場合は、ただダイアログを閉じるのみ
            if (isAlreadyRegistered)
            {
                if (_isClosing) return;
                // MessageDialog.Show is modal, so this dialog starts closing only after the
                // message is dismissed.
                MessageDialog.Show(this, "現在のライセンスは有効です。\n引き続き製品版としてご利用いただけます", "確認", MessageDialog.MessageType.Ok, false);
                await CloseWithDelayAsync(true);
                return;
            }

            string key = LicenseKeyBox.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageDialog.Show(this, "ライセンスキーを入力してください", "入力エラー", MessageDialog.MessageType.Ok, true);
                return;
            }

            if (LicenseManager.ValidateKey(key))
            {
                // The trimmed text is stored as typed, with its hyphens. The main window's view
                // model saves it when present; otherwise the configuration is saved directly.
                ConfigLoader.System.LicenseKey = key;
                if (Application.Current.MainWindow?.DataContext is MainViewModel vm)
                {
                    vm.SyncConfigAndSave();
                }
                else
                {
                    ConfigLoader.SaveConfig();
                }

                MessageDialog.Show(this, "ライセンスの登録が完了しました。\n製品版としてご利用いただけます", "登録完了", MessageDialog.MessageType.Ok, false);
                await CloseWithDelayAsync(true);
            }
            else
            {
                // An invalid key leaves the dialog open with the input unchanged.
                MessageDialog.Show(this, "ライセンスキーが正しくありません。\n入力内容をご確認ください", "認証エラー", MessageDialog.MessageType.Ok, true);
            }
        }

        // キャンセルボタンのクリック時の処理
        private async void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            await CloseWithDelayAsync(false);
        }
    }
}
