/*
 * Builds every JSON string the host sends to the web skin, each a dictionary with a type field
 * plus its payload. Config copies the listed AppConfig properties by reflection, and Lyrics, Clock
 * and Backdrop wrap lyric, clock and wallpaper-sample state. Of covers single-value messages, and
 * BackdropSummary turns the same sample into settings-page text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace SnowLyricsApp
{
    /// <summary>宿主发给网页皮肤的 JSON 消息（字段名即皮肤脚本读取的名字），以及背景感知的状态文字。</summary>
    public static class OverlayMessages
    {
        /// <summary>原样发给皮肤的显示选项（AppConfig 的属性名）。</summary>
        public static readonly string[] DisplayFields =
        {
            "FontSize", "LetterSpacing", "Opacity", "GlowScale", "UnsungOpacity", "TiltX", "TiltY", "TiltZ", "Shadow3dDepth",
            "FontFamily", "FontWeight", "Theme", "Palette", "UseCustomColors", "UseGradientColor", "CustomOnColor", "CustomOnEndColor",
            "CustomGlowColor", "CustomCss", "AnimStyle", "MotionSpeed", "LyricLayout", "TextAlign", "TextShadowStyle", "KaraokeSweep",
            "EnableWordLift", "EnableAudioReactive", "ShowPrevLine", "ShowNextLine", "ShowTranslation", "ShowRomaji", "ShowMeta",
            "WallpaperAdaptMode", "AmbientHalo", "EnableParticles", "Locked"
        };

        private static string Json(object o) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o);

        /// <summary>fontUrl 为自定义字体文件的网址（没有时为空）。Shadow3dStyle 已按旧的 Enable3dCastShadow 解析。</summary>
        public static string Config(AppConfig c, string fontUrl)
        {
            var cfg = DisplayFields.ToDictionary(f => f, f => typeof(AppConfig).GetProperty(f).GetValue(c, null));
            // A non-empty Shadow3dStyle wins. Otherwise Enable3dCastShadow decides, with false
            // giving "Off" and null or true giving "Float".
            cfg["Shadow3dStyle"] = !string.IsNullOrEmpty(c.Shadow3dStyle) ? c.Shadow3dStyle : (c.Enable3dCastShadow ?? true ? "Float" : "Off");
            cfg["FontUrl"] = fontUrl ?? "";
            return Json(new Dictionary<string, object> { { "type", "config" }, { "config", cfg } });
        }

        public static string Lyrics(LyricDocument doc, string title, string artist)
        {
            // A null document still sends an empty lines array, so the message always carries
            // lines; each line is serialized with its words, translation and romaji.
            return Json(new Dictionary<string, object>
            {
                { "type", "lyrics" }, { "title", title ?? "" }, { "artist", artist ?? "" },
                { "source", doc != null ? doc.Source : "" }, { "lines", doc != null ? doc.Lines : new List<LyricLine>() }
            });
        }

        /// <summary>
        /// Position is rounded to milliseconds, e.g. 12.34567 becomes 12.346.
        /// </summary>
        public static string Clock(double position, bool playing) =>
            Json(new Dictionary<string, object> { { "type", "clock" }, { "position", Math.Round(position, 3) }, { "playing", playing } });

        /// <summary>明暗自适应只发色调；取色融合再加主色与投影色。</summary>
        public static string Backdrop(BackdropSampleResult r, string mode)
        {
            var m = new Dictionary<string, object> { { "type", "backdrop" }, { "tone", r.Tone }, { "luma", r.Luma } };
            // Any mode other than FullHarmony sends only tone and luma.
            if (mode == "FullHarmony") { m["dom"] = r.DomRgb; m["shadow"] = r.ShadowRgb; }
            return Json(m);
        }

        public static string Of(string type, string key, object value) =>
            Json(new Dictionary<string, object> { { "type", type }, { key, value } });

        /// <summary>设置页「背景感知」一栏的文字。</summary>
        public static string BackdropSummary(string mode, BackdropSampleResult? sample)
        {
            // A null mode counts as Off, and the comparison ignores case.
            if (string.Equals(mode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase)) return "壁纸适配已关闭";
            if (sample == null) return "等待首次采样…";
            BackdropSampleResult r = sample.Value;
            // An invalid sample still reports which tone is in use; any tone other than "light" is
            // described as dark.
            if (!r.Valid) return "未能读取壁纸，沿用" + (r.Tone == "light" ? "浅色" : "深色") + "方案";
            return (r.Tone == "light" ? "浅色壁纸" : "深色壁纸") + " · 亮度 " + Math.Round(r.Luma * 100) + "% · 主色 " + r.DomRgb;
        }
    }
}
