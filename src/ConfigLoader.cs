/*
 * Keeps three files in a per-user folder: a TOML settings file, a favorites list and a license
 * file. Initialize creates the folder and, if needed, seeds the TOML file from a template beside
 * the executable. It then calls LoadConfig, LoadFavorites and LoadLicense in that order, so a
 * favorite.ini that exists replaces any list the TOML set. The static System and Current objects
 * are the shared state that every loader writes and every saver reads. LoadConfig replaces both
 * objects when the TOML file exists, so it must run before the other loads. Failures are gathered
 * in ErrorMessages and LicenseWarnings or logged, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace KensakuKun
{
    public static class ConfigLoader
    {
        /// <summary>
        /// Per-user folder under LocalApplicationData; the three file paths below are built from
        /// it.
        /// </summary>
        private static readonly string AppDataDir = global::System.IO.Path.Combine(
            global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), 
            "Kensaku-kun");

        public static string TomlPath { get; private set; } = global::System.IO.Path.Combine(AppDataDir, "kensaku-kun.toml");
        public static string LicenseDataPath { get; private set; } = global::System.IO.Path.Combine(AppDataDir, "license.dat");
        public static string FavoriteIniPath { get; private set; } = global::System.IO.Path.Combine(AppDataDir, "favorite.ini");

        /// <summary>
        /// LoadConfig assigns a new instance, so code that kept a reference to an earlier object
        /// keeps seeing that older object.
        /// </summary>
        public static SystemConfig System { get; private set; } = new SystemConfig();
        public static AppConfig Current { get; private set; } = new AppConfig();

        /// <summary>
        /// Nothing in this class clears either list, so repeated loads append more messages.
        /// </summary>
        public static List<string> ErrorMessages { get; } = new List<string>();
        public static List<string> LicenseWarnings { get; } = new List<string>();

        /// <summary>
        /// 設定ファイルが存在しない場合のみ初回設定を行い、存在する場合は読み込みます
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // First install is judged only by whether the folder existed before this call. The
                // flag then decides between using the current time and GetPenaltyDate.
                bool isFirstInstall = !global::System.IO.Directory.Exists(AppDataDir);
                if (isFirstInstall)
                {
                    global::System.IO.Directory.CreateDirectory(AppDataDir);
                }

                // kensaku-kun.toml の初回作成チェック
                if (!global::System.IO.File.Exists(TomlPath))
                {
                    // The file is always created here, from the template if it exists and empty
                    // otherwise. LoadConfig then always finds it and resets both objects to their
                    // defaults.
                    if (global::System.IO.File.Exists(SystemTemplatePath))
                    {
                        global::System.IO.File.Copy(SystemTemplatePath, TomlPath);
                    }
                    else
                    {
                        global::System.IO.File.WriteAllText(TomlPath, "", new global::System.Text.UTF8Encoding(false));
                    }
                }

                // LoadFavorites runs after LoadConfig, because LoadConfig replaces System and
                // would discard the favorites list.
                LoadConfig();
                LoadFavorites();

                // 難読化されたライセンスファイルの復号・読み込み
                LoadLicense(isFirstInstall);

                // --- 初回起動日時判定 ---
                if (!System.FirstRunDate.HasValue)
                {
                    // LoadLicense leaves the date unset when license.dat is missing on a first
                    // install, or when reading it throws. Here it gets the current time on a first
                    // install, and otherwise the folder timestamp from GetPenaltyDate.
                    DateTime initialFirstRun = isFirstInstall ? DateTime.Now : GetPenaltyDate();
                    System.FirstRunDate = initialFirstRun;
                    SaveLicense();
                }

                // --- ライセンス状態の可視化ログ出力 ---
                int passedDays = LicenseHelper.GetPassedDays(null);
                int remainingTrialDays = LicenseHelper.GetRemainingTrialDays(null);
                LicenseStatus status = LicenseHelper.GetStatus(null);

                FileLogger.Log($"[License] 状態サマリー: Status={status}, IsLicensed={System.IsLicensed}, 期限切={System.IsTrialExpired}");

                // The warning goes into LicenseWarnings as well as the log.
                if (status == LicenseStatus.TrialExpired)
                {
                    string warn = $"[WARN] 試用期間（30日）が終了しています（{passedDays}日経過）。機能制限モードで動作します。";
                    FileLogger.Log(warn);
                    LicenseWarnings.Add(warn);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining steps. For example, if LoadConfig throws,
                // neither favorites nor the license are loaded.
                ErrorMessages.Add("設定ファイルの読み込みに失敗しました: " + ex.Message);
                FileLogger.Log("[License] 初期化エラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the timestamps of the executable's folder. It returns the creation time when that
        /// is earlier than the last write time and its year is after 2000, and the last write time
        /// otherwise.
        /// </summary>
        private static DateTime GetPenaltyDate()
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                DateTime creation = global::System.IO.Directory.GetCreationTime(dir);
                DateTime lastWrite = global::System.IO.Directory.GetLastWriteTime(dir);
                // 作成日が最終更新日より前かつ2000年より後であれば作成日を、そうでなければ更新日を採用
                return (creation < lastWrite && creation.Year > 2000) ? creation : lastWrite;
            }
            catch
            {
                // If the folder times can't be read, the result is 40 days before now.
                return DateTime.Now.AddDays(-40.0);
            }
        }


        /// <summary>
        /// お気に入りディレクトリを追加します。構成最大件数と重複をバリデーションチェックを行います。
        /// </summary>
        public static bool TryAddFavorite(string path, out string errorMessage)
        {
            // An empty path returns false with an empty errorMessage, so the caller gets no text
            // to show.
            errorMessage = "";
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // The length test keeps a drive root intact. "C:\Data\" becomes "C:\Data", but "C:\"
            // (length 3) is left as it is. TrimEnd removes every trailing separator.
            if (path.Length > 3 && path.EndsWith(global::System.IO.Path.DirectorySeparatorChar))
            {
                path = path.TrimEnd(global::System.IO.Path.DirectorySeparatorChar);
            }

            // The check runs after trimming and ignores case, so "c:\data\" counts as a duplicate
            // of "C:\Data".
            if (System.TargetDirOrFileSelector.Any(x => x.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = "既にお気に入り検索対象に登録されています。";
                return false;
            }

            // Limit of 15 entries. The duplicate check comes first, so a duplicate reports the
            // duplicate message even when the list is full.
            if (System.TargetDirOrFileSelector.Count >= 15)
            {
                errorMessage = "登録できませんでした。\n\nシステム設定でお気に入り検索対象を\n整理してから登録してください。";
                return false;
            }

            // Written to favorite.ini at once, not only when SaveConfig runs.
            System.TargetDirOrFileSelector.Add(path);
            SaveFavorites();
            return true;
        }

        /// <summary>
        /// Reads license.dat as "key = value" lines. Each value is stored encoded, except the plain
        /// test flag.
        /// </summary>
        public static void LoadLicense(bool isFirstInstall = false)
        {
            if (!global::System.IO.File.Exists(LicenseDataPath))
            {
                // ライセンスファイルが欠如している場合にペナルティ日時を設定
                if (!isFirstInstall)
                {
                    DateTime penaltyDate = GetPenaltyDate();
                    System.FirstRunDate = penaltyDate;
                    string resetWarn = $"[WARN] license.dat が見つかりません（リセット試行検知）。ペナルティ日時({penaltyDate:yyyy-MM-dd HH:mm:ss})を適用しました。";
                    FileLogger.Log(resetWarn);
                    LicenseWarnings.Add(resetWarn);
                    SaveLicense();
                }
                return;
            }

            try
            {
                var lines = global::System.IO.File.ReadAllLines(LicenseDataPath, new global::System.Text.UTF8Encoding(false));
                bool validDateFound = false;
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // The prefix must match exactly, with one space on each side of "=". A line
                    // such as "first-run-date=..." is ignored.
                    if (trimmed.StartsWith("first-run-date = "))
                    {
                        // Quotes are stripped before decoding. RoundtripKind keeps the
                        // DateTimeKind recorded by the "O" format that SaveLicense writes.
                        var val = trimmed.Substring("first-run-date = ".Length).Trim().Trim('"', '\'');
                        var dec = DeobfuscateString(val);
                        if (DateTime.TryParse(dec, null, global::System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsedDate))
                        {
                            System.FirstRunDate = parsedDate;
                            validDateFound = true;
                        }
                        else
                        {
                            FileLogger.Log($"[License] 初回起動日時の復号に失敗 (平文または不正データ): {val}");
                        }
                    }
                    else if (trimmed.StartsWith("license-key = "))
                    {
                        var val = trimmed.Substring("license-key = ".Length).Trim().Trim('"', '\'');
                        var dec = DeobfuscateString(val);
                        // LicenseKey is set only when the decoded key is accepted; otherwise it
                        // keeps its previous value.
                        if (LicenseManager.ValidateKey(dec))
                        {
                            System.LicenseKey = dec;
                            FileLogger.Log("[License] ライセンス認証完了");
                        }
                        else if (!string.IsNullOrEmpty(val))
                        {
                            FileLogger.Log("[License] ライセンスキーの復号または検証に失敗 (無効なキー)");
                        }
                    }
                    else if (trimmed.StartsWith("test = "))
                    {
                        // Stored in plain text; any casing of "true" turns test mode on.
                        var val = trimmed.Substring("test = ".Length).Trim().ToLower();
                        System.TestMode = (val == "true");
                    }
                }

                // If no line gave a decodable date, one is set and the file is rewritten, so the
                // next start reads a valid encoded date.
                if (!validDateFound)
                {
                    // 日時フィールドが見つからないか、平文で改ざんされていた場合
                    DateTime validationFirstRun = isFirstInstall ? DateTime.Now : GetPenaltyDate();
                    System.FirstRunDate = validationFirstRun;
                    if (!isFirstInstall)
                    {
                        string invalidTime = $"[WARN] license.dat の初回起動日時が平文または不正/復号不可です。ペナルティ日時({validationFirstRun:yyyy-MM-dd HH:mm:ss})を適用しました。";
                        FileLogger.Log(invalidTime);
                        LicenseWarnings.Add(invalidTime);
                    }
                    SaveLicense();
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged. FirstRunDate can then be left unset, and Initialize
                // fills it afterwards.
                FileLogger.Log("[License] LoadLicense 例外: " + ex.Message);
            }
        }

        public static void SaveLicense()
        {
            try
            {
                var linesList = new List<string>();
                // The "O" round-trip format pairs with the RoundtripKind parse in LoadLicense. A
                // missing date or key is written as an empty quoted string.
                linesList.Add("first-run-date = " + (System.FirstRunDate.HasValue ? "\"" + ObfuscateString(System.FirstRunDate.Value.ToString("O")) + "\"" : "\"\""));
                linesList.Add("license-key = " + (string.IsNullOrEmpty(System.LicenseKey) ? "\"\"" : "\"" + ObfuscateString(System.LicenseKey) + "\""));

                // The test line is written only when the flag is on, so a missing line means false
                // on reload.
                if (System.TestMode)
                {
                    linesList.Add("test = true");
                }

                global::System.IO.File.WriteAllLines(LicenseDataPath, linesList, new global::System.Text.UTF8Encoding(false));
                FileLogger.Log("[License] license.dat を保存完了");
            }
            catch (Exception ex)
            {
                FileLogger.Log("[License] SaveLicense 失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// With no file, both objects are kept. Otherwise fresh defaults are created before
        /// parsing, so a key left out of the file takes its default value. Exceptions are not
        /// caught here.
        /// </summary>
        public static void LoadConfig()
        {
            if (!global::System.IO.File.Exists(TomlPath))
            {
                return;
            }

            System = new SystemConfig();
            Current = new AppConfig();

            string content = global::System.IO.File.ReadAllText(TomlPath, new global::System.Text.UTF8Encoding(false));
            ParseToml(content);
        }

        /// <summary>
        /// Blank lines and lines starting with "#" are skipped. When the file exists, it replaces
        /// the list completely, so an empty file gives an empty list.
        /// </summary>
        public static void LoadFavorites()
        {
            try
            {
                if (!global::System.IO.File.Exists(FavoriteIniPath))
                {
                    return;
                }

                var lines = global::System.IO.File.ReadAllLines(FavoriteIniPath, new global::System.Text.UTF8Encoding(false));
                var list = new List<string>();
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (!string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith("#"))
                    {
                        list.Add(trimmed);
                    }
                }
                System.TargetDirOrFileSelector = list;
            }
            catch (Exception ex)
            {
                ConfigLoader.ErrorMessages.Add("お気に入りの読み込みに失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// One entry per CRLF-terminated line; empty entries are skipped. The file is rewritten
        /// each time.
        /// </summary>
        public static void SaveFavorites()
        {
            try
            {
                var lines = new global::System.Text.StringBuilder();
                foreach (var item in System.TargetDirOrFileSelector)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        lines.Append(item).Append("\r\n");
                    }
                }
                global::System.IO.File.WriteAllText(FavoriteIniPath, lines.ToString(), new global::System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                FileLogger.Log("お気に入りの保存に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a line-based subset of TOML. Table header lines are skipped, so keys are matched
        /// by their literal text, and "display.columns" matches only when written as that dotted
        /// key.
        /// </summary>
        private static void ParseToml(string text)
        {
            var lines = text.Split(new[] { "\r\n", "\n", "\r" }, global::System.StringSplitOptions.None);
            StringBuilder currentArray = null;
            string currentKey = null;

            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();

                // Collects the lines of a multi-line array until a line containing "]", then
                // parses them as one value.
                if (currentArray != null && currentKey != null)
                {
                    currentArray.AppendLine(trimmed);
                    if (trimmed.Contains(']'))
                    {
                        ProcessArrayValue(currentKey, currentArray.ToString());
                        currentArray = null;
                        currentKey = null;
                    }
                    continue;
                }

                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith('['))
                {
                    continue;
                }

                // Splits at the first "=", so "a = b=c" gives key "a" and value "b=c".
                int eqIndex = trimmed.IndexOf('=');
                if (eqIndex < 0)
                {
                    continue;
                }

                string key = trimmed.Substring(0, eqIndex).Trim();
                string valStr = trimmed.Substring(eqIndex + 1).Trim();

                // "columns = [" with no closing bracket on that line starts collection. "columns =
                // [\"A\"]" is handled at once.
                if (valStr.StartsWith('[') && !valStr.EndsWith(']'))
                {
                    currentArray = new StringBuilder();
                    currentArray.AppendLine(valStr);
                    currentKey = key;
                }
                else if (valStr.StartsWith('['))
                {
                    ProcessArrayValue(key, valStr);
                }
                else
                {
                    ProcessValue(key, valStr);
                }
            }
        }

        /// <summary>
        /// Strips one outer bracket pair, splits on commas, trims spaces and quotes, and drops
        /// empty items. For example, [ "A", 'B', ] gives A and B. Line breaks from collection are
        /// removed by Trim.
        /// </summary>
        private static void ProcessArrayValue(string key, string arrayText)
        {
            arrayText = arrayText.Trim();
            if (arrayText.StartsWith('[')) arrayText = arrayText.Substring(1);
            if (arrayText.EndsWith(']')) arrayText = arrayText.Substring(0, arrayText.Length - 1);

            var list = new List<string>();
            var items = arrayText.Split(',');
            foreach (var item in items)
            {
                var val = item.Trim().Trim('"', '\'');
                if (!string.IsNullOrEmpty(val))
                {
                    list.Add(val);
                }
            }

            AssignListValue(key, list);
        }

        private static void ProcessValue(string key, string value)
        {
            // Removes surrounding quote characters, so "10" and '10' both become 10.
            value = value.Trim('"', '\'');
            AssignStringValue(key, value);
        }

        /// <summary>
        /// Unknown keys are ignored. When a value fails to parse, a message is recorded and the
        /// property keeps its default.
        /// </summary>
        private static void AssignStringValue(string key, string value)
        {
            try
            {
                switch (key)
                {
                    case "max-check-file":
                        System.MaxCheckFile = int.Parse(value);
                        break;
                    case "warn-excel-count":
                        System.WarnExcelCount = int.Parse(value);
                        break;
                    case "max-memory-size":
                        System.MaxMemorySizeMb = long.Parse(value);
                        break;
                    case "exclude-directories":
                        System.ExcludeDirectories = value;
                        break;
                    case "max-display-results":
                        System.MaxDisplayResults = int.Parse(value);
                        break;
                    // Zero or a negative value falls back to the processor count. On an 8-core
                    // machine, max-parallelism = 0 gives 8.
                    case "max-parallelism":
                        System.MaxDegreeOfParallelism = int.Parse(value);
                        if (System.MaxDegreeOfParallelism <= 0)
                            System.MaxDegreeOfParallelism = Environment.ProcessorCount;
                        break;
                    case "page-size":
                        System.PageSize = int.Parse(value);
                        break;
                    case "save-display-columns":
                        System.SaveDisplayColumns = bool.Parse(value);
                        break;
                    case "save-excel-columns":
                        System.SaveExcelColumns = bool.Parse(value);
                        break;
                    case "show-version-on-startup":
                        System.ShowVersionOnStartup = bool.Parse(value);
                        break;
                    case "replace.source":
                        Current.ReplaceSource = value;
                        break;
                    case "replace.dist":
                        Current.ReplaceDist = value;
                        break;
                    case "is-row-height-fixed":
                        Current.IsRowHeightFixed = bool.Parse(value);
                        break;
                }
            }
            catch
            {
                ErrorMessages.Add($"キー '{key}' の値 '{value}' の解釈に失敗しました。");
            }
        }

        /// <summary>
        /// A list key replaces the whole list; other keys are ignored.
        /// </summary>
        private static void AssignListValue(string key, List<string> list)
        {
            switch (key)
            {
                case "target_dir_or_file_selector":
                    System.TargetDirOrFileSelector = list;
                    break;
                case "display.columns":
                    Current.DisplayColumns = list;
                    break;
                case "excel.columns":
                    Current.ExcelColumns = list;
                    break;
            }
        }

        /// <summary>
        /// Rewrites the TOML file line by line. Comments, headers and unknown keys are kept, and
        /// each known key gets its current value. Keys not found in the file are appended at the
        /// end. Then license.dat and favorite.ini are saved.
        /// </summary>
        public static void SaveConfig()
        {
            try
            {
                List<string> lines = new List<string>();
                // Starts from the existing file, then from the template. If neither exists, every
                // key ends up appended.
                if (global::System.IO.File.Exists(TomlPath))
                {
                    lines = global::System.IO.File.ReadAllLines(TomlPath, new global::System.Text.UTF8Encoding(false)).ToList();
                }
                else if (global::System.IO.File.Exists(SystemTemplatePath))
                {
                    lines = global::System.IO.File.ReadAllLines(SystemTemplatePath, new global::System.Text.UTF8Encoding(false)).ToList();
                }

                // The favorites list is not in this table. It is saved to favorite.ini by
                // SaveFavorites, and a target_dir_or_file_selector line in the TOML is copied
                // unchanged.
                var updateValues = new Dictionary<string, string>
                {
                    { "max-check-file", System.MaxCheckFile.ToString() },
                    { "warn-excel-count", System.WarnExcelCount.ToString() },
                    { "max-memory-size", System.MaxMemorySizeMb.ToString() },
                    { "max-display-results", System.MaxDisplayResults.ToString() },
                    { "exclude-directories", $"\"{System.ExcludeDirectories}\"" },
                    { "max-parallelism", System.MaxDegreeOfParallelism.ToString() },
                    { "page-size", System.PageSize.ToString() },
                    { "save-display-columns", System.SaveDisplayColumns.ToString().ToLower() },
                    { "save-excel-columns", System.SaveExcelColumns.ToString().ToLower() },
                    { "show-version-on-startup", System.ShowVersionOnStartup.ToString().ToLower() },
                    { "replace.source", $"\"{Current.ReplaceSource}\"" },
                    { "replace.dist", $"\"{Current.ReplaceDist}\"" },
                    { "is-row-height-fixed", Current.IsRowHeightFixed.ToString().ToLower() },
                    { "display.columns", FormatList(Current.DisplayColumns) },
                    { "excel.columns", FormatList(Current.ExcelColumns) }
                };

                var newLines = new List<string>();
                bool inArray = false;

                foreach (var line in lines)
                {
                    // Drops the continuation lines of a multi-line array whose key was just
                    // written as a one-line value.
                    if (inArray)
                    {
                        if (line.Contains(']'))
                        {
                            inArray = false;
                        }
                        continue;
                    }

                    var trimmed = line.Trim();
                    // Blank, comment and header lines are copied verbatim.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith('['))
                    {
                        newLines.Add(line);
                        continue;
                    }

                    int eqIndex = trimmed.IndexOf('=');
                    if (eqIndex >= 0)
                    {
                        string key = trimmed.Substring(0, eqIndex).Trim();
                        if (updateValues.TryGetValue(key, out string val))
                        {
                            newLines.Add($"{key} = {val}");
                            // Removing the key means a later line with the same key is treated as
                            // unknown and copied unchanged.
                            updateValues.Remove(key);

                            string originalValStr = trimmed.Substring(eqIndex + 1).Trim();
                            // An old value that opens an array without closing it sets inArray, so
                            // its remaining lines are skipped.
                            if (originalValStr.StartsWith('[') && !trimmed.Contains(']'))
                            {
                                inArray = true;
                            }
                        }
                        else
                        {
                            // Unknown keys are kept as they are, with the lines of a multi-line array.
                            newLines.Add(line);
                        }
                    }
                    else
                    {
                        // Lines with no "=" are kept unless they begin with one of these names. A
                        // "license-key = ..." line does contain "=", so it goes to the branch
                        // above and is kept as an unknown key.
                        if (!trimmed.StartsWith("first-run-date") && !trimmed.StartsWith("license-key") && !trimmed.StartsWith("is-licensed"))
                        {
                            newLines.Add(line);
                        }
                    }
                }

                // The appended lines can fall after a table header. ParseToml ignores headers, so
                // they still read back under the same names.
                foreach (var kv in updateValues)
                {
                    newLines.Add($"{kv.Key} = {kv.Value}");
                }

                global::System.IO.File.WriteAllLines(TomlPath, newLines, new global::System.Text.UTF8Encoding(false));
                FileLogger.Log("設定ファイルを保存しました: " + TomlPath);
                Console.WriteLine("[Config] 設定ファイルを保存しました: " + TomlPath);

                // Reached only if the TOML write succeeded; an exception goes straight to the
                // catch.
                SaveLicense();
                SaveFavorites();
            }
            catch (Exception ex)
            {
                FileLogger.Log("設定ファイルの保存に失敗しました: " + ex.Message);
                Console.WriteLine("[ConfigError] 保存失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives ["A", "B"] for a list holding A and B, and [] for null or empty.
        /// </summary>
        private static string FormatList(List<string>? list)
        {
            if (list == null || list.Count == 0) return "[]";
            return "[" + string.Join(", ", list.Select(x => $"\"{x}\"")) + "]";
        }

        /// <summary>
        /// Template beside the executable. Initialize copies it to create the TOML file, and
        /// SaveConfig uses it as the base when no TOML file exists yet.
        /// </summary>
        private static readonly string SystemTemplatePath = global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "MyResources", "Templates", "kensaku-kun.toml");



        /// <summary>
        /// XORs each UTF-8 byte with the user-name bytes, repeating them, and Base64-encodes the
        /// result. With a 3-byte name, byte 4 uses key byte 1. An empty name uses the single key
        /// byte 1. Values read back under another user name decode to different text.
        /// </summary>
        private static string ObfuscateString(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            byte[] bytes = global::System.Text.Encoding.UTF8.GetBytes(value);
            byte[] key = global::System.Text.Encoding.UTF8.GetBytes(global::System.Environment.UserName);
            if (key.Length == 0) key = new byte[] { 1 };

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ key[i % key.Length]);
            }
            return Convert.ToBase64String(bytes);
        }

        private static string? DeobfuscateString(string? obfuscated)
        {
            if (string.IsNullOrEmpty(obfuscated)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(obfuscated);
                byte[] key = global::System.Text.Encoding.UTF8.GetBytes(global::System.Environment.UserName);
                if (key.Length == 0) key = new byte[] { 1 };

                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte)(bytes[i] ^ key[i % key.Length]);
                }
                return global::System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
            }
            return null;
        }


    }
}
