/*
 * Derives the license state from the system config, either passed in or taken from
 * ConfigLoader.System, and turns it into the answers the rest of the app asks for. These cover
 * whether Excel may be opened, which template to use, whether hyperlinks apply, whether a startup
 * dialog is needed, and the badge text and color. Every query recomputes the status from the
 * clock, so nothing is cached between calls.
 */
using System;

namespace KensakuKun
{
    // ライセンス表示・メニュー操作をまとめたヘルパー
    public static class LicenseHelper
    {
        // 試用期間（日数）
        public const int TrialPeriodDays = 30;

        // ライセンス状態を判定する
        public static LicenseStatus GetStatus(SystemConfig config = null)
        {
            SystemConfig sys = config ?? ConfigLoader.System;
            // A missing config counts as an active trial rather than blocking use.
            if (sys == null) return LicenseStatus.TrialActive;

            if (sys.IsLicensed)
            {
                return LicenseStatus.Licensed;
            }

            // No recorded first run means the trial has not started counting.
            if (!sys.FirstRunDate.HasValue)
            {
                return LicenseStatus.TrialActive;
            }

            double passed = GetPassedDays(sys);
            // The comparison is strictly greater, so with 30 passed days the trial is still
            // active, and it expires from day 31.
            return passed > TrialPeriodDays ? LicenseStatus.TrialExpired : LicenseStatus.TrialActive;
        }

        // 初回起動からの経過日数
        public static int GetPassedDays(SystemConfig config = null)
        {
            SystemConfig sys = config ?? ConfigLoader.System;
            if (sys == null || !sys.FirstRunDate.HasValue) return 0;

            // TimeSpan.Days truncates to whole days, so 30 days and 23 hours gives 30; a first-run
            // date in the future is clamped to 0.
            int days = (DateTime.Now - sys.FirstRunDate.Value).Days;
            return Math.Max(0, days);
        }

        // 試用残り日数
        public static int GetRemainingTrialDays(SystemConfig config = null)
        {
            int passed = GetPassedDays(config ?? ConfigLoader.System);
            int remaining = TrialPeriodDays - passed;
            // For example, 12 passed days leaves 18; on day 30 this reaches 0 while GetStatus
            // still reports an active trial.
            return Math.Max(0, remaining);
        }

        // 試用期限切れ判定
        public static bool IsTrialExpired(SystemConfig config = null)
        {
            return GetStatus(config) == LicenseStatus.TrialExpired;
        }

        // Excel発動を許可するか
        public static bool CanOpenExcel(SystemConfig config = null)
        {
            return GetStatus(config) != LicenseStatus.TrialExpired;
        }

        // ライセンス状態に応じたテンプレート名を返す
        public static string GetExcelTemplateName(SystemConfig config = null)
        {
            return GetStatus(config) == LicenseStatus.TrialExpired
                ? "template-expired.xlsx"
                : "template-a.xlsx";
        }

        // 期限切れ時はハイパーリンクを使わない
        public static bool AllowHyperlinks(SystemConfig config = null)
        {
            return GetStatus(config) != LicenseStatus.TrialExpired;
        }

        // 起動時ダイアログ表示が必要か
        public static bool ShouldShowStartupDialog(SystemConfig config = null)
        {
            // The resolved config is passed on so both checks read the same object.
            SystemConfig sys = config ?? ConfigLoader.System;
            if (sys == null) return false;

            return sys.ShowVersionOnStartup || IsTrialExpired(sys);
        }

        // メニュー見出し（常時「ライセンス登録」に統一）
        public static string LicenseMenuHeader => "ライセンス登録";

        // メニュー表示状態（常時表示）
        public static bool IsLicenseActionVisible => true;

        // ライセンス登録ダイアログを表示する
        public static void ExecuteLicenseAction(System.Windows.Window owner)
        {
            // ShowDialog blocks until the dialog closes, so the false notification comes only
            // after the user is done.
            WindowThemeHelper.NotifyDialogState(true);
            var dlg = new LicenseDialog { Owner = owner };
            dlg.ShowDialog();
            WindowThemeHelper.NotifyDialogState(false);
        }

        public static LicenseDisplayInfo GetDisplayInfo(SystemConfig config = null)
        {
            var status = GetStatus(config);
            var info = new LicenseDisplayInfo { Status = status };

            switch (status)
            {
                case LicenseStatus.Licensed:
                    info.BadgeText = "製品版（ライセンス有効）";
                    info.BadgeColorRgb = (76, 175, 80);
                    info.IsLicensed = true;
                    info.IsExpired = false;
                    info.RemainingDays = 0;
                    break;
                case LicenseStatus.TrialActive:
                    // The same config is passed along so the days shown agree with the status
                    // chosen above.
                    int remaining = GetRemainingTrialDays(config);
                    info.BadgeText = $"試用版（残り {remaining} 日）";
                    info.BadgeColorRgb = (255, 152, 0);
                    info.IsLicensed = false;
                    info.IsExpired = false;
                    info.RemainingDays = remaining;
                    break;
                case LicenseStatus.TrialExpired:
                // Any unknown status value is shown as expired.
                default:
                    info.BadgeText = "試用期間終了";
                    info.BadgeColorRgb = (244, 67, 54);
                    info.IsLicensed = false;
                    info.IsExpired = true;
                    info.RemainingDays = 0;
                    break;
            }
            return info;
        }
    }

    // ライセンス表示用情報
    public class LicenseDisplayInfo
    {
        public LicenseStatus Status { get; set; }
        public string BadgeText { get; set; } = "";
        /// <summary>
        /// Defaults to the same orange as the active-trial badge.
        /// </summary>
        public (byte R, byte G, byte B) BadgeColorRgb { get; set; } = (255, 152, 0);
        public bool IsLicensed { get; set; }
        public bool IsExpired { get; set; }
        public int RemainingDays { get; set; }
    }
}
