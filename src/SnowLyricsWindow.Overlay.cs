/*
 * Hosts the WebView2 page skin that draws the overlay and runs the window's background timers. The
 * web view is created once the window has loaded. It maps the app folder to a virtual https host
 * and opens the chosen skin, and each finished navigation marks the page ready and resends config,
 * lyrics, clock and any notice held back. Messages posted before the page is ready are dropped;
 * only the latest notice is kept for later. The timers cover fullscreen and Win+D guarding,
 * optional wallpaper sampling and an optional 50 ms audio-level feed, and page messages come back
 * as drag, wheel and double-click actions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.CoreAudioApi;

namespace SnowLyricsApp
{
    public partial class SnowLyricsWindow
    {
        private const string VirtualHost = "snowlyrics.local";
        private WebView2 _web;
        private bool _webReady;
        private string _loadedSkin;
        private string _pendingNotice;
        private DispatcherTimer _guardTimer, _backdropTimer, _audioTimer;
        private MMDevice _audioDevice;
        /// <summary>
        /// Stays null while wallpaper adapt is off; the properties below then return fixed defaults
        /// such as tone "dark" and luma 0.25.
        /// </summary>
        private BackdropSampleResult? _backdrop;

        public bool BackdropHasSample => _backdrop.HasValue && _backdrop.Value.Valid;
        public string BackdropTone => _backdrop.HasValue ? _backdrop.Value.Tone : "dark";
        public double BackdropLuma => _backdrop.HasValue ? _backdrop.Value.Luma : 0.25;
        public string BackdropRgb => _backdrop.HasValue ? _backdrop.Value.DomRgb : "64,148,226";
        public string BackdropStatusSummary => OverlayMessages.BackdropSummary(Config.WallpaperAdaptMode, _backdrop);

        private void InitOverlay()
        {
            _web = new WebView2 { DefaultBackgroundColor = Color.Transparent };
            Content = _web;
            Loaded += async (s, e) =>
            {
                try
                {
                    // The WebView2 user data folder is placed under the app folder.
                    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppDir, "WebView2Data"));
                    await _web.EnsureCoreWebView2Async(env);
                    _web.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, AppDir, CoreWebView2HostResourceAccessKind.Allow);
                    _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                    // This runs after every navigation, including a skin reload, so the new page
                    // always gets the full current state before any held-back notice.
                    _web.CoreWebView2.NavigationCompleted += (s2, e2) => { _webReady = true; ApplyOverlayConfig(); SendLyrics(); SendClock(); if (_pendingNotice != null) ShowNotice(_pendingNotice); _pendingNotice = null; };
                    LoadSkin();
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("WebView2 运行时不可用：" + ex.Message, "SnowLyrics"); }
            };

            _guardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _guardTimer.Tick += (s, e) => GuardTick();
            _guardTimer.Start();
            _backdropTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _backdropTimer.Tick += (s, e) => SampleBackdrop();
            // Fires 20 times a second; this timer and the backdrop timer are started only by
            // UpdateOptionalTimers, depending on config.
            _audioTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _audioTimer.Tick += (s, e) => SendAudioLevel();
            UpdateOptionalTimers();
        }

        private void LoadSkin()
        {
            _loadedSkin = Config.WebSkinName ?? "snow-night";
            // Marks the page as not ready so posts are dropped and notices are held until the new
            // navigation completes.
            _webReady = false;
            _web.CoreWebView2.Navigate("https://" + VirtualHost + "/skins/" + Uri.EscapeDataString(_loadedSkin) + "/index.html");
        }

        private void Post(string json)
        {
            // Messages sent before the page is ready are discarded, not queued.
            if (_webReady) _web.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>皮肤变了就重新载入，否则把显示选项发给页面。</summary>
        private void ApplyOverlayConfig()
        {
            // Timers follow config even before the web view exists, which is why this runs ahead
            // of the null check.
            UpdateOptionalTimers();
            if (_web == null || _web.CoreWebView2 == null) return;
            if (_loadedSkin != (Config.WebSkinName ?? "snow-night")) { LoadSkin(); return; }
            // The font is served from the fonts folder through the virtual host; an empty URL
            // means no custom font.
            string fontUrl = string.IsNullOrEmpty(Config.CustomFontFile) ? "" : "https://" + VirtualHost + "/fonts/" + Uri.EscapeDataString(Config.CustomFontFile);
            Post(OverlayMessages.Config(Config, fontUrl));
        }

        private void SendLyrics() => Post(OverlayMessages.Lyrics(_lyrics, _playing.Title, _playing.Artist));

        private void SendClock() => Post(OverlayMessages.Clock(_playing.Position, _playing.Playing));

        /// <summary>页面还在载入（如刚换皮肤）时先留着提示，载入完再发。</summary>
        private void ShowNotice(string text)
        {
            if (_webReady) Post(OverlayMessages.Of("notice", "text", text));
            else _pendingNotice = text;
        }

        public void Flash3dAlignGuide() => Post(OverlayMessages.Of("guide", "ms", 1200));

        /// <summary>页面消息：drag（未锁定时拖动）、wheel（未锁定时字号 ±2，16–88）、dblclick（打开设置）。</summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Input that is not a JSON object, or has no "type", is ignored.
            var msg = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as System.Collections.Generic.Dictionary<string, object>;
            if (msg == null || !msg.ContainsKey("type")) return;
            switch (Convert.ToString(msg["type"]))
            {
                case "drag":
                    if (Config.Locked) return;
                    Win32Helper.BeginNativeDrag(_hwnd);
                    // The window position is read right after the native drag call and saved to
                    // config.
                    Config.Left = Left;
                    Config.Top = Top;
                    SaveConfig();
                    break;
                case "wheel":
                    if (Config.Locked) return;
                    // Only the sign of delta counts: each wheel step changes the size by 2,
                    // clamped to 16–88, so 87 goes to 88, not 89.
                    double delta = Convert.ToDouble(msg["delta"]) > 0 ? 2 : -2;
                    Config.FontSize = Math.Max(16, Math.Min(88, Config.FontSize + delta));
                    ApplyAndSaveFromSettings(null);
                    break;
                case "dblclick":
                    ShowSettings();
                    break;
            }
        }

        /// <summary>全屏避让与防 Win+D。</summary>
        private void GuardTick()
        {
            if (_hwnd == IntPtr.Zero) return;
            // Checks whether another app has a fullscreen foreground window, passing this
            // process's id and window handle to the helper.
            _fullscreenHidden = Config.AutoHideFullscreen && Win32Helper.IsForegroundAppFullscreen((uint)System.Diagnostics.Process.GetCurrentProcess().Id, _hwnd);
            UpdateVisibility();
            if (Config.PreventWinDHide && IsVisible)
            {
                var cls = new System.Text.StringBuilder(64);
                Win32Helper.GetClassName(Win32Helper.GetForegroundWindow(), cls, cls.Capacity);
                // WorkerW and Progman are the Windows desktop shell classes; the window is forced
                // visible when the desktop comes to the front or Win32 reports the window as
                // hidden.
                if (cls.ToString() == "WorkerW" || cls.ToString() == "Progman" || !Win32Helper.IsWindowVisible(_hwnd))
                    Win32Helper.ForceShow(_hwnd, Config.Topmost);
            }
        }

        private void UpdateOptionalTimers()
        {
            // Guards calls that come before InitOverlay has created the timers.
            if (_backdropTimer == null) return;
            // A null mode counts as "Off"; the comparison ignores case.
            bool adapt = !string.Equals(Config.WallpaperAdaptMode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase);
            // Takes a sample at once instead of waiting for the first two-second tick.
            if (adapt && !_backdropTimer.IsEnabled) { _backdropTimer.Start(); SampleBackdrop(); }
            else if (!adapt) { _backdropTimer.Stop(); _backdrop = null; }

            if (Config.EnableAudioReactive && !_audioTimer.IsEnabled)
            {
                // Uses the default multimedia render device; on failure the timer stays stopped,
                // so the next config apply tries again.
                try { _audioDevice = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); _audioTimer.Start(); }
                catch { _audioDevice = null; }
            }
            else if (!Config.EnableAudioReactive && _audioTimer.IsEnabled)
            {
                _audioTimer.Stop();
                if (_audioDevice != null) { _audioDevice.Dispose(); _audioDevice = null; }
            }
        }

        /// <summary>采样浮窗下方的壁纸，结果供设置页显示并发给皮肤。</summary>
        private void SampleBackdrop()
        {
            if (_hwnd == IntPtr.Zero) return;
            Win32Helper.RECT r;
            if (!Win32Helper.GetWindowRect(_hwnd, out r)) return;
            // The previous tone is passed to the sampler along with the window's screen rectangle.
            _backdrop = WallpaperBackdropSampler.Sample(new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), _backdrop.HasValue ? _backdrop.Value.Tone : null);
            // Invalid samples are still stored for the status summary but are not posted to the
            // skin.
            if (_backdrop.Value.Valid) Post(OverlayMessages.Backdrop(_backdrop.Value, Config.WallpaperAdaptMode));
        }

        private void SendAudioLevel()
        {
            // Master peak rounded to three decimals; any exception, such as a missing device,
            // skips that tick.
            try { Post(OverlayMessages.Of("audio", "level", Math.Round(_audioDevice.AudioMeterInformation.MasterPeakValue, 3))); }
            catch { }
        }

        private void StopOverlay()
        {
            _guardTimer.Stop();
            _backdropTimer.Stop();
            _audioTimer.Stop();
            // Also stops the player poll timer from the lyrics half, so no tick runs after close.
            _pollTimer.Stop();
            if (_audioDevice != null) _audioDevice.Dispose();
        }
    }
}
