/*
 * Builds the settings window's controls in code and switches between its pages. The builders
 * include summary rows, module tags, section cards, switch-driven module cards, form rows, outline
 * icons and navigation buttons. The builders register what SwitchTab later needs: MakeNavButton
 * fills _navNumBadges, _navIcons and _navButtons, and WrapInPageScroll fills _pageScrolls, all
 * under the same tab key. SwitchTab then shows the matching entry of _pages, restyles every
 * registered nav item and runs the System or Lyrics refresh. UpdateSummaryAside reads _host.Config
 * into the summary text blocks and rebuilds the module tags, each of which jumps to a tab through
 * SwitchTab. Colours are set with SetResourceReference, so they follow resource changes rather
 * than being copied once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        // 摘要值行的 hover 高亮态 + 点击跳对应 Tab
        private System.Windows.Controls.Border MakeSummaryRow(string label, string targetTab, out System.Windows.Controls.TextBlock valTb)
        {
            // The background is Transparent rather than left unset so that WPF hit-tests the whole
            // padded area, not just the text, for hover and click.
            var row = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(7),
                Padding = new System.Windows.Thickness(6, 8, 6, 8),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var sp = new System.Windows.Controls.StackPanel();
            var lbl = new System.Windows.Controls.TextBlock { Text = label, FontSize = 11.5 };
            // A dynamic resource reference re-resolves the brush whenever the resource behind the
            // key changes, which a plain Foreground assignment would not.
            lbl.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3Brush");
            // The value block goes back to the caller through the out parameter so its text can be
            // written later. It shows a dash until then, and CharacterEllipsis trims long values
            // to the row width.
            valTb = new System.Windows.Controls.TextBlock
            {
                Text = "—", FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(0, 3, 0, 0)
            };
            valTb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "InkBrush");
            sp.Children.Add(lbl);
            sp.Children.Add(valTb);
            row.Child = sp;
            // On hover the background is bound to a resource key; on leave it is set to
            // Transparent, which replaces that binding, so each MouseEnter has to bind it again.
            row.MouseEnter += (s, e) => row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Paper3Brush");
            row.MouseLeave += (s, e) => row.Background = System.Windows.Media.Brushes.Transparent;
            // Clicking jumps to targetTab with animation. SwitchTab ignores the click if that tab
            // is already active.
            row.MouseLeftButtonUp += (s, e) => SwitchTab(targetTab, true);
            return row;
        }

        // 本窗口模块标签：徽标样式跟随明暗皮肤变化
        private void AddModuleTag(string text, string targetTab, bool active)
        {
            // A radius far larger than the tag's height rounds both ends fully, giving a pill
            // shape whatever the text length.
            var tag = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(999),
                Padding = new System.Windows.Thickness(8, 3, 8, 3),
                Margin = new System.Windows.Thickness(0, 0, 5, 5),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The active flag chooses between the accent pair of brushes and the neutral pair, and
            // also the font weight below.
            tag.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, active ? "AccentSoftBrush" : "Paper2Brush");
            var tt = new System.Windows.Controls.TextBlock { Text = text, FontSize = 11, FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
            tt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, active ? "AccentBrush" : "Ink3Brush");
            tag.Child = tt;
            tag.MouseLeftButtonUp += (s, e) => SwitchTab(targetTab, true);
            // Unlike its caller, this method does no null check on _activeModuleWrap. Callers must
            // make sure the wrap panel exists before calling it, as UpdateSummaryAside does.
            _activeModuleWrap.Children.Add(tag);
        }

        // 读取当前配置，刷新页面头部的活跃模块摘要与右侧连续信息面板
        private void UpdateSummaryAside()
        {
            // Returns early until the host, its config and the summary blocks exist. Only
            // _sumSkinFont is checked, so the other _sum* blocks are written unchecked and must
            // exist whenever it does.
            if (_host == null || _host.Config == null || _sumSkinFont == null) return;
            var cfg = _host.Config;
            // A null skin name falls back to a default. Math.Round uses banker's rounding, so a
            // FontSize of 27.6 shows "28px", 26.5 shows "26px" and 27.5 shows "28px".
            string skin = cfg.WebSkinName ?? "snow-night";
            _sumSkinFont.Text = $"{skin} · {Math.Round(cfg.FontSize)}px";

            // A null mode counts as "Off", and the comparison ignores case. Any value other than
            // Off, including unknown ones, turns adaptation on.
            bool adapt = !string.Equals(cfg.WallpaperAdaptMode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase);
            // The layout counts as 3D when any one tilt axis exceeds 0.1 in magnitude. For
            // example, TiltX 0.05 with the other two axes at 0 still counts as flat.
            bool is3d = Math.Abs(cfg.TiltY) > 0.1 || Math.Abs(cfg.TiltX) > 0.1 || Math.Abs(cfg.TiltZ) > 0.1;
            // Only FullHarmony, matched without regard to case, gets the blended label. Every
            // other enabled mode shows the light/dark-adaptive label.
            string scene = adapt ? (string.Equals(cfg.WallpaperAdaptMode, "FullHarmony", StringComparison.OrdinalIgnoreCase) ? "取色融合" : "明暗自适应") : "自适应关";
            // The format "+0;-0;0" signs positive and negative degrees and leaves zero bare. TiltY
            // 12.4 shows "+12°". If the 3D state comes only from TiltX or TiltZ, the label still
            // shows TiltY, which for TiltY 0.3 rounds to "0°".
            _sumScene.Text = scene + (is3d ? $" · 3D ({(int)Math.Round(cfg.TiltY):+0;-0;0}°)" : " · 平面 0°");

            string anim = cfg.AnimStyle ?? "FoliaSpring";
            // Only the exact, case-sensitive strings "Single" and "Triple" are recognised. Null or
            // any other value shows the two-line label.
            string layout = cfg.LyricLayout == "Single" ? "单行" : (cfg.LyricLayout == "Triple" ? "三行" : "双行");
            _sumAnimLayout.Text = anim + " · " + layout;

            string src = cfg.PreferredSource ?? "Folia";
            // The source names are matched exactly and case-sensitively. A null source becomes
            // Folia, and any unrecognised value falls through to the LRCLIB label.
            string srcName = src == "Folia" ? "Folia 直连优先" : (src == "Kugou" ? "酷狗逐字 KRC" : (src == "NetEase" ? "网易云歌词" : "LRCLIB"));
            _sumSource.Text = srcName;
            // Combines the lock state and the topmost state into one line, each shown as an on/off
            // phrase.
            _sumSystem.Text = (cfg.Locked ? "已锁定穿透" : "已解锁可拖") + " · " + (cfg.Topmost ? "置顶开" : "置顶关");

            // outline 开关 = 该模块在活跃配置里"已启用"
            if (_activeModuleWrap != null)
            {
                // The tags are cleared and rebuilt on every call, so repeated refreshes never
                // stack duplicate tags.
                _activeModuleWrap.Children.Clear();
                // Tags are appended in this fixed order. The first four point at the Scene tab and
                // the next two at the Lyrics tab, all drawn in the active style.
                if (adapt) AddModuleTag("壁纸适配", "Scene", true);
                if (cfg.AmbientHalo) AddModuleTag("柔光底托", "Scene", true);
                if (is3d) AddModuleTag("3D 透视", "Scene", true);
                if (cfg.EnableParticles) AddModuleTag("飘雪粒子", "Scene", true);
                if (cfg.EnableAudioReactive) AddModuleTag("节拍跳动", "Lyrics", true);
                if (cfg.EnableWordLift) AddModuleTag("逐字抬升", "Lyrics", true);
                // When no module is enabled, a single inactive tag is shown instead, and it links
                // to the Presets tab.
                if (_activeModuleWrap.Children.Count == 0) AddModuleTag("纯享极简", "Presets", false);
            }
        }

        /// <summary>
        /// Wraps a page in a vertical scroller and stores it under the key, replacing any earlier
        /// scroller with the same key. SwitchTab uses this entry to scroll the page back to the
        /// top. Horizontal scrolling is disabled, so content is measured to the viewer's width, and
        /// a 6px right padding is left beside it.
        /// </summary>
        private System.Windows.Controls.ScrollViewer WrapInPageScroll(string key, System.Windows.UIElement content)
        {
            var sv = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Padding = new System.Windows.Thickness(0, 0, 6, 0),
                Content = content
            };
            _pageScrolls[key] = sv;
            return sv;
        }
   
        // Outline icon path data mapping
        private static string GetVectorPathData(string iconKey)
        {
            // Maps an icon key to WPF path markup. Matching is case-sensitive, and null or unknown
            // keys get the default geometry.
            switch (iconKey)
            {
                case "brand": return "M12,2.5 L12,21.5 M3.8,7.2 L20.2,16.8 M20.2,7.2 L3.8,16.8 M10,4.5 L12,6.5 L14,4.5 M10,19.5 L12,17.5 L14,19.5";
                case "presets": return "M12,3 L14.1,9.2 L20.5,11.3 L14.1,13.4 L12,19.6 L9.9,13.4 L3.5,11.3 L9.9,9.2 Z M18.5,3.5 L19.2,5.3 L21,6 L19.2,6.7 L18.5,8.5 L17.8,6.7 L16,6 L17.8,5.3 Z";
                // "style" and "palette" share one geometry, as do "system" and "shield" further
                // down.
                case "style":
                case "palette": return "M12,3 C7,3 3,6.8 3,11.5 C3,15.4 6.1,18.2 9.4,18.2 C10.6,18.2 11.2,19 10.9,20.1 C10.7,20.8 11.2,21.2 12.1,21.2 C17.1,21.2 21,17.1 21,11.8 C21,6.9 17,3 12,3 Z M7.5,10 A1,1 0 1,1 7.6,10 M11,7.3 A1,1 0 1,1 11.1,7.3 M15.4,8.6 A1,1 0 1,1 15.5,8.6";
                case "scene": return "M3.5,16.5 L8.5,10.5 L13,15 L16.2,11.2 L20.5,16.5 Z M3,5.5 L21,5.5 L21,18.5 L3,18.5 Z M7.5,9 A1.2,1.2 0 1,1 7.6,9";
                case "eyedropper": return "M3.5,16.5 L8.5,10.5 L13,15 L16.2,11.2 L20.5,16.5 Z M3,5.5 L21,5.5 L21,18.5 L3,18.5 Z M7.5,9 A1.2,1.2 0 1,1 7.6,9";
                case "lyrics": return "M9.5,17.5 A2.2,2.2 0 1,1 5.1,17.5 A2.2,2.2 0 1,1 9.5,17.5 M18.5,15.5 A2.2,2.2 0 1,1 14.1,15.5 A2.2,2.2 0 1,1 18.5,15.5 M9.5,17.5 L9.5,5.5 L18.5,3.8 L18.5,15.5";
                case "wave": return "M9.5,17.5 A2.2,2.2 0 1,1 5.1,17.5 A2.2,2.2 0 1,1 9.5,17.5 M18.5,15.5 A2.2,2.2 0 1,1 14.1,15.5 A2.2,2.2 0 1,1 18.5,15.5 M9.5,17.5 L9.5,5.5 L18.5,3.8 L18.5,15.5";
                case "system":
                case "shield": return "M12,2.8 L19.2,5.8 L19.2,11.5 C19.2,16.2 16,19.6 12,21.2 C8,19.6 4.8,16.2 4.8,11.5 L4.8,5.8 Z M9.2,12 L11.2,14 L15.2,9.8";
                case "font": return "M4.5,19 L10.2,5 L11.8,5 L17.5,19 M6.6,14.2 L15.4,14.2 M18.5,18.8 L21.5,18.8";
                case "sliders": return "M4,7 L20,7 M4,12 L20,12 M4,17 L20,17 M9,4.5 L9,9.5 M15,9.5 L15,14.5 M11,14.5 L11,19.5";
                case "cube3d": return "M12,2.8 L20,7.2 L20,16.8 L12,21.2 L4,16.8 L4,7.2 Z M12,12 L20,7.2 M12,12 L4,7.2 M12,12 L12,21.2";
                case "snowflake": return "M12,2.5 L12,21.5 M3.8,7.2 L20.2,16.8 M20.2,7.2 L3.8,16.8 M9.5,4.2 L12,6.2 L14.5,4.2 M9.5,19.8 L12,17.8 L14.5,19.8";
                case "layout": return "M3.5,4.5 L20.5,4.5 L20.5,19.5 L3.5,19.5 Z M3.5,10 L20.5,10 M10.5,10 L10.5,19.5";
                case "clock": return "M12,3.2 A8.8,8.8 0 1,1 11.9,3.2 Z M12,7.2 L12,12.2 L15.6,14.2";
                case "search": return "M10.5,3.8 A6.7,6.7 0 1,1 10.4,3.8 Z M15.6,15.6 L20.4,20.4";
                case "keyboard": return "M2.8,6.5 L21.2,6.5 L21.2,17.5 L2.8,17.5 Z M6.2,10.2 L7.8,10.2 M10.4,10.2 L12,10.2 M14.6,10.2 L16.2,10.2 M7.2,14 L16.8,14";
                case "database": return "M5,6.5 C5,4.8 8.1,3.6 12,3.6 C15.9,3.6 19,4.8 19,6.5 C19,8.2 15.9,9.4 12,9.4 C8.1,9.4 5,8.2 5,6.5 Z M5,6.5 L5,17.5 C5,19.2 8.1,20.4 12,20.4 C15.9,20.4 19,19.2 19,17.5 L19,6.5 M5,12 C5,13.7 8.1,14.9 12,14.9 C15.9,14.9 19,13.7 19,12";
                case "sun": return "M12,7.2 A4.8,4.8 0 1,1 11.9,7.2 Z M12,2.2 L12,4.4 M12,19.6 L12,21.8 M2.2,12 L4.4,12 M19.6,12 L21.8,12 M5.1,5.1 L6.6,6.6 M17.4,17.4 L18.9,18.9 M18.9,5.1 L17.4,6.6 M6.6,17.4 L5.1,18.9";
                case "moon": return "M19.5,14.2 A7.8,7.8 0 0,1 9.8,4.5 A8.2,8.2 0 1,0 19.5,14.2 Z";
                default: return "M12,3.5 L20.5,8 L12,12.5 L3.5,8 Z M3.5,12.2 L12,16.7 L20.5,12.2 M3.5,16.2 L12,20.7 L20.5,16.2";
            }
        }

        // Build simple vector outline icon
        private System.Windows.UIElement MakeVectorIcon(string iconKey, double size, string brushResourceKey, double strokeThickness = 1.65)
        {
            // The markup is parsed into a new Geometry on every call. Uniform stretch scales it
            // into the size-by-size box while keeping its aspect ratio. Only Stroke is set, not
            // Fill, so the result is an outline drawing with round caps and joins.
            var path = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(GetVectorPathData(iconKey)),
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeThickness = strokeThickness,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binding the stroke by resource key lets the caller choose the colour role, and the
            // colour updates when the resource changes.
            path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, brushResourceKey);
            return path;
        }

        /// <summary>
        /// Does nothing when key is already the active tab, so clicking the current tab neither
        /// replays the animation nor repeats the System or Lyrics refresh. A key that has no page
        /// in _pages collapses every page.
        /// </summary>
        private void SwitchTab(string key, bool animate)
        {
            if (_activeTab == key) return;
            _activeTab = key;

            // 切 Tab 通常因点了导航/按钮，从该页顶部开始看最直观——滚动条弹回顶部
            if (_pageScrolls.TryGetValue(key, out var sv) && sv != null) sv.ScrollToTop();
            else if (_mainPageScroll != null) _mainPageScroll.ScrollToTop();

            // 页头大标题同步到当前 Tab，产品感随导航切换而变化
            if (_tabTitles.TryGetValue(key, out var ttl)) _lblPageTitle.Text = ttl;
            if (_lblPageSub != null && _tabSubs.TryGetValue(key, out var ssb)) _lblPageSub.Text = ssb;

            // 更新左侧 Nav 样式：序号徽标 + 线性图标描边随 Tab 切换
            foreach (var kv in _navNumBadges)
            {
                bool active = kv.Key == key;
                // Loops over the badges and looks up the icon with the same key. This relies on
                // MakeNavButton filling both dictionaries together.
                kv.Value.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, active ? "PreviewPillBgBrush" : "Paper3Brush");
                if (_navIcons.TryGetValue(kv.Key, out var ip) && ip != null)
                {
                    ip.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, (active ? "OnAccentBrush" : "Ink2Brush"));
                }
            }

            foreach (var kv in _pages)
            {
                bool active = kv.Key == key;
                // Collapsed rather than Hidden, so inactive pages take no layout space and the
                // scroller measures only the visible page.
                kv.Value.Visibility = active ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                
                if (active && animate)
                {
                    // Fades the page in from 0.45 to full opacity over 180ms with ease-out.
                    // BeginAnimation replaces any fade still running, and the finished animation
                    // holds the value 1.
                    var anim = new System.Windows.Media.Animation.DoubleAnimation(0.45, 1.0, System.TimeSpan.FromMilliseconds(180))
                    {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };
                    kv.Value.BeginAnimation(OpacityProperty, anim);

                    // Pages whose RenderTransform is not a TranslateTransform get only the fade.
                    // The others also rise 6px into place over the same 180ms.
                    var tt = kv.Value.RenderTransform as System.Windows.Media.TranslateTransform;
                    if (tt != null)
                    {
                        var slideAnim = new System.Windows.Media.Animation.DoubleAnimation(6.0, 0.0, System.TimeSpan.FromMilliseconds(180))
                        {
                            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                        };
                        tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideAnim);
                    }
                }
            }

            // 同步菜单按钮高亮样式
            foreach (var kv in _navButtons)
                kv.Value.Tag = kv.Key == key ? "Active" : null;

            // 当切换到系统页时自动刷新内存与磁盘资源状态
            if (key == "System")
            {
                // The cache figures are re-read each time the System page is entered, so they
                // reflect the current state rather than the state when the window was built.
                RefreshCacheInfo();
            }

            // 当切换到歌词页时，动态同步音源选项
            if (key == "Lyrics")
            {
                // Called after the Lyrics page has been made visible, so the source picker is
                // refreshed every time that tab opens.
                UpdateLyricSyncPicker();
            }
        }

        /// <summary>
        /// The expansion state lives in the captured isExpanded variable, separate for each card.
        /// The header is a three-column grid: icon and chevron on the left, titles stretching in
        /// the middle, optional control on the right.
        /// </summary>
        private System.Windows.Controls.Grid MakeSectionCard(string title, string subtitle, System.Windows.UIElement body, System.Windows.UIElement headerRight = null, bool collapsible = false, bool defaultExpanded = true, string iconKey = null)
        {
            var outer = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 14) };
            // The bottom border is drawn at 1.5 against 1 on the other sides.
            var card = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1, 1, 1, 1.5), Padding = new System.Windows.Thickness(20, 16, 20, 16) };
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBrush");
            card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");

            var sp = new System.Windows.Controls.StackPanel();
            // A card that is not collapsible is always expanded. For example, collapsible=false
            // with defaultExpanded=false still starts expanded.
            bool isExpanded = !collapsible || defaultExpanded;

            // The 14px bottom gap separates the header from the body and drops to 0 when the card
            // is collapsed. The Transparent background makes the whole header strip clickable.
            var hdrGrid = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 0, 0, isExpanded ? 14 : 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = collapsible ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow
            };
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // 1. 左侧：图标 + 折叠箭头
            var leftStackPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            
            if (!string.IsNullOrEmpty(iconKey))
            {
                var iconBorder = new System.Windows.Controls.Border { Width = 30, Height = 30, CornerRadius = new System.Windows.CornerRadius(9), Margin = new System.Windows.Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                iconBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AccentSoftBrush");
                iconBorder.Child = MakeVectorIcon(iconKey, 15.5, "AccentBrush", 1.7);
                leftStackPanel.Children.Add(iconBorder);
            }

            System.Windows.Controls.TextBlock chevron = null;
            // The chevron exists only on collapsible cards. It starts as the down glyph when
            // expanded and the right glyph when collapsed.
            if (collapsible)
            {
                chevron = new System.Windows.Controls.TextBlock { Text = isExpanded ? "▾" : "▸", FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 6, 0) };
                chevron.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3Brush");
                leftStackPanel.Children.Add(chevron);
            }

            System.Windows.Controls.Grid.SetColumn(leftStackPanel, 0);
            hdrGrid.Children.Add(leftStackPanel);

            // 2. 中间：标题与副标题
            var centerStackPanel = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var tTitle = new System.Windows.Controls.TextBlock { Text = title, FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold };
            tTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "InkBrush");
            centerStackPanel.Children.Add(tTitle);
            
            if (!string.IsNullOrEmpty(subtitle))
            {
                var tSub = new System.Windows.Controls.TextBlock { Text = subtitle, FontSize = 11.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
                tSub.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3Brush");
                centerStackPanel.Children.Add(tSub);
            }
            System.Windows.Controls.Grid.SetColumn(centerStackPanel, 1);
            hdrGrid.Children.Add(centerStackPanel);

            // 3. 右侧：开关或其它控件
            if (headerRight != null)
            {
                // Any supplied control is wrapped in a vertically centred host in the third
                // column, 10px away from the titles.
                var rightHost = new System.Windows.Controls.Border { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(10, 0, 0, 0), Child = headerRight };
                System.Windows.Controls.Grid.SetColumn(rightHost, 2);
                hdrGrid.Children.Add(rightHost);
            }

            var bodyHost = new System.Windows.Controls.ContentPresenter { Content = body, Visibility = isExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed };

            if (collapsible)
            {
                // Each header click flips the captured state and updates the body visibility, the
                // chevron glyph and the header gap together, so the three stay consistent.
                hdrGrid.MouseLeftButtonUp += (s, e) =>
                {
                    isExpanded = !isExpanded;
                    if (bodyHost != null) bodyHost.Visibility = isExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (chevron != null) chevron.Text = isExpanded ? "▾" : "▸";
                    if (hdrGrid != null) hdrGrid.Margin = new System.Windows.Thickness(0, 0, 0, isExpanded ? 14 : 0);
                };
            }

            sp.Children.Add(hdrGrid);
            sp.Children.Add(bodyHost);
            card.Child = sp;
            outer.Children.Add(card);
            return outer;
        }

        /// <summary>
        /// Like MakeSectionCard, but a switch in the header controls expansion. The switch and the
        /// expansion setter are returned through out parameters. The setter changes only what is
        /// shown: it neither changes the switch nor calls onToggle.
        /// </summary>
        private System.Windows.Controls.Grid MakeToggleModuleCard(string title, string subtitle, System.Windows.UIElement body, 
            string iconKey, bool initialEnabled, System.Action<bool> onToggle, out System.Windows.Controls.CheckBox toggleOut, out System.Action<bool> setExpandedOut, System.Windows.UIElement extraRight = null)
        {
            var outer = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 14) };
            var card = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1, 1, 1, 1.5), Padding = new System.Windows.Thickness(20, 16, 20, 16) };
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBrush");
            card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");

            var sp = new System.Windows.Controls.StackPanel();

            // 标题栏 Grid
            var hdrGrid = new System.Windows.Controls.Grid { Background = System.Windows.Media.Brushes.Transparent, Margin = new System.Windows.Thickness(0, 0, 0, initialEnabled ? 14 : 0) };
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            hdrGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            if (!string.IsNullOrEmpty(iconKey))
            {
                var iconBorder = new System.Windows.Controls.Border { Width = 30, Height = 30, CornerRadius = new System.Windows.CornerRadius(9), Margin = new System.Windows.Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                iconBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AccentSoftBrush");
                iconBorder.Child = MakeVectorIcon(iconKey, 15.5, "AccentBrush", 1.7);
                System.Windows.Controls.Grid.SetColumn(iconBorder, 0);
                hdrGrid.Children.Add(iconBorder);
            }

            var centerSp = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var tTitle = new System.Windows.Controls.TextBlock { Text = title, FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold };
            tTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "InkBrush");
            centerSp.Children.Add(tTitle);
            if (!string.IsNullOrEmpty(subtitle))
            {
                var tSub = new System.Windows.Controls.TextBlock { Text = subtitle, FontSize = 11.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
                tSub.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3Brush");
                centerSp.Children.Add(tSub);
            }
            System.Windows.Controls.Grid.SetColumn(centerSp, 1);
            hdrGrid.Children.Add(centerSp);

            var rightSp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(10, 0, 0, 0) };
            if (extraRight != null)
            {
                var extraHost = new System.Windows.Controls.Border { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 0), Child = extraRight };
                rightSp.Children.Add(extraHost);
            }

            // FindResource throws if "BlueSwitchStyle" cannot be found from this window. IsChecked
            // is set here, before any handler is attached.
            var toggleCb = new System.Windows.Controls.CheckBox { IsChecked = initialEnabled, Style = (Style)FindResource("BlueSwitchStyle"), VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "开启 / 关闭此功能模块（关闭后自动折叠）" };
            rightSp.Children.Add(toggleCb);
            System.Windows.Controls.Grid.SetColumn(rightSp, 2);
            hdrGrid.Children.Add(rightSp);

            // 正文区
            var bodyHost = new System.Windows.Controls.ContentPresenter { Content = body, Visibility = initialEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed };

            // 折叠/展开判定函数
            Action<bool> applyExpanded = delegate(bool e)
            {
                bodyHost.Visibility = e ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                hdrGrid.Margin = new System.Windows.Thickness(0, 0, 0, e ? 14 : 0);
            };

            // 初始化展示状态
            applyExpanded(initialEnabled);

            // 绑定父开关点击事件
            toggleCb.Checked += delegate
            {
                applyExpanded(true);
                if (onToggle != null) onToggle(true);
            };
            toggleCb.Unchecked += delegate
            {
                applyExpanded(false);
                if (onToggle != null) onToggle(false);
            };

            toggleOut = toggleCb;
            // Lets callers fold or unfold the body, for example to mirror a config change, without
            // raising the switch's events.
            setExpandedOut = applyExpanded;

            sp.Children.Add(hdrGrid);
            sp.Children.Add(bodyHost);
            card.Child = sp;
            outer.Children.Add(card);
            return outer;
        }

        /// <summary>
        /// The label takes a fixed 92px column and the control takes the rest. The label stays in
        /// column 0 by default, and rows are at least 36px tall.
        /// </summary>
        private System.Windows.Controls.Grid MakeFormRow(string label, System.Windows.UIElement control, double bottomMargin = 10)
        {
            var g = new System.Windows.Controls.Grid { MinHeight = 36, Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin) };
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(92) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            
            var tb = new System.Windows.Controls.TextBlock { Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink2Brush");
            g.Children.Add(tb);
            
            // This sets the attached column on the caller's element itself. The control must not
            // already have a parent, because WPF throws when an element is added to a second
            // panel.
            System.Windows.Controls.Grid.SetColumn(control, 1);
            g.Children.Add(control);
            return g;
        }

        /// <summary>
        /// Registers the badge, the icon path and the button under key, overwriting any earlier
        /// entries with the same key. An overwritten button stays in the UI but is no longer
        /// restyled by SwitchTab.
        /// </summary>
        private System.Windows.Controls.Button MakeNavButton(string key, string iconKey, string label)
        {
            // 导航项图标：小卡槽 Border + 线描 Path 图标（选中态反白）
            var nav = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var iconWrap = new System.Windows.Controls.Border
            {
                Width = 22, Height = 22, CornerRadius = new System.Windows.CornerRadius(7),
                Margin = new System.Windows.Thickness(0, 0, 9, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            iconWrap.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Paper3Brush");
            // The path is built inline here at 12.5px with a 1.75 stroke. Its stroke starts as
            // Ink2Brush and SwitchTab rebinds it when the tab changes.
            var iconPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(GetVectorPathData(iconKey)),
                Width = 12.5, Height = 12.5, Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeThickness = 1.75,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconPath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ink2Brush");
            iconWrap.Child = iconPath;
            nav.Children.Add(iconWrap);
            nav.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            });

            // These two entries are what SwitchTab loops over to swap badge background and icon
            // stroke.
            _navNumBadges[key] = iconWrap;
            _navIcons[key] = iconPath;
            var btn = new System.Windows.Controls.Button
            {
                Content = nav,
                // 导航按钮统一走 NavButtonStyle（选中态反白由 Tag="Active" 驱动）
                Style = (Style)FindResource("NavButtonStyle")
            };
            // Clicking the button switches to its key's page with animation.
            btn.Click += (s, e) => SwitchTab(key, true);
            _navButtons[key] = btn;
            return btn;
        }
    }
}
