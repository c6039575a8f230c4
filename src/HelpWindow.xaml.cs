/*
 * Shows the local help.html inside a WebView2 window and keeps at most one such window open
 * through a static field. ShowHelp either creates the window or restores and activates the
 * existing one. The constructor starts an asynchronous WebView2 setup with its own environment,
 * using the cache folder App.WebView2CachePath and the --disable-gpu argument, then navigates to
 * the file. A failed setup or a failed browser process closes the window; OnClosed unhooks the
 * handler and disposes the control.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace KensakuKun
{
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Null whenever no help window is open. It is set by ShowHelp and cleared by the Closed
        /// handler.
        /// </summary>
        private static HelpWindow? _instance;

        // アプリケーション起動中にシングルトンとして管理し、
        // 何度「マニュアル」ボタンを押しても別ウィンドウが立ち上がらないようにする
        public static void ShowHelp()
        {
            if (_instance == null)
            {
                _instance = new HelpWindow();
                // Clearing the field on Closed makes the next ShowHelp build a new window, because
                // WPF cannot show a Window again once it has closed.
                _instance.Closed += (s, e) => _instance = null;
                _instance.Show();
            }
            else
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;
                _instance.Activate();
            }
        }

        public HelpWindow()
        {
            InitializeComponent();
            WindowThemeHelper.ApplyTitleBarColor(this);
            InitializeWebView();
        }

        /// <summary>
        /// The constructor does not await this method, so the window appears before the browser is
        /// ready. Only environment creation and EnsureCoreWebView2Async sit inside the try.
        /// </summary>
        private async void InitializeWebView()
        {
            // アプリケーションのベースディレクトリに配置したhelp.htmlを参照する
            string htmlPath = Path.Combine(AppContext.BaseDirectory, "help.html");

            // If the file is missing, only a message box appears, and the window stays open with
            // an empty view.
            if (File.Exists(htmlPath))
            {
                try
                {
                    // WebView2 初期化前に呼び出し（コア生成を遅延させる）
                    // クラッシュループ防止用の安全ランタイム引数を追加
                    var options = new CoreWebView2EnvironmentOptions("--disable-gpu");

                    // 環境構築（EnsureCoreWebView2Asyncの前に呼ばないとデフォルトが作成されオプションが無視される）
                    var env = await CoreWebView2Environment.CreateAsync(null, App.WebView2CachePath, options);

                    // WebView2ビューの初期化
                    await webView.EnsureCoreWebView2Async(env);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"マニュアルの初期化に失敗しました。\n詳細: {ex.Message}", "初期化エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Closing here runs OnClosed, which disposes webView. The return keeps the
                    // code below from touching CoreWebView2 after that.
                    this.Close();
                    return;
                }

                // The handler is attached only after initialization succeeds, since CoreWebView2
                // is null before then.
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                // fileプロトコルでローカルHTMLを開く
                webView.CoreWebView2.Navigate("file:///" + htmlPath.Replace("\\", "/"));
            }
            else
            {
                MessageBox.Show($"マニュアルファイルが見つかりません:\n{htmlPath}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Whatever kind of process failed, the window shows the message and closes. ShowHelp can
        /// open a fresh one afterwards.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
        {
            // クラッシュルーチンを回避
            MessageBox.Show("マニュアルの描画プロセスが異常終了しました。\n一旦マニュアルを閉じます。", "描画エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // base.OnClosed raises Closed first, which resets _instance before the cleanup below
            // runs.
            base.OnClosed(e);
            // Unhooking and disposing each sit in their own try, so a failure while unhooking
            // cannot skip Dispose.
            try
            {
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                }
            }
            catch { }

            try
            {
                webView?.Dispose();
            }
            catch { }
        }
    }
}
