/*
 * Attached properties and static helpers for a WPF search-result window. One attached property
 * rebuilds a TextBlock's inlines from a string or a sequence of TextPart, highlighting the main
 * view model's last search filter and, in row-search mode, the row's own search keys. A companion
 * flag marks comment cells, which get a cyan highlight, or none when comments and shapes were left
 * out of the search. The walk-in animation builds a transform group on an icon, and the shake
 * animation finds that group's rotate and translate parts again, so shaking needs that group to be
 * there already. Also here: grid selection merging for deleting launch history, parent-walking
 * helpers over the visual and logical trees, and a key behavior that opens combo boxes and toggles
 * expanders on Enter or Space.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace KensakuKun
{
    public static class ResultWindowHelper
    {
        /// <summary>
        /// Any change rebuilds the target TextBlock's inlines; the value may be a string or an
        /// IEnumerable&lt;TextPart&gt;, and any other non-null type yields empty text.
        /// </summary>
        public static readonly DependencyProperty HighlightedTextPartsProperty =
            DependencyProperty.RegisterAttached("HighlightedTextParts", typeof(object), typeof(ResultWindowHelper), new PropertyMetadata(null, OnHighlightedTextPartsChanged));

        public static object GetHighlightedTextParts(DependencyObject obj)
        {
            return obj.GetValue(HighlightedTextPartsProperty);
        }

        public static void SetHighlightedTextParts(DependencyObject obj, object value)
        {
            obj.SetValue(HighlightedTextPartsProperty, value);
        }

        /// <summary>
        /// This flag has no change callback and is only read when HighlightedTextParts changes, so
        /// it must be set before that property for it to take effect.
        /// </summary>
        public static readonly DependencyProperty IsCommentTextBlockProperty =
            DependencyProperty.RegisterAttached("IsCommentTextBlock", typeof(bool), typeof(ResultWindowHelper), new PropertyMetadata(false));

        public static bool GetIsCommentTextBlock(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsCommentTextBlockProperty);
        }

        public static void SetIsCommentTextBlock(DependencyObject obj, bool value)
        {
            obj.SetValue(IsCommentTextBlockProperty, value);
        }

        private static void OnHighlightedTextPartsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock)
            {
                // Clearing comes first, so a null value leaves the block empty instead of showing
                // the previous runs.
                textBlock.Inlines.Clear();
                if (e.NewValue == null) return;

                // Both may be null, for example when the main window's DataContext is another
                // type; then no keywords are gathered and the formatting defaults further down
                // apply.
                var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
                var rowData = textBlock.DataContext as SearchResultItem;
                bool isComment = GetIsCommentTextBlock(textBlock);

                // A string is not an IEnumerable<TextPart>, so for string input parts stays null
                // and only the plain text reaches the rich-text builder.
                var parts = e.NewValue as IEnumerable<TextPart>;
                string text = "";
                if (e.NewValue is string strNewValue)
                {
                    text = strNewValue;
                }
                else if (parts != null)
                {
                    // The parts are joined without a separator, so parts "ab" and "cd" give
                    // "abcd".
                    text = string.Join("", parts.Select(p => p.Text));
                }
                
                bool skipHighlight = false;
                // Comment cells keep their text but get no highlight when the last search excluded
                // comments and shapes.
                if (isComment && mainVm != null && !mainVm.IncludeCommentAndShape)
                {
                    skipHighlight = true;
                }

                List<string> highlightKeywords = new List<string>();
                if (mainVm != null && !skipHighlight)
                {
                    // The filter is split on any line-break style and empty lines are dropped, so
                    // "foo\r\n\r\nbar" gives the keywords "foo" and "bar".
                    highlightKeywords = mainVm.LastSearchedCellMatchFilter.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (mainVm.IsRowSearchMode && rowData != null && !string.IsNullOrEmpty(rowData.SearchKey))
                    {
                        // Keys are split only on a comma followed by a space, so "A, B" gives two
                        // keys while "A,B" stays one; a key already in the list is not added
                        // twice.
                        var keys = rowData.SearchKey.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var k in keys)
                        {
                            if (!highlightKeywords.Contains(k))
                            {
                                highlightKeywords.Add(k);
                            }
                        }
                    }
                }
                
                // Yellow is the default, replaced by cyan wherever yellow would be hard to see.
                Brush highlightBg = Brushes.Yellow;
                if (isComment)
                {
                    highlightBg = Brushes.Cyan;
                }
                else if (rowData != null)
                {
                    if (rowData.CellForegroundBrush is System.Windows.Media.SolidColorBrush baseSolid)
                    {
                        var c = baseSolid.Color;
                        // Perceived luminance on a 0–255 scale. Pure yellow (255,255,0) gives
                        // 76.245 + 149.685 = 225.93, above 200, so the highlight turns cyan.
                        // (210,210,0) gives only 186.06, but the R and G test still catches it.
                        double lum = (c.R * 299.0 + c.G * 587.0 + c.B * 114.0) / 1000.0;
                        if (lum > 200 || (c.R > 200 && c.G > 200)) // Yellow
                        {
                            highlightBg = Brushes.Cyan;
                        }
                    }
                    else if (rowData.IsForegroundAuto)
                    {
                        // The background is only checked when the text colour is automatic. Navy
                        // (0,0,128) gives a luminance of 14.592, below 128, so the highlight is
                        // cyan.
                        if (rowData.CellBackgroundBrush is System.Windows.Media.SolidColorBrush bgSolid)
                        {
                            double lum = (bgSolid.Color.R * 299.0 + bgSolid.Color.G * 587.0 + bgSolid.Color.B * 114.0) / 1000.0;
                            if (lum < 128) // Dark background (Blue, Red, Black)
                            {
                                highlightBg = Brushes.Cyan;
                            }
                        }
                    }
                }

                // Comment cells always use black, automatic text, and a block without row data is
                // treated as automatic black. Without a view model the character option falls back
                // to ZHNoCheck and matching is not exact.
                foreach (var p in Util.BuildRichTextParts(
                    text,
                    parts,
                    highlightKeywords,
                    mainVm?.CharAttribute ?? CharOption3.ZHNoCheck,
                    mainVm?.CellMatchExact ?? false,
                    highlightBg,
                    isComment ? Brushes.Black : (rowData?.CellForegroundBrush ?? Brushes.Black),
                    isComment || (rowData?.IsForegroundAuto ?? true),
                    rowData?.IsBold ?? false,
                    rowData?.IsItalic ?? false,
                    rowData?.HasStrikethrough ?? false,
                    rowData?.HasUnderline ?? false))
                {
                    // Empty parts are skipped, so no zero-length Run is added.
                    if (!string.IsNullOrEmpty(p.Text))
                    {
                        var run = new Run(p.Text)
                        {
                            Background = p.Background,
                            Foreground = p.Foreground,
                            FontWeight = p.FontWeight,
                            FontStyle = p.FontStyle
                        };
                        // Decorations are only assigned when present, so the run otherwise keeps
                        // its default.
                        if (p.TextDecorations != null)
                        {
                            run.TextDecorations = p.TextDecorations;
                        }
                        textBlock.Inlines.Add(run);
                    }
                }
            }
        }

        /// <summary>
        /// Each call replaces the icon's RenderTransform with a new group of scale, skew, rotate
        /// and translate. The slide, the bounces and the rotation all end at 3.5 seconds.
        /// </summary>
        public static void PlayWalkInAnimation(UIElement icon)
        {
            // Prepare the transform group
            var tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform());
            tg.Children.Add(new SkewTransform());
            var rotTransform = new RotateTransform();
            var transTransform = new TranslateTransform();
            tg.Children.Add(rotTransform);
            tg.Children.Add(transTransform);
            
            // A centred origin makes the rotation pivot on the middle of the icon, not its
            // top-left corner.
            icon.RenderTransform = tg;
            icon.RenderTransformOrigin = new Point(0.5, 0.5);

            // Enter: slide and bounce from left
            DoubleAnimation txAnim = new DoubleAnimation 
            { 
                From = -600, To = 0, 
                Duration = new Duration(TimeSpan.FromSeconds(3.5)), 
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } 
            };
            // Each bounce rises for 0.35 s and auto-reverses, taking 0.7 s. Five repeats give 3.5
            // s, the same length as the horizontal slide.
            DoubleAnimation tyAnim = new DoubleAnimation
            {
                From = 0, To = -30, // Vertical bounce
                Duration = new Duration(TimeSpan.FromSeconds(0.35)),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
            };
            
            // Rotation keyframes: -15 deg -> 15 deg -> -10 deg -> 0 deg
            DoubleAnimationUsingKeyFrames rotAnim = new DoubleAnimationUsingKeyFrames();
            // The first key frame starts from the angle's base value of 0, so the icon tilts from
            // 0 to -15 degrees over the first second.
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(-15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.0)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.0)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.8)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.5)), new SineEase { EasingMode = EasingMode.EaseOut }));

            // The animations run on the transform objects themselves, which PlayShakeAnimation
            // later finds by type inside the same group.
            transTransform.BeginAnimation(TranslateTransform.XProperty, txAnim);
            transTransform.BeginAnimation(TranslateTransform.YProperty, tyAnim);
            rotTransform.BeginAnimation(RotateTransform.AngleProperty, rotAnim);
        }

        public static void PlayShakeAnimation(UIElement icon)
        {
            // Without a TransformGroup, as set up by PlayWalkInAnimation, the call does nothing;
            // the first rotate and first translate in the group are used.
            if (!(icon.RenderTransform is TransformGroup tg)) return;
            var rotTransform = tg.Children.OfType<RotateTransform>().FirstOrDefault();
            var transTransform = tg.Children.OfType<TranslateTransform>().FirstOrDefault();

            if (rotTransform != null && transTransform != null)
            {
                DoubleAnimationUsingKeyFrames shakeAnim = new DoubleAnimationUsingKeyFrames();
                // 7 keyframes, 40ms apart = 280ms total
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-15, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(15, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240))));
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280))));

                // The key frame values are horizontal offsets in pixels, taking the place of any
                // running slide. Passing null for Y and the angle removes those animations, so
                // they go back to their base values, normally 0.
                transTransform.BeginAnimation(TranslateTransform.XProperty, shakeAnim);
                transTransform.BeginAnimation(TranslateTransform.YProperty, null); // Stop bounce
                rotTransform.BeginAnimation(RotateTransform.AngleProperty, null); // Stop rotation
            }
        }

        public static List<SearchResultItem> GetSelectedItems(DataGrid resultGrid)
        {
            // Rows selected whole come first, then rows that own any selected cell. OfType drops
            // the nulls left by the cast, and Distinct drops a row found both ways.
            var selectedRows = resultGrid.SelectedItems.OfType<SearchResultItem>().ToList();
            var selectedFromCells = resultGrid.SelectedCells.Select(c => c.Item as SearchResultItem).OfType<SearchResultItem>().Distinct().ToList();
            return selectedRows.Concat(selectedFromCells).Distinct().ToList();
        }

        /// <summary>
        /// Only Delete is handled. A single item is cleared at once, while more than one needs a
        /// Yes in the confirmation dialog. An empty selection or a declined dialog leaves the key
        /// unhandled.
        /// </summary>
        public static void HandleDeleteKey(KeyEventArgs e, DataGrid resultGrid, MainViewModel vm)
        {
            if (e.Key == Key.Delete)
            {
                var targetItems = GetSelectedItems(resultGrid);
                if (targetItems.Count == 0) return;

                if (targetItems.Count > 1 && MessageDialog.Show(Window.GetWindow(resultGrid), "選択した行の履歴をクリアしますか？", "クリア", MessageDialog.MessageType.YesNo, true) != MessageBoxResult.Yes) return;

                foreach (var item in targetItems)
                {
                    // History is removed under the filter's current display mode, once per item.
                    ExcelOpener.RemoveLaunchHistory(vm.Filter.DisplayFilterMode, item);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// The start element is tested first, then each parent in turn; null comes back when the
        /// root is passed without a match, despite the non-nullable return type.
        /// </summary>
        public static T GetParentSafe<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T result) return result;
                child = GetParentStep(child);
            }
            return null;
        }

        /// <summary>
        /// One step up: VisualTreeHelper only for Visual or 3D objects, the logical tree for
        /// anything else, such as a Run in a cell's text.
        /// </summary>
        public static DependencyObject? GetParentStep(DependencyObject child)
        {
            return child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }
    }

    public static class DropDownBehavior
    {
        /// <summary>
        /// Setting true subscribes the key handler and setting false removes it. The callback runs
        /// only when the value actually changes, so repeated true values do not subscribe twice.
        /// Elements other than ComboBox and Expander are ignored.
        /// </summary>
        public static readonly DependencyProperty OpenOnEnterOrSpaceProperty =
            DependencyProperty.RegisterAttached(
                "OpenOnEnterOrSpace",
                typeof(bool),
                typeof(DropDownBehavior),
                new PropertyMetadata(false, OnOpenOnEnterOrSpaceChanged));

        public static bool GetOpenOnEnterOrSpace(DependencyObject obj)
        {
            return (bool)obj.GetValue(OpenOnEnterOrSpaceProperty);
        }

        public static void SetOpenOnEnterOrSpace(DependencyObject obj, bool value)
        {
            obj.SetValue(OpenOnEnterOrSpaceProperty, value);
        }

        private static void OnOpenOnEnterOrSpaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ComboBox comboBox)
            {
                if ((bool)e.NewValue)
                {
                    comboBox.PreviewKeyDown += ComboBox_PreviewKeyDown;
                }
                else
                {
                    comboBox.PreviewKeyDown -= ComboBox_PreviewKeyDown;
                }
            }
            else if (d is Expander expander)
            {
                if ((bool)e.NewValue)
                {
                    expander.PreviewKeyDown += Expander_PreviewKeyDown;
                }
                else
                {
                    expander.PreviewKeyDown -= Expander_PreviewKeyDown;
                }
            }
        }

        private static void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // While an IME is active, keys arrive as ImeProcessed; the real key is taken from
                // ImeProcessedKey so that Enter and Space still work with Japanese input switched
                // on.
                var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
                if (!comboBox.IsDropDownOpen)
                {
                    // When closed, Enter or Space opens the list and is marked handled, so the key
                    // does not also do its usual action.
                    if (key == Key.Return || key == Key.Space)
                    {
                        comboBox.IsDropDownOpen = true;
                        e.Handled = true;
                    }
                }
                else
                {
                    // If already open, Space acts as Enter
                    if (key == Key.Space)
                    {
                        // When open, Space is swapped for a synthetic Return KeyDown raised on the
                        // combo box, so it commits the current item as Enter would. It is raised
                        // as KeyDown, not PreviewKeyDown, so this handler does not see it again.
                        var downArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Return)
                        {
                            RoutedEvent = Keyboard.KeyDownEvent
                        };
                        e.Handled = true;
                        comboBox.RaiseEvent(downArgs);
                    }
                }
            }
        }

        private static void Expander_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is Expander expander)
            {
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    // Only toggle if keyboard focus is within the expander
                    if (expander.IsKeyboardFocusWithin)
                    {
                        // Marking the key handled stops it from going any further once the
                        // expander has toggled.
                        expander.IsExpanded = !expander.IsExpanded;
                        e.Handled = true;
                    }
                }
            }
        }
    }

    public static class VisualTreeUtils
    {
        /// <summary>
        /// Depth-first, in child order, with the parent itself never tested; the first match found
        /// on the way down is returned, so a nearer match in a later sibling loses to a deeper one
        /// in an earlier branch.
        /// </summary>
        public static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                    return typedChild;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        public static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // The start element itself is never tested. Non-visuals such as a Run step up
            // through the logical tree, as in GetParentSafe.
            DependencyObject? parent = ResultWindowHelper.GetParentStep(child!);

            // The climb ends when the root's parent is null, giving null when no ancestor matches.
            if (parent == null) return null;
            if (parent is T result) return result;

            return FindParent<T>(parent);
        }
    }
}
