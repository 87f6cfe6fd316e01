using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        /// <summary>蓝白主题资源（SettingsTheme.xaml），放在 MergedDictionaries[0] 供弹窗继承。</summary>
        private void InjectBlueWhiteResourceDictionary()
        {
            Resources.MergedDictionaries.Insert(0, new ResourceDictionary { Source = new Uri("/SnowLyrics;component/SettingsTheme.xaml", UriKind.Relative) });
        }

        private UIElement MakeRowDivider()
        {
            var line = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6) };
            line.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            return line;
        }

        /// <summary>两个颜色资源之间的线性渐变；缺少的颜色按透明处理。</summary>
        private Brush MakeResLinearGradient(string key1, string key2, double angle)
        {
            Color c1 = TryFindResource(key1) is Color a ? a : Colors.Transparent;
            Color c2 = TryFindResource(key2) is Color b ? b : Colors.Transparent;
            var brush = new LinearGradientBrush(c1, c2, angle);
            brush.Freeze();
            return brush;
        }

        private TextBlock MakeLabel(string text, double size, string brushKey, FontWeight weight)
        {
            var tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return tb;
        }

        private UIElement MakeSectionHeader(string title, string subtitle)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            sp.Children.Add(MakeLabel(title, 14, "InkBrush", FontWeights.SemiBold));
            var sub = MakeLabel(subtitle, 11.5, "Ink3Brush", FontWeights.Normal);
            sub.Margin = new Thickness(0, 2, 0, 0);
            sp.Children.Add(sub);
            return sp;
        }

        /// <summary>标签 + 滑块 + 数值。拖动与点按轨道由 SliderDragHandler 处理。</summary>
        private UIElement MakeSliderRow(string label, string unit, double min, double max, double step, out Slider slider, out Run valueRun, Action<double> onChange)
        {
            var g = new Grid { MinHeight = 36, Margin = new Thickness(0, 0, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            g.Children.Add(MakeLabel(label, 13, "Ink2Brush", FontWeights.Medium));

            slider = new Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var drag = new SliderDragHandler { sld = slider, owner = this, onChange = onChange };
            slider.PreviewMouseLeftButtonDown += drag.OnTrackMouseDown;
            slider.PreviewMouseMove += drag.OnTrackMouseMove;
            slider.PreviewMouseLeftButtonUp += drag.OnTrackMouseUp;
            slider.MouseLeave += drag.OnTrackMouseLeave;
            slider.ValueChanged += drag.OnValueChanged;
            Grid.SetColumn(slider, 1);
            g.Children.Add(slider);

            valueRun = new Run("0");
            var val = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            val.Inlines.Add(valueRun);
            val.Inlines.Add(new Run(unit));
            val.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            Grid.SetColumn(val, 2);
            g.Children.Add(val);
            return g;
        }

        /// <summary>整行开关：标题与说明在左，蓝色开关在右。</summary>
        private CheckBox MakeFullSwitchRow(string title, string subtitle, Action<bool> onChange)
        {
            var text = new StackPanel();
            text.Children.Add(MakeLabel(title, 13, "InkBrush", FontWeights.Medium));
            var sub = MakeLabel(subtitle, 11.5, "Ink3Brush", FontWeights.Normal);
            sub.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(sub);
            var chk = new CheckBox { Content = text, Style = (Style)FindResource("BlueSwitchStyle"), Padding = new Thickness(0, 6, 0, 6), Margin = new Thickness(0, 4, 0, 4) };
            var state = new FullSwitchRowState { owner = this, onChange = onChange };
            chk.Checked += state.OnOnClick;
            chk.Unchecked += state.OnOffClick;
            return chk;
        }

        private UIElement MakeShortcutRow(string keys, string desc, string scope)
        {
            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var key = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(1) };
            key.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            key.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            var keyText = MakeLabel(keys, 12, "InkBrush", FontWeights.SemiBold);
            keyText.FontFamily = new FontFamily("Consolas, Microsoft YaHei UI");
            key.Child = keyText;
            g.Children.Add(key);
            var d = MakeLabel(desc, 13, "Ink2Brush", FontWeights.Normal);
            Grid.SetColumn(d, 1);
            g.Children.Add(d);
            var s = MakeLabel(scope, 11, "Ink3Brush", FontWeights.Normal);
            Grid.SetColumn(s, 2);
            g.Children.Add(s);
            return g;
        }

        /// <summary>
        /// 分段选择。options 为 (文字, 键)；radios 先清空再按键登记，供 SyncFromHost 勾选。
        /// stretch 让各段平分宽度，wrap 让段数多时换行。
        /// </summary>
        private Border MakeSegmentedControl(List<Tuple<string, string>> options, string groupName, Dictionary<string, RadioButton> radios, Action<string> onSelect, bool stretch, bool wrap)
        {
            var wrapper = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(3), HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
            wrapper.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            wrapper.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            Panel panel = wrap ? new WrapPanel() : stretch ? (Panel)new UniformGrid { Rows = 1 } : new StackPanel { Orientation = Orientation.Horizontal };
            var group = new SegmentedGroupState { owner = this, onSelect = onSelect };
            radios.Clear();
            foreach (var opt in options)
            {
                var rb = new RadioButton { Content = opt.Item1, GroupName = groupName, Style = (Style)FindResource("SegmentedItemStyle") };
                rb.Checked += new SegmentedItemState { context = group, key = opt.Item2 }.OnSelect;
                radios[opt.Item2] = rb;
                panel.Children.Add(rb);
            }
            wrapper.Child = panel;
            return wrapper;
        }

        private Button MakeSyncBtn(string text, Action onClick, bool accent)
        {
            var btn = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 6, 10, 6), Style = (Style)FindResource(accent ? "AccentButtonStyle" : "SubtleGhostButtonStyle") };
            btn.Click += new ClickActionHandler { onClick = onClick }.OnRoutedClick;
            return btn;
        }

        private Border MakeKpiTile(string title, string value, string unit, string hint, out TextBlock valueLabel)
        {
            var tile = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12) };
            tile.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            tile.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var sp = new StackPanel();
            sp.Children.Add(MakeLabel(title, 11.5, "Ink3Brush", FontWeights.Normal));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            valueLabel = MakeLabel(value, 24, "InkBrush", FontWeights.SemiBold);
            row.Children.Add(valueLabel);
            var u = MakeLabel(unit, 12, "Ink3Brush", FontWeights.Normal);
            u.VerticalAlignment = VerticalAlignment.Bottom;
            u.Margin = new Thickness(2, 0, 0, 4);
            row.Children.Add(u);
            sp.Children.Add(row);
            var h = MakeLabel(hint, 11, "Ink3Brush", FontWeights.Normal);
            h.TextTrimming = TextTrimming.CharacterEllipsis;
            h.TextWrapping = TextWrapping.NoWrap;
            h.ToolTip = hint;
            sp.Children.Add(h);
            tile.Child = sp;
            return tile;
        }

        /// <summary>卡片内可折叠的小节：点击标题行展开 / 收起，标题旁的徽标由调用方控制显隐。</summary>
        private UIElement MakeCollapsibleSection(string title, string badgeText, FrameworkElement content, bool expanded, out Border badgePill, out TextBlock badgeLabel)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            var chev = MakeLabel(expanded ? "▾" : "▸", 12, "Ink3Brush", FontWeights.Normal);
            chev.Margin = new Thickness(0, 0, 6, 0);
            header.Children.Add(chev);
            header.Children.Add(MakeLabel(title, 12.5, "Ink2Brush", FontWeights.SemiBold));
            badgePill = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            badgePill.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            badgeLabel = MakeLabel(badgeText, 10.5, "AccentBrush", FontWeights.SemiBold);
            badgePill.Child = badgeLabel;
            header.Children.Add(badgePill);
            header.MouseLeftButtonUp += new ChevronToggleHandler { chev = chev, content = content }.OnChevronHeaderClick;
            content.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            sp.Children.Add(header);
            sp.Children.Add(content);
            return sp;
        }
    }
}
