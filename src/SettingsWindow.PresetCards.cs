/*
 * Builds the settings window's preset section: themed thumbnail previews of scene styles,
 * recommended preset cards, a row of preset pills and a modal dialog that saves the current look
 * under a name. Each card nests a preview from BuildSceneMiniaturePreview and registers its border
 * and button in _recPresetCards and _recPresetBtns, so UpdateRecommendedCardStates can later
 * restyle them by preset name. Clicking a card or pill applies the preset through
 * _host.ApplyBuiltInTheme. A successful save marks the new preset active, rebuilds the pills and
 * refreshes the card highlights, in that order. Colours are mostly bound with
 * SetResourceReference, so they follow later resource changes.
 */
using Microsoft.Win32;
using System;
using System.Web.Script.Serialization;
using System.Security;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using FontFamily = System.Windows.Media.FontFamily;
using Cursors = System.Windows.Input.Cursors;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        // =============================================================
        // 「预设皮肤」场景缩放拟真小框
        // =============================================================
        private Border BuildSceneMiniaturePreview(string sceneKind, string c1Key, string c2Key, double tiltDeg)
        {
            // The fixed 68-unit height matches the 0–68 vertical range used in the scene geometry
            // strings below, and ClipToBounds together with the rounded corners keeps decorations
            // that overhang the edge out of view.
            var outer = new Border
            {
                CornerRadius = new CornerRadius(9.0),
                Height = 68.0,
                Margin = new Thickness(0, 0, 0, 10.0),
                BorderThickness = new Thickness(1.0),
                ClipToBounds = true
            };
            // Bound as a resource reference rather than resolved once, so the preview border
            // follows later changes to LineBrush.
            outer.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            // Every scene branch draws into this grid. Its own ClipToBounds trims children that
            // are pushed past its edges, such as the sunset disc's negative bottom margin.
            var content = new Grid { ClipToBounds = true };
            // 8种场景径向渐变天空底色
            if (sceneKind == "sky")
            {
                // Any sceneKind that matches none of the named branches falls through to the final
                // else and gets the aurora background, so an unknown or empty kind still produces
                // a preview.
                content.Background = MakeResLinearGradient("ScSkyBg1", "ScSkyBg2", 75.0);

                // 丝缓多层白色卷云脚线
                const string skyCloudGeom = @"M-8,68 L-8,46 C8,34 30,36 42,46 C58,34 86,34 102,44 C126,28 158,32 174,44 C194,35 224,38 242,48 L270,48 L270,68 Z";
                // Stretch.Fill scales the geometry's -8…270 by 0…68 coordinate box to the path's
                // actual size. The numbers in the string therefore set the shape's proportions,
                // not pixels, and Height = 32 confines the cloud band to the bottom strip.
                var skyCloud = new Path
                {
                    Data = Geometry.Parse(skyCloudGeom),
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 32.0
                };
                skyCloud.SetResourceReference(Path.FillProperty, "ScSkyCloudBrush");
                content.Children.Add(skyCloud);

                var halo = new Border
                {
                    Width = 200.0,
                    Height = 48.0,
                    CornerRadius = new CornerRadius(24.0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // If ScHaloBg is missing or is not a Color (for example, a Brush), the halo falls
                // back to Transparent and draws nothing visible.
                var haloBase = this.TryFindResource("ScHaloBg");
                var haloC = (haloBase is Color hc) ? hc : Colors.Transparent;
                // The halo fades from full colour at the centre to half alpha at 0.55 and zero
                // alpha at the rim. For example, an alpha of 200 gives 200, then 100 (integer
                // division of 200 by 2), then 0.
                var skyHaloBrush = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5),
                    Center = new Point(0.5, 0.5),
                    RadiusX = 0.5,
                    RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(haloC, 0.0),
                        new GradientStop(Color.FromArgb((byte)(haloC.A / 2), haloC.R, haloC.G, haloC.B), 0.55),
                        new GradientStop(Color.FromArgb(0, haloC.R, haloC.G, haloC.B), 1.0)
                    }
                };
                // The brush is built once from the colour found now and then frozen. Unlike the
                // resource references elsewhere, it does not follow later changes to ScHaloBg
                // until the preview is rebuilt.
                skyHaloBrush.Freeze();
                halo.Background = skyHaloBrush;
                content.Children.Add(halo);
            }
            // 8种场景青绿远山背景
            else if (sceneKind == "ink")
            {
                content.Background = MakeResLinearGradient("ScInkBg1", "ScInkBg2", 65.0);
                const string inkMountGeom = @"M0,68 L0,50 Q55,34 118,48 T260,42 L260,68 Z";
                var inkMount = new Path
                {
                    Data = Geometry.Parse(inkMountGeom),
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 28.0,
                    Opacity = 0.45
                };
                inkMount.SetResourceReference(Path.FillProperty, "ScInkMountBrush");
                content.Children.Add(inkMount);
            }
            // 8种场景森系暖光角落图层
            else if (sceneKind == "forest")
            {
                content.Background = MakeResLinearGradient("ScForestBg1", "ScForestBg2", 45.0);
                const string forestLeafGeom = @"M0,0 L125,0 C110,20 75,32 45,26 C25,40 10,44 0,40 Z";
                var forestLeaf = new Path
                {
                    Data = Geometry.Parse(forestLeafGeom),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = 130.0,
                    Height = 42.0
                };
                forestLeaf.SetResourceReference(Path.FillProperty, "ScForestLeafBrush");
                content.Children.Add(forestLeaf);
            }
            // 8种场景落日余晖背景
            else if (sceneKind == "sunset")
            {
                content.Background = MakeResLinearGradient("ScSunsetBg1", "ScSunsetBg2", 80.0);
                var sunsetSun = new Ellipse
                {
                    Width = 54.0,
                    Height = 54.0,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 18.0, -14.0)
                };
                sunsetSun.SetResourceReference(Ellipse.FillProperty, "ScSunsetSunBrush");
                content.Children.Add(sunsetSun);
            }
            // 8种场景镜台灵魂背景
            else if (sceneKind == "diorama")
            {
                content.Background = MakeResLinearGradient("ScDioramaBg1", "ScDioramaBg2", 55.0);
                // The geometry is one horizon line plus five separate line segments (each begins
                // with M), so it encloses no area. That is why this branch sets Stroke, not Fill.
                const string diorGeom = @"M0,56 L260,56 M16,68 L74,40 M66,68 L104,40 M130,68 L130,40 M194,68 L156,40 M244,68 L186,40";
                var dior = new Path
                {
                    Data = Geometry.Parse(diorGeom),
                    Stretch = Stretch.Fill,
                    StrokeThickness = 1.0,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 30.0
                };
                dior.SetResourceReference(Path.StrokeProperty, "ScDioramaGridBrush");
                content.Children.Add(dior);
            }
            // 8种场景赛博霓虹夜背景
            else if (sceneKind == "cyber")
            {
                content.Background = MakeResLinearGradient("ScCyberBg1", "ScCyberBg2", 35.0);
                const string cyberGeom = @"M0,68 L0,46 L22,46 L22,36 L44,36 L44,50 L72,50 L72,30 L96,30 L96,48 L128,48 L128,38 L156,38 L156,52 L192,52 L192,34 L218,34 L218,48 L260,48 L260,68 Z";
                var cyb = new Path
                {
                    Data = Geometry.Parse(cyberGeom),
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 32.0,
                    Opacity = 0.35
                };
                cyb.SetResourceReference(Path.FillProperty, "ScCyberNeonBrush");
                content.Children.Add(cyb);
            }
            // 8种场景绘光舞台背景
            else if (sceneKind == "warm")
            {
                content.Background = MakeResLinearGradient("ScWarmBg1", "ScWarmBg2", 65.0);
                // This path has no Height or alignment set, so with Stretch.Fill the trapezoid
                // beam stretches over the whole preview grid rather than a bottom strip.
                const string warmGeom = @"M110,0 L150,0 L215,68 L45,68 Z";
                var warmBeam = new Path
                {
                    Data = Geometry.Parse(warmGeom),
                    Stretch = Stretch.Fill
                };
                warmBeam.SetResourceReference(Path.FillProperty, "ScWarmBeamBrush");
                content.Children.Add(warmBeam);
            }
            // 8种场景莫奈极光背景
            else
            {
                content.Background = MakeResLinearGradient("ScAuroraBg1", "ScAuroraBg2", 45.0);
                const string auroraGeom = @"M0,48 Q65,18 130,38 T260,26 L260,68 L0,68 Z";
                var aur = new Path
                {
                    Data = Geometry.Parse(auroraGeom),
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 40.0
                };
                aur.SetResourceReference(Path.FillProperty, "ScAuroraWaveBrush");
                content.Children.Add(aur);
            }

            var lyricStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Tilts within ±0.1 degrees leave the text untransformed. Larger tilts pivot about the
            // centre of the lyric stack because of the 0.5,0.5 origin.
            if (Math.Abs(tiltDeg) > 0.1)
            {
                lyricStack.RenderTransformOrigin = new Point(0.5, 0.5);
                var tg = new TransformGroup();
                // At 5 degrees or more the text is skewed by 0.45 of the tilt instead of rotated.
                // For example, 8 becomes a 3.6-degree horizontal skew, while 3 stays a plain
                // 3-degree rotation and -12 becomes a -5.4-degree skew.
                if (Math.Abs(tiltDeg) >= 5.0)
                    tg.Children.Add(new SkewTransform(tiltDeg * 0.45, 0));
                else
                    tg.Children.Add(new RotateTransform(tiltDeg));
                lyricStack.RenderTransform = tg;
            }

            var lyricLayer = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            var textStr = "风轻扬夏未央";

            // The shadow copy is added before the main text in the same grid, so it draws
            // underneath. It sits 1.2 units lower to read as a drop shadow, and only the sky,
            // sunset and forest scenes get it.
            if (sceneKind == "sky" || sceneKind == "sunset" || sceneKind == "forest")
            {
                var shadow = new TextBlock
                {
                    Text = textStr,
                    FontSize = 15.0,
                    FontWeight = System.Windows.FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1.2, 0, 0)
                };
                shadow.SetResourceReference(TextBlock.ForegroundProperty, "ScSkyShadowBrush");
                lyricLayer.Children.Add(shadow);
            }

            var main = new TextBlock
            {
                Text = textStr,
                FontSize = 15.0,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = MakeResLinearGradient(c1Key, c2Key, 0)
            };
            lyricLayer.Children.Add(main);
            lyricStack.Children.Add(lyricLayer);

            var sub = new TextBlock
            {
                Text = "林荫路单车响 · 场景融合示意",
                FontSize = 9.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                Opacity = 0.88
            };
            // The ink scene takes a separate brush for the caption, and every other scene uses
            // OnAccentBrush.
            sub.SetResourceReference(TextBlock.ForegroundProperty, sceneKind == "ink" ? "Ink2Brush" : "OnAccentBrush");
            lyricStack.Children.Add(sub);

            content.Children.Add(lyricStack);
            outer.Child = content;
            return outer;
        }

        // =============================================================
        // 「预设皮肤」推荐卡片（场景缩放拟真小框 + 色标 + 数码 Badge + 一键应用）
        // =============================================================
        private Border MakeRecommendedPresetCard(string presetName, string badgeText, string desc,
                                                 string c1Key, string c2Key, string sceneKind, double tiltDeg)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12.0),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(12.0, 12.0, 12.0, 12.0),
                Margin = new Thickness(4, 4, 4, 4) // 缩小预览框外边距让网格更紧凑
            };
            // 默认细边框
            card.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var s = new StackPanel();
            // The preview is passed the same colour keys, scene and tilt as the card, so the
            // thumbnail and the swatch below show the same gradient.
            s.Children.Add(BuildSceneMiniaturePreview(sceneKind, c1Key, c2Key, tiltDeg));

            // Badge + 名称行
            var nameRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var swatch = new Border
            {
                Width = 24.0,
                Height = 12.0,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The swatch is built only when both keys resolve to Color values, and that brush is
            // fixed at creation. If either key is missing or not a Color, the swatch binds to
            // AccentBrush instead.
            var c1 = this.TryFindResource(c1Key);
            var c2 = this.TryFindResource(c2Key);
            if (c1 is Color cc1 && c2 is Color cc2)
                swatch.Background = new LinearGradientBrush(cc1, cc2, 0);
            else
                swatch.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            // In a DockPanel the last child takes the remaining space, so the swatch docks left
            // and the badge docks right before the name is added. The name then fills the middle
            // and trims with an ellipsis when space runs short.
            DockPanel.SetDock(swatch, Dock.Left);
            nameRow.Children.Add(swatch);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            var badgeTb = new TextBlock
            {
                Text = badgeText,
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            badgeTb.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            badge.Child = badgeTb;
            DockPanel.SetDock(badge, Dock.Right);
            nameRow.Children.Add(badge);

            var nameTb = new TextBlock
            {
                Text = presetName,
                FontSize = 13.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            nameRow.Children.Add(nameTb);
            s.Children.Add(nameRow);

            var descTb = new TextBlock
            {
                Text = desc,
                FontSize = 11.5,
                LineHeight = 16.5,
                TextWrapping = TextWrapping.Wrap,
                // 强制描述框至少 2 行高度（line-height 16.5 × 2 行），使各卡片高度一致
                MinHeight = 33,
                Margin = new Thickness(0, 0, 0, 9)
            };
            descTb.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            s.Children.Add(descTb);

            var btn = new Button { Content = "一键应用", Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
            // The handler captures presetName, so each card applies its own preset. It then
            // re-runs the highlight pass so this card switches to the active style and the others
            // revert.
            btn.Click += (_, _2) =>
            {
                _host.ApplyBuiltInTheme(presetName);
                UpdateRecommendedCardStates();
            };
            s.Children.Add(btn);

            card.Child = s;

            // 注册卡片 / 应用按钮引用以便重置与高亮
            _recPresetCards[presetName] = card;
            _recPresetBtns[presetName] = btn;

            return card;
        }

        /// <summary>
        /// 根据当前激活的预设，更新推荐卡片的高亮边框与按钮文案状态
        /// </summary>
        private void UpdateRecommendedCardStates()
        {
            // Nothing is done until a host with a config exists and at least one card is
            // registered, so calling this before the cards are built is harmless.
            if (_host == null || _host.Config == null || _recPresetCards.Count == 0) return;
            var c = _host.Config;
            string active = c.ActivePresetName ?? "";
            // The stored preset name is used only when it names a registered card. Otherwise the
            // name is guessed from the theme and animation settings.
            if (string.IsNullOrEmpty(active) || !_recPresetCards.ContainsKey(active))
            {
                // 降级推断（兼容老配置/用户手动改过样式）
                if (c.Theme == "Moon" && c.AnimStyle == "FoliaMonet" && c.AmbientHalo)
                    active = "晴空窗景电影感";
                else if (c.Theme == "Moon" && c.AnimStyle == "FoliaMonet" && c.TextShadowStyle == "None")
                    active = "清墨浅底";
                else if (c.Theme == "SnowWhite" && c.AnimStyle == "FoliaLumiere")
                    active = "森系暖阳";
                else if (c.Theme == "Sunset" && c.AnimStyle == "FoliaLumiere" && c.AmbientHalo)
                    active = "落日余晖";
                else if (c.Theme == "Aurora" && c.AnimStyle == "FoliaDiorama")
                    active = "赛博霓虹夜";
                // 兜底：检查是否匹配动效专属预设
                else if (c.AnimStyle == "FoliaMonet" && c.Theme == "Aurora")
                    active = "莫奈极光无框";
                else if (c.AnimStyle == "FoliaLumiere" && c.Theme == "Sunset")
                    active = "绘光香槟舞台";
                else if (c.AnimStyle == "FoliaDiorama" && c.Theme == "Ice")
                    active = "镜台灵魂出窍";
                else
                    active = ""; // 当前配置自定义，无激活推荐卡
            }

            foreach (var kv in _recPresetCards)
            {
                // The match ignores case. A card counts as active only when its key equals the
                // resolved name, so an empty active string clears every highlight.
                bool isActive = string.Equals(kv.Key, active, StringComparison.OrdinalIgnoreCase);
                kv.Value.SetResourceReference(Border.BorderBrushProperty, isActive ? "AccentBrush" : "LineBrush");
                kv.Value.SetResourceReference(Border.BackgroundProperty, isActive ? "CardBrush" : "Paper2Brush");

                if (_recPresetBtns.TryGetValue(kv.Key, out var btn))
                {
                    btn.Content = isActive ? "使用中" : "一键应用";
                    // FindResource throws if either button style is missing from the resources,
                    // unlike the TryFindResource lookups used for colours.
                    btn.Style = (Style)FindResource(isActive ? "AccentButtonStyle" : "SubtleGhostButtonStyle");
                }
            }
        }

        // =============================================================
        // 「预设皮肤」小胶囊（内置精选 + 本地自定义预设）
        // =============================================================
        private void RebuildPresetPills()
        {
            // Returns quietly until the pill container exists, so calls made before the section is
            // built do nothing.
            if (_presetWrap == null) return;
            // Pills are removed and rebuilt from scratch each time, so a rebuild shows the current
            // saved list and active state without duplicates.
            _presetWrap.Children.Clear();
            var names = _host.GetSavedPresetNames();
            // With no saved presets the container shows a single hint line instead of pills.
            if (names.Count == 0)
            {
                var hint = new TextBlock
                {
                    Text = "暂无保存的预设 · 点击右上角「保存当前为预设」创建",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                hint.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
                _presetWrap.Children.Add(hint);
                return;
            }

            // 保持精选内置预设按 8 套现有固定顺序优先排列（小白先看这 8 个精选），其余源均作追加
            var builtInPriority = new[] { "莫奈极光无框", "晴空窗景电影感", "清墨浅底", "森系暖阳", "落日余晖", "镜台灵魂出窍", "赛博霓虹夜", "绘光香槟舞台" };
            var sorted = new List<string>();
            var builtInSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorting works in two passes. Built-in names come first, in the fixed priority order,
            // but only those present in the saved list. All other names follow in their original
            // order. For example, A, 森系暖阳, 莫奈极光无框 becomes 莫奈极光无框, 森系暖阳, A.
            foreach (var p in builtInPriority)
            {
                builtInSet.Add(p);
                if (names.Contains(p)) sorted.Add(p);
            }
            foreach (var n in names)
            {
                // builtInSet ignores case, so a saved name that differs from a built-in one only
                // in case is not appended a second time. It also gets a pill in the first pass
                // only if names.Contains matches it.
                if (!builtInSet.Contains(n)) sorted.Add(n);
            }

            // A missing config or a null ActivePresetName leaves no pill styled as active.
            string active = _host.Config != null ? (_host.Config.ActivePresetName ?? "") : "";

            foreach (var pName in sorted)
            {
                bool isActive = string.Equals(pName, active, StringComparison.OrdinalIgnoreCase);
                bool isBuiltIn = builtInSet.Contains(pName);
                var pill = new Button
                {
                    Content = pName,
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 2, 6, 2),
                    FontSize = 12,
                    ToolTip = isBuiltIn ? "精选场景预设 · 点击即刻切换（保留当前 3D 空间姿态）" : "本地/自定义预设 · 点击即刻切换（保留当前 3D 空间姿态）",
                    Style = (Style)FindResource(isActive ? "AccentButtonStyle" : "SubtleGhostButtonStyle")
                };
                // The preset is recorded as active before its theme is applied. Each pill captures
                // its own pName from the foreach iteration.
                pill.Click += (_, __) => { SetActivePreset(pName); _host.ApplyBuiltInTheme(pName); };
                _presetWrap.Children.Add(pill);
            }
        }

        // =============================================================
        // 「保存为预设」快捷弹窗：将当前实际生效的皮肤+动效+字体+渐变+字号直接导出为 .snowtheme
        // =============================================================
        private void OpenSavePresetDialog()
        {
            // Owner = this centres the dialog on the settings window and keeps it above it while
            // the modal ShowDialog call below blocks.
            var dlg = new Window
            {
                Title = "保存为个人主题预设",
                Width = 380,
                Height = 205,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                ResizeMode = System.Windows.ResizeMode.NoResize
            };
            // 继承主窗资源（背景/按钮/文字样式），保证弹窗与主窗统一风格
            dlg.Resources.MergedDictionaries.Add(Resources.MergedDictionaries[0]);
            dlg.SetResourceReference(Control.BackgroundProperty, "PaperBrush");
            dlg.SetResourceReference(Control.ForegroundProperty, "InkBrush");
            if (this.Icon != null) dlg.Icon = this.Icon;
            // Mica is applied on SourceInitialized because the native window handle exists from
            // that point. The flag passed is true for every theme except Moon.
            dlg.SourceInitialized += (_, __) => SnowLyrics.Dwm.ApplyMica(dlg, _host.Config.Theme != "Moon");

            var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
            stack.Children.Add(MakeSectionHeader("输入预设名称", "保存当前皮肤、配色渐变、字体、字号与动效为 .snowtheme"));
            var inputTb = new TextBox
            {
                Height = 34,
                Text = "我的雪夜预设",
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 6)
            };
            stack.Children.Add(inputTb);

            // 实时错误提示行
            var errTb = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(2, 0, 0, 8),
                Visibility = System.Windows.Visibility.Collapsed
            };
            errTb.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            stack.Children.Add(errTb);

            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelBtn = new Button { Content = "取消", Margin = new Thickness(0, 0, 8, 0) };
            cancelBtn.Click += (_, __) => dlg.Close();
            var saveBtn = new Button { Content = "保存预设", Style = (Style)FindResource("AccentButtonStyle") };
            // A name that is empty after trimming shows the inline error and keeps the dialog
            // open. No file is written.
            saveBtn.Click += (_, __) =>
            {
                string name = (inputTb.Text ?? "").Trim();
                if (string.IsNullOrEmpty(name))
                {
                    errTb.Text = "预设名不能为空 · 请输入预设名称";
                    errTb.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
                try
                {
                    // An empty or null path from the export is treated as cancelled or failed, and
                    // the dialog stays open with an error. Any exception thrown during export is
                    // shown inline by the catch below instead of escaping the click handler.
                    string saved = _host.ExportThemeFile(name, showMessage: false);
                    if (!string.IsNullOrEmpty(saved))
                    {
                        // After a successful save, the new name is marked active first, so the
                        // rebuilt pills and refreshed cards both see it. The dialog closes last.
                        SetActivePreset(name);
                        RebuildPresetPills(); // 实时刷新小胶囊区立即看到新预设
                        UpdateRecommendedCardStates();
                        dlg.Close();
                    }
                    else
                    {
                        errTb.Text = "保存取消或路径无效 · 请更换名称或路径重试";
                        errTb.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    errTb.Text = "保存发生异常: " + ex.Message;
                    errTb.Visibility = System.Windows.Visibility.Visible;
                }
            };
            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(saveBtn);
            stack.Children.Add(btnRow);

            dlg.Content = stack;
            // Blocks until the dialog is closed by Cancel, a successful save or the window frame.
            // The method returns nothing, and any changes happen inside the save handler.
            dlg.ShowDialog();
        }
    }
}
