using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        private FrameworkElement BuildLyricsPage()
        {
            var stack = new StackPanel();

            // 组卡 1：切句动效与布局
            var motion = new StackPanel();
            var animOpts = new List<Tuple<string, string>>
            {
                Tuple.Create("上浮淡入", "RiseFade"), Tuple.Create("Folia 弹性", "FoliaSpring"), Tuple.Create("Monet 晕染", "FoliaMonet"),
                Tuple.Create("Lumiere 流光", "FoliaLumiere"), Tuple.Create("Diorama 立体", "FoliaDiorama")
            };
            motion.Children.Add(MakeFormRow("切句动效", MakeSegmentedControl(animOpts, "AnimGroup", _animRadios, v => SaveLyricOption(c => c.AnimStyle = v), false, true), 10));
            var speedOpts = new List<Tuple<string, string>> { Tuple.Create("舒缓", "Slow"), Tuple.Create("标准", "Normal"), Tuple.Create("轻快", "Fast") };
            motion.Children.Add(MakeFormRow("动效速度", MakeSegmentedControl(speedOpts, "MotionSpeedGroup", _motionSpeedRadios, v => SaveLyricOption(c => c.MotionSpeed = v), false, false), 10));
            var layoutOpts = new List<Tuple<string, string>> { Tuple.Create("单行", "Single"), Tuple.Create("双行", "Dual"), Tuple.Create("三行", "Triple") };
            motion.Children.Add(MakeFormRow("歌词布局", MakeSegmentedControl(layoutOpts, "LayoutGroup", _layoutRadios, v => SaveLyricOption(c => c.LyricLayout = v), false, false), 6));
            motion.Children.Add(MakeRowDivider());
            _chkSweep = MakeFullSwitchRow("逐字扫光", "已唱部分随时间逐字点亮（KRC 逐字时间，LRC 按整句均分）", v => SaveLyricOption(c => c.KaraokeSweep = v));
            motion.Children.Add(_chkSweep);
            _chkWordLift = MakeFullSwitchRow("逐字抬升", "正在唱的字轻轻上浮", v => SaveLyricOption(c => c.EnableWordLift = v));
            motion.Children.Add(_chkWordLift);
            _chkAudioReactive = MakeFullSwitchRow("节拍跳动", "跟随系统播放音量让歌词轻微脉动", v => SaveLyricOption(c => c.EnableAudioReactive = v));
            motion.Children.Add(_chkAudioReactive);
            stack.Children.Add(MakeSectionCard("切句动效与布局", "Folia 动效、速度与单 / 双 / 三行排布", motion, null, true, true, "wave"));

            // 组卡 2：显示内容
            var show = new StackPanel();
            _chkPrev = MakeFullSwitchRow("显示上一句", "在当前句上方保留刚唱完的一句", v => SaveLyricOption(c => c.ShowPrevLine = v));
            _chkNext = MakeFullSwitchRow("显示下一句", "在当前句下方预告下一句", v => SaveLyricOption(c => c.ShowNextLine = v));
            _chkTrans = MakeFullSwitchRow("显示翻译", "歌词带翻译时显示在原文下方", v => SaveLyricOption(c => c.ShowTranslation = v));
            _chkRomaji = MakeFullSwitchRow("显示罗马音", "日文歌词带罗马音时显示", v => SaveLyricOption(c => c.ShowRomaji = v));
            _chkMeta = MakeFullSwitchRow("显示歌名与歌手", "在歌词上方显示一行歌曲信息", v => SaveLyricOption(c => c.ShowMeta = v));
            _chkAutoHide = MakeFullSwitchRow("暂停时自动隐藏", "播放器暂停后隐藏歌词，继续播放时恢复", v => SaveLyricOption(c => c.AutoHideOnPause = v));
            foreach (var chk in new[] { _chkPrev, _chkNext, _chkTrans, _chkRomaji, _chkMeta, _chkAutoHide }) show.Children.Add(chk);
            stack.Children.Add(MakeSectionCard("显示内容", "上下句、翻译、罗马音与歌曲信息", show, null, true, false, "layout"));

            // 组卡 3：时间轴校准
            var timeline = new StackPanel();
            var clockRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            clockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            clockRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var clockLeft = new StackPanel { Orientation = Orientation.Horizontal };
            _lblLiveTimer = MakeLabel("00:00.0", 22, "InkBrush", FontWeights.SemiBold);
            _lblLiveTimer.FontFamily = new FontFamily("Consolas");
            clockLeft.Children.Add(_lblLiveTimer);
            var offset = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            offset.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
            _runOffsetVal = new Run("0.0");
            offset.Inlines.Add(new Run("偏移 "));
            offset.Inlines.Add(_runOffsetVal);
            offset.Inlines.Add(new Run(" 秒"));
            clockLeft.Children.Add(offset);
            clockRow.Children.Add(clockLeft);
            var modeBadge = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            modeBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            _lblSyncModeBadge = MakeLabel("本地计时", 11, "AccentBrush", FontWeights.SemiBold);
            modeBadge.Child = _lblSyncModeBadge;
            Grid.SetColumn(modeBadge, 1);
            clockRow.Children.Add(modeBadge);
            timeline.Children.Add(clockRow);

            var syncBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            syncBtns.Children.Add(MakeSyncBtn("− 0.5 秒", delegate { _host.AdjustTimeOffset(-0.5); RefreshLiveStatus(); }, false));
            syncBtns.Children.Add(MakeSyncBtn("+ 0.5 秒", delegate { _host.AdjustTimeOffset(0.5); RefreshLiveStatus(); }, false));
            syncBtns.Children.Add(MakeSyncBtn("偏移归零", delegate { _host.ResetTimeOffset(); RefreshLiveStatus(); }, true));
            timeline.Children.Add(syncBtns);
            _chkPlayerUiSync = MakeFullSwitchRow("读取播放器界面进度", "用 UI 自动化读取播放器显示的 mm:ss 进度并对齐歌词时间", v => SaveLyricOption(c => c.EnablePlayerUiSync = v));
            timeline.Children.Add(_chkPlayerUiSync);
            timeline.Children.Add(MakeRowDivider());
            var listHint = MakeLabel("点击任意一行，歌词时间即跳到该句开头", 11.5, "Ink3Brush", FontWeights.Normal);
            listHint.Margin = new Thickness(0, 0, 0, 6);
            timeline.Children.Add(listHint);
            _lyricListStack = new StackPanel();
            _lyricListScroll = new ScrollViewer { Height = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lyricListStack };
            _lyricListScroll.PreviewMouseWheel += new ScrollChainHandler { sv = _lyricListScroll }.OnMouseWheel;
            timeline.Children.Add(_lyricListScroll);
            stack.Children.Add(MakeSectionCard("时间轴校准", "歌词偏移、界面进度同步与逐句跳转", timeline, null, true, true, "clock"));

            // 组卡 4：歌词源与手动检索
            var source = new StackPanel();
            var srcOpts = new List<Tuple<string, string>>
            {
                Tuple.Create("Folia 直连优先", "Folia"), Tuple.Create("酷狗逐字 KRC", "Kugou"), Tuple.Create("网易云歌词", "NetEase"), Tuple.Create("LRCLIB", "LRCLIB")
            };
            source.Children.Add(MakeFormRow("优先歌词源", MakeSegmentedControl(srcOpts, "SourceGroup", _sourceRadios, v => SaveLyricOption(c => c.PreferredSource = v), false, true), 10));

            var searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new Grid();
            _txtManualSearch = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            _lblSearchPlaceholder = MakeLabel("输入歌名或「歌名 歌手」，留空则用当前歌曲", 12, "Ink3Brush", FontWeights.Normal);
            _lblSearchPlaceholder.Margin = new Thickness(10, 0, 0, 0);
            _lblSearchPlaceholder.IsHitTestVisible = false;
            _txtManualSearch.TextChanged += (s, e) => UpdateManualSearchButtonState();
            _txtManualSearch.KeyDown += (s, e) => { if (e.Key == Key.Return) RunManualSearch(); };
            box.Children.Add(_txtManualSearch);
            box.Children.Add(_lblSearchPlaceholder);
            searchRow.Children.Add(box);
            _btnManualSearch = new Button { Content = "检索候选", Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("AccentButtonStyle") };
            _btnManualSearch.Click += (s, e) => RunManualSearch();
            Grid.SetColumn(_btnManualSearch, 1);
            searchRow.Children.Add(_btnManualSearch);
            _btnRefetch = new Button { Content = "重新获取", Margin = new Thickness(6, 0, 0, 0), Style = (Style)FindResource("SubtleGhostButtonStyle"), ToolTip = "跳过缓存，按优先歌词源重新下载当前歌曲的歌词" };
            _btnRefetch.Click += (s, e) => _host.FetchLyrics(true);
            Grid.SetColumn(_btnRefetch, 2);
            searchRow.Children.Add(_btnRefetch);
            source.Children.Add(searchRow);
            _lblSearchStatus = MakeLabel("可从酷狗 / 网易云检索多个版本，选中后永久绑定当前歌曲", 11.5, "Ink3Brush", FontWeights.Normal);
            source.Children.Add(_lblSearchStatus);
            _candStack = new StackPanel();
            _candCard = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed, Child = _candStack };
            _candCard.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            source.Children.Add(_candCard);
            stack.Children.Add(MakeSectionCard("歌词源与手动检索", "自动取词顺序，以及多版本候选的手动挑选", source, null, true, true, "search"));
            return stack;
        }

        private void SaveLyricOption(Action<AppConfig> set)
        {
            set(_host.Config);
            _host.ApplyAndSaveFromSettings(null);
            UpdateSummaryAside();
        }

        /// <summary>歌词版本变化时重建列表，当前句变化时重绘高亮并滚动到可见处。</summary>
        private void UpdateLyricSyncPicker()
        {
            if (_lyricListStack == null) return;
            if (_host.LyricsVersion != _renderedLyricsVer)
            {
                _renderedLyricsVer = _host.LyricsVersion;
                _lastHighlightedIdx = -2;
                _lyricListStack.Children.Clear();
                _lyricRowBorders.Clear();
                _lyricRowTexts.Clear();
                var lines = _host.LyricLines;
                if (lines.Count == 0)
                    _lyricListStack.Children.Add(MakeLabel(_host.HasActiveSong() ? "当前歌曲暂无歌词 · 可在下方手动检索或拖入 .lrc 文件" : "未检测到正在播放的歌曲", 12, "Ink3Brush", FontWeights.Normal));
                for (int i = 0; i < lines.Count; i++)
                {
                    var row = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                    var text = MakeLabel(NowPlaying.FormatTime(lines[i].Start) + "  " + lines[i].Text, 12.5, "Ink2Brush", FontWeights.Normal);
                    row.Child = text;
                    var ctx = new LyricRowContext { idx = i, row = row, Owner = this };
                    row.MouseEnter += ctx.OnRowMouseEnter;
                    row.MouseLeave += ctx.OnRowMouseLeave;
                    row.MouseLeftButtonDown += ctx.OnRowMouseLeftDown;
                    _lyricRowBorders.Add(row);
                    _lyricRowTexts.Add(text);
                    _lyricListStack.Children.Add(row);
                }
            }
            int cur = _host.CurrentLyricIndex;
            if (cur == _lastHighlightedIdx) return;
            _lastHighlightedIdx = cur;
            for (int i = 0; i < _lyricRowBorders.Count; i++)
            {
                bool active = i == cur;
                if (active) _lyricRowBorders[i].SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                else _lyricRowBorders[i].Background = Brushes.Transparent;
                _lyricRowTexts[i].SetResourceReference(TextBlock.ForegroundProperty, active ? "AccentBrush" : "Ink2Brush");
                _lyricRowTexts[i].FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }
            if (cur >= 0 && cur < _lyricRowBorders.Count)
                _lyricListScroll.ScrollToVerticalOffset(_lyricRowBorders[cur].TranslatePoint(new Point(0, 0), _lyricListStack).Y - (_lyricListScroll.ViewportHeight - _lyricRowBorders[cur].ActualHeight) / 2);
        }

        /// <summary>没有检索在进行、且输入框或当前歌曲有文字时按钮可用；输入框为空时显示占位提示。</summary>
        private void UpdateManualSearchButtonState()
        {
            if (_txtManualSearch == null || _btnManualSearch == null) return;
            bool empty = string.IsNullOrWhiteSpace(_txtManualSearch.Text);
            _lblSearchPlaceholder.Visibility = string.IsNullOrEmpty(_txtManualSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            _btnManualSearch.IsEnabled = !_isSearching && (!empty || !string.IsNullOrEmpty(_host.GetActiveSearchSeed()));
        }
    }
}
