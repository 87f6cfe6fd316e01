/*
 * Builds the Appearance settings page in code and wires each control to the shared `_host.Config`.
 * The page has two parts: a live preview card that stays in place at the top, and a scrollable
 * column of cards below it for the palette and skin, the font and its weight, and the sliders and
 * segmented choices for layout. Most handlers follow the same steps: write one config field, call
 * `_host.ApplyAndSaveFromSettings`, then refresh the preview and badges. The checkbox and palette
 * handlers return early while `_suppressEvents` is set. Many controls are stored in fields or
 * dictionaries of the partial class so that other members can read or update them later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Builds and returns the page root, and as a side effect assigns every page field it
        /// creates. Each call replaces those fields and the "Appearance" entry in `_pageScrolls`.
        /// </summary>
        private FrameworkElement BuildAppearancePage()
        {
            // Row 0 is sized to the preview card and row 1 takes the remaining height. This keeps
            // the preview outside the ScrollViewer, so it stays visible while the cards scroll.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ---------------------------------------------------------
            // 区块卡片 1：顶部置顶“桌面实时试播预览区”
            // ---------------------------------------------------------
            var previewPanel = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 12, 18, 14),
                Margin = new Thickness(0, 0, 6, 14)
            };
            // SetResourceReference binds the brush dynamically, so a later change to the resource
            // restyles the card without rebuilding it.
            previewPanel.SetResourceReference(Border.BackgroundProperty, "PreviewBgBrush");
            previewPanel.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var pGrid = new Grid();
            pGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            pGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var pHdr = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            pHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbPreviewTitle = new TextBlock { Text = "桌面实时预览", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.72 };
            lbPreviewTitle.SetResourceReference(TextBlock.ForegroundProperty, "LyricOffBrush");
            pHdr.Children.Add(lbPreviewTitle);

            var badgePill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            badgePill.SetResourceReference(Border.BackgroundProperty, "PreviewPillBgBrush");

            // Kept in a field so the pill text can be changed after the page is built. The text
            // set here is only its initial value.
            _lblActiveFontBadge = new TextBlock { Text = "当前：Noto Serif SC", FontSize = 11, Opacity = 0.88 };
            _lblActiveFontBadge.SetResourceReference(TextBlock.ForegroundProperty, "LyricOnBrush");
            badgePill.Child = _lblActiveFontBadge;
            Grid.SetColumn(badgePill, 1);
            pHdr.Children.Add(badgePill);

            pGrid.Children.Add(pHdr);

            var pSp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // pEntGrid has no rows or columns, so all three lyric TextBlocks below share one cell
            // and overlap exactly.
            var pEntGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };

            _previewUnsung = new TextBlock
            {
                Text = "雪落无声  月照长空",
                FontSize = 24.0,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // All three layers use the same Ideal formatting mode, font size and weight. Their
            // glyphs therefore line up when they are stacked.
            TextOptions.SetTextFormattingMode(_previewUnsung, System.Windows.Media.TextFormattingMode.Ideal);
            _previewUnsung.SetResourceReference(TextBlock.ForegroundProperty, "LyricOffBrush");

            // Horizontal mask. From 0 to 0.5 of the width it takes the alpha of CardColor, it
            // fades to transparent by 0.58, and it stays transparent to the end. On a layer that
            // is 400 px wide, the left 200 px show through, the next 32 px fade out, and the rest
            // is hidden. FindResource is read only once here, so the mask does not follow later
            // changes to CardColor.
            var fillBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop((Color)FindResource("CardColor"), 0.0),
                    new GradientStop((Color)FindResource("CardColor"), 0.5),
                    new GradientStop(Colors.Transparent, 0.58),
                    new GradientStop(Colors.Transparent, 1.0)
                }
            };

            // Glow layer. It is shifted 1.5 px down at 45% opacity in the accent brush, and it is
            // clipped by the same mask as the sung layer, so the glow only shows under the part of
            // the line already sung.
            _previewGlowLayer = new TextBlock
            {
                Text = "雪落无声  月照长空",
                FontSize = 24.0,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1.5, 0, 0),
                Opacity = 0.45,
                OpacityMask = fillBrush
            };
            TextOptions.SetTextFormattingMode(_previewGlowLayer, System.Windows.Media.TextFormattingMode.Ideal);
            _previewGlowLayer.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            
            // Top layer. Through fillBrush, it draws the sung colour over the left half of the
            // line, and the unsung layer shows through on the right. The same brush instance is
            // shared with the glow layer.
            _previewSung = new TextBlock
            {
                Text = "雪落无声  月照长空",
                FontSize = 24.0,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                OpacityMask = fillBrush
            };
            TextOptions.SetTextFormattingMode(_previewSung, System.Windows.Media.TextFormattingMode.Ideal);
            _previewSung.SetResourceReference(TextBlock.ForegroundProperty, "LyricOnBrush");

            // The order of addition sets the drawing order: the unsung text is at the bottom, then
            // the glow, then the sung text on top.
            pEntGrid.Children.Add(_previewUnsung);
            pEntGrid.Children.Add(_previewGlowLayer);
            pEntGrid.Children.Add(_previewSung);
            pSp.Children.Add(pEntGrid);

            _previewNext = new TextBlock
            {
                Text = "下一句预告 · 拖动下方滑块即时同步到桌面",
                FontSize = 12.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                Opacity = 0.72
            };
            _previewNext.SetResourceReference(TextBlock.ForegroundProperty, "LyricOffBrush");
            pSp.Children.Add(_previewNext);

            Grid.SetRow(pSp, 1);
            pGrid.Children.Add(pSp);

            previewPanel.Child = pGrid;
            Grid.SetRow(previewPanel, 0);
            root.Children.Add(previewPanel);

            // ---------------------------------------------------------
            // 区块卡片 2-4：全部渲染为现代圆角分组卡片
            // ---------------------------------------------------------
            var secBox = new StackPanel();

            // 组卡 2：主题配色
            var paletteContent = new StackPanel();
            
            // These header actions are handed to MakeSectionCard for the palette card, not placed
            // in its body.
            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnSavePreset = new Button { Content = "保存为预设", Style = (Style)FindResource("SubtleGhostButtonStyle") };
            btnSavePreset.Click += (s, e) => OpenSavePresetDialog();
            var btnOpenPresetCenter = new Button { Content = "预设工坊 →", Style = (Style)FindResource("SubtleGhostButtonStyle"), Margin = new Thickness(2, 0, 0, 0) };
            // The second argument is passed through to SwitchTab unchanged.
            btnOpenPresetCenter.Click += (s, e) => SwitchTab("Presets", true);
            actionRow.Children.Add(btnSavePreset);
            actionRow.Children.Add(btnOpenPresetCenter);

            // The skin row is only built when the host reports at least one skin. Otherwise
            // `_skinSegHost` is not assigned in this method.
            var availableWebSkins = _host.GetAvailableWebSkins();
            if (availableWebSkins.Count > 0)
            {
                _skinSegHost = new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                // The host Border must exist before RebuildSkinPills runs, because the pills are
                // rebuilt into it.
                RebuildSkinPills();
                paletteContent.Children.Add(MakeFormRow("皮肤模板", _skinSegHost, 10));
            }

            // Builds the palette radio buttons and refills `_paletteRadios`. See
            // MakePaletteSegmentedControl.
            var paletteSegmentHost = MakePaletteSegmentedControl();
            paletteContent.Children.Add(MakeFormRow("主题配色", paletteSegmentHost, 12));

            // 高级调色与皮肤工程（可折叠分组）
            var advRoot = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            var gridHexAndGrad = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            gridHexAndGrad.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridHexAndGrad.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A WrapPanel lets the three label, dot and box groups wrap onto a new line when the
            // column is narrow, instead of being clipped.
            var spHex = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

            var lbH1 = new TextBlock { Text = "首色", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 4) };
            lbH1.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            _dotHexOn = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 2, 4, 4), VerticalAlignment = VerticalAlignment.Center, StrokeThickness = 1 };
            _dotHexOn.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
            _dotHexOn.SetResourceReference(Shape.FillProperty, "LyricOnBrush");
            // The dot beside each box is bound to the resource brush, not to the typed text. It
            // only changes when that resource changes.
            _txtHexOn = new TextBox { Width = 72, Height = 28, FontFamily = new FontFamily("Consolas"), FontSize = 11, ToolTip = "已唱首色 HEX", Margin = new Thickness(0, 2, 10, 4) };

            var lbH2 = new TextBlock { Text = "尾色", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 4) };
            lbH2.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            _dotHexOnEnd = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 2, 4, 4), VerticalAlignment = VerticalAlignment.Center, StrokeThickness = 1 };
            _dotHexOnEnd.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
            _dotHexOnEnd.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _txtHexOnEnd = new TextBox { Width = 72, Height = 28, FontFamily = new FontFamily("Consolas"), FontSize = 11, ToolTip = "双色渐变尾色 HEX", Margin = new Thickness(0, 2, 10, 4) };

            var lbH3 = new TextBlock { Text = "光晕", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 4) };
            lbH3.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            _dotHexGlow = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 2, 4, 4), VerticalAlignment = VerticalAlignment.Center, StrokeThickness = 1 };
            _dotHexGlow.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
            _dotHexGlow.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _txtHexGlow = new TextBox { Width = 72, Height = 28, FontFamily = new FontFamily("Consolas"), FontSize = 11, ToolTip = "发光色 HEX", Margin = new Thickness(0, 2, 8, 4) };

            // A HEX value is committed either by pressing Return or by leaving the box. Pressing
            // Return and then moving focus away calls ApplyCustomHexInput twice with the same
            // text.
            _txtHexOn.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyCustomHexInput(isEnd: false); };
            _txtHexOnEnd.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyCustomHexInput(isEnd: true); };
            _txtHexGlow.KeyDown += (s, e) => { if (e.Key == Key.Return) ApplyCustomHexInput(isEnd: false); };
            _txtHexOn.LostFocus += (s, e) => ApplyCustomHexInput(isEnd: false);
            _txtHexOnEnd.LostFocus += (s, e) => ApplyCustomHexInput(isEnd: true);
            _txtHexGlow.LostFocus += (s, e) => ApplyCustomHexInput(isEnd: false);

            spHex.Children.Add(lbH1);
            spHex.Children.Add(_dotHexOn);
            spHex.Children.Add(_txtHexOn);
            spHex.Children.Add(lbH2);
            spHex.Children.Add(_dotHexOnEnd);
            spHex.Children.Add(_txtHexOnEnd);
            spHex.Children.Add(lbH3);
            spHex.Children.Add(_dotHexGlow);
            spHex.Children.Add(_txtHexGlow);
            gridHexAndGrad.Children.Add(spHex);

            // 自定义蓝色高级开关
            _chkGradient = new CheckBox { Content = "双色渐变", Style = (Style)FindResource("BlueSwitchStyle"), MinHeight = 30, Width = 108, VerticalAlignment = VerticalAlignment.Center };
            // Turning the switch on also sets UseCustomColors. Choosing gradient colours implies
            // custom colours. The `_suppressEvents` check stops a programmatic IsChecked change
            // from writing back to the config.
            _chkGradient.Checked += (s, e) => { if(!_suppressEvents) { _host.Config.UseCustomColors = true; _host.Config.UseGradientColor = true; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); UpdateAdvCustomBadge(); } };
            // Turning the switch off clears only UseGradientColor. UseCustomColors keeps whatever
            // value it has, so custom single colours stay active.
            _chkGradient.Unchecked += (s, e) => { if(!_suppressEvents) { _host.Config.UseGradientColor = false; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); UpdateAdvCustomBadge(); } };

            Grid.SetColumn(_chkGradient, 1);
            gridHexAndGrad.Children.Add(_chkGradient);
            advRoot.Children.Add(gridHexAndGrad);

            // CSS 实时调试与皮肤工程按钮
            var cssEngineRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var btnCssHot = new Button { Content = "CSS 实时注入", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 2, 8, 2) };
            btnCssHot.Click += (s, e) => OpenCssLabDialog();
            var btnOpenFolder = new Button { Content = "打开皮肤目录", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 2, 8, 2) };
            btnOpenFolder.Click += (s, e) => _host.OpenCurrentSkinFolder();
            var btnCreateClone = new Button { Content = "+ 新建皮肤副本", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 2, 0, 2) };
            // SyncFromHost runs after the copy is created, so the page controls show the host's
            // state afterwards.
            btnCreateClone.Click += (s, e) => { _host.CreateCustomSkinCopy(); SyncFromHost(); };
            cssEngineRow.Children.Add(btnCssHot);
            cssEngineRow.Children.Add(btnOpenFolder);
            cssEngineRow.Children.Add(btnCreateClone);
            advRoot.Children.Add(cssEngineRow);

            // Evaluated once, when the page is built. The theme counts as customised if the Theme
            // name is exactly "Custom" (case-sensitive) or if CustomCss holds any character other
            // than whitespace.
            bool hasCustomTheme = _host.Config.Theme == "Custom" || !string.IsNullOrWhiteSpace(_host.Config.CustomCss);
            var advSectionCard = MakeCollapsibleSection(
                "高级调色与皮肤工程（HEX / 渐变 / CSS）",
                "已自定义",
                advRoot,
                hasCustomTheme,
                out _advCustomBadgePill,
                out _advCustomBadgeText);
            
            // The badge references are stored by the call above before UpdateAdvCustomBadge runs,
            // because that method works on these fields.
            UpdateAdvCustomBadge();

            // The collapsible advanced section is placed inside the palette card's content, below
            // the palette row.
            paletteContent.Children.Add(advSectionCard);
            secBox.Children.Add(MakeSectionCard("主题与配色", "动态皮肤与色板预设", paletteContent, actionRow, true, true, "palette"));

            // 组卡 3：字体与字重
            var fontContent = new StackPanel();
            
            var actFontRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnOpenFontPicker = new Button { Content = "本机字库…", Style = (Style)FindResource("SubtleGhostButtonStyle") };
            btnOpenFontPicker.Click += (s, e) => OpenFontPickerDialog();
            var btnImportFont = new Button { Content = "+ 导入字体", Style = (Style)FindResource("SubtleGhostButtonStyle"), Margin = new Thickness(2, 0, 0, 0), ToolTip = "导入 .ttf / .otf / .woff2 到 E 盘（不污染 C 盘）" };
            btnImportFont.Click += (s, e) =>
            {
                // The first filter entry lists the three font extensions, and the second allows
                // any file. ShowDialog returns true only when a file is confirmed. Cancelling or
                // closing the dialog skips the import.
                var ofd = new OpenFileDialog { Filter = "字体文件 (*.ttf;*.otf;*.woff2)|*.ttf;*.otf;*.woff2|所有文件 (*.*)|*.*" };
                if (ofd.ShowDialog() == true) _host.ImportCustomFontFile(ofd.FileName);
            };
            actFontRow.Children.Add(btnOpenFontPicker);
            actFontRow.Children.Add(btnImportFont);

            _fontChipsWrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // `_fontChipsWrap` must be assigned first, because RebuildFontPills fills that panel.
            RebuildFontPills();
            fontContent.Children.Add(MakeFormRow("字体选择", _fontChipsWrap, 10));

            // Each tuple holds a visible label and a stored value. The values are numeric strings,
            // so the int.Parse in the callback below always succeeds with these options.
            var weightOpts = new List<Tuple<string, string>>
            {
                Tuple.Create("细体 300", "300"),
                Tuple.Create("常规 400", "400"),
                Tuple.Create("中等 500", "500"),
                Tuple.Create("粗体 700", "700")
            };
            // For example, choosing "粗体 700" parses "700", sets FontWeight to 700, then calls
            // apply and refreshes the preview.
            var wSeg = MakeSegmentedControl(weightOpts, "WeightGroup", _weightRadios,
                w => { _host.Config.FontWeight = int.Parse(w); _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); }, false, false);
            fontContent.Children.Add(MakeFormRow("字体字重", wSeg, 0));

            secBox.Children.Add(MakeSectionCard("字体与质感", "开源中文字体库，点选实时生效", fontContent, actFontRow, true, true, "font"));

            // 组卡 4：滑块细调面板
            var sliders = new StackPanel();

            // The label and the stored value use different rounding. With v = 23.46 the label
            // shows "23", and FontSize is stored as 23.5 (rounded to one decimal). Math.Round uses
            // banker's rounding by default, so 22.5 is shown as "22".
            var sFont = MakeSliderRow("主歌词字号", " px", 16, 88, 2, out _sldFontSize, out _runFontSizeVal,
                v => { _runFontSizeVal.Text = Math.Round(v).ToString(); _host.Config.FontSize = Math.Round(v, 1); _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); });
            sliders.Children.Add(sFont);

            // With v = 3.27 the label reads "3.3" (one decimal), and LetterSpacing is stored as
            // 3.27. This callback does not call UpdateLivePreview, so the preview card does not
            // change here.
            var sSpace = MakeSliderRow("字符间距", " px", -2.0, 20.0, 0.5, out _sldLetterSpace, out _runLetterSpaceVal,
                v => { _runLetterSpaceVal.Text = $"{v:0.0}"; _host.Config.LetterSpacing = Math.Round(v, 2); _host.ApplyAndSaveFromSettings(null); });
            sliders.Children.Add(sSpace);

            // The slider works in percent and the config stores a factor. For v = 137.4, the label
            // reads "137" and GlowScale becomes 137 / 100 = 1.37.
            var sGlow = MakeSliderRow("外发光强度", "%", 0, 250, 10, out _sldGlow, out _runGlowVal,
                v => { _runGlowVal.Text = Math.Round(v).ToString(); _host.Config.GlowScale = Math.Round(v) / 100.0; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); });
            sliders.Children.Add(sGlow);

            // Same conversion from percent to a factor. For v = 45, the label reads "45" and
            // UnsungOpacity becomes 0.45.
            var sDim = MakeSliderRow("未唱词浓度", "%", 15, 90, 5, out _sldUnsungOpacity, out _runUnsungOpacityVal,
                v => { _runUnsungOpacityVal.Text = Math.Round(v).ToString(); _host.Config.UnsungOpacity = Math.Round(v) / 100.0; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); });
            sliders.Children.Add(sDim);

            // For v = 80, the label reads "80" and Opacity becomes 0.8.
            var sAlpha = MakeSliderRow("整体透明度", "%", 15, 100, 5, out _sldOpacity, out _runOpacityVal,
                v => { _runOpacityVal.Text = Math.Round(v).ToString(); _host.Config.Opacity = Math.Round(v) / 100.0; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); });
            sliders.Children.Add(sAlpha);
            
            sliders.Children.Add(MakeRowDivider());

            // 对齐模式
            var alignOpts = new List<Tuple<string, string>>
            {
                Tuple.Create("居左", "Left"),
                Tuple.Create("居中", "Center"),
                Tuple.Create("居右", "Right")
            };
            // The chosen value string ("Left", "Center" or "Right") is stored in TextAlign exactly
            // as written.
            var alignSeg = MakeSegmentedControl(alignOpts, "AlignGroup", _alignRadios,
                al => { _host.Config.TextAlign = al; _host.ApplyAndSaveFromSettings(null); UpdateLivePreview(); }, false, false);
            sliders.Children.Add(MakeFormRow("文字对齐", alignSeg, 10));

            // 阴影质感
            var shadowOpts = new List<Tuple<string, string>>
            {
                Tuple.Create("柔影", "Soft"),
                Tuple.Create("立体描边", "Outline"),
                Tuple.Create("纯光无影", "None")
            };
            // The shadow value is stored and applied, but UpdateLivePreview is not called, so the
            // preview card does not reflect the shadow choice.
            var shadowSeg = MakeSegmentedControl(shadowOpts, "ShadowGroup", _shadowRadios,
                sh => { _host.Config.TextShadowStyle = sh; _host.ApplyAndSaveFromSettings(null); }, false, false);
            sliders.Children.Add(MakeFormRow("文字阴影", shadowSeg, 2));

            secBox.Children.Add(MakeSectionCard("排版、光晕与可读性", "字号字距、发光透明度以及文字对齐与阴影", sliders, null, true, false, "sliders"));

            // 将组卡列表放置到页面主滚动条中
            var scrollView = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0),
                Content = secBox
            };
            // The same ScrollViewer is stored both as the main page scroll and under the
            // "Appearance" key, so either lookup finds it.
            _mainPageScroll = scrollView;
            _pageScrolls["Appearance"] = scrollView;
            Grid.SetRow(scrollView, 1);
            root.Children.Add(scrollView);
            
            // Only the two-row root is returned. The caller decides where the page is placed.
            return root;
        }

        // ---------------------------------------------------------
        // 组件绘制
        // ---------------------------------------------------------

        private Border MakePaletteSegmentedControl()
        {
            // Builds the palette selector: one radio button per palette inside a rounded wrapper.
            // Each button shows a colour dot and a label. Selecting one switches the config to
            // that preset palette and resynchronises every colour control. Along the way it
            // refills `_paletteRadios`, keyed by the palette value.
            var wrapper = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            wrapper.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            wrapper.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var spPanel = new WrapPanel();

            // Each tuple holds the label, the value stored in Config.Palette, and the brush for
            // the dot. The first entry uses a brush resource directly. The others build new
            // brushes from Color resources; the two gradient brushes use angle 0, so they run left
            // to right. These brushes are created once and do not follow later changes to the
            // resources.
            var items = new[]
            {
                Tuple.Create("随皮肤", "Skin", (Brush)FindResource("PalSkinDotBrush")),
                Tuple.Create("冰蓝", "Ice", (Brush)new SolidColorBrush((Color)FindResource("PalIceGlow"))),
                Tuple.Create("暖金", "Warm", (Brush)new SolidColorBrush((Color)FindResource("PalWarmGlow"))),
                Tuple.Create("极光", "Mint", (Brush)new SolidColorBrush((Color)FindResource("PalMintGlow"))),
                Tuple.Create("樱粉", "Sakura", (Brush)new SolidColorBrush((Color)FindResource("PalSakuraGlow"))),
                Tuple.Create("冰晶渐变", "Aurora", (Brush)new LinearGradientBrush((Color)FindResource("PalAuroraOn"), (Color)FindResource("PalAuroraEnd"), 0)),
                Tuple.Create("流金渐变", "Sunset", (Brush)new LinearGradientBrush((Color)FindResource("PalSunsetOn"), (Color)FindResource("PalSunsetEnd"), 0))
            };

            // The dictionary is cleared before it is refilled, so a rebuild leaves no entries
            // pointing at buttons from an earlier build.
            _paletteRadios.Clear();
            foreach (var it in items)
            {
                // The value is copied to a local variable for each item, so every Checked handler
                // captures its own palette key.
                var key = it.Item2;
                var btnStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var dot = new Ellipse { Width = 9, Height = 9, Fill = it.Item3, StrokeThickness = 0.8, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
                dot.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
                btnStack.Children.Add(dot);
                btnStack.Children.Add(new TextBlock { Text = it.Item1, VerticalAlignment = VerticalAlignment.Center });

                // Sharing GroupName "PalGroup" makes the buttons mutually exclusive, so checking
                // one unchecks the others.
                var rb = new RadioButton
                {
                    Content = btnStack,
                    GroupName = "PalGroup",
                    Style = (Style)FindResource("SegmentedItemStyle")
                };
                // The handler does nothing while `_suppressEvents` is set, so checking a button
                // from code does not change the config.
                rb.Checked += (s, e) => {
                    if (_suppressEvents) return;
                    _host.Config.Palette = key;
                    _host.Config.UseCustomColors = false; // 选取预设配色后自动关闭自定义开关
                    // The config fields are set before apply is called, so apply sees the new
                    // palette with custom colours turned off. Unlike the other handlers on this
                    // page, this call passes no argument.
                    _host.ApplyAndSaveFromSettings();
                    // After applying, the handler refreshes in order: the colour dots, the
                    // advanced controls, the customised badge, and then all colour UI. This brings
                    // them back in line with the preset now active.
                    ResetAllColorDots();
                    SyncAdvCustomControls();
                    UpdateAdvCustomBadge();
                    SyncAllColorUI();
                };
                // The button is stored under its palette key, so other members can look up the
                // button for a given Config.Palette value.
                _paletteRadios[key] = rb;
                spPanel.Children.Add(rb);
            }

            wrapper.Child = spPanel;
            return wrapper;
        }
    }
}
