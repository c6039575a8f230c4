/*
 * Exercises ConfigLoader's static state against its real TOML and favourites files. A save keeps
 * lines it does not know. A value that fails to parse keeps the default and adds an error.
 * Favourites are limited in number and written to their file. Each test writes the file it reads
 * before loading.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace KensakuKun.Tests
{
    /// <summary>
    /// ConfigLoader is static and works on fixed files: every test that uses it is in this collection.
    /// </summary>
    [CollectionDefinition("ConfigLoader", DisableParallelization = true)]
    public class ConfigLoaderCollection { }

    /// <summary>
    /// Joins the non-parallel collection, since ConfigLoader.System, Current and ErrorMessages are
    /// shared statics.
    /// </summary>
    [Collection("ConfigLoader")]
    public class ConfigLoaderTests
    {
        public ConfigLoaderTests()
        {
            // File.WriteAllLines throws when the folder is missing, so the folder of TomlPath is
            // made first.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigLoader.TomlPath)!);
        }

        [Fact]
        public void SaveThenLoadKeepsValuesAndForeignLines()
        {
            // page-size = 10 is overwritten with 250 on save; the comment, the [replace] header
            // and the unknown key must come back unchanged.
            File.WriteAllLines(ConfigLoader.TomlPath, new[] { "# 利用者のコメント", "[replace]", "unknown-key = 42", "page-size = 10" });
            ConfigLoader.LoadConfig();
            ConfigLoader.System.PageSize = 250;
            ConfigLoader.System.MaxCheckFile = 77;
            ConfigLoader.System.SaveExcelColumns = false;
            ConfigLoader.System.ExcludeDirectories = ".git, node_modules";
            ConfigLoader.Current.ReplaceSource = @"C:\data";
            ConfigLoader.Current.ReplaceDist = @"\\server\share";
            ConfigLoader.Current.IsRowHeightFixed = false;
            ConfigLoader.Current.DisplayColumns = new List<string> { ColumnNames.FileName, ColumnNames.SheetName };
            ConfigLoader.Current.ExcelColumns = new List<string>();
            ConfigLoader.SaveConfig();

            ConfigLoader.LoadConfig();

            Assert.Equal(250, ConfigLoader.System.PageSize);
            Assert.Equal(77, ConfigLoader.System.MaxCheckFile);
            Assert.False(ConfigLoader.System.SaveExcelColumns);
            Assert.Equal(".git, node_modules", ConfigLoader.System.ExcludeDirectories);
            Assert.Equal(@"C:\data", ConfigLoader.Current.ReplaceSource);
            Assert.Equal(@"\\server\share", ConfigLoader.Current.ReplaceDist);
            Assert.False(ConfigLoader.Current.IsRowHeightFixed);
            Assert.Equal(new[] { ColumnNames.FileName, ColumnNames.SheetName }, ConfigLoader.Current.DisplayColumns);
            Assert.Empty(ConfigLoader.Current.ExcelColumns);
            var text = File.ReadAllLines(ConfigLoader.TomlPath);
            Assert.Contains("# 利用者のコメント", text);
            Assert.Contains("[replace]", text);
            Assert.Contains("unknown-key = 42", text);
            // The saved key replaces the existing line instead of being added beside it.
            Assert.Single(text, l => l.StartsWith("page-size"));
        }

        [Fact]
        public void ValueThatWillNotParseKeepsTheDefaultAndIsReported()
        {
            File.WriteAllLines(ConfigLoader.TomlPath, new[] { "page-size = many", "save-display-columns = yes", "max-memory-size = 512" });
            // Cleared so that the count below holds only this load's errors.
            ConfigLoader.ErrorMessages.Clear();

            ConfigLoader.LoadConfig();

            // many is not a number and yes is not a boolean, so both keep their defaults and give
            // one error each, the page-size one first; the valid 512 is still read.
            Assert.Equal(new SystemConfig().PageSize, ConfigLoader.System.PageSize);
            Assert.True(ConfigLoader.System.SaveDisplayColumns);
            Assert.Equal(512, ConfigLoader.System.MaxMemorySizeMb);
            Assert.Equal(2, ConfigLoader.ErrorMessages.Count);
            Assert.Contains("page-size", ConfigLoader.ErrorMessages[0]);
        }

        [Fact]
        public void FavouritesRefuseEmptyDuplicateAndSixteenthAndSurviveSaveLoad()
        {
            File.WriteAllText(ConfigLoader.FavoriteIniPath, "# コメント\n\n/data/a\n");
            ConfigLoader.LoadFavorites();
            // The comment and the blank line are skipped.
            Assert.Equal(new[] { "/data/a" }, ConfigLoader.System.TargetDirOrFileSelector);

            Assert.False(ConfigLoader.TryAddFavorite("", out _));
            // Case and a trailing separator are ignored when looking for duplicates, so /DATA/A/
            // equals /data/a.
            Assert.False(ConfigLoader.TryAddFavorite("/DATA/A" + Path.DirectorySeparatorChar, out string dupMessage));
            Assert.Equal("既にお気に入り検索対象に登録されています。", dupMessage);
            // Fourteen more make fifteen in all, the most allowed; the sixteenth is refused.
            for (int i = 2; i <= 15; i++)
            {
                Assert.True(ConfigLoader.TryAddFavorite("/data/" + i, out _));
            }
            Assert.False(ConfigLoader.TryAddFavorite("/data/16", out string fullMessage));
            Assert.StartsWith("登録できませんでした。", fullMessage);

            // The list is emptied and read back, which shows that TryAddFavorite wrote each entry
            // to the file in order.
            ConfigLoader.System.TargetDirOrFileSelector = new List<string>();
            ConfigLoader.LoadFavorites();
            Assert.Equal(15, ConfigLoader.System.TargetDirOrFileSelector.Count);
            Assert.Equal("/data/15", ConfigLoader.System.TargetDirOrFileSelector[14]);
        }
    }
}
