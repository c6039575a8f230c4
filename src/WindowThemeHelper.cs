/*
 * Tints the title bars of registered WPF windows light green while any of them is active, and
 * restores the system default caption colour once none is. Windows join a shared static list
 * through ApplyTitleBarColor. Their activation events, and the application's own, trigger a
 * deferred check that recomputes the active flag and repaints every window only when that flag
 * changes. NotifyDialogState keeps a count of open dialogs, and each repaint also shows an overlay
 * on the main window and blocks its input while that count is above zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace KensakuKun
{
    public static class WindowThemeHelper
    {
        private const int DWMWA_CAPTION_COLOR = 35;
        /// <summary>
        /// Passing this value for the caption attribute asks DWM to use the system default colour
        /// instead of a custom one.
        /// </summary>
        private const int DWMWA_COLOR_DEFAULT = -1;

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Windows stay in this list until their own Closed event removes them.
        /// </summary>
        private static readonly List<Window> _managedWindows = new List<Window>();
        private static bool _isAppActive = true; // Start assuming app is active
        /// <summary>
        /// Opening and closing calls to NotifyDialogState must be paired so the count returns to
        /// zero.
        /// </summary>
        private static int _dialogCount = 0;
        private static bool _isEvaluating = false;

        static WindowThemeHelper()
        {
            // Application-level activation is hooked only if an Application object exists when the
            // class is first used.
            if (Application.Current != null)
            {
                // Global handlers for Application.Current itself
                Application.Current.Activated += (s, e) => EvaluateActiveState();
                Application.Current.Deactivated += (s, e) => EvaluateActiveState();
            }
        }

        public static void NotifyDialogState(bool isOpen)
        {
            if (isOpen) _dialogCount++;
            else _dialogCount--;
            
            UpdateAllWindows();
        }

        public static void ApplyTitleBarColor(Window window)
        {
            // This check keeps repeated calls for the same window from adding it twice or
            // subscribing its activation handlers again.
            if (!_managedWindows.Contains(window))
            {
                _managedWindows.Add(window);
                
                window.Closed += (s, e) => {
                    _managedWindows.Remove(window);
                };

                window.Activated += (s, e) => EvaluateActiveState();
                window.Deactivated += (s, e) => EvaluateActiveState();
            }

            // The window handle exists only after SourceInitialized, so the colour is applied
            // then.
            window.SourceInitialized += (s, e) => UpdateWindowColor(window);
        }

        private static void EvaluateActiveState()
        {
            // Evaluate asynchronously because Windows sends Deactivated before Activated
            // We also use a re-entrancy lock in case Deactivated fires multiple times.
            if (_isEvaluating) return;
            _isEvaluating = true;

            // Background priority runs the check after the pending activation messages. A
            // Deactivated followed by another managed window's Activated therefore sees the new
            // active window.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                _isEvaluating = false;
                bool isAnyActive = false;

                foreach (var win in _managedWindows)
                {
                    if (win.IsActive)
                    {
                        isAnyActive = true;
                        break;
                    }
                }

                // Repaints only when the flag changes. Moving focus between two managed windows
                // leaves isAnyActive true and does nothing.
                if (_isAppActive != isAnyActive)
                {
                    _isAppActive = isAnyActive;
                    UpdateAllWindows();
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private static void UpdateWindowColor(Window window)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;

                // Windows 10 无法（或极难）恢复原生浅色标题栏。
                // 为保证“识别栏绿色”的核心功能，直接在 Windows 10 下跳过此项设置，避免引发标题栏变黑等严重故障。
                if (Environment.OSVersion.Version.Build < 22000) return;

                var greenColor = System.Windows.Media.Color.FromRgb(0xC8, 0xE6, 0xC9);
                // COLORREF puts red in the low byte: 0xC8 | 0xE6<<8 | 0xC9<<16 = 0x00C9E6C8. The
                // inactive case sends -1 instead.
                int color = _isAppActive ? greenColor.R | (greenColor.G << 8) | (greenColor.B << 16) : DWMWA_COLOR_DEFAULT;
                
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
            }
            catch
            {
                // Ignore older Windows/unsupported environments
            }
        }

        private static void UpdateWindowOverlay(Window window)
        {
            if (window is MainWindow mw)
            {
                bool isDialogOpen = _dialogCount > 0;

                if (mw.FindName("ThemeOverlay") is UIElement overlay)
                {
                    overlay.Visibility = isDialogOpen ? Visibility.Visible : Visibility.Collapsed;
                }

                // While the dialog count is above zero, the main window ignores clicks and cannot
                // take focus. Both are restored on the next repaint after the count drops to zero.
                window.IsHitTestVisible = !isDialogOpen;
                window.Focusable = !isDialogOpen;

                if (isDialogOpen)
                {
                    System.Windows.Input.Mouse.Capture(window);
                    System.Windows.Input.Mouse.Capture(null); // Release capture so the dialog can open normally
                    System.Windows.Input.Keyboard.Focus(window); // Force the Window to hold the logical keyboard focus
                }
            }
        }

        private static void UpdateAllWindows()
        {
            // ToArray iterates over a snapshot, so the list can change while the windows are being
            // updated.
            foreach (var win in _managedWindows.ToArray())
            {
                UpdateWindowColor(win);
                UpdateWindowOverlay(win);
            }
        }
    }
}
