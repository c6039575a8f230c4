/*
 * Declares the shared enums and string constants used across the program: option sets, color
 * filter kinds, spin modes, license states and the Japanese header strings grouped in ColumnNames.
 * Nothing here holds state; other code compares against these values or uses the strings as keys.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Windows;
using DocumentFormat.OpenXml.Wordprocessing;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Core;
namespace KensakuKun
{
    // 文字OP
    public enum CharOption1
    {
        SHEET,
        WORKBOOK
    }
    // 文字OP
    public enum CharOption2
    {
        INCLUDE,
        BEFORE,
        AFTER,
        MATCH
    }
    // 文字OP
    public enum CharOption3
    {
        ZHNoCheck,
        ULNoCheck,
        Strict,
        Flexible
    }
    public enum ColorFilterType
    {
        All,
        NoFill,
        Background,
        Foreground,
        SelectAll,
        FormatGroup
    }

    public enum SpinMode { Standard, Horizontal, VerticalInverted }
    public static class ColumnNames
    {
        public const string No = "No";
        public const string FullPath = "フルパス";
        public const string Link1 = "リンク1";
        public const string Link2 = "リンク2";
        public const string DirectoryPath = "パス";
        /// <summary>
        /// ReplacePath and ReplacePathAlt are two different strings, so a lookup that should accept
        /// either header has to test both.
        /// </summary>
        public const string ReplacePath = "置換後パス";
        public const string ReplacePathAlt = "置換パス";
        public const string FileName = "ファイル名";
        public const string UpdateDate = "更新日付";
        public const string Updater = "更新者";
        public const string SheetName = "シート名";
        public const string HiddenMark = "隠";
        public const string SearchKey = "検索単語";
        public const string CellAddress = "セル番地";
        public const string CellValue = "セルの値";
    }

    public static class SharedSecret
    {
        public const string SecretSeed = "<SECRET_SEED>";  // 絶対変更NG
    }

    public enum LicenseStatus
    {
        Licensed,
        TrialActive,
        TrialExpired
    }
}
