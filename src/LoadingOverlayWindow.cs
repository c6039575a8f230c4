/*
 * Shows a borderless, transparent window that covers the application's main window with a spinning
 * three-square animation, a bold status line, a sub-line bound to the main window's data context,
 * and an optional cancel button. Callers construct it, call ShowOverlay to size, own and display
 * it, may call UpdateProgressText while work runs, and finish with CloseOverlay, which fades it
 * out and then closes it. ShowOverlay and CloseOverlay bracket the window with
 * WindowThemeHelper.NotifyDialogState true and false. The cancel button and the Esc key both go
 * through ExecuteCancel, which lets the supplied callback run at most once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace KensakuKun
{
    public class LoadingOverlayWindow : Window
    {
        private readonly TextBlock _textBlock;
        /// <summary>
        /// Callback run by ExecuteCancel; when it is null no cancel button is built and Esc cancels
        /// nothing.
        /// </summary>
        private readonly Action? _onCancel;
        /// <summary>
        /// These two exist only when a callback was passed, which is why ExecuteCancel checks them
        /// for null together with _onCancel.
        /// </summary>
        private readonly Border? _cancelBorder;
        private readonly TextBlock? _cancelText;
        /// <summary>
        /// Set by the first cancel and cleared nowhere in the class, so later clicks and Esc
        /// presses are ignored for the window's lifetime.
        /// </summary>
        private bool _isCanceling = false;

        public LoadingOverlayWindow(Action? onCancel = null)
        {
            _onCancel = onCancel;
            WindowStyle = WindowStyle.None;
            // WPF accepts a transparent window only when WindowStyle is None, so these two
            // settings must stay together.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = false;
            ShowInTaskbar = false;
            // Manual sizing lets the Width and Height assigned in ShowOverlay and on owner moves
            // take effect instead of being recomputed from the content.
            SizeToContent = SizeToContent.Manual;
            // The window must be focusable for the Focus call in Loaded to succeed, and that focus
            // is what routes Esc to the PreviewKeyDown handler.
            Focusable = true;

            var rootPanel = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // RenderTransformOrigin 0.5,0.5 makes the whole canvas spin about its middle point
            // (50,50).
            var canvas = new Canvas
            {
                Width = 100, Height = 100,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            var spinnerRotate = new RotateTransform();
            canvas.RenderTransform = spinnerRotate;

            Color[] colors = new[] {
                Color.FromRgb(100, 181, 246),
                Color.FromRgb(255, 235, 59),
                Color.FromRgb(129, 199, 132)
            };
            for (int i = 0; i < 3; i++)
            {
                var rect = new Rectangle
                {
                    Width = 30, Height = 30,
                    Fill = new SolidColorBrush(colors[i]),
                    RadiusX = 8, RadiusY = 8,
                    Opacity = 0.85
                };
                // Each square spans (35,10) to (65,40), so the rotation centre (15,40) in its own
                // coordinates is the canvas point (50,50); turning the three by 0, 120 and 240
                // degrees spaces them evenly around that centre.
                Canvas.SetLeft(rect, 35);
                Canvas.SetTop(rect, 10);
                var tg = new TransformGroup();
                var rot = new RotateTransform(i * 120, 15, 40);
                // Scaling about (15,15) before the rotation makes each square pulse around its own
                // middle, not around the canvas centre.
                var scale = new ScaleTransform(1, 1, 15, 15);
                tg.Children.Add(scale);
                tg.Children.Add(rot);
                rect.RenderTransform = tg;
                // The scale runs from 0.4 to 1.3 in 0.8 s and back, a 1.6 s cycle, and BeginTime
                // values of 0, 0.26 and 0.52 s stagger the three pulses; one animation drives both
                // axes so each square keeps its shape.
                var dblAnim = new DoubleAnimation(0.4, 1.3, new Duration(TimeSpan.FromSeconds(0.8)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(i * 0.26)
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, dblAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, dblAnim);
                canvas.Children.Add(rect);
            }
            // The whole canvas turns once every 4 s on top of the individual pulses.
            var spinAnim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(4)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            spinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spinAnim);

            _textBlock = new TextBlock
            {
                Text = "処理中...",
                Foreground = Brushes.White,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(20, 30, 20, 0)
            };
            
            var subTextBlock = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(20, 8, 20, 0)
            };
            
            // The binding is made only when the main window already has a DataContext, and that
            // object is captured as Source, so a DataContext set or replaced later is not
            // followed; otherwise the sub-line stays empty.
            if (System.Windows.Application.Current.MainWindow?.DataContext != null)
            {
                subTextBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("OverlaySubText") { Source = System.Windows.Application.Current.MainWindow.DataContext, Mode = System.Windows.Data.BindingMode.OneWay });
            }

            panel.Children.Add(canvas);
            panel.Children.Add(_textBlock);
            panel.Children.Add(subTextBlock);

            // Without a callback the layout holds no cancel button at all.
            if (onCancel != null)
            {
                _cancelBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(40, 244, 67, 54)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(255, 138, 101)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(24, 6, 24, 6),
                    Margin = new Thickness(0, 20, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                
                _cancelText = new TextBlock
                {
                    Text = "キャンセル",
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 138, 101)),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                
                _cancelBorder.Child = _cancelText;
                
                // Hover raises the background alpha from 40 to 80 and leaving restores it; the
                // IsEnabled checks stop both handlers from overwriting the grey look ExecuteCancel
                // applies.
                _cancelBorder.MouseEnter += (s, e) => {
                    if (_cancelBorder.IsEnabled)
                    {
                        _cancelBorder.Background = new SolidColorBrush(Color.FromArgb(80, 244, 67, 54));
                    }
                };
                _cancelBorder.MouseLeave += (s, e) => {
                    if (_cancelBorder.IsEnabled)
                    {
                        _cancelBorder.Background = new SolidColorBrush(Color.FromArgb(40, 244, 67, 54));
                    }
                };
                // Clicks go straight to ExecuteCancel, whose guard absorbs repeats.
                _cancelBorder.MouseLeftButtonDown += (s, e) => {
                    ExecuteCancel();
                };
                
                panel.Children.Add(_cancelBorder);
            }

            rootPanel.Children.Add(panel);

            Content = rootPanel;

            // ネストされたモーダルオーバーレイの操作通過不可対応
            Loaded += (s, e) =>
            {
                this.Focus();
            };

            this.PreviewKeyDown += (s, e) =>
            {
                // Handled is set for every Esc, so Esc is swallowed even when ExecuteCancel
                // returns early because no callback exists or a cancel is already running.
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    // キャンセル可能な状況（_onCancel != null かつ キャンセル中でない）のEscは、キャンセルと解釈する
                    ExecuteCancel();

                    e.Handled = true; // Esc キーを食って UI の他部分への伝播を抑止する
                }
            };
        }

        private void ExecuteCancel()
        {
            // Returns when a cancel has already started or when the window was built without a
            // callback and button.
            if (_isCanceling || _onCancel == null || _cancelBorder == null || _cancelText == null) return;

            // The flag is set and the button is greyed and disabled before the callback runs, so
            // anything the callback triggers already finds the guard closed.
            _isCanceling = true;
            _cancelText.Text = "停止中...";
            _cancelText.Foreground = System.Windows.Media.Brushes.Gray;
            _cancelBorder.BorderBrush = System.Windows.Media.Brushes.Gray;
            _cancelBorder.Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)); // Light gray transparent
            _cancelBorder.Cursor = System.Windows.Input.Cursors.Arrow;
            _cancelBorder.IsEnabled = false;
            
            _onCancel?.Invoke();
        }

        /// <summary>
        /// Replaces only the main status line; as a WPF element it has to be called on the window's
        /// UI thread.
        /// </summary>
        public void UpdateProgressText(string text)
        {
            _textBlock.Text = text;
        }

        public void ShowOverlay()
        {
            // Paired with the NotifyDialogState(false) call that runs when the fade in
            // CloseOverlay completes.
            WindowThemeHelper.NotifyDialogState(true);
            var mw = System.Windows.Application.Current.MainWindow;
            // Covers the main window's current bounds, using ActualWidth and ActualHeight, when it
            // is visible; otherwise a 600x400 window is centred on the screen.
            if (mw != null && mw.IsVisible)
            {
                Left = mw.Left;
                Top = mw.Top;
                Width = mw.ActualWidth;
                Height = mw.ActualHeight;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Width = 600;
                Height = 400;
            }

            // The owner is the active window other than this one, falling back to the main window;
            // when those differ, the first bounds still come from the main window and the owner's
            // first move or resize snaps the overlay onto the owner.
            var ownerWin = System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows).FirstOrDefault(w => w.IsActive && w != this) ?? System.Windows.Application.Current.MainWindow;

            if (ownerWin != null && ownerWin != this)
            {
                // As an owned window the overlay stays above its owner and closes when the owner
                // closes.
                this.Owner = ownerWin;
                
                // オーナーの移動とサイズ変更に追随する
                ownerWin.LocationChanged += OwnerWin_LayoutChanged;
                ownerWin.SizeChanged += OwnerWin_LayoutChanged;
                
                // Unsubscribing on Closed stops the owner's events from keeping this closed window
                // referenced and resizing it.
                this.Closed += (s, e) =>
                {
                    ownerWin.LocationChanged -= OwnerWin_LayoutChanged;
                    ownerWin.SizeChanged -= OwnerWin_LayoutChanged;
                };
            }

            // Show is modeless and returns at once, so the caller keeps running and can update the
            // text.
            Show();
        }
        
        /// <summary>
        /// Copies the owner's position and actual size after every move or resize so the overlay
        /// keeps covering it exactly.
        /// </summary>
        private void OwnerWin_LayoutChanged(object? sender, EventArgs e)
        {
            var ownerWin = sender as Window;
            if (ownerWin != null)
            {
                this.Left = ownerWin.Left;
                this.Top = ownerWin.Top;
                this.Width = ownerWin.ActualWidth;
                this.Height = ownerWin.ActualHeight;
            }
        }

        public void CloseOverlay()
        {
            // With only a To value the fade starts from the current opacity and reaches 0 in 0.2
            // s; the dialog state is cleared and the window closed only once the fade completes.
            var fadeOutAnim = new DoubleAnimation(0.0, new Duration(TimeSpan.FromSeconds(0.2)));
            fadeOutAnim.Completed += (s, e) =>
            {
                WindowThemeHelper.NotifyDialogState(false);
                Close();
            };
            BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);
        }
    }
}
