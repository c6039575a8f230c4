/*
 * Code-behind for a search view that tidies multi-line text boxes and lets the expander header be
 * driven by keyboard, mouse and focus. When the auto toggle button is checked, a header click
 * moves focus into the expander, and MainExpander_IsKeyboardFocusWithinChanged then expands or
 * collapses it to follow keyboard focus.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KensakuKun.Views
{
    /// <summary>
    /// セル検索・ファイル横断検索のView
    /// </summary>
    public partial class ExSearchView : UserControl
    {
        /// <summary>ExSearchView クラスの新しいインスタンスを初期化する。</summary>
        public ExSearchView()
        {
            InitializeComponent();
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // フォーカスロック実装の code behind 内でのオブジェクト記憶は不要。
        }

        /// <summary>LostFocus 時に空行を自動除去する。</summary>
        private void TextBox_RemoveEmptyLines_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && !string.IsNullOrEmpty(textBox.Text))
            {
                // Splits on CRLF, CR and LF, drops empty and whitespace-only lines, and rejoins
                // with CRLF, so "a\n\n b" becomes "a\r\n b". Line endings are normalised too, so
                // plain-LF text is rewritten even without blank lines.
                var lines = textBox.Text.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
                var nonEmptyLines = lines.Where(line => !string.IsNullOrWhiteSpace(line));
                var result = string.Join("\r\n", nonEmptyLines);

                // The text is assigned only when it changed, and the caret moves to the end
                // because its old position may no longer be valid.
                if (textBox.Text != result)
                {
                    textBox.Text = result;
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
        }

        private void ExpanderHeader_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Space toggle the expander from the keyboard and are marked handled.
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                MainExpander.IsExpanded = !MainExpander.IsExpanded;
                e.Handled = true;
            }
        }

        private void ExpanderHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // クリックされた要素が再適用ボタンやトグルボタンなどのコントロールであればフォーカスを奪わない
            if (e.OriginalSource is DependencyObject source)
            {
                // Walks up the visual tree from the clicked element; a click inside any button
                // leaves both focus and the event alone.
                for (var current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
                {
                    if (current is System.Windows.Controls.Primitives.ButtonBase) return;
                }
            }

            // それ以外の空白部分やテーマラベルのクリック時はフォーカスを移して伸張をトリガ
            if (sender is UIElement element)
            {
                if (!element.IsKeyboardFocusWithin)
                {
                    element.Focus();
                }

                if (AutoToggleBtn != null && AutoToggleBtn.IsChecked == true)
                {
                    e.Handled = true; // フォーカスの流れでイベントが伝播するのは不利なので抑止
                }
            }
        }

        private void MainExpander_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (AutoToggleBtn != null && AutoToggleBtn.IsChecked == true)
            {
                if (e.NewValue is bool isFocused)
                {
                    // With the auto toggle on, the expander's open state mirrors whether keyboard
                    // focus is inside it.
                    MainExpander.IsExpanded = isFocused;
                }
            }
        }
    }
}
