using System;
using System.IO;
using System.Windows;

namespace KensakuKun
{
    /// <summary>
    /// アプリケーションの起動と終了。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// ヘルプ画面（WebView2）のユーザーデータフォルダ。
        /// </summary>
        public static string WebView2CachePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kensaku-kun", "WebView2");

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // MainViewModel のフィールド初期化子が ConfigLoader.Current を読むため、MainWindow より先に読み込む
            ConfigLoader.Initialize();
            if (ConfigLoader.ErrorMessages.Count > 0)
            {
                MessageDialog.Show(null, string.Join(Environment.NewLine, ConfigLoader.ErrorMessages), "エラー", MessageDialog.MessageType.Ok, true);
            }

            // 使用許諾（初回・バージョン更新時）に同意しない場合は終了する
            if (LicenseHelper.ShouldShowStartupDialog() && new VersionDialog(true).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            FileLogger.Flush();
        }
    }
}
