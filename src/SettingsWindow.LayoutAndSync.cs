/*
 * Builds the settings window's three-column visual tree and keeps its controls in step with the
 * host's configuration and playback state. BuildLayout creates the navigation rail, the stack of
 * pages and the summary aside, and stores the labels and page elements that the other two methods
 * later write to. SyncFromHost copies every configured value into sliders, radio groups and
 * checkboxes, clamping values into slider ranges, and raises _suppressEvents for the whole pass.
 * RefreshLiveStatus updates the now-playing chip and live readouts and pulls lock state and font
 * size back from the host when they drift. RefreshLiveStatus reads _lblNowPlaying and
 * _lblSourceBadge without null checks, so BuildLayout must run before it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ellipse = System.Windows.Shapes.Ellipse;
using Shape = System.Windows.Shapes.Shape;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Lays out five columns: a 206-wide rail, an 18-wide gutter, a star-sized center, another
        /// 18-wide gutter and a 246-wide aside. The finished grid replaces the window's Content at
        /// the end.
        /// </summary>
        private void BuildLayout()
        {
            Grid root = new Grid { Margin = new Thickness(20, 18, 20, 16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(206) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(246) });

            DockPanel left = new DockPanel();
            StackPanel brand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 2, 0, 22)
            };
            // The logo is looked for next to the assembly. When GetDirectoryName yields null, the
            // application base directory is used instead.
            string? dir = Path.GetDirectoryName(typeof(SettingsWindow).Assembly.Location);
            string logoPath = Path.Combine(dir ?? AppDomain.CurrentDomain.BaseDirectory, "SnowLyrics.png");
            // When no logo file exists, a rounded badge drawn from a vector icon takes its place
            // with the same size and margin.
            if (File.Exists(logoPath))
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(logoPath, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards. Decoding at 68 pixels wide gives twice the 34-unit display width,
                // which keeps the logo sharp on high-DPI screens without decoding the full image.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 68;
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so WPF can share it without change
                // tracking.
                bmp.Freeze();
                Image logo = new Image
                {
                    Source = bmp,
                    Width = 34,
                    Height = 34,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Stretch = Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
                brand.Children.Add(logo);
            }
            else
            {
                Border logoBadge = new Border
                {
                    Width = 34, Height = 34,
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A resource reference rather than a fixed brush, so the badge recolors when the
                // AccentBrush resource is replaced. Every SetResourceReference call in this file
                // works the same way.
                logoBadge.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                logoBadge.Child = MakeVectorIcon("brand", 19, "OnAccentBrush", 1.75);
                brand.Children.Add(logoBadge);
            }
            StackPanel brandText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock brandTitle = new TextBlock { Text = "SnowLyrics", FontSize = 14.5, FontWeight = FontWeights.SemiBold };
            brandTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            TextBlock brandSub = new TextBlock { Text = "模块化设置 · v8.0", FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0) };
            brandSub.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            brandText.Children.Add(brandTitle);
            brandText.Children.Add(brandSub);
            brand.Children.Add(brandText);
            // Brand and status are docked top and bottom before tabPanel is added. tabPanel is the
            // last child, so the DockPanel gives it the remaining space.
            DockPanel.SetDock(brand, Dock.Top);
            left.Children.Add(brand);

            Border status = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 14, 0, 0)
            };
            status.SetResourceReference(Border.BackgroundProperty, "RailFootBrush");
            status.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            StackPanel statusBody = new StackPanel();
            TextBlock statusTitle = new TextBlock { Text = "实时同步生效", FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            statusTitle.SetResourceReference(TextBlock.ForegroundProperty, "Ink2Brush");
            TextBlock statusHint = new TextBlock
            {
                Text = "功能按独立模块拆分，带总开关的进阶积木关闭即自动收起，所有改动实时生效。",
                FontSize = 11, LineHeight = 16.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            };
            statusHint.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            statusBody.Children.Add(statusTitle);
            statusBody.Children.Add(statusHint);
            Button toggleBtn = new Button { Content = "显示 / 隐藏歌词", Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(10, 6, 10, 6) };
            // Both buttons only forward to the host; the window itself holds no visibility or
            // shutdown logic.
            toggleBtn.Click += (s, e) => _host.ToggleVisibility();
            statusBody.Children.Add(toggleBtn);
            // FindResource throws when the key cannot be resolved, so DangerButtonStyle must be
            // reachable before the layout is built.
            Button exitBtn = new Button { Content = "退出程序", Style = (Style)FindResource("DangerButtonStyle") };
            exitBtn.Click += (s, e) => _host.ExitApplication();
            statusBody.Children.Add(exitBtn);
            status.Child = statusBody;
            DockPanel.SetDock(status, Dock.Bottom);
            left.Children.Add(status);

            StackPanel tabPanel = new StackPanel();
            TextBlock tabHint = new TextBlock { Text = "功能模块", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 8) };
            tabHint.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            tabPanel.Children.Add(tabHint);
            // The first argument of each nav button uses the same keys that _pages is filled with
            // further down.
            tabPanel.Children.Add(MakeNavButton("Presets", "presets", "预设工坊"));
            tabPanel.Children.Add(MakeNavButton("Appearance", "style", "外观与排版"));
            tabPanel.Children.Add(MakeNavButton("Scene", "scene", "壁纸与空间"));
            tabPanel.Children.Add(MakeNavButton("Lyrics", "lyrics", "歌词与动效"));
            tabPanel.Children.Add(MakeNavButton("System", "system", "系统与维护"));
            left.Children.Add(tabPanel);
            Grid.SetColumn(left, 0);
            root.Children.Add(left);

            DockPanel center = new DockPanel();
            Grid pageHeader = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            pageHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pageHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel pageLeft = new StackPanel();
            // The header starts out showing the Presets title and its _tabSubs subtitle, matching
            // the first nav entry.
            _lblPageTitle = new TextBlock { Text = "预设工坊", FontSize = 21, FontWeight = FontWeights.SemiBold };
            _lblPageTitle.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            _lblPageSub = new TextBlock
            {
                Text = _tabSubs["Presets"],
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _lblPageSub.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            pageLeft.Children.Add(_lblPageTitle);
            pageLeft.Children.Add(_lblPageSub);
            Grid.SetColumn(pageLeft, 0);
            pageHeader.Children.Add(pageLeft);
            // A radius of 999 turns the border into a pill. The 280 MaxWidth, together with the
            // 155 MaxWidth and ellipsis on _lblNowPlaying, keeps long song titles from widening
            // the header.
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(999), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 5, 8, 5), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, MaxWidth = 280
            };
            chip.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            StackPanel chipBody = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Ellipse chipDot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            chipDot.SetResourceReference(Shape.FillProperty, "SuccessBrush");
            chipBody.Children.Add(chipDot);
            // The placeholder texts here and in the badge are overwritten by RefreshLiveStatus
            // once the window is visible.
            _lblNowPlaying = new TextBlock
            {
                Text = "已与本地配置同步", FontSize = 11.5, FontWeight = FontWeights.Medium, MaxWidth = 155,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            };
            _lblNowPlaying.SetResourceReference(TextBlock.ForegroundProperty, "Ink2Brush");
            chipBody.Children.Add(_lblNowPlaying);
            Border badge = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(7, 2, 7, 2), VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            _lblSourceBadge = new TextBlock { Text = "待机中", FontSize = 11, FontWeight = FontWeights.SemiBold };
            _lblSourceBadge.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            badge.Child = _lblSourceBadge;
            chipBody.Children.Add(badge);
            chip.Child = chipBody;
            Grid.SetColumn(chip, 1);
            pageHeader.Children.Add(chip);
            DockPanel.SetDock(pageHeader, Dock.Top);
            center.Children.Add(pageHeader);

            // All pages share one Grid cell, so only their Visibility decides which one shows.
            Grid stack = new Grid();
            _pages["Presets"] = WrapInPageScroll("Presets", BuildPresetsPage());
            // Appearance is the only page not passed through WrapInPageScroll.
            _pages["Appearance"] = BuildAppearancePage();
            _pages["Scene"] = WrapInPageScroll("Scene", BuildScenePage());
            _pages["Lyrics"] = WrapInPageScroll("Lyrics", BuildLyricsPage());
            _pages["System"] = WrapInPageScroll("System", BuildSystemPage());
            foreach (FrameworkElement page in _pages.Values)
            {
                // Every page starts collapsed, and nothing in this method makes any page visible.
                // Each page also gets its own TranslateTransform at the origin, so one page can be
                // offset without affecting the others.
                page.Visibility = Visibility.Collapsed;
                page.RenderTransform = new TranslateTransform(0, 0);
                stack.Children.Add(page);
            }
            center.Children.Add(stack);
            Grid.SetColumn(center, 2);
            root.Children.Add(center);

            Grid aside = BuildSummaryAside();
            Grid.SetColumn(aside, 4);
            root.Children.Add(aside);

            Content = root;
        }

        /// <summary>
        /// Builds a card with a header, a wrap panel of active modules and five summary rows
        /// separated by dividers. Each MakeSummaryRow call stores its value element in a field
        /// through its out parameter, so the summary can be updated later without searching the
        /// tree.
        /// </summary>
        private Grid BuildSummaryAside()
        {
            Border card = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1, 1, 1, 1.5),
                Padding = new Thickness(18, 16, 18, 16),
                VerticalAlignment = VerticalAlignment.Top
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            StackPanel body = new StackPanel();

            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock { Text = "模块总览", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            Grid.SetColumn(title, 0);
            header.Children.Add(title);
            Border stamp = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2, 8, 2) };
            stamp.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            TextBlock stampText = new TextBlock { Text = "已同步", FontSize = 11, FontWeight = FontWeights.SemiBold };
            stampText.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            stamp.Child = stampText;
            Grid.SetColumn(stamp, 1);
            header.Children.Add(stamp);
            body.Children.Add(header);

            TextBlock modulesTitle = new TextBlock { Text = "已启用积木", FontSize = 11, Margin = new Thickness(0, 0, 0, 6) };
            modulesTitle.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            body.Children.Add(modulesTitle);
            // The module wrap starts empty here and is kept in a field so other code can fill it.
            _activeModuleWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(_activeModuleWrap);

            body.Children.Add(MakeRowDivider());
            body.Children.Add(MakeSummaryRow("外观与字号", "Appearance", out _sumSkinFont));
            body.Children.Add(MakeRowDivider());
            body.Children.Add(MakeSummaryRow("壁纸与 3D 空间", "Scene", out _sumScene));
            body.Children.Add(MakeRowDivider());
            // Two rows, animation and preferred source, both point to the Lyrics page.
            body.Children.Add(MakeSummaryRow("动效与布局", "Lyrics", out _sumAnimLayout));
            body.Children.Add(MakeRowDivider());
            body.Children.Add(MakeSummaryRow("优先歌词源", "Lyrics", out _sumSource));
            body.Children.Add(MakeRowDivider());
            body.Children.Add(MakeSummaryRow("系统与穿透", "System", out _sumSystem));
            body.Children.Add(MakeRowDivider());

            TextBlock asideHint = new TextBlock
            {
                Text = "点击任意模块标签或摘要行，可直达对应独立设置页面。",
                FontSize = 11, LineHeight = 17, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 10, 2, 0)
            };
            asideHint.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            body.Children.Add(asideHint);

            card.Child = body;
            // The wrapper is top-aligned, so the card keeps its natural height instead of
            // stretching down the whole column.
            Grid wrapper = new Grid { VerticalAlignment = VerticalAlignment.Top };
            wrapper.Children.Add(card);
            return wrapper;
        }

        /// <summary>
        /// Writes configuration values into the controls while _suppressEvents is true and clears
        /// the flag only at the very end. Every control is null-checked, so this is safe to call
        /// even for controls a page did not create. Radio groups whose key has no match keep their
        /// previous selection, except the palette group.
        /// </summary>
        public void SyncFromHost()
        {
            _suppressEvents = true;
            AppConfig cfg = _host.Config;

            // The (int) cast truncates, so a font size of 31.7 shows as "31".
            if (_sldFontSize != null) { _sldFontSize.Value = cfg.FontSize; _runFontSizeVal.Text = ((int)cfg.FontSize).ToString(); }
            if (_sldLetterSpace != null) { _sldLetterSpace.Value = cfg.LetterSpacing; _runLetterSpaceVal.Text = cfg.LetterSpacing.ToString("0.0"); }
            // Opacity and glow are stored as fractions and shown as percentages: an opacity of
            // 0.856 becomes 85.6 and rounds to 86.
            if (_sldOpacity != null) { _sldOpacity.Value = Math.Round(cfg.Opacity * 100); _runOpacityVal.Text = ((int)Math.Round(cfg.Opacity * 100)).ToString(); }
            if (_sldGlow != null) { _sldGlow.Value = Math.Round(cfg.GlowScale * 100); _runGlowVal.Text = ((int)Math.Round(cfg.GlowScale * 100)).ToString(); }
            if (_sldUnsungOpacity != null)
            {
                // Values of 0.05 or less count as unset and fall back to 0.54. The result is then
                // clamped to 15–90: 0.03 gives 54, and 0.95 gives 95, which clamps to 90.
                double uns = Math.Max(15, Math.Min(90, Math.Round((cfg.UnsungOpacity > 0.05 ? cfg.UnsungOpacity : 0.54) * 100)));
                _sldUnsungOpacity.Value = uns;
                _runUnsungOpacityVal.Text = ((int)uns).ToString();
            }
            if (_sldWidth != null)
            {
                // Only the slider value is clamped to 420–1280; the configuration keeps its own
                // number. A width of 1500 shows as 1280.
                double width = Math.Max(420, Math.Min(1280, cfg.Width));
                _sldWidth.Value = width;
                _runWidthVal.Text = ((int)Math.Round(width)).ToString();
            }
            if (_sldTiltY != null)
            {
                // Tilt Y is clamped to ±35, X to ±25 and Z to ±15. The "+0;-0;0" format gives 12.6
                // → "+13", -4 → "-4" and 0 → "0".
                double tiltY = Math.Max(-35, Math.Min(35, cfg.TiltY));
                _sldTiltY.Value = tiltY; _runTiltYVal.Text = ((int)Math.Round(tiltY)).ToString("+0;-0;0");
            }
            if (_sldTiltX != null)
            {
                double tiltX = Math.Max(-25, Math.Min(25, cfg.TiltX));
                _sldTiltX.Value = tiltX; _runTiltXVal.Text = ((int)Math.Round(tiltX)).ToString("+0;-0;0");
            }
            if (_sldTiltZ != null)
            {
                double tiltZ = Math.Max(-15, Math.Min(15, cfg.TiltZ));
                _sldTiltZ.Value = tiltZ; _runTiltZVal.Text = ((int)Math.Round(tiltZ)).ToString("+0;-0;0");
            }
            // An explicit Shadow3dStyle wins. Otherwise the nullable cast-shadow flag decides, and
            // null counts as true: null or true gives "Float", false gives "Off".
            string shadowStyleKey = !string.IsNullOrEmpty(cfg.Shadow3dStyle)
                ? cfg.Shadow3dStyle
                : (cfg.Enable3dCastShadow ?? true ? "Float" : "Off");
            // An unrecognized style checks the Float radio instead. shadowStyleKey itself keeps
            // the unrecognized value, which the depth slider's enabled check below still compares
            // against "Off".
            if (_shadow3dStyleRadios.TryGetValue(shadowStyleKey, out RadioButton? shadow3dBtn))
                shadow3dBtn.IsChecked = true;
            else if (_shadow3dStyleRadios.TryGetValue("Float", out shadow3dBtn))
                shadow3dBtn.IsChecked = true;
            if (_sld3dShadowDepth != null)
            {
                // Depths of 0.15 or less count as unset and become 1.0, which shows as 100. Other
                // depths are clamped to 0.2–2.2 and shown as a percentage: 3.0 shows as 220, and
                // 0.18 shows as 20.
                double shadowDepth = cfg.Shadow3dDepth > 0.15 ? cfg.Shadow3dDepth : 1.0;
                double shadowDepthUi = Math.Round(Math.Max(0.2, Math.Min(2.2, shadowDepth)) * 100.0);
                _sld3dShadowDepth.Value = shadowDepthUi;
                _run3dShadowDepthVal.Text = ((int)shadowDepthUi).ToString();
                // The depth slider is disabled only when the style key is "Off", compared
                // case-insensitively.
                _sld3dShadowDepth.IsEnabled = !string.Equals(shadowStyleKey, "Off", StringComparison.OrdinalIgnoreCase);
            }

            if (_skinRadios.TryGetValue(cfg.WebSkinName ?? "snow-night", out RadioButton? skinBtn)) skinBtn.IsChecked = true;
            // Radio keys for weight are the numeric weight as text. A weight of zero or less
            // selects "500".
            if (_weightRadios.TryGetValue((cfg.FontWeight > 0 ? cfg.FontWeight : 500).ToString(), out RadioButton? weightBtn)) weightBtn.IsChecked = true;

            // Unlike the other groups, an unmatched palette key unchecks every palette radio. With
            // custom colors off the key is the chosen palette, defaulting to "Skin". With them on it
            // is the theme, defaulting to "Ice".
            if (_paletteRadios.TryGetValue(cfg.UseCustomColors ? cfg.Theme ?? "Ice" : cfg.Palette ?? "Skin", out RadioButton? paletteBtn))
                paletteBtn.IsChecked = true;
            else foreach (RadioButton btn in _paletteRadios.Values) btn.IsChecked = false;

            // Each group falls back to a default key when the configured value is null.
            if (_animRadios.TryGetValue(cfg.AnimStyle ?? "RiseFade", out RadioButton? animBtn)) animBtn.IsChecked = true;
            if (_motionSpeedRadios.TryGetValue(cfg.MotionSpeed ?? "Normal", out RadioButton? msBtn)) msBtn.IsChecked = true;
            if (_layoutRadios.TryGetValue(cfg.LyricLayout ?? "Dual", out RadioButton? layBtn)) layBtn.IsChecked = true;
            if (_alignRadios.TryGetValue(cfg.TextAlign ?? "Center", out RadioButton? algBtn)) algBtn.IsChecked = true;
            if (_shadowRadios.TryGetValue(cfg.TextShadowStyle ?? "Soft", out RadioButton? shdBtn)) shdBtn.IsChecked = true;
            if (_sourceRadios.TryGetValue(cfg.PreferredSource ?? "Kugou", out RadioButton? srcBtn)) srcBtn.IsChecked = true;

            // A null adapt mode counts as "Off", and any other value turns the wallpaper module
            // on. The last enabled mode is remembered, so the radio group can keep showing it
            // while the module is off.
            bool wallEnabled = !string.Equals(cfg.WallpaperAdaptMode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase);
            if (wallEnabled)
                _lastNonOffAdaptMode = cfg.WallpaperAdaptMode;
            if (_chkWallModule != null)
                _chkWallModule.IsChecked = wallEnabled;
            // This delegate and the other _set...Expanded ones are null-checked because a page may
            // not have assigned them.
            if (_setWallModuleExpanded != null)
                _setWallModuleExpanded(wallEnabled);
            if (_adaptRadios.TryGetValue(wallEnabled ? (cfg.WallpaperAdaptMode ?? "FullHarmony") : _lastNonOffAdaptMode, out RadioButton? adpBtn))
                adpBtn.IsChecked = true;
            if (_chkAmbientHalo != null)
                _chkAmbientHalo.IsChecked = cfg.AmbientHalo;
            if (_lblBackdropStatus != null)
                _lblBackdropStatus.Text = _host.BackdropStatusSummary;

            // The 3D module has no flag of its own and counts as on when any tilt exceeds 0.1
            // degrees in magnitude. Tilts of (0, 0.05, 0) leave it off.
            bool enable3d = Math.Abs(cfg.TiltY) > 0.1 || Math.Abs(cfg.TiltX) > 0.1 || Math.Abs(cfg.TiltZ) > 0.1;
            if (_chk3dModule != null)
                _chk3dModule.IsChecked = enable3d;
            if (_set3dModuleExpanded != null)
                _set3dModuleExpanded(enable3d);

            if (_chkParticlesModule != null)
                _chkParticlesModule.IsChecked = cfg.EnableParticles;
            if (_setParticlesModuleExpanded != null)
                _setParticlesModuleExpanded(cfg.EnableParticles);

            // The cached hex strings are set before the text boxes, with null stored as an empty
            // string.
            _lastHexOn = cfg.CustomOnColor ?? ""; _lastHexOnEnd = cfg.CustomOnEndColor ?? ""; _lastHexGlow = cfg.CustomGlowColor ?? "";
            if (_txtHexOn != null) _txtHexOn.Text = _lastHexOn;
            if (_txtHexOnEnd != null) _txtHexOnEnd.Text = _lastHexOnEnd;
            if (_txtHexGlow != null) _txtHexGlow.Text = _lastHexGlow;
            if (_chkGradient != null) _chkGradient.IsChecked = cfg.UseGradientColor;
            UpdateAdvCustomBadge();

            if (_lblActiveFontBadge != null)
            {
                // Without a custom font file, the badge shows the configured family or "Noto Serif
                // SC". With a file, it shows the family, or the file value when the family is
                // null.
                _lblActiveFontBadge.Text = string.IsNullOrEmpty(cfg.CustomFontFile)
                    ? "当前：" + (cfg.FontFamily ?? "Noto Serif SC")
                    : "外部字体：" + (cfg.FontFamily ?? cfg.CustomFontFile);
            }

            // The pill rows are rebuilt after the radios are set, while events are still
            // suppressed.
            RebuildPresetPills();
            RebuildSkinPills();
            RebuildFontPills();

            if (_chkLock != null) _chkLock.IsChecked = cfg.Locked;
            if (_chkTopmost != null) _chkTopmost.IsChecked = cfg.Topmost;
            if (_chkAntiWinD != null) _chkAntiWinD.IsChecked = cfg.PreventWinDHide;
            if (_chkFullscreenYield != null) _chkFullscreenYield.IsChecked = cfg.AutoHideFullscreen;
            // Startup state comes from the host, not from the configuration.
            if (_chkStartup != null) _chkStartup.IsChecked = _host.IsStartupEnabled();
            if (_chkAudioReactive != null) _chkAudioReactive.IsChecked = cfg.EnableAudioReactive;
            if (_chkSweep != null) _chkSweep.IsChecked = cfg.KaraokeSweep;
            if (_chkWordLift != null) _chkWordLift.IsChecked = cfg.EnableWordLift;
            if (_chkPrev != null) _chkPrev.IsChecked = cfg.ShowPrevLine;
            if (_chkNext != null) _chkNext.IsChecked = cfg.ShowNextLine;
            if (_chkTrans != null) _chkTrans.IsChecked = cfg.ShowTranslation;
            if (_chkRomaji != null) _chkRomaji.IsChecked = cfg.ShowRomaji;
            if (_chkMeta != null) _chkMeta.IsChecked = cfg.ShowMeta;
            if (_chkAutoHide != null) _chkAutoHide.IsChecked = cfg.AutoHideOnPause;
            if (_chkPlayerUiSync != null) _chkPlayerUiSync.IsChecked = cfg.EnablePlayerUiSync;

            // These dependent refreshes also run inside the suppressed section. RefreshLiveStatus
            // sets and clears _suppressEvents itself only when it has to resync lock or font size.
            UpdateSceneVisuals();
            UpdateSummaryAside();
            UpdateLivePreview();
            RefreshLiveStatus();
            RefreshCacheInfo();
            UpdateManualSearchButtonState();
            UpdateRecommendedCardStates();

            // Cleared last, so handlers fired by the programmatic changes above all run while it
            // is set.
            _suppressEvents = false;
        }

        /// <summary>
        /// Does nothing while the window is hidden. Otherwise it pulls live text from the host and
        /// brings the lock checkbox and font-size slider back in line when they differ from the
        /// configuration.
        /// </summary>
        private void RefreshLiveStatus()
        {
            if (!IsVisible) return;
            _lblNowPlaying.Text = _host.GetNowPlayingDisplay();
            _lblSourceBadge.Text = _host.GetLyricSourceBadge();
            if (_lblLiveTimer != null) _lblLiveTimer.Text = _host.GetCurrentTimeDisplay();
            // Offset format: 1.26 → "+1.3" and -0.5 → "-0.5".
            if (_runOffsetVal != null) _runOffsetVal.Text = _host.GetTimeOffset().ToString("+0.0;-0.0;0.0");
            if (_lblSyncModeBadge != null) _lblSyncModeBadge.Text = _host.GetSyncModeDisplay();
            UpdateSceneVisuals();
            // Refetch is enabled only while the host reports an active song.
            if (_btnRefetch != null) _btnRefetch.IsEnabled = _host.HasActiveSong();
            UpdateManualSearchButtonState();

            // An indeterminate (null) checkbox state also counts as a lock mismatch.
            bool lockChanged = _chkLock != null && (_chkLock.IsChecked != _host.Config.Locked || _chkLock.IsChecked == null);
            // Differences under half a point are ignored: a slider at 30.3 against a configured 30
            // is left alone, while 29 against 30 is resynced.
            bool sizeChanged = _sldFontSize != null && Math.Abs(_sldFontSize.Value - _host.Config.FontSize) >= 0.5;
            if (lockChanged || sizeChanged)
            {
                // The flag is raised only around these write-backs and cleared right after them.
                _suppressEvents = true;
                if (lockChanged) _chkLock.IsChecked = _host.Config.Locked;
                if (sizeChanged)
                {
                    _sldFontSize.Value = _host.Config.FontSize;
                    // Unlike SyncFromHost, this label rounds instead of truncating, so 31.7 shows
                    // as "32".
                    _runFontSizeVal.Text = Math.Round(_host.Config.FontSize).ToString();
                    UpdateLivePreview();
                }
                _suppressEvents = false;
            }
            // The lyric sync picker is refreshed only while the Lyrics tab is active, but the
            // summary aside is refreshed on every call.
            if (_activeTab == "Lyrics") UpdateLyricSyncPicker();
            UpdateSummaryAside();
        }
    }
}
