using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace KensakuKun.Tests
{
    /// <summary>
    /// The program keeps its data under Environment.SpecialFolder.LocalApplicationData, which on
    /// Linux follows XDG_DATA_HOME: point it at a temporary folder before any test touches it.
    /// </summary>
    internal static class TestDataFolder
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "kensaku-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }
    }
}
