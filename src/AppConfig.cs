/*
 * Holds every user setting as one object whose property initializers are the defaults, and
 * round-trips it to a JSON file with JavaScriptSerializer. Load never throws: a missing file, an
 * unreadable or unparsable file, or JSON that deserializes to null all yield a fresh instance with
 * every default. Properties absent from an otherwise valid file keep their initializer values.
 * Save overwrites the whole file from the current properties, so callers change properties first
 * and then save.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SnowLyricsApp
{
    /// <summary>
    /// 全部用户配置。以 JSON 保存在程序目录下的 config.json（不占用 C 盘）。默认值与
    /// SettingsWindow.SyncFromHost 中的回退值一致。
    /// </summary>
    public class AppConfig
    {
        public double FontSize { get; set; } = 34;
        public double LetterSpacing { get; set; } = 1.0;
        public double Opacity { get; set; } = 1.0;
        public double GlowScale { get; set; } = 1.0;
        public double UnsungOpacity { get; set; } = 0.54;
        public double Width { get; set; } = 900;
        public double TiltX { get; set; }
        public double TiltY { get; set; }
        public double TiltZ { get; set; }
        public string Shadow3dStyle { get; set; } = "Float";
        /// <summary>
        /// Nullable so that a file without this key can be told apart from an explicit false;
        /// OverlayMessages.Config reads it only when Shadow3dStyle is empty, and treats null as
        /// true.
        /// </summary>
        public bool? Enable3dCastShadow { get; set; }
        public double Shadow3dDepth { get; set; } = 1.0;

        public string WebSkinName { get; set; } = "snow-night";
        public string FontFamily { get; set; } = "Noto Serif SC";
        public string CustomFontFile { get; set; } = "";
        public int FontWeight { get; set; } = 500;
        public string Theme { get; set; } = "Ice";
        public string Palette { get; set; } = "Skin";
        public bool UseCustomColors { get; set; }
        public bool UseGradientColor { get; set; }
        public string CustomOnColor { get; set; } = "";
        public string CustomOnEndColor { get; set; } = "";
        public string CustomGlowColor { get; set; } = "";
        public string CustomCss { get; set; } = "";
        public string ActivePresetName { get; set; } = "";

        public string AnimStyle { get; set; } = "RiseFade";
        public string MotionSpeed { get; set; } = "Normal";
        public string LyricLayout { get; set; } = "Dual";
        public string TextAlign { get; set; } = "Center";
        public string TextShadowStyle { get; set; } = "Soft";
        public bool KaraokeSweep { get; set; } = true;
        public bool EnableWordLift { get; set; }
        public bool EnableAudioReactive { get; set; }
        public bool ShowPrevLine { get; set; }
        public bool ShowNextLine { get; set; } = true;
        public bool ShowTranslation { get; set; } = true;
        public bool ShowRomaji { get; set; }
        public bool ShowMeta { get; set; } = true;
        public bool AutoHideOnPause { get; set; }
        public bool EnablePlayerUiSync { get; set; }
        public string PreferredSource { get; set; } = "Kugou";

        public string WallpaperAdaptMode { get; set; } = "Off";
        public bool AmbientHalo { get; set; }
        public bool EnableParticles { get; set; } = true;

        public bool Locked { get; set; }
        public bool Topmost { get; set; } = true;
        public bool PreventWinDHide { get; set; } = true;
        public bool AutoHideFullscreen { get; set; } = true;

        /// <summary>歌词窗口左上角位置；null 表示尚未拖动过，启动时放到屏幕中央。</summary>
        public double? Left { get; set; }
        public double? Top { get; set; }

        /// <summary>
        /// Resolved against the application base directory rather than the working directory, so
        /// the file location does not depend on how the program is started.
        /// </summary>
        public static string DefaultPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        /// <summary>缺失或损坏的文件都返回默认配置。</summary>
        public static AppConfig Load(string path)
        {
            // Any exception from the existence check, the read or the deserialization falls
            // through to the defaults below.
            try
            {
                if (File.Exists(path))
                    return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(path, Encoding.UTF8)) ?? new AppConfig();
            }
            catch { }
            return new AppConfig();
        }

        public void Save(string path)
        {
            // Writes UTF-8 text; any I/O error, including a missing directory, propagates to the
            // caller, unlike Load.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }
}
