/*
 * Borderless, transparent, always-available lyric overlay window that owns the config and ties
 * together the lyrics and overlay halves of the class. The constructor sets window style and
 * position, then starts the overlay and player polling. Once a native handle exists, click-through
 * and global Ctrl+Alt hotkeys are set up, and a message hook sends those hotkeys and a
 * show-settings message to handlers. Public members let the settings window change config; most
 * changes go through ApplyAndSaveFromSettings, which pushes them to the window and page and then
 * saves. It also handles startup registration, theme presets, skin copies, font import, dropped
 * files and the lyric cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace SnowLyricsApp
{
    /// <summary>
    /// 桌面歌词浮窗：无边框、透明、不占任务栏，由 WebView2 中的网页皮肤绘制歌词。
    /// 设置窗口通过本类的公开成员读写配置与状态。
    /// </summary>
    public partial class SnowLyricsWindow : Window
    {
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string FontsDir = Path.Combine(AppDir, "fonts");
        public static readonly string PresetsDir = Path.Combine(AppDir, "presets");
        public static readonly string SkinsDir = Path.Combine(AppDir, "skins");
        /// <summary>
        /// Per-user Run key; the value named "SnowLyrics" under it controls start with Windows.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public AppConfig Config { get; private set; }
        public bool IsClosingApp { get; private set; }

        private IntPtr _hwnd;
        private SettingsWindow _settings;
        /// <summary>
        /// Visibility is the result of three flags: this one from the user, the fullscreen guard,
        /// and the pause rule in the lyrics half.
        /// </summary>
        private bool _userHidden;
        private bool _fullscreenHidden;

        public SnowLyricsWindow(AppConfig config)
        {
            Config = config;
            Title = "SnowLyrics";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Background = Brushes.Transparent;
            // Height is fixed at 280; only the width comes from config.
            Height = 280;
            Width = Config.Width;
            Topmost = Config.Topmost;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Uses the saved position only when both coordinates exist; otherwise the window is
            // centred on screen.
            if (Config.Left.HasValue && Config.Top.HasValue) { Left = Config.Left.Value; Top = Config.Top.Value; }
            else PlaceAt("SnowWindow");

            SourceInitialized += OnOverlaySourceInitialized;
            Closed += (s, e) => StopOverlay();
            InitOverlay();
            InitNowPlaying();
        }

        private void OnOverlaySourceInitialized(object sender, EventArgs e)
        {
            // The native handle exists only from this point, so click-through, the hook and hotkey
            // registration all happen here.
            _hwnd = new WindowInteropHelper(this).Handle;
            Win32Helper.EnableFullGlass(_hwnd);
            HwndSource.FromHwnd(_hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
            Win32Helper.SetClickThrough(_hwnd, Config.Locked);
            HwndSource.FromHwnd(_hwnd).AddHook(WndProc);
            // Every hotkey needs Ctrl+Alt; MOD_NOREPEAT stops a held key from firing again and
            // again.
            uint mods = Win32Helper.MOD_CONTROL | Win32Helper.MOD_ALT | Win32Helper.MOD_NOREPEAT;
            Win32Helper.RegisterHotKey(_hwnd, Win32Helper.HK_TOGGLE_VISIBLE, mods, 0x4C); // L
            Win32Helper.RegisterHotKey(_hwnd, Win32Helper.HK_TOGGLE_LOCK, mods, 0x4B);    // K
            Win32Helper.RegisterHotKey(_hwnd, Win32Helper.HK_OFFSET_MINUS, mods, 0x25);   // ←
            Win32Helper.RegisterHotKey(_hwnd, Win32Helper.HK_OFFSET_PLUS, mods, 0x27);    // →
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32Helper.WM_HOTKEY)
            {
                switch (wParam.ToInt32())
                {
                    case Win32Helper.HK_TOGGLE_VISIBLE: ToggleVisibility(); break;
                    case Win32Helper.HK_TOGGLE_LOCK: SetLock(!Config.Locked); break;
                    case Win32Helper.HK_OFFSET_MINUS: AdjustTimeOffset(-0.5); break;
                    case Win32Helper.HK_OFFSET_PLUS: AdjustTimeOffset(0.5); break;
                }
                handled = true;
            }
            else if ((uint)msg == Win32Helper.WM_SHOW_SETTINGS)
            {
                ShowSettings();
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void ShowSettings()
        {
            // A single settings window is created once and reused, then restored if minimized and
            // brought to the front.
            if (_settings == null) _settings = new SettingsWindow(this);
            _settings.Show();
            if (_settings.WindowState == WindowState.Minimized) _settings.WindowState = WindowState.Normal;
            _settings.Activate();
        }

        /// <summary>把设置写回窗口与网页皮肤并保存 config.json；notice 非空时在歌词上短暂提示。</summary>
        public void ApplyAndSaveFromSettings(string notice = null)
        {
            // Order matters here: window properties, click-through, page config, notice, and save
            // last, so the saved file matches what is on screen.
            Topmost = Config.Topmost;
            Width = Config.Width;
            Win32Helper.SetClickThrough(_hwnd, Config.Locked);
            ApplyOverlayConfig();
            if (!string.IsNullOrEmpty(notice)) ShowNotice(notice);
            SaveConfig();
        }

        private void SaveConfig()
        {
            // Save failures are ignored; the settings stay in memory.
            try { Config.Save(AppConfig.DefaultPath); } catch { }
        }

        public void ToggleVisibility()
        {
            // Only the user flag changes; fullscreen or pause hiding can still keep the window
            // hidden.
            _userHidden = !_userHidden;
            UpdateVisibility();
        }

        /// <summary>用户隐藏、全屏避让与暂停自动隐藏任一成立时隐藏浮窗。</summary>
        private void UpdateVisibility()
        {
            bool show = !_userHidden && !_fullscreenHidden && !PauseHidden;
            if (show && !IsVisible) Show();
            else if (!show && IsVisible) Hide();
        }

        public void SetLock(bool locked)
        {
            Config.Locked = locked;
            ApplyAndSaveFromSettings(locked ? "已锁定 · 鼠标穿透" : "已解锁 · 可拖动");
        }

        public void ExitApplication()
        {
            // Set before anything closes so code that runs during the close can tell the app is
            // exiting.
            IsClosingApp = true;
            SaveConfig();
            if (_settings != null) _settings.Close();
            Close();
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Hotkeys are unregistered only if a handle was ever obtained.
            if (_hwnd != IntPtr.Zero)
                foreach (int id in new[] { Win32Helper.HK_TOGGLE_VISIBLE, Win32Helper.HK_TOGGLE_LOCK, Win32Helper.HK_OFFSET_MINUS, Win32Helper.HK_OFFSET_PLUS })
                    Win32Helper.UnregisterHotKey(_hwnd, id);
            base.OnClosed(e);
        }

        /// <summary>SnowWindow：屏幕中央；Top / Bottom：工作区顶部 / 底部居中。</summary>
        public void MoveToPreset(string preset)
        {
            PlaceAt(preset);
            Config.Left = Left;
            Config.Top = Top;
            SaveConfig();
        }

        private void PlaceAt(string preset)
        {
            Rect work = SystemParameters.WorkArea;
            // Centres horizontally in the work area: with a work width of 1920 and a window width
            // of 800, Left = (1920 - 800) / 2 = 560.
            Left = work.Left + (work.Width - Width) / 2;
            if (preset == "Top") Top = work.Top + 24;
            else if (preset == "Bottom") Top = work.Bottom - Height - 24;
            else Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
        }

        public bool IsStartupEnabled()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("SnowLyrics") != null;
            }
            catch { return false; }
        }

        public void SetStartupEnabled(bool enabled)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The exe path is quoted so a path with spaces still launches; DeleteValue
                    // with false does not throw when the value is missing.
                    if (enabled) k.SetValue("SnowLyrics", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                    else k.DeleteValue("SnowLyrics", false);
                }
            }
            catch (Exception ex) { ShowNotice("开机自启设置失败：" + ex.Message); }
        }

        /// <summary>恢复默认配置，窗口位置保留。</summary>
        public void ResetAllDefaults()
        {
            // A new default config replaces the old one, carrying over only the window position.
            Config = new AppConfig { Left = Config.Left, Top = Config.Top };
            ApplyAndSaveFromSettings("已恢复默认配置");
        }

        // ---- 预设与主题 ----

        /// <summary>内置预设或 presets/ 中保存的主题；3D 姿态保持不变。</summary>
        public void ApplyBuiltInTheme(string name)
        {
            bool ok = ThemePresets.ApplyBuiltIn(Config, name);
            if (!ok)
            {
                // The 3D tilt is saved before a presets-folder import and put back afterwards, so
                // an imported file cannot change it.
                double x = Config.TiltX, y = Config.TiltY, z = Config.TiltZ;
                ok = ThemePresets.Import(Config, Path.Combine(PresetsDir, name + ThemePresets.Extension));
                Config.TiltX = x; Config.TiltY = y; Config.TiltZ = z;
            }
            ApplyAndSaveFromSettings(ok ? "已应用预设：" + name : "未找到预设：" + name);
            // Refreshes the open settings window so its controls show the new config.
            if (_settings != null) _settings.SyncFromHost();
        }

        public void ApplyNamedPreset(string name) => ApplyBuiltInTheme(name);

        public List<string> GetSavedPresetNames() => ThemePresets.SavedNames(PresetsDir);

        public bool SaveCurrentAsPreset(string name) => !string.IsNullOrEmpty(ExportThemeFile(name, false));

        /// <summary>导出到 presets/名称.snowtheme，返回路径；名称无效或写入失败返回 null。</summary>
        public string ExportThemeFile(string name, bool showMessage)
        {
            string path = null;
            // Any exception from the export is treated as failure, so null is returned.
            try { path = ThemePresets.Export(Config, name, PresetsDir); } catch { }
            if (showMessage) MessageBox.Show(path != null ? "已保存预设：" + path : "预设名称无效或无法写入", "SnowLyrics");
            return path;
        }

        // ---- 皮肤与字体 ----

        public List<string> GetAvailableWebSkins()
        {
            if (!Directory.Exists(SkinsDir)) return new List<string>();
            // Only folders with an index.html count as skins; names are sorted without regard to
            // case.
            return Directory.GetDirectories(SkinsDir).Where(d => File.Exists(Path.Combine(d, "index.html")))
                .Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private string CurrentSkinDir => Path.Combine(SkinsDir, Config.WebSkinName ?? "snow-night");

        public void OpenCurrentSkinFolder()
        {
            try { Process.Start("explorer.exe", CurrentSkinDir); } catch { }
        }

        /// <summary>复制当前皮肤为「名称-custom」（重名时加序号）并切换过去。</summary>
        public void CreateCustomSkinCopy()
        {
            string src = CurrentSkinDir;
            if (!Directory.Exists(src)) return;
            string baseName = Path.GetFileName(src) + "-custom", name = baseName;
            // Finds the first unused name: "snow-night-custom", then "snow-night-custom2",
            // "snow-night-custom3", and so on.
            for (int i = 2; Directory.Exists(Path.Combine(SkinsDir, name)); i++) name = baseName + i;
            string dst = Path.Combine(SkinsDir, name);
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // Strips the source folder and its trailing separator to keep each file's relative
                // path inside the copy.
                string target = Path.Combine(dst, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
            Config.WebSkinName = name;
            ApplyAndSaveFromSettings("已新建皮肤副本：" + name);
        }

        /// <summary>把字体文件复制进 fonts/ 并启用。</summary>
        public void ImportCustomFontFile(string path)
        {
            try
            {
                Directory.CreateDirectory(FontsDir);
                string file = Path.GetFileName(path);
                string dst = Path.Combine(FontsDir, file);
                // The copy is skipped when the file already sits at the destination, so a file is
                // never copied onto itself.
                if (!string.Equals(Path.GetFullPath(path), dst, StringComparison.OrdinalIgnoreCase)) File.Copy(path, dst, true);
                Config.CustomFontFile = file;
                // The font family is taken from the file name: "MyFont.ttf" gives "MyFont".
                Config.FontFamily = Path.GetFileNameWithoutExtension(file);
                ApplyAndSaveFromSettings("已导入字体：" + Config.FontFamily);
                if (_settings != null) _settings.SyncFromHost();
            }
            catch (Exception ex) { ShowNotice("导入字体失败：" + ex.Message); }
        }

        /// <summary>字体 → 导入；.snowtheme → 导入主题；.lrc / .txt → 绑定为当前歌曲的歌词。</summary>
        public void HandleDroppedFile(string path)
        {
            // The extension is lowercased for matching; unrecognised extensions are ignored.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (ext == ".ttf" || ext == ".otf" || ext == ".woff2") ImportCustomFontFile(path);
            else if (ext == ".snowtheme")
            {
                try
                {
                    Directory.CreateDirectory(PresetsDir);
                    string name = Path.GetFileNameWithoutExtension(path);
                    string dst = Path.Combine(PresetsDir, name + ThemePresets.Extension);
                    // A theme is copied into the presets folder under its own name and then
                    // applied by that name, so it can be picked again later.
                    if (!string.Equals(Path.GetFullPath(path), dst, StringComparison.OrdinalIgnoreCase)) File.Copy(path, dst, true);
                    ApplyBuiltInTheme(name);
                }
                catch (Exception ex) { ShowNotice("导入主题失败：" + ex.Message); }
            }
            else if (ext == ".lrc" || ext == ".txt") BindDroppedLyrics(path);
        }

        // ---- 缓存 ----

        public string CacheDirPath => _engine.Cache.Dir;

        public Tuple<int, double> GetCacheStats() => _engine.Cache.Stats();

        public void ClearCache()
        {
            // Clears the lyric cache and tells the user on the overlay.
            _engine.Cache.Clear();
            ShowNotice("已清空歌词缓存");
        }
    }
}
