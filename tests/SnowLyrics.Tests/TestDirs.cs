/*
 * Provides a separate temporary directory for each caller and locates the repository root. NewTemp
 * creates a directory with a GUID name under the system temp path. RepoRoot starts at the test
 * binaries' base directory and walks up until it finds src/SnowLyrics.csproj.
 */
using System;
using System.IO;

namespace SnowLyrics.Tests
{
    /// <summary>每个测试自己的临时目录，以及仓库根目录。</summary>
    internal static class TestDirs
    {
        public static string NewTemp()
        {
            // The "N" format gives 32 hex digits with no hyphens, which makes each path unique.
            string dir = Path.Combine(Path.GetTempPath(), "snowlyrics-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "SnowLyrics.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
