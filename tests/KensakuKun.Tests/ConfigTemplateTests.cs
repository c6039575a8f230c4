using System;
using System.IO;
using Xunit;

namespace KensakuKun.Tests
{
    // ConfigLoader is static: tests that read or write its files share this collection.
    [Collection("ConfigLoader")]
    public class ConfigTemplateTests
    {
        [Fact]
        public void ShippedTemplateLoadsWithoutErrorsAsTheDefaults()
        {
            // The template the first start copies, as the build output holds it
            string template = Path.Combine(AppContext.BaseDirectory, "MyResources", "Templates", "kensaku-kun.toml");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigLoader.TomlPath)!);
            File.Copy(template, ConfigLoader.TomlPath, true);
            int errorsBefore = ConfigLoader.ErrorMessages.Count;

            ConfigLoader.LoadConfig();

            Assert.Equal(errorsBefore, ConfigLoader.ErrorMessages.Count);
            Assert.Equivalent(new SystemConfig(), ConfigLoader.System, strict: true);
            Assert.Equivalent(new AppConfig(), ConfigLoader.Current, strict: true);
        }
    }
}
