/*
 * Turns a TextBox into a numeric field through attached properties: setting IsNumeric to true
 * hooks typing, arrow-key, paste and focus handlers, and setting it back to false unhooks them.
 * Typed characters are limited to ASCII digits plus one leading minus when AllowNegative is set,
 * paste replaces the selection with filtered text, and the arrow keys chosen by SpinMode step the
 * value by one. On focus, commas are stripped; on leaving focus, the text is cleaned, clamped to
 * MaxValue, optionally comma-grouped and pushed to its binding source. The other properties are
 * read by the handlers on each event, so changing them needs no re-hooking.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace KensakuKun
{
    public static partial class NumericInputBehavior
    {
        /// <summary>
        /// Selects which arrow pair steps the value; the default, Standard, uses Up and Down.
        /// </summary>
        public static readonly DependencyProperty SpinModeProperty =
            DependencyProperty.RegisterAttached("SpinMode", typeof(SpinMode), typeof(NumericInputBehavior), new UIPropertyMetadata(SpinMode.Standard));

        public static SpinMode GetSpinMode(DependencyObject obj) => (SpinMode)obj.GetValue(SpinModeProperty);
        public static void SetSpinMode(DependencyObject obj, SpinMode value) => obj.SetValue(SpinModeProperty, value);

        /// <summary>
        /// Only this property has a change callback, and WPF runs it only when the value really
        /// changes, so handlers are attached once per false-to-true change.
        /// </summary>
        public static readonly DependencyProperty IsNumericProperty =
            DependencyProperty.RegisterAttached("IsNumeric", typeof(bool), typeof(NumericInputBehavior), new UIPropertyMetadata(false, OnIsNumericChanged));

        public static bool GetIsNumeric(DependencyObject obj) => (bool)obj.GetValue(IsNumericProperty);
        public static void SetIsNumeric(DependencyObject obj, bool value) => obj.SetValue(IsNumericProperty, value);

        public static readonly DependencyProperty AllowNegativeProperty =
            DependencyProperty.RegisterAttached("AllowNegative", typeof(bool), typeof(NumericInputBehavior), new UIPropertyMetadata(false));

        public static bool GetAllowNegative(DependencyObject obj) => (bool)obj.GetValue(AllowNegativeProperty);
        public static void SetAllowNegative(DependencyObject obj, bool value) => obj.SetValue(AllowNegativeProperty, value);

        /// <summary>
        /// An upper limit only, applied by arrow steps and on losing focus; the default of
        /// long.MaxValue leaves values unclamped, and AllowNegative is the only lower bound.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.RegisterAttached("MaxValue", typeof(long), typeof(NumericInputBehavior), new UIPropertyMetadata(long.MaxValue));

        public static long GetMaxValue(DependencyObject obj) => (long)obj.GetValue(MaxValueProperty);
        public static void SetMaxValue(DependencyObject obj, long value) => obj.SetValue(MaxValueProperty, value);

        /// <summary>
        /// Formats with invariant N0 grouping, so 1234567 is shown as 1,234,567.
        /// </summary>
        public static readonly DependencyProperty UseCommaFormatProperty =
            DependencyProperty.RegisterAttached("UseCommaFormat", typeof(bool), typeof(NumericInputBehavior), new UIPropertyMetadata(false));

        public static bool GetUseCommaFormat(DependencyObject obj) => (bool)obj.GetValue(UseCommaFormatProperty);
        public static void SetUseCommaFormat(DependencyObject obj, bool value) => obj.SetValue(UseCommaFormatProperty, value);

        /// <summary>
        /// Requires one or more ASCII digits, so empty input text fails as well.
        /// </summary>
        [GeneratedRegex("^[0-9]+$")]
        private static partial Regex NumberOnlyRegex();

        private static void OnIsNumericChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Targets other than a TextBox are ignored.
            if (d is TextBox tb)
            {
                if ((bool)e.NewValue)
                {
                    // IMEを無効化して半角の数字入力に限定する
                    InputMethod.SetIsInputMethodEnabled(tb, false);
                    
                    // Paste arrives as a command rather than text input, so it needs the separate
                    // preview-executed handler.
                    tb.PreviewTextInput += Tb_PreviewTextInput;
                    tb.PreviewKeyDown += Tb_PreviewKeyDown;
                    CommandManager.AddPreviewExecutedHandler(tb, Tb_PreviewExecuted);
                    tb.GotFocus += Tb_GotFocus;
                    tb.LostFocus += Tb_LostFocus;
                }
                else
                {
                    tb.PreviewTextInput -= Tb_PreviewTextInput;
                    tb.PreviewKeyDown -= Tb_PreviewKeyDown;
                    CommandManager.RemovePreviewExecutedHandler(tb, Tb_PreviewExecuted);
                    tb.GotFocus -= Tb_GotFocus;
                    tb.LostFocus -= Tb_LostFocus;
                }
            }
        }

        private static void Tb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // 特例：マイナス符号を許可しており、入力が「-」かつ先頭に置かれ、かつ既に「-」が存在しない場合のみ許可する
            if (GetAllowNegative(tb) && e.Text == "-" && tb.CaretIndex == 0 && !tb.Text.Contains('-'))
            {
                return; // 入力を許可して終了
            }

            // Input is blocked whole, so a composed string containing any non-digit is rejected
            // entirely.
            if (!NumberOnlyRegex().IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        private static void Tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;

            SpinMode mode = GetSpinMode(tb);
            int diff = 0;

            // Keys the current mode does not map leave diff at 0 and pass through, so Left and
            // Right still move the caret in Standard mode.
            if (mode == SpinMode.Standard)
            {
                if (e.Key == Key.Up) diff = 1;
                else if (e.Key == Key.Down) diff = -1;
            }
            else if (mode == SpinMode.Horizontal)
            {
                if (e.Key == Key.Right) diff = 1;
                else if (e.Key == Key.Left) diff = -1;
            }
            else if (mode == SpinMode.VerticalInverted)
            {
                if (e.Key == Key.Down) diff = 1;
                else if (e.Key == Key.Up) diff = -1;
            }
            
            if (diff != 0)
            {
                // コンマを除去して数値を取得
                string cleanText = tb.Text.Replace(",", "");
                // An empty field or a lone minus counts as 0, so Up on an empty box gives 1.
                if (string.IsNullOrEmpty(cleanText) || cleanText == "-")
                {
                    cleanText = "0";
                }

                // Text that still fails to parse, for example a number beyond the long range,
                // stays unchanged, but the key is still consumed below.
                if (long.TryParse(cleanText, out long val))
                {
                    // At either end of the long range the step is skipped, so the value stays there
                    // instead of wrapping.
                    if (diff > 0 ? val < long.MaxValue : val > long.MinValue) val += diff;

                    long maxVal = GetMaxValue(tb);
                    if (val > maxVal) val = maxVal;
                    // MaxValue is applied first, then negatives become 0 when AllowNegative is
                    // off; for example "1,234" with Up and comma format gives "1,235".
                    if (!GetAllowNegative(tb) && val < 0) val = 0;

                    tb.Text = GetUseCommaFormat(tb) ? val.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : val.ToString();
                    // Moving the caret to the end makes the next typed digit append.
                    tb.CaretIndex = tb.Text.Length;
                    
                    // Bindingを更新するためのトリガー
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }

                // A mapped arrow key is always consumed, so it never moves the caret or focus.
                e.Handled = true;
            }
        }

        private static void Tb_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only Paste is intercepted; commands such as Copy and Cut run normally.
            if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true; // 標準のペーストを抑止して全文置換する仕組みにする
                // Handled is already set, so a clipboard without text makes paste do nothing.
                if (Clipboard.ContainsText())
                {
                    var tb = sender as TextBox;
                    if (tb == null) return;

                    bool allowNegative = GetAllowNegative(tb);
                    string clipboardText = Clipboard.GetText();
                    
                    // マイナス符号を許可する場合は数字に加えて「-」も残す。フィルタリング時には全文を処理するため位置関係は緩和
                    string rawFiltered = new string(clipboardText.Where(c => char.IsDigit(c) || (allowNegative && c == '-')).ToArray());
                    // When nothing survives the filter, the field is left untouched.
                    if (string.IsNullOrEmpty(rawFiltered)) return;

                    string currentText = tb.Text;
                    // The filtered text replaces the selection, then at most one leading minus is
                    // kept: text "12", caret at 2, clipboard "-3" with negatives allowed gives
                    // "12-3", prefix '1', rest "23", result "123".
                    string prospectiveText = currentText.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, rawFiltered);

                    char prefix = prospectiveText.Length > 0 ? prospectiveText[0] : '\0';
                    string rest = prospectiveText.Length > 1 ? prospectiveText.Substring(1).Replace("-", "") : "";
                    
                    prospectiveText = (prefix == '-' && allowNegative ? "-" : (char.IsDigit(prefix) ? prefix.ToString() : "")) + rest;

                    // A MaxLength of 0 means no limit; otherwise the excess is cut from the end,
                    // and range clamping and comma formatting wait for LostFocus.
                    if (tb.MaxLength > 0 && prospectiveText.Length > tb.MaxLength)
                    {
                        prospectiveText = prospectiveText.Substring(0, tb.MaxLength);
                    }

                    tb.Text = prospectiveText;
                    tb.CaretIndex = tb.Text.Length;
                }
            }
        }

        private static void Tb_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // 入力値の編集時はコンマを除去しておくことで数字の判定やカーソル不具合を防ぐ対策
                tb.Text = tb.Text.Replace(",", "");
                // Selecting everything lets fresh typing replace the whole value.
                tb.SelectAll();
            }
        }

        private static void Tb_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string text = tb.Text;
                char prefix = text.Length > 0 ? text[0] : '\0';
                // Keeps a leading minus when allowed or a leading digit, then only digits;
                // "-0,12a" with negatives allowed becomes "-012", which parses as -12.
                string rest = text.Length > 1 ? new string(text.Substring(1).Where(char.IsDigit).ToArray()) : "";
                
                // A disallowed minus is dropped rather than clamped, so "-5" becomes 5.
                text = (prefix == '-' && GetAllowNegative(tb) ? "-" : (char.IsDigit(prefix) ? prefix.ToString() : "")) + rest;

                if (string.IsNullOrEmpty(text) || text == "-")
                {
                    text = "0";
                }

                // Text too long for a long fails to parse and stays as it is, with no binding
                // update.
                if (long.TryParse(text, out long val))
                {
                    long maxVal = GetMaxValue(tb);
                    // Only the upper limit is applied here; allowed negatives pass unchanged.
                    if (val > maxVal) val = maxVal;
                    
                    if (GetUseCommaFormat(tb))
                    {
                        // The invariant culture always groups with a comma, which GotFocus strips.
                        tb.Text = val.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        tb.Text = val.ToString();
                    }
                    
                    // Bindingを更新するためのトリガー
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }
            }
        }
    }
}
