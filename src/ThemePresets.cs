/*
 * Applies one of eight hard-coded appearance presets to an AppConfig, or saves and loads the
 * appearance part of an AppConfig as JSON files with the .snowtheme extension. ThemeFields is the
 * list of property names that Export reads and Import copies by reflection. Each name must match a
 * public AppConfig property, or GetProperty returns null and the call throws. ApplyBuiltIn and
 * Import both set ActivePresetName. Settings outside ThemeFields, such as tilt and
 * Enable3dCastShadow, are never written to or restored from a theme file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace SnowLyricsApp
{
    /// <summary>
    /// 8 套内置场景预设与 presets/*.snowtheme 主题文件。内置预设的字段与
    /// SettingsWindow.UpdateRecommendedCardStates 的推断表一致，且不改动当前 3D 姿态。
    /// </summary>
    public static class ThemePresets
    {
        /// <summary>主题文件保存的外观字段（皮肤、配色渐变、字体、字号与动效）。</summary>
        public static readonly string[] ThemeFields =
        {
            "WebSkinName", "Theme", "Palette", "UseCustomColors", "UseGradientColor", "CustomOnColor", "CustomOnEndColor", "CustomGlowColor",
            "FontFamily", "CustomFontFile", "FontWeight", "FontSize", "LetterSpacing", "GlowScale", "Opacity", "UnsungOpacity",
            "AnimStyle", "MotionSpeed", "LyricLayout", "TextAlign", "TextShadowStyle", "KaraokeSweep", "EnableWordLift",
            "AmbientHalo", "EnableParticles", "WallpaperAdaptMode", "Shadow3dStyle", "Shadow3dDepth", "CustomCss"
        };

        public const string Extension = ".snowtheme";

        /// <summary>套用一套内置预设；未知名称返回 false 且不改动配置。</summary>
        public static bool ApplyBuiltIn(AppConfig c, string name)
        {
            // Every known name writes the same seven fields through Set. An unknown name returns
            // before ActivePresetName is touched, so a failed call leaves the config exactly as it
            // was.
            switch (name)
            {
                case "莫奈极光无框": Set(c, "Aurora", "FoliaMonet", "Soft", false, "FullHarmony", "Float", "Dual"); break;
                case "晴空窗景电影感": Set(c, "Moon", "FoliaMonet", "Soft", true, "AutoContrast", "Float", "Dual"); break;
                case "清墨浅底": Set(c, "Moon", "FoliaMonet", "None", false, "AutoContrast", "Off", "Single"); break;
                case "森系暖阳": Set(c, "SnowWhite", "FoliaLumiere", "Soft", false, "FullHarmony", "Floor", "Dual"); break;
                case "落日余晖": Set(c, "Sunset", "FoliaLumiere", "Soft", true, "FullHarmony", "Mirror", "Dual"); break;
                case "镜台灵魂出窍": Set(c, "Ice", "FoliaDiorama", "Outline", false, "AutoContrast", "Extrude", "Triple"); break;
                case "赛博霓虹夜": Set(c, "Aurora", "FoliaDiorama", "Outline", false, "Off", "Chroma", "Dual"); break;
                case "绘光香槟舞台": Set(c, "Sunset", "FoliaLumiere", "Soft", false, "Off", "Float", "Triple"); break;
                default: return false;
            }
            c.ActivePresetName = name;
            return true;
        }

        /// <summary>
        /// Beyond its seven arguments, Set always resets Palette to "Skin" and turns custom and
        /// gradient colors off, so a preset replaces any earlier custom coloring.
        /// Enable3dCastShadow is derived from shadow3d: "Off" (清墨浅底) gives false, and "Floor"
        /// (森系暖阳) gives true.
        /// </summary>
        private static void Set(AppConfig c, string theme, string anim, string shadow, bool halo, string adapt, string shadow3d, string layout)
        {
            c.Theme = theme;
            c.AnimStyle = anim;
            c.TextShadowStyle = shadow;
            c.AmbientHalo = halo;
            c.WallpaperAdaptMode = adapt;
            c.Shadow3dStyle = shadow3d;
            c.Enable3dCastShadow = shadow3d != "Off";
            c.LyricLayout = layout;
            c.Palette = "Skin";
            c.UseCustomColors = false;
            c.UseGradientColor = false;
        }

        /// <summary>名称为空或含文件名不能容纳的字符时返回 false。</summary>
        public static bool IsValidName(string name)
        {
            // The Trim comparison refuses leading or trailing spaces, so " a" fails. The explicit
            // character list refuses these characters even where GetInvalidFileNameChars is
            // shorter. "." and ".." are refused outright.
            return !string.IsNullOrWhiteSpace(name) && name.Trim() == name && name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
        }

        /// <summary>把当前外观写成 dir/name.snowtheme，返回文件路径；名称无效时返回 null。</summary>
        public static string Export(AppConfig c, string name, string dir)
        {
            if (!IsValidName(name)) return null;
            // CreateDirectory does nothing when dir already exists. An existing file with the same
            // name is overwritten by WriteAllText.
            Directory.CreateDirectory(dir);
            var data = new Dictionary<string, object>();
            // The dictionary is keyed by property name, so the JSON keys match AppConfig's
            // properties and Import can deserialize them straight back into an AppConfig.
            foreach (string f in ThemeFields) data[f] = typeof(AppConfig).GetProperty(f).GetValue(c, null);
            string path = Path.Combine(dir, name + Extension);
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(data), Encoding.UTF8);
            return path;
        }

        /// <summary>读入主题文件的外观字段，活跃预设名取文件名。失败返回 false 且不改动配置。</summary>
        public static bool Import(AppConfig c, string path)
        {
            AppConfig t;
            // Deserializing into a whole AppConfig means that fields absent from the file take the
            // new object's defaults, and those defaults are then copied. An older file that lacks
            // a field therefore resets it instead of keeping the current value. Any read or parse
            // error, such as a missing file or non-JSON text, returns false before c is touched.
            try { t = new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return false; }
            // A null result is refused here, so the copy loop never reads properties from null.
            if (t == null) return false;
            foreach (string f in ThemeFields)
            {
                var p = typeof(AppConfig).GetProperty(f);
                p.SetValue(c, p.GetValue(t, null), null);
            }
            // The preset name comes from the file name rather than from any stored field, so
            // renaming the file renames the preset.
            c.ActivePresetName = Path.GetFileNameWithoutExtension(path);
            return true;
        }

        /// <summary>presets 目录中已保存的预设名（按文件名排序）。</summary>
        public static List<string> SavedNames(string dir)
        {
            if (!Directory.Exists(dir)) return new List<string>();
            // Sorting is ordinal and case-insensitive, so files "b" and "A" are listed as A, b.
            return Directory.GetFiles(dir, "*" + Extension).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
