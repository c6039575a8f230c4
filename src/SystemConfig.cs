/*
 * Holds application-wide settings and license state. Its defaults apply to any key the TOML file
 * leaves out, because ConfigLoader.LoadConfig creates a new instance before parsing.
 */
using System;
using System.Collections.Generic;

namespace KensakuKun
{
    public class SystemConfig
    {
        // ライセンス連携: 認証状態の動的取得
        public bool IsLicensed => LicenseManager.ValidateKey(LicenseKey);
        public bool IsTrialExpired => LicenseHelper.IsTrialExpired(this);

        /// <summary>
        /// Null until ConfigLoader reads or sets it; Initialize fills it when it is still null.
        /// </summary>
        public DateTime? FirstRunDate { get; set; }
        public bool TestMode { get; set; } = false;

        public int MaxCheckFile { get; set; } = 10000;
        public int WarnExcelCount { get; set; } = 1000;
        public long MaxMemorySizeMb { get; set; } = 4096;
        /// <summary>
        /// Filled from favorite.ini or the TOML file. ConfigLoader.TryAddFavorite limits it to 15
        /// entries.
        /// </summary>
        public List<string> TargetDirOrFileSelector { get; set; } = new List<string>();
        public string LicenseKey { get; set; } = "";
        public string ExcludeDirectories { get; set; } = ".git, .svn, .github, .dropbox.cache, OneDriveTemp";
        public int MaxDisplayResults { get; set; } = 10000;
        /// <summary>
        /// The same processor-count value that max-parallelism falls back to when it is 0 or below.
        /// </summary>
        public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;
        public int PageSize { get; set; } = 1000;

        public bool SaveDisplayColumns { get; set; } = true;
        public bool SaveExcelColumns { get; set; } = true;
        public bool ShowVersionOnStartup { get; set; } = true;
    }
}
