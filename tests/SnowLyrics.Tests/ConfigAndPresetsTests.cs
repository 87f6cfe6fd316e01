/*
 * xUnit tests for AppConfig save and load, the built-in presets, theme file export, import and
 * name checks, a cross-check of resource keys between the settings code and SettingsTheme.xaml,
 * and LyricCache statistics. Each test works in its own folder from TestDirs.NewTemp, so tests
 * share no files. The preset theory pairs each name with its expected Theme and AnimStyle. It also
 * runs the result through a local copy of the inference table to confirm that the same name comes
 * back.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SnowLyricsApp;
using Xunit;

namespace SnowLyrics.Tests
{
    public class ConfigAndPresetsTests
    {
        [Fact]
        public void ConfigSavedAndLoadedKeepsChangedValues()
        {
            string path = Path.Combine(TestDirs.NewTemp(), "config.json");
            // Left defaults to null, as the next test shows, so 120.5 checks that a fractional
            // nullable value survives the JSON round trip.
            var cfg = new AppConfig { FontSize = 48, Enable3dCastShadow = false, FontWeight = 700, AnimStyle = "FoliaMonet", Locked = true, Left = 120.5, Top = 40, CustomCss = ".a{}" };
            cfg.Save(path);
            var back = AppConfig.Load(path);
            Assert.Equal(48, back.FontSize);
            Assert.False(back.Enable3dCastShadow);
            Assert.Equal(700, back.FontWeight);
            Assert.Equal("FoliaMonet", back.AnimStyle);
            Assert.True(back.Locked);
            Assert.Equal(120.5, back.Left);
            Assert.Equal(".a{}", back.CustomCss);
        }

        [Fact]
        public void MissingOrBrokenConfigGivesDefaults()
        {
            string dir = TestDirs.NewTemp();
            // A missing file and unparsable text must both fall back to defaults, so the loop
            // checks the same default values on each.
            var missing = AppConfig.Load(Path.Combine(dir, "none.json"));
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
            var broken = AppConfig.Load(Path.Combine(dir, "bad.json"));
            foreach (var c in new[] { missing, broken })
            {
                Assert.Equal("snow-night", c.WebSkinName);
                Assert.Equal("RiseFade", c.AnimStyle);
                Assert.Equal(0.54, c.UnsungOpacity);
                Assert.Null(c.Left);
            }
        }

        [Theory]
        [InlineData("莫奈极光无框", "Aurora", "FoliaMonet")]
        [InlineData("晴空窗景电影感", "Moon", "FoliaMonet")]
        [InlineData("清墨浅底", "Moon", "FoliaMonet")]
        [InlineData("森系暖阳", "SnowWhite", "FoliaLumiere")]
        [InlineData("落日余晖", "Sunset", "FoliaLumiere")]
        [InlineData("镜台灵魂出窍", "Ice", "FoliaDiorama")]
        [InlineData("赛博霓虹夜", "Aurora", "FoliaDiorama")]
        [InlineData("绘光香槟舞台", "Sunset", "FoliaLumiere")]
        public void BuiltInPresetSetsInferredFieldsAndKeepsTilt(string name, string theme, string anim)
        {
            // These starting values make the preset prove that it overwrites fields. Halo true
            // with TextShadowStyle "None" could satisfy both Moon rows of InferredName, so 清墨浅底
            // (halo false) only infers correctly if ApplyBuiltIn resets AmbientHalo. The nonzero
            // tilts check that ApplyBuiltIn leaves the 3D pose alone.
            var c = new AppConfig { TiltX = 3, TiltY = -12, TiltZ = 5, AmbientHalo = true, TextShadowStyle = "None" };
            Assert.True(ThemePresets.ApplyBuiltIn(c, name));
            Assert.Equal(theme, c.Theme);
            Assert.Equal(anim, c.AnimStyle);
            Assert.Equal(name, c.ActivePresetName);
            // The int literals -12 and 5 are promoted to double, so the array compares element by
            // element with the three tilt values.
            Assert.Equal(new[] { 3.0, -12, 5 }, new[] { c.TiltX, c.TiltY, c.TiltZ });
            Assert.Equal(name, InferredName(c));
        }

        /// <summary>UpdateRecommendedCardStates 的推断表（无活跃名时）。</summary>
        private static string InferredName(AppConfig c)
        {
            if (c.Theme == "Moon" && c.AnimStyle == "FoliaMonet" && c.AmbientHalo) return "晴空窗景电影感";
            if (c.Theme == "Moon" && c.AnimStyle == "FoliaMonet" && c.TextShadowStyle == "None") return "清墨浅底";
            if (c.Theme == "SnowWhite" && c.AnimStyle == "FoliaLumiere") return "森系暖阳";
            if (c.Theme == "Sunset" && c.AnimStyle == "FoliaLumiere" && c.AmbientHalo) return "落日余晖";
            if (c.Theme == "Aurora" && c.AnimStyle == "FoliaDiorama") return "赛博霓虹夜";
            if (c.AnimStyle == "FoliaMonet" && c.Theme == "Aurora") return "莫奈极光无框";
            if (c.AnimStyle == "FoliaLumiere" && c.Theme == "Sunset") return "绘光香槟舞台";
            if (c.AnimStyle == "FoliaDiorama" && c.Theme == "Ice") return "镜台灵魂出窍";
            return "";
        }

        [Fact]
        public void UnknownPresetNameChangesNothing()
        {
            var c = new AppConfig();
            Assert.False(ThemePresets.ApplyBuiltIn(c, "不存在"));
            // An unknown name must leave the defaults in place: "Ice" for Theme and an empty
            // ActivePresetName.
            Assert.Equal("Ice", c.Theme);
            Assert.Equal("", c.ActivePresetName);
        }

        [Fact]
        public void ThemeExportedAndImportedRestoresAppearance()
        {
            string dir = TestDirs.NewTemp();
            // TiltY is outside ThemeFields, so after import the other config must keep its own -3
            // rather than 7.
            var c = new AppConfig { Theme = "Sunset", UseCustomColors = true, CustomOnColor = "#FFAA00", FontFamily = "LXGW WenKai", FontSize = 52, AnimStyle = "FoliaSpring", TiltY = 7 };
            string path = ThemePresets.Export(c, "我的雪夜", dir);
            // SavedNames strips the extension, so the exported file is listed by its bare name.
            Assert.Equal(new[] { "我的雪夜" }, ThemePresets.SavedNames(dir).ToArray());

            var other = new AppConfig { TiltY = -3 };
            Assert.True(ThemePresets.Import(other, path));
            Assert.Equal("Sunset", other.Theme);
            Assert.True(other.UseCustomColors);
            Assert.Equal("#FFAA00", other.CustomOnColor);
            Assert.Equal("LXGW WenKai", other.FontFamily);
            Assert.Equal(52, other.FontSize);
            Assert.Equal("FoliaSpring", other.AnimStyle);
            Assert.Equal(-3, other.TiltY);
            Assert.Equal("我的雪夜", other.ActivePresetName);
        }

        [Theory]
        [InlineData("a:b")]
        [InlineData("a/b")]
        [InlineData("what?")]
        [InlineData("  ")]
        public void ThemeNameAFileCannotHoldIsRefused(string name)
        {
            string dir = TestDirs.NewTemp();
            Assert.Null(ThemePresets.Export(new AppConfig(), name, dir));
            Assert.Empty(ThemePresets.SavedNames(dir));
        }

        [Fact]
        public void BrokenThemeFileIsNotImported()
        {
            string path = Path.Combine(TestDirs.NewTemp(), "bad.snowtheme");
            // "<xml/>" is not JSON, so deserialization throws, Import returns false, and
            // ActivePresetName keeps its empty default.
            File.WriteAllText(path, "<xml/>");
            var c = new AppConfig();
            Assert.False(ThemePresets.Import(c, path));
            Assert.Equal("", c.ActivePresetName);
        }

        [Fact]
        public void EveryResourceKeyTheCodeAsksForIsInTheDictionary()
        {
            string src = Path.Combine(TestDirs.RepoRoot(), "src");
            // Collects every x:Key defined in the settings resource dictionary.
            var defined = Regex.Matches(File.ReadAllText(Path.Combine(src, "SettingsTheme.xaml")), "x:Key=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var code = string.Concat(Directory.GetFiles(src, "SettingsWindow*.cs").Select(File.ReadAllText));
            // Takes quoted literals that start with Sc or Pal plus an uppercase letter and do not
            // end in Group, or PascalCase names ending in Brush, Color or Style. "ScSkyBg1"
            // matches the first branch and "NavButtonStyle" the second. The two Contains checks
            // prove the pattern still finds keys, so the final Except cannot pass just because
            // nothing matched.
            var asked = Regex.Matches(code, "\"((?:Sc|Pal)[A-Z][A-Za-z0-9]*(?<!Group)|[A-Z][A-Za-z0-9]*(?:Brush|Color|Style))\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Contains("ScSkyBg1", asked);
            Assert.Contains("NavButtonStyle", asked);
            Assert.Empty(asked.Except(defined));
        }

        [Fact]
        public void CacheStatsCountFilesAndKbAndClearEmptiesIt()
        {
            // Stats returns a tuple: Item1 is the file count and Item2 is the total size in KB.
            var cache = new LyricCache(Path.Combine(TestDirs.NewTemp(), "cache"));
            Assert.Equal(0, cache.Stats().Item1);
            var doc = new LyricDocument { Title = "雪", Lines = { new LyricLine { Start = 1, Text = "雪落" } } };
            cache.Save(doc, "雪", "歌手");
            // Saving the same document under the titles 雪 and 夜 must produce two files, so the
            // title and artist arguments, not the document, decide the file.
            cache.Save(doc, "夜", "歌手");
            var stats = cache.Stats();
            Assert.Equal(2, stats.Item1);
            double bytes = new DirectoryInfo(cache.Dir).GetFiles().Sum(f => f.Length);
            // Item2 must equal the total bytes divided by 1024 to six decimal places. For example,
            // two files totalling 512 bytes give 0.5.
            Assert.Equal(bytes / 1024.0, stats.Item2, 6);
            cache.Clear();
            Assert.Equal(0, cache.Stats().Item1);
            Assert.Empty(Directory.GetFiles(cache.Dir));
        }
    }
}
