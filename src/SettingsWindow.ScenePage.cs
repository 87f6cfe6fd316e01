/*
 * Builds the scene settings page: three toggle cards for wallpaper adaptation, 3D perspective and
 * ambient particles, followed by a section card for stage width and preset positions. Every
 * control callback writes its value into _host.Config and then calls
 * _host.ApplyAndSaveFromSettings. Scene-related callbacks also call UpdateSceneVisuals and
 * UpdateSummaryAside, so the page stays in step with the config. UpdateSceneVisuals reads the
 * host's backdrop sample and tilt values and repaints the backdrop status row and the 3D preview
 * pill, using widget fields that BuildScenePage creates. _lastNonOffAdaptMode is shared between
 * the segmented control and the module toggle, so turning adaptation back on restores the last
 * real mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Returns one vertical stack holding all four cards. Several controls are stored in fields
        /// (_adaptRadios, _sldTiltY and others) so SyncFromHost and UpdateSceneVisuals can reach
        /// them later.
        /// </summary>
        private System.Windows.FrameworkElement BuildScenePage()
        {
            var stack = new System.Windows.Controls.StackPanel();

            var wallStack = new System.Windows.Controls.StackPanel();
            // Each tuple pairs a display label with the value stored in Config.WallpaperAdaptMode.
            // "Off" is not offered here, because the card's switch handles the off state.
            var adaptOpts = new List<Tuple<string, string>> {
                Tuple.Create("明暗自适应", "AutoContrast"),
                Tuple.Create("取色融合", "FullHarmony")
            };
            // Picking a segment records the mode as the one to restore later, then saves it and
            // refreshes the backdrop preview and the summary.
            var wallSeg = MakeSegmentedControl(adaptOpts, "WallpaperAdaptGroup", _adaptRadios, delegate(string m)
            {
                _lastNonOffAdaptMode = m;
                _host.Config.WallpaperAdaptMode = m;
                _host.ApplyAndSaveFromSettings(null);
                this.UpdateSceneVisuals();
                this.UpdateSummaryAside();
            }, false, false);
            wallStack.Children.Add(MakeFormRow("适配策略", wallSeg, 10));

            // This switch only flips Config.AmbientHalo and saves it. It does not touch the scene
            // preview, so UpdateSceneVisuals is not called.
            _chkAmbientHalo = MakeFullSwitchRow(
                "无感柔光底托（晴空/浅底增强）",
                "在歌词背后铺一层边缘完全羽化的轻柔光晕，白昼云朵上也能看清小字且看不出边框",
                delegate(bool v)
                {
                    _host.Config.AmbientHalo = v;
                    _host.ApplyAndSaveFromSettings(null);
                    this.UpdateSummaryAside();
                });
            wallStack.Children.Add(_chkAmbientHalo);

            wallStack.Children.Add(MakeRowDivider());

            // The backdrop status row has four grid columns: icon, colour swatch, a status text
            // that takes the remaining width, and an 86 px luma track. UpdateSceneVisuals scales
            // the luma fill against that same 86.
            var backdropRow = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 4, 0, 2)
            };
            backdropRow.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            backdropRow.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var backdropGrid = new Grid();
            backdropGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            backdropGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            backdropGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            backdropGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });

            // The icon host is a field because UpdateSceneVisuals swaps its child between the
            // "sun" and "moon" icons.
            _backdropIconHost = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _backdropIconHost.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            _backdropIconHost.Child = MakeVectorIcon("moon", 14, "AccentBrush", 1.7);
            backdropGrid.Children.Add(_backdropIconHost);

            // Starts with the accent brush through a resource reference. UpdateSceneVisuals later
            // replaces Background with a fixed brush built from the sampled RGB.
            _backdropColorSwatch = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _backdropColorSwatch.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            _backdropColorSwatch.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            Grid.SetColumn(_backdropColorSwatch, 1);
            backdropGrid.Children.Add(_backdropColorSwatch);

            // The status text is set once here from BackdropStatusSummary and refreshed by
            // UpdateSceneVisuals. Long summaries are cut with an ellipsis rather than wrapped.
            _lblBackdropStatus = new TextBlock
            {
                Text = _host.BackdropStatusSummary,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            _lblBackdropStatus.SetResourceReference(TextBlock.ForegroundProperty, "Ink2Brush");
            Grid.SetColumn(_lblBackdropStatus, 2);
            backdropGrid.Children.Add(_lblBackdropStatus);

            // ClipToBounds on the track keeps the rounded fill inside the 7 px bar.
            var lumaTrack = new Border
            {
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };
            lumaTrack.SetResourceReference(Border.BackgroundProperty, "Paper3Brush");
            // The initial width of 22 matches what UpdateSceneVisuals computes when there is no
            // sample: round(86 × 0.25) = round(21.5) = 22, since Math.Round rounds the midpoint to
            // even.
            _backdropLumaBarFill = new Border
            {
                Width = 22,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            _backdropLumaBarFill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            lumaTrack.Child = _backdropLumaBarFill;
            Grid.SetColumn(lumaTrack, 3);
            backdropGrid.Children.Add(lumaTrack);

            backdropRow.Child = backdropGrid;
            wallStack.Children.Add(MakeFormRow("背景感知", backdropRow, 2));

            // A null mode counts as "Off", and the comparison ignores case, so "off" also leaves
            // the card switched off.
            var isAdaptOn = !string.Equals(_host.Config.WallpaperAdaptMode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase);
            // Seeds the remembered mode from the saved config, so the first toggle-on restores the
            // user's mode instead of the FullHarmony fallback.
            if (isAdaptOn) _lastNonOffAdaptMode = _host.Config.WallpaperAdaptMode;

            stack.Children.Add(MakeToggleModuleCard(
                "壁纸智能适配",
                "自动采样歌词下方壁纸亮度与主色，动态切换天光投影与柔和氛围",
                wallStack,
                "eyedropper",
                isAdaptOn,
                delegate(bool on)
                {
                    if (on)
                    {
                        // Falls back to "FullHarmony" when no non-off mode has been remembered.
                        string lastMode = string.IsNullOrEmpty(_lastNonOffAdaptMode) || _lastNonOffAdaptMode == "Off" ? "FullHarmony" : _lastNonOffAdaptMode;
                        _host.Config.WallpaperAdaptMode = lastMode;
                        // _suppressEvents is raised only while the matching radio is checked from
                        // code, so the segment shows the restored mode. The flag is cleared right
                        // after.
                        _suppressEvents = true;
                        if (_adaptRadios.TryGetValue(lastMode, out var r)) r.IsChecked = true;
                        _suppressEvents = false;
                    }
                    else
                    {
                        // Before switching off, the current mode is remembered, unless it is
                        // already Off. This lets a later toggle-on bring it back.
                        if (!string.Equals(_host.Config.WallpaperAdaptMode ?? "Off", "Off", StringComparison.OrdinalIgnoreCase))
                            _lastNonOffAdaptMode = _host.Config.WallpaperAdaptMode;
                        _host.Config.WallpaperAdaptMode = "Off";
                    }
                    _host.ApplyAndSaveFromSettings(null);
                    this.UpdateSceneVisuals();
                    this.UpdateSummaryAside();
                },
                out _chkWallModule,
                out _setWallModuleExpanded,
                null));

            var scene3dStack = new System.Windows.Controls.StackPanel();

            // Zeroes all three tilt axes in one step. Flash3dAlignGuide is called as it is after
            // slider drags. SyncFromHost then pulls the zeros back into the sliders and labels.
            var btnResetCenter = new System.Windows.Controls.Button
            {
                Content = "一键归零",
                Style = (Style)FindResource("SubtleGhostButtonStyle")
            };
            btnResetCenter.Click += delegate {
                _host.Config.TiltY = 0.0;
                _host.Config.TiltX = 0.0;
                _host.Config.TiltZ = 0.0;
                _host.ApplyAndSaveFromSettings("已重置 3D 视角");
                _host.Flash3dAlignGuide();
                this.SyncFromHost();
            };

            // 3D 透视预览窗格
            var preview3dContainer = new Border
            {
                CornerRadius = new CornerRadius(10),
                Height = 56,
                Margin = new Thickness(0, 0, 0, 10),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            preview3dContainer.SetResourceReference(Border.BackgroundProperty, "PreviewBgBrush");
            preview3dContainer.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var grid3dPrev = new Grid();
            var gridLine3dPrev = new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 18, 0),
                Opacity = 0.25
            };
            gridLine3dPrev.SetResourceReference(Border.BackgroundProperty, "LyricOffBrush");
            grid3dPrev.Children.Add(gridLine3dPrev);

            // The preview pill turns around its own centre (origin 0.5, 0.5), so the skew, rotate
            // and scale in UpdateSceneVisuals keep it centred in the 56 px pane.
            _preview3dPlane = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 4, 16, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };
            _preview3dPlane.SetResourceReference(Border.BackgroundProperty, "PreviewPillBgBrush");
            _preview3dPlane.SetResourceReference(Border.BorderBrushProperty, "LyricOffBrush");

            _preview3dSkew = new System.Windows.Media.SkewTransform(0, 0);
            _preview3dRot = new System.Windows.Media.RotateTransform(0);
            _preview3dScale = new System.Windows.Media.ScaleTransform(1, 1);
            // The group applies scale, then skew, then rotation, in that order. UpdateSceneVisuals
            // only changes these three transform objects and never rebuilds the group.
            var tg3dPrev = new System.Windows.Media.TransformGroup();
            tg3dPrev.Children.Add(_preview3dScale);
            tg3dPrev.Children.Add(_preview3dSkew);
            tg3dPrev.Children.Add(_preview3dRot);
            _preview3dPlane.RenderTransform = tg3dPrev;

            var preview3dInner = new TextBlock
            {
                Text = "歌名  ·  主歌词  ·  翻译平面",
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            preview3dInner.SetResourceReference(TextBlock.ForegroundProperty, "LyricOnBrush");
            _preview3dPlane.Child = preview3dInner;
            grid3dPrev.Children.Add(_preview3dPlane);
            preview3dContainer.Child = grid3dPrev;
            scene3dStack.Children.Add(preview3dContainer);

            // The horizontal tilt slider runs from −35 to 35 in steps of 1. The value is rounded
            // before it is stored.
            scene3dStack.Children.Add(MakeSliderRow("横向 3D 偏角", "°", -35, 35, 1, out _sldTiltY, out _runTiltYVal, delegate(double v)
            {
                double rv = Math.Round(v);
                // The format "+0;-0;0" always shows a sign: 12 becomes "+12", −7 becomes "-7", and
                // 0 stays "0".
                _runTiltYVal.Text = string.Format("{0:+0;-0;0}", (int)rv);
                _host.Config.TiltY = rv;
                _host.ApplyAndSaveFromSettings(null);
                _host.Flash3dAlignGuide();
                this.UpdateSceneVisuals();
                this.UpdateSummaryAside();
            }));

            // Same flow as the horizontal slider, but for TiltX with a narrower range of −25 to
            // 25.
            scene3dStack.Children.Add(MakeSliderRow("纵向俯仰角", "°", -25, 25, 1, out _sldTiltX, out _runTiltXVal, delegate(double v)
            {
                double rv = Math.Round(v);
                _runTiltXVal.Text = string.Format("{0:+0;-0;0}", (int)rv);
                _host.Config.TiltX = rv;
                _host.ApplyAndSaveFromSettings(null);
                _host.Flash3dAlignGuide();
                this.UpdateSceneVisuals();
                this.UpdateSummaryAside();
            }));

            // TiltZ is limited to −15 to 15. UpdateSceneVisuals turns it one-to-one into a
            // rotation of the preview pill.
            scene3dStack.Children.Add(MakeSliderRow("平面倾斜角", "°", -15, 15, 1, out _sldTiltZ, out _runTiltZVal, delegate(double v)
            {
                double rv = Math.Round(v);
                _runTiltZVal.Text = string.Format("{0:+0;-0;0}", (int)rv);
                _host.Config.TiltZ = rv;
                _host.ApplyAndSaveFromSettings(null);
                _host.Flash3dAlignGuide();
                this.UpdateSceneVisuals();
                this.UpdateSummaryAside();
            }));

            scene3dStack.Children.Add(MakeRowDivider());

            // opts3d and shadow3dLabelMap hold the same six value/label pairs. The map is only
            // used to turn the chosen value back into its label for the message string.
            var opts3d = new List<Tuple<string, string>> {
                Tuple.Create("关闭", "Off"),
                Tuple.Create("悬浮投射", "Float"),
                Tuple.Create("立体浮雕", "Extrude"),
                Tuple.Create("斜投长影", "Floor"),
                Tuple.Create("柔光倒影", "Mirror"),
                Tuple.Create("光学色散", "Chroma")
            };
            var shadow3dLabelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                    { "Off", "关闭" },
                    { "Float", "悬浮投射" },
                    { "Extrude", "立体浮雕" },
                    { "Floor", "斜投长影" },
                    { "Mirror", "柔光倒影" },
                    { "Chroma", "光学色散" }
                };
            var shadow3dSeg = MakeSegmentedControl(opts3d, "Shadow3dStyleGroup", _shadow3dStyleRadios, delegate(string m)
            {
                _host.Config.Shadow3dStyle = m;
                // The lookup ignores case. An unknown value is shown as the raw key instead of
                // throwing.
                _host.ApplyAndSaveFromSettings("3D 投影：" + (shadow3dLabelMap.ContainsKey(m) ? shadow3dLabelMap[m] : m));
            }, false, true);
            scene3dStack.Children.Add(MakeFormRow("空间投影风格", shadow3dSeg, 10));

            // The depth slider shows a percentage from 20 to 220 in steps of 10, and the config
            // stores a fraction: 150 is saved as Shadow3dDepth 1.5.
            scene3dStack.Children.Add(MakeSliderRow("投影深度 / 强度", "%", 20, 220, 10, out _sld3dShadowDepth, out _run3dShadowDepthVal, delegate(double v)
            {
                double rv = Math.Round(v);
                _run3dShadowDepthVal.Text = ((int)rv).ToString();
                _host.Config.Shadow3dDepth = rv / 100.0;
                _host.ApplyAndSaveFromSettings(null);
            }));

            // The 3D card starts switched on when any axis differs from zero by more than 0.1°.
            // The same tolerance decides below whether turning it on needs a default tilt.
            var is3dOn = (Math.Abs(_host.Config.TiltY) > 0.1 || Math.Abs(_host.Config.TiltX) > 0.1) || Math.Abs(_host.Config.TiltZ) > 0.1;
            stack.Children.Add(MakeToggleModuleCard(
                "3D 空间透视",
                "整体倾斜歌名、主句与翻译平面，拖动时显示对齐参考线",
                scene3dStack,
                "cube3d",
                is3dOn,
                delegate(bool on)
                {
                    // Switching off resets all axes to zero instead of keeping a separate enabled
                    // flag, so "off" and "all tilts zero" mean the same thing.
                    if (!on)
                    {
                        _host.Config.TiltY = 0.0;
                        _host.Config.TiltX = 0.0;
                        _host.Config.TiltZ = 0.0;
                        _host.ApplyAndSaveFromSettings("已关闭 3D 空间透视");
                        this.SyncFromHost();
                    }
                    else
                    {
                        // Switching on while every axis is still near zero applies a default
                        // horizontal tilt of −12°, so the change is visible. Tilts that are
                        // already set are kept.
                        if (Math.Abs(_host.Config.TiltY) < 0.1 && Math.Abs(_host.Config.TiltX) < 0.1 && Math.Abs(_host.Config.TiltZ) < 0.1)
                        {
                            _host.Config.TiltY = -12.0;
                            _host.ApplyAndSaveFromSettings(null);
                            this.SyncFromHost();
                        }
                        _host.Flash3dAlignGuide();
                    }
                    this.UpdateSceneVisuals();
                    this.UpdateSummaryAside();
                },
                out _chk3dModule,
                out _set3dModuleExpanded,
                btnResetCenter));

            var particlesHint = new System.Windows.Controls.TextBlock
            {
                Text = "已在歌词透明背景叠加柔和飘雪与星尘微粒，色系会随当前皮肤或壁纸主色自动融合。",
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            particlesHint.SetResourceReference(TextBlock.ForegroundProperty, "Ink2Brush");
            // The particle card only flips Config.EnableParticles. Its body is a fixed explanatory
            // text and has no controls of its own.
            stack.Children.Add(MakeToggleModuleCard(
                "飘雪 / 星尘氛围粒子",
                "在透明舞台背后叠加轻盈飘雪微尘，适合雪夜与风景壁纸",
                particlesHint,
                "snowflake",
                _host.Config.EnableParticles,
                delegate(bool on)
                {
                    _host.Config.EnableParticles = on;
                    _host.ApplyAndSaveFromSettings(null);
                    this.UpdateSummaryAside();
                },
                out _chkParticlesModule,
                out _setParticlesModuleExpanded,
                null));

            var layoutStack = new System.Windows.Controls.StackPanel();
            // Width is stored unrounded. The label only truncates it to an integer, and the slider
            // step of 20 keeps values on the 420–1280 grid.
            layoutStack.Children.Add(MakeSliderRow("窗口宽度", " px", 420, 1280, 20, out _sldWidth, out _runWidthVal, delegate(double v)
            {
                _runWidthVal.Text = ((int)v).ToString();
                _host.Config.Width = v;
                _host.ApplyAndSaveFromSettings(null);
            }));

            // The three preset buttons pass fixed keys ("SnowWindow", "Top", "Bottom") to
            // _host.MoveToPreset. They write nothing into the config here.
            var presetsGridPanel = new UniformGrid { Columns = 3, Margin = new Thickness(0, 6, 0, 0) };
            presetsGridPanel.Children.Add(MakeSyncBtn("❖ 雪夜窗景中央", delegate { _host.MoveToPreset("SnowWindow"); }, true));
            presetsGridPanel.Children.Add(MakeSyncBtn("⬆ 屏幕顶部居中", delegate { _host.MoveToPreset("Top"); }, false));
            presetsGridPanel.Children.Add(MakeSyncBtn("⬇ 屏幕底部居中", delegate { _host.MoveToPreset("Bottom"); }, false));
            layoutStack.Children.Add(MakeFormRow("快速定位", presetsGridPanel, 0));

            stack.Children.Add(MakeSectionCard("舞台尺寸与定位", "调整歌词舞台宽度及一键复位常用桌面位置", layoutStack, null, true, true, "layout"));

            return stack;
        }

        /// <summary>
        /// Refreshes the backdrop row and the 3D preview from host state. It is called after
        /// adaptation and tilt changes.
        /// </summary>
        private void UpdateSceneVisuals()
        {
            // Without a host or config there is nothing to draw, so the method returns early. Each
            // widget is checked for null, so the method does nothing for widgets BuildScenePage
            // has not yet created.
            if (_host == null || _host.Config == null) return;
            var cfg = _host.Config;

            if (_lblBackdropStatus != null)
            {
                _lblBackdropStatus.Text = _host.BackdropStatusSummary;
            }
            if (_backdropIconHost != null)
            {
                // The sun icon appears only when a sample exists and BackdropTone is exactly
                // "light". This comparison is case-sensitive. In every other case, including no
                // sample, the moon is shown.
                bool lightTone = _host.BackdropHasSample && _host.BackdropTone == "light";
                _backdropIconHost.Child = MakeVectorIcon(lightTone ? "sun" : "moon", 14, "AccentBrush", 1.7);
            }
            if (_backdropColorSwatch != null)
            {
                // A null RGB string falls back to the same default as the byte defaults.
                var parts = (_host.BackdropRgb ?? "64,148,226").Split(',');
                byte r = 64, g = 148, b = 226;
                // The string is parsed only when it has exactly three comma-separated parts;
                // otherwise the defaults stay. A part that fails byte.TryParse, such as "300" or
                // "x", becomes 0 rather than keeping its default, so "300,148,226" gives r = 0.
                if (parts.Length == 3)
                {
                    byte.TryParse(parts[0].Trim(), out r);
                    byte.TryParse(parts[1].Trim(), out g);
                    byte.TryParse(parts[2].Trim(), out b);
                }
                SolidColorBrush swatch = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                // Freezing makes the new brush read-only before it is assigned. This assignment
                // replaces the earlier resource-referenced accent background.
                swatch.Freeze();
                _backdropColorSwatch.Background = swatch;
            }
            if (_backdropLumaBarFill != null)
            {
                // A real sample is clamped to the range 0.06–1.0, so even a black backdrop shows a
                // sliver. For example, luma 0.02 gives 0.06 × 86 ≈ 5 px. With no sample, the bar
                // shows a fixed quarter.
                double lumaRatio = _host.BackdropHasSample ? Math.Max(0.06, Math.Min(1.0, _host.BackdropLuma)) : 0.25;
                _backdropLumaBarFill.Width = Math.Round(86 * lumaRatio);
            }

            if (_preview3dSkew != null && _preview3dRot != null && _preview3dScale != null)
            {
                // Tilt angles are scaled down to a fake 3D look: TiltY −12 gives a vertical skew
                // of 4.32°, and TiltX 10 gives a horizontal skew of 4.5°.
                _preview3dSkew.AngleY = -cfg.TiltY * 0.36;
                _preview3dSkew.AngleX = cfg.TiltX * 0.45;
                _preview3dRot.Angle = cfg.TiltZ;
                // The pill narrows as the tilt grows. TiltY ±12 gives ScaleX 0.94, and TiltX ±25
                // gives ScaleY 0.85. The Math.Max floors cap how small it can get.
                _preview3dScale.ScaleX = Math.Max(0.74, 1.0 - Math.Abs(cfg.TiltY) * 0.005);
                _preview3dScale.ScaleY = Math.Max(0.78, 1.0 - Math.Abs(cfg.TiltX) * 0.006);
            }
        }
    }
}
