/*
 * Builds a settings window for a `SnowLyricsWindow` host and keeps it alive by hiding it instead
 * of closing it, unless the host reports that the whole app is closing. The constructor runs in a
 * fixed order: it sets the window and text rendering options, loads the icon, injects the resource
 * dictionary and binds the background and foreground to its brushes. It then builds the layout,
 * pulls the current settings from the host and opens the "Presets" tab. Files dropped on the
 * window are forwarded to the host, and a 250 ms timer refreshes live status only while the window
 * is visible. The many fields hold controls and per-group lookup tables that layout, sync and
 * refresh code share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace SnowLyricsApp
{
    /// <summary>
    /// 独立设置窗口
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The native call returns an HRESULT as an int, because PreserveSig is true; every caller
        /// in this class ignores it.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// These are `DWMWINDOWATTRIBUTE` ids passed as the `attr` argument of
        /// `DwmSetWindowAttribute`, each with a 4-byte int value.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_CAPTION_COLOR = 35;

        /// <summary>
        /// The main window whose state this panel mirrors; drops are handed to it, and its
        /// `IsClosingApp` flag decides whether closing really closes.
        /// </summary>
        private readonly SnowLyricsWindow _host;
        /// <summary>
        /// Both tables are keyed by tab name, such as "Presets", the key passed to `SwitchTab` at
        /// startup.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, FrameworkElement> _pages = new Dictionary<string, FrameworkElement>();
        
        /// <summary>
        /// Each table maps a string key to one radio button of a single option group, so code
        /// holding a key can find its button.
        /// </summary>
        private readonly Dictionary<string, RadioButton> _skinRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _weightRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _paletteRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _animRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _motionSpeedRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _layoutRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _alignRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _shadowRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _sourceRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _adaptRadios = new Dictionary<string, RadioButton>();
        private readonly Dictionary<string, RadioButton> _shadow3dStyleRadios = new Dictionary<string, RadioButton>();
        private TextBox _txtHexOn;
        private TextBox _txtHexOnEnd;
        private TextBox _txtHexGlow;
        private Ellipse _dotHexOn;
        private Ellipse _dotHexOnEnd;
        private Ellipse _dotHexGlow;
        private CheckBox _chkGradient;
        private WrapPanel _presetWrap;
        private readonly Dictionary<string, Border> _recPresetCards = new Dictionary<string, Border>();
        private readonly Dictionary<string, Button> _recPresetBtns = new Dictionary<string, Button>();
        private WrapPanel _fontChipsWrap;
        private Border _skinSegHost;
        private ScrollViewer _mainPageScroll;
        private readonly Dictionary<string, ScrollViewer> _pageScrolls = new Dictionary<string, ScrollViewer>();
        private TextBlock _lblActiveFontBadge;
        private Border _advCustomBadgePill;
        private TextBlock _advCustomBadgeText;

        private string _lastHexOn = "";
        private string _lastHexOnEnd = "";
        private string _lastHexGlow = "";
        private string _cachedPreviewFontKey = "";
        private FontFamily _cachedPreviewFontFam;
        
        private TextBlock _previewUnsung;
        private TextBlock _previewGlowLayer;
        private TextBlock _previewSung;
        private TextBlock _previewNext;
        
        private TextBox _txtManualSearch;
        private TextBlock _lblSearchPlaceholder;
        private Button _btnManualSearch;
        private Button _btnRefetch;
        private TextBlock _lblSearchStatus;
        private Border _candCard;
        private StackPanel _candStack;
        
        private TextBlock _lblPageTitle;
        private TextBlock _lblPageSub;
        private TextBlock _lblNowPlaying;
        private TextBlock _lblSourceBadge;
        private TextBlock _sumSkinFont;
        private TextBlock _sumScene;
        private TextBlock _sumAnimLayout;
        private TextBlock _sumSource;
        private TextBlock _sumSystem;

        private WrapPanel _activeModuleWrap;
        private readonly Dictionary<string, Border> _navNumBadges = new Dictionary<string, Border>();
        private readonly Dictionary<string, System.Windows.Shapes.Path> _navIcons = new Dictionary<string, System.Windows.Shapes.Path>();

        /// <summary>
        /// Subtitle and title tables share the same five tab keys, so one key looks up both texts
        /// for a tab.
        /// </summary>
        private readonly Dictionary<string, string> _tabSubs = new Dictionary<string, string>
        {
            { "Presets", "一键应用 8 套壁纸场景方案与本地 .snowtheme 备份，告别逐项微调。" },
            { "Appearance", "定制皮肤配色、字库字号、发光浓度以及文字对齐与阴影可读性。" },
            { "Scene", "按需开关壁纸实时自适应、3D 空间透视与飘雪定位等场景积木模块。" },
            { "Lyrics", "配置 Folia 切句动效、逐字扫光与跳动开关、时间轴校准及歌词源。" },
            { "System", "管理点击穿透、窗口避让、开机自启、全局快捷键与 E 盘缓存维护。" }
        };
        private readonly Dictionary<string, string> _tabTitles = new Dictionary<string, string>
        {
            { "Presets", "预设工坊" },
            { "Appearance", "外观与排版" },
            { "Scene", "壁纸与空间" },
            { "Lyrics", "歌词与动效" },
            { "System", "系统与维护" }
        };

        private TextBlock _lblLiveTimer;
        private Run _runOffsetVal;
        private TextBlock _lblSyncModeBadge;

        private TextBlock _lblBackdropStatus;
        private Border _backdropIconHost;
        private Border _backdropColorSwatch;
        private Border _backdropLumaBarFill;

        private Border _preview3dPlane;
        private SkewTransform _preview3dSkew;
        private RotateTransform _preview3dRot;
        private ScaleTransform _preview3dScale;

        private CheckBox _chkPlayerUiSync;
        private CheckBox _chkAmbientHalo;
        private CheckBox _chkWallModule;
        /// <summary>
        /// The expand/collapse delegates are stored so other code can open or close a module
        /// section by passing true or false.
        /// </summary>
        private Action<bool> _setWallModuleExpanded;
        private string _lastNonOffAdaptMode = "FullHarmony";

        private CheckBox _chk3dModule;
        private Action<bool> _set3dModuleExpanded;

        private CheckBox _chkParticlesModule;
        private Action<bool> _setParticlesModuleExpanded;

        private ScrollViewer _lyricListScroll;
        private StackPanel _lyricListStack;
        private readonly List<Border> _lyricRowBorders = new List<Border>();
        private readonly List<TextBlock> _lyricRowTexts = new List<TextBlock>();
        /// <summary>
        /// Both start below zero, so they differ from any non-negative version number or row index
        /// on first comparison.
        /// </summary>
        private int _renderedLyricsVer = -1;
        private int _lastHighlightedIdx = -2;

        private TextBlock _lblCacheCount;
        private TextBlock _lblCacheSize;
        private TextBlock _lblCacheEmptyHint;
        private Button _btnClearCache;

        private Run _runFontSizeVal;
        private Run _runLetterSpaceVal;
        private Run _runOpacityVal;
        private Run _runUnsungOpacityVal;
        private Run _runGlowVal;
        private Run _runWidthVal;
        private Run _runTiltYVal;
        private Run _runTiltXVal;
        private Run _runTiltZVal;
        private Run _run3dShadowDepthVal;

        private CheckBox _chkLock;
        private CheckBox _chkTopmost;
        private CheckBox _chkAntiWinD;
        private CheckBox _chkFullscreenYield;
        private CheckBox _chkAudioReactive;
        private CheckBox _chkStartup;
        private CheckBox _chkSweep;
        private CheckBox _chkWordLift;
        private CheckBox _chkPrev;
        private CheckBox _chkNext;
        private CheckBox _chkTrans;
        private CheckBox _chkRomaji;
        private CheckBox _chkMeta;
        private CheckBox _chkAutoHide;

        private Slider _sldFontSize;
        private Slider _sldLetterSpace;
        private Slider _sldOpacity;
        private Slider _sldUnsungOpacity;
        private Slider _sldWidth;
        private Slider _sldGlow;
        private Slider _sldTiltY;
        private Slider _sldTiltX;
        private Slider _sldTiltZ;
        private Slider _sld3dShadowDepth;

        private System.Windows.Threading.DispatcherTimer _statusTimer;
        private bool _suppressEvents = false;
        private bool _isApplyingCandidate = false;
        private bool _isSearching = false;
        /// <summary>
        /// Starts at 0; it is the sequence counter for manual searches.
        /// </summary>
        private int _searchSeq = 0;
        private string _activeTab = "";

        /// <summary>
        /// Order matters here: the resource dictionary must exist before the brush references
        /// resolve and before `ApplyWin11Chrome` reads "PaperColor". The layout must exist before
        /// `SyncFromHost` fills it, and before the first tab is selected.
        /// </summary>
        public SettingsWindow(SnowLyricsWindow host)
        {
            _host = host;
            Title = "SnowLyrics 设置中心";
            Width = 1080;
            Height = 720;
            MinWidth = 960;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            ResizeMode = ResizeMode.CanResize;

            // Display formatting with ClearType snaps glyphs to pixels, which keeps small UI text
            // crisp rather than slightly blurred.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);

            LoadAppIcon();
            InjectBlueWhiteResourceDictionary();

            // `SetResourceReference` is a dynamic reference, so the background and foreground
            // follow the "PaperBrush" and "InkBrush" entries if they are replaced later.
            SetResourceReference(Control.BackgroundProperty, "PaperBrush");
            SetResourceReference(Control.ForegroundProperty, "InkBrush");



            // The window handle exists only from `SourceInitialized` on; before that,
            // `WindowInteropHelper.Handle` would be zero and the chrome method would return early.
            SourceInitialized += (s, e) => ApplyWin11Chrome(this);

            AllowDrop = true;
            // Only the first dropped path is checked, by lower-cased extension. For example,
            // "Song.LRC" gives ".lrc" and shows the Copy cursor, while "a.mp3" shows None. Marking
            // the event handled stops default drag handling from overriding the effect.
            DragOver += (s, e) =>
            {
                bool valid = false;
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0)
                    {
                        string ext = (Path.GetExtension(files[0]) ?? "").ToLowerInvariant();
                        valid = ext == ".lrc" || ext == ".txt" || ext == ".ttf" || ext == ".otf" || ext == ".woff2" || ext == ".snowtheme";
                    }
                }
                e.Effects = valid ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            // The first path is passed to the host whatever its extension. Afterwards the panel is
            // re-read from the host for every extension except font files and .snowtheme, so an
            // .lrc or .txt drop updates the displayed values.
            Drop += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        string ext = (Path.GetExtension(files[0]) ?? "").ToLowerInvariant();
                        _host.HandleDroppedFile(files[0]);
                        if (ext != ".ttf" && ext != ".otf" && ext != ".woff2" && ext != ".snowtheme")
                        {
                            SyncFromHost();
                        }
                    }
                }
            };

            BuildLayout();
            SyncFromHost();
            SwitchTab("Presets", animate: false);

            // At 250 ms the live status refreshes four times per second; the timer is created
            // stopped and started only when the window becomes visible.
            _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _statusTimer.Tick += (s, e) => { RefreshLiveStatus(); };

            // On showing, values are synced and refreshed at once instead of waiting up to 250 ms
            // for the first tick; on hiding, the timer stops, so no refresh work runs while the
            // window is hidden.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    _statusTimer.Start();
                    SyncFromHost();
                    RefreshLiveStatus();
                }
                else
                {
                    _statusTimer.Stop();
                }
            };

            Closed += (s, e) => { _statusTimer.Stop(); };

            // The close button only hides the window while the app keeps running, so the same
            // instance and its built layout are reused when it is reopened. A real close, which
            // also reaches `Closed`, happens only when the host is closing the app.
            Closing += (s, e) =>
            {
                if (!_host.IsClosingApp)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Looks for the icon beside the executing assembly. It prefers SnowLyrics.png, then
        /// SnowLyrics-wings.ico, then SnowLyrics.ico. Any failure is swallowed, and the window
        /// keeps its default icon.
        /// </summary>
        private void LoadAppIcon()
        {
            try
            {
                string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // If the directory cannot be derived from the assembly location, the app domain
                // base directory is used instead.
                string dir = Path.GetDirectoryName(loc) ?? AppDomain.CurrentDomain.BaseDirectory;

                string pngPath = Path.Combine(dir, "SnowLyrics.png");
                if (File.Exists(pngPath))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(pngPath, UriKind.Absolute);
                    // OnLoad reads the whole file during `EndInit`, so the PNG is not held open
                    // afterwards. Freezing makes the bitmap immutable and usable across threads.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    Icon = bi;
                    return;
                }

                string icoPath = Path.Combine(dir, "SnowLyrics-wings.ico");
                if (!File.Exists(icoPath)) icoPath = Path.Combine(dir, "SnowLyrics.ico");

                if (File.Exists(icoPath))
                {
                    var decoder = new IconBitmapDecoder(new Uri(icoPath, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    // Picks the frame whose width is closest to 32 pixels. For example, frames of
                    // 16, 32 and 48 give distances 16, 0 and 16, so 32 wins. Since `OrderBy` is
                    // stable, a tie such as 24 and 40, both distance 8, keeps the frame that comes
                    // first in the file.
                    var best = decoder.Frames
                        .OrderBy(f => Math.Abs(f.PixelWidth - 32))
                        .FirstOrDefault();
                    Icon = best ?? decoder.Frames[0];
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets three DWM attributes on the native window: light caption, rounded corners and a
        /// caption color matching the paper color. Results are ignored and exceptions swallowed, so
        /// a system without these attributes just keeps its default title bar.
        /// </summary>
        private void ApplyWin11Chrome(Window win)
        {
            if (win == null) return;
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                IntPtr hwnd = helper.Handle;
                if (hwnd == IntPtr.Zero) return;

                // A value of 0 turns immersive dark mode off, giving a light title bar that suits
                // the light paper background.
                int useDarkMode = 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));

                // A value of 2 is the DWM round-corner preference, which asks for the standard
                // rounded window corners.
                int cornerPreference = 2;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));

                Color paperCol = (Color)FindResource("PaperColor");
                // DWM expects a COLORREF laid out as 0x00BBGGRR, so the channels are packed in
                // reverse of the usual RGB order. For example, R=0x12, G=0x34, B=0x56 becomes
                // 0x563412. Alpha is dropped.
                int captionColor = (paperCol.B << 16) | (paperCol.G << 8) | paperCol.R;
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
            }
            catch { }
        }
    }
}
