/*
 * Shows a borderless dialog that presents either the license agreement (startup mode) or the
 * version information, depending on the constructor flag. The constructor fills in the version
 * text and the license badge, then calls SetupDynamicUI. SetupDynamicUI loads an embedded text
 * resource, wraps it into fixed-width lines with CustomWrapText, adds it as a read-only text box,
 * and sets which buttons and checkbox are visible. Every button and key handler ends in
 * CloseWithDelayAsync, passing true to accept or close and false to decline.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KensakuKun
{
    /// <summary>
    /// バージョン情報およびセットアップ時の使用許諾契約書を表示するダイアログ。
    /// </summary>
    public partial class VersionDialog : DialogWindowBase
    {
        /// <summary>
        /// Kept after construction so HeaderCloseButton_Click can tell the two modes apart;
        /// OnPreviewKeyDown instead checks EulaButtonPanel visibility.
        /// </summary>
        private readonly bool _isStartup;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public VersionDialog(bool isStartup = false)
        {
            _isStartup = isStartup;
            InitializeComponent();
            WindowThemeHelper.ApplyTitleBarColor(this);

            Title = isStartup ? "けんさくくん - セットアップ (ソフトウェア使用許諾契約書)" : "バージョン情報";

            // Prefers the file version attribute and falls back to the assembly version; if both
            // are missing, the text shows "Version 1.0.0".
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                          ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            VersionText.Text = $"Version {version ?? "1.0.0"}";

            // The badge colour comes from a byte triple in the license info and is turned into an
            // opaque brush.
            var liceInfo = LicenseHelper.GetDisplayInfo(null);
            LicenseBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(
                    liceInfo.BadgeColorRgb.Item1,
                    liceInfo.BadgeColorRgb.Item2,
                    liceInfo.BadgeColorRgb.Item3));

            LicenseText.Text = liceInfo.BadgeText;

            SetupDynamicUI(isStartup);

            MouseLeftButtonDown += (s, e) =>
            {
                // DragMove requires the left button to be held, so the drag only starts while the
                // press is still active.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    DragMove();
            };

            // Initial focus also decides what Enter does in EULA mode, because OnPreviewKeyDown
            // declines only when the decline button has focus.
            Loaded += (s, e) =>
            {
                // 起動時は「同意する」ボタンにフォーカスを当てる
                if (isStartup)
                {
                    YesButton.Focus();
                }
                else // バージョン情報の場合は閉じるボタンにフォーカスを当てる
                {
                    OkButton.Focus();
                }
            };
        }

        /// <summary>
        /// 内容を検知して動的にUIを構成する。
        /// </summary>
        /// <param name="isStartup">起動時表示か</param>
        private void SetupDynamicUI(bool isStartup)
        {
            // 起動時は eula.txt、それ以外は about.txt を埋め込みリソースから読み込む
            string[] resourceFileNames = isStartup ? new[] { "eula.txt" } : new[] { "about.txt" };
            // This fallback text stays in place when the resource is missing or any exception
            // occurs while opening or reading it.
            string aboutText = "ファイルが見つかりません: " + resourceFileNames[0];
            foreach (var fileName in resourceFileNames)
            {
                try
                {
                    var resourceInfo = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/MyResources/Embedded/{fileName}", UriKind.Absolute));
                    if (resourceInfo != null)
                    {
                        using var reader = new System.IO.StreamReader(resourceInfo.Stream);
                        var rawText = reader.ReadToEnd();
                        
                        // Wraps to 56 width units, where ASCII counts as 1 and any other character
                        // as 2, so a line holds about 28 full-width characters.
                        aboutText = CustomWrapText(rawText, 56);
                        
                        break;
                    }
                }
                catch { /* 無視してフォールバック */ }
            }

            // The text already contains line breaks; Wrap still applies if the box is narrower
            // than the pre-wrapped lines, and vertical scrolling is turned off.
            var textBox = new System.Windows.Controls.TextBox
            {
                Text = aboutText,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 0, 10),
                FontSize = 13
            };
            DynamicContentPanel.Children.Add(textBox);

            // An expired trial locks the checkbox on and writes true to the config at once, so the
            // dialog keeps appearing at startup whatever was stored before.
            if (LicenseHelper.IsTrialExpired(null))
            {
                StartupCheckBox.IsChecked = true;
                StartupCheckBox.IsEnabled = false;
                StartupCheckBox.Content = "試用期間が終了したため、起動時に必ず表示されます";
                // データのずれ防止のため、無効化されている場合は強制的に設定に true を保存する
                ConfigLoader.System.ShowVersionOnStartup = true;
                ConfigLoader.SaveConfig();
            }
            else
            {
                // IsChecked is set before the handlers are attached, so loading the stored value
                // does not trigger a save.
                StartupCheckBox.IsChecked = ConfigLoader.System.ShowVersionOnStartup;
                StartupCheckBox.Checked += (_, _) => 
                { 
                    ConfigLoader.System.ShowVersionOnStartup = true; 
                    ConfigLoader.SaveConfig(); 
                };

                StartupCheckBox.Unchecked += (_, _) => 
                { 
                    ConfigLoader.System.ShowVersionOnStartup = false; 
                    ConfigLoader.SaveConfig(); 
                };
            }

            // In startup mode the accept/decline panel replaces the OK button; OnPreviewKeyDown
            // uses the panel's visibility to tell the two modes apart.
            if (isStartup)
            {
                StartupCheckBox.Visibility = System.Windows.Visibility.Visible;
                OkButton.Visibility = System.Windows.Visibility.Collapsed;
                EulaButtonPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                StartupCheckBox.Visibility = System.Windows.Visibility.Collapsed;
                OkButton.Content = "閉じる";
            }
        }

        /// <summary>
        /// Enter / Esc キーでダイアログを閉じる。
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Base handling runs first; if it already handled the key, this dialog leaves it
            // alone.
            base.OnPreviewKeyDown(e);
            if (e.Handled) return;

            if (e.Key == Key.Escape)
            {
                if (!_isClosing)
                {
                    if (EulaButtonPanel.Visibility == Visibility.Visible)
                    {
                        // EULA の場合 Esc で「いいえ(非同意)」として閉じる
                        NoButton_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        // バージョン情報用 ダイアログから閉じる方。
                        OkButton_Click(this, new RoutedEventArgs());
                    }
                }
                // The key is marked handled even while a close is already under way, so repeated
                // presses are swallowed.
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Enter)
            {
                if (!_isClosing)
                {
                    // 起動時の場合 Enter で「同意する」として完了する
                    if (EulaButtonPanel.Visibility == Visibility.Visible)
                    {
                        // In EULA mode, Enter declines only when the decline button holds keyboard
                        // focus; any other focus accepts.
                        if (NoButton.IsKeyboardFocused)
                            NoButton_Click(this, new RoutedEventArgs());
                        else
                            YesButton_Click(this, new RoutedEventArgs());
                    }
                    else // バージョン情報用 ダイアログから閉じる方。
                    {
                        OkButton_Click(this, new RoutedEventArgs());
                    }
                }
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Breaks each source line into chunks of at most targetBytes width units (ASCII counts 1,
        /// anything else 2). It follows Japanese line-break rules and keeps ASCII words and
        /// katakana runs together. Continuation chunks get a hanging indent of spaces as wide as
        /// the line's leading marker. Blank and whitespace-only lines are copied unchanged.
        /// </summary>
        private string CustomWrapText(string rawText, int targetBytes)
        {
            // CRLF is normalised first, so splitting on LF doesn't leave a stray CR at the end of
            // each line.
            var lines = rawText.Replace("\r\n", "\n").Split('\n');
            var sb = new System.Text.StringBuilder();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    sb.AppendLine(line);
                    continue;
                }

                string indent = "";
                // Regex: List/numbered/all indents
                var match = ParagraphIndentRegex().Match(line);
                // The indent width uses the same 1/2 rule, for example "(1) " gives 4 spaces and
                // "・" gives 2, so continuation lines line up under the text after the marker.
                if (match.Success)
                {
                    int w = 0;
                    foreach (char c in match.Value)
                        w += (c == '\u30FB' || c > 127) ? 2 : 1;

                    indent = new string(' ', w);
                }

                int length = line.Length;
                int startIndex = 0;
                bool isFirstLine = true;

                while (startIndex < length)
                {
                    // The first chunk keeps the line's own marker and later chunks get the spaces;
                    // maxWidth shrinks by the indent, for example 56 - 4 = 52 after "(1) ".
                    string currentIndent = isFirstLine ? "" : indent;

                    int currentWidth = 0;
                    foreach(char c in currentIndent)
                        currentWidth += (c <= 127) ? 1 : 2;
                        
                    int maxWidth = targetBytes - currentWidth;

                    int width = 0;
                    int breakIdx = -1;
                    int i;
                    for (i = startIndex; i < length; i++)
                    {
                        char c = line[i];
                        int charWidth = (c <= 127) ? 1 : 2;

                        // breakIdx holds the latest allowed break before character i; startIndex
                        // itself is never a candidate, so each chunk keeps at least one character.
                        if (i > startIndex)
                        {
                            char pc = line[i - 1]; // prev
                            char nc = c;  // next

                            bool break_ok = true;

                            // Prohibit break after opening brackets
                            if ("（［｛「『【〈《〔＜([{<￥＄＃№\\$#".Contains(pc)) break_ok = false;

                            // Prohibit break before closing brackets / commas / periods
                            if ("、。，．・：；？！ヽヾゝゞ々ー〜）］｝」』】〉》〕＞)]}>ぁぃぅぇぉっゃゅょゎァィゥェォヵヶッャュョヮ".Contains(nc)) break_ok = false;

                            // Prohibit break inside katakana words
                            bool isCjkPc = (pc >= '\u30A0' && pc <= '\u30FF');
                            bool isCjkNc = (nc >= '\u30A0' && nc <= '\u30FF');
                            if (isCjkPc && isCjkNc) break_ok = false;

                            // Prohibit break inside ASCII words and numbers
                            bool isAsciiPc = char.IsLetterOrDigit(pc) && pc <= 127;
                            bool isAsciiNc = char.IsLetterOrDigit(nc) && nc <= 127;
                            if (isAsciiPc && isAsciiNc) break_ok = false;

                            // Prohibit break before japanese periods (。), so lines don't start with period
                            if (i + 1 < length && line[i + 1] == '。') break_ok = false;

                            if (break_ok) breakIdx = i;
                        }

                        // On overflow, the last allowed break is used; otherwise the chunk is cut
                        // at i. Math.Max ensures progress: if not even the first character fits
                        // (maxWidth ≤ 0 from a wide indent), one character is taken per chunk.
                        // Example: 28 full-width characters fill 56 units, the 29th overflows, and
                        // breakIdx equals i if breaking before it is allowed.
                        if (width + charWidth > maxWidth)
                        {
                            if (breakIdx > startIndex)
                            {
                                // Found valid semantic break
                            }
                            else
                            {
                                breakIdx = Math.Max(startIndex + 1, i); // Emergency break
                            }
                            break;
                        }
                        width += charWidth;
                    }

                    // The loop reached the end without overflowing, so the rest of the line fits
                    // and becomes the last chunk.
                    if (i >= length) breakIdx = length;

                    // Trailing spaces here and leading spaces of the next chunk are dropped, so a
                    // break at a space leaves it on neither line.
                    string subStr = line.Substring(startIndex, breakIdx - startIndex).TrimEnd();
                    sb.AppendLine(currentIndent + subStr);

                    // Trim leading spaces of next chunk
                    startIndex = breakIdx;
                    while (startIndex < length && line[startIndex] == ' ')
                    {
                        startIndex++;
                    }
                    isFirstLine = false;
                }
            }
            // Removes the line break after the last chunk.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The close and accept buttons both close with true.
        /// </summary>
        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            await CloseWithDelayAsync(true);
        }

        private async void YesButton_Click(object sender, RoutedEventArgs e)
        {
            await CloseWithDelayAsync(true);
        }

        private async void NoButton_Click(object sender, RoutedEventArgs e)
        {
            // Declining closes with false.
            await CloseWithDelayAsync(false);
        }

        private async void HeaderCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The header close button counts as declining in startup mode and as a normal close
            // for version information.
            await CloseWithDelayAsync(!_isStartup);
        }

        /// <summary>
        /// Matches optional whitespace followed by "(n) ", "n. ", "第n条" up to the next whitespace,
        /// "・" or "※", or else plain leading whitespace; the match width sets the hanging indent.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^(\\s*(\\(\\d+\\)\\s|\\d+\\.\\s|第\\d+条.*?\\s|[・※])|\\s+)")]
        private static partial System.Text.RegularExpressions.Regex ParagraphIndentRegex();
    }
}
