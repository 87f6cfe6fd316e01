/*
 * Checks the JSON messages that OverlayMessages builds for the overlay skin, decoding each one
 * with JavaScriptSerializer into dictionaries. The tests confirm that the config field names match
 * what the skin script reads, that the backdrop summary text follows the sample and mode, and that
 * colours are sent only in one mode.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SnowLyricsApp;
using Xunit;

namespace SnowLyrics.Tests
{
    public class OverlayMessagesTests
    {
        [Fact]
        public void ConfigMessageCarriesEveryDisplayOptionUnderTheNameTheSkinReads()
        {
            var cfg = new AppConfig { FontSize = 50, Shadow3dStyle = "", Enable3dCastShadow = false, AnimStyle = "FoliaDiorama", ShowRomaji = true };
            var msg = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(OverlayMessages.Config(cfg, "https://snowlyrics.local/fonts/a.ttf"));
            var sent = (Dictionary<string, object>)msg["config"];
            Assert.Equal("config", msg["type"]);
            // JavaScriptSerializer decodes whole numbers as int, so the expected value is the int
            // 50.
            Assert.Equal(50, sent["FontSize"]);
            Assert.Equal("Off", sent["Shadow3dStyle"]);
            Assert.Equal("FoliaDiorama", sent["AnimStyle"]);
            Assert.Equal(true, sent["ShowRomaji"]);
            Assert.Equal("https://snowlyrics.local/fonts/a.ttf", sent["FontUrl"]);
            // This reads the snow-night skin script from the repository. Every key sent must
            // appear there as "c.<key>", so renaming a field on only one side makes the test fail.
            string script = File.ReadAllText(Path.Combine(TestDirs.RepoRoot(), "src", "skins", "snow-night", "app.js"));
            Assert.Empty(sent.Keys.Where(k => !script.Contains("c." + k)));
            // Every name listed in DisplayFields must also be present in the message.
            Assert.Empty(OverlayMessages.DisplayFields.Except(sent.Keys));
        }

        [Fact]
        public void BackdropSummaryFollowsTheSample()
        {
            // A luma of 0.213 is shown as 21% and 0.71 as 71%.
            var dark = new BackdropSampleResult { Valid = true, Tone = "dark", Luma = 0.213, DomRgb = "64,148,226" };
            var light = new BackdropSampleResult { Valid = true, Tone = "light", Luma = 0.71, DomRgb = "200,180,90" };
            var invalid = new BackdropSampleResult { Valid = false, Tone = "dark", Luma = 0.25 };
            Assert.Equal("深色壁纸 · 亮度 21% · 主色 64,148,226", OverlayMessages.BackdropSummary("AutoContrast", dark));
            Assert.Equal("浅色壁纸 · 亮度 71% · 主色 200,180,90", OverlayMessages.BackdropSummary("FullHarmony", light));
            // An invalid sample gives the fallback text whatever its tone. A null sample gives the
            // waiting text, and mode "off" gives the disabled text even when the sample is valid.
            Assert.Equal("未能读取壁纸，沿用深色方案", OverlayMessages.BackdropSummary("FullHarmony", invalid));
            Assert.Equal("等待首次采样…", OverlayMessages.BackdropSummary("AutoContrast", null));
            Assert.Equal("壁纸适配已关闭", OverlayMessages.BackdropSummary("off", dark));
        }

        [Fact]
        public void BackdropMessageSendsColoursOnlyForFullHarmony()
        {
            var r = new BackdropSampleResult { Valid = true, Tone = "light", Luma = 0.7, DomRgb = "1,2,3", ShadowRgb = "4,5,6" };
            var ser = new JavaScriptSerializer();
            // AutoContrast sends only the tone. FullHarmony adds the dom and shadow colour
            // strings.
            var tone = (Dictionary<string, object>)ser.DeserializeObject(OverlayMessages.Backdrop(r, "AutoContrast"));
            var full = (Dictionary<string, object>)ser.DeserializeObject(OverlayMessages.Backdrop(r, "FullHarmony"));
            Assert.Equal("light", tone["tone"]);
            Assert.False(tone.ContainsKey("dom"));
            Assert.Equal(("1,2,3", "4,5,6"), (full["dom"], full["shadow"]));
        }
    }
}
