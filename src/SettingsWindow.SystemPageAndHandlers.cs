/*
 * Builds the settings window's system page, with its behaviour switches, a shortcut reference list
 * and the cache statistics and maintenance card, and wires the window-level events: file
 * drag-and-drop, a status timer that runs while the window is visible, and hide-on-close. Each
 * small nested class holds, as fields, the values one handler needs (the owner window, a target
 * key, a few controls, a callback), and its methods are attached as event handlers. Most handlers
 * pass a user action to _host and then call SyncFromHost so the controls show the host's state
 * again. Handlers that check owner._suppressEvents ignore input while that flag is set. The font
 * picker rebuilds its list after a debounced search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stacks three section cards in one panel: the window-behaviour switches, a static list of
        /// global shortcuts, and the cache card. It assigns the fields that RefreshCacheInfo and
        /// other members read later, so RefreshCacheInfo does nothing until this has run.
        /// </summary>
        private System.Windows.FrameworkElement BuildSystemPage()
        {
            StackPanel root = new StackPanel();

            StackPanel shieldContent = new StackPanel();

            // Each switch row gets a callback that runs with the new state. The lock switch goes
            // through _host.SetLock instead of writing Config directly, and then refreshes the
            // summary aside.
            _chkLock = MakeFullSwitchRow("锁定歌词位置（点击穿透）", "开启后鼠标可直接穿透歌词操作桌面，按 Ctrl+Alt+K 随时解锁", delegate(bool v) { _host.SetLock(v); UpdateSummaryAside(); });
            // The topmost, Win+D and fullscreen switches share one pattern: write one Config flag,
            // then call ApplyAndSaveFromSettings with a null message to apply and persist it.
            _chkTopmost = MakeFullSwitchRow("歌词窗口始终置顶", "保持浮在其他普通窗口上方", delegate(bool v) { _host.Config.Topmost = v; _host.ApplyAndSaveFromSettings(null); UpdateSummaryAside(); });
            _chkAntiWinD = MakeFullSwitchRow("防 Win+D 最小化", "按下显示桌面快捷键时依然保留雪夜歌词", delegate(bool v) { _host.Config.PreventWinDHide = v; _host.ApplyAndSaveFromSettings(null); });
            _chkFullscreenYield = MakeFullSwitchRow("全屏游戏 / 全屏看剧自动避让", "检测到前台独占全屏应用时自动隐藏，退回桌面自动恢复", delegate(bool v) { _host.Config.AutoHideFullscreen = v; _host.ApplyAndSaveFromSettings(null); });
            // Startup goes only through SetStartupEnabled; it neither writes Config here nor
            // refreshes the summary.
            _chkStartup = MakeFullSwitchRow("开机自动启动", "登录 Windows 时自动启动 SnowLyrics（不占用 C 盘）", delegate(bool v) { _host.SetStartupEnabled(v); });

            // Rows and dividers alternate, so the five switches have exactly one divider between
            // each pair and none at either end.
            shieldContent.Children.Add(_chkLock);
            shieldContent.Children.Add(MakeRowDivider());
            shieldContent.Children.Add(_chkTopmost);
            shieldContent.Children.Add(MakeRowDivider());
            shieldContent.Children.Add(_chkAntiWinD);
            shieldContent.Children.Add(MakeRowDivider());
            shieldContent.Children.Add(_chkFullscreenYield);
            shieldContent.Children.Add(MakeRowDivider());
            shieldContent.Children.Add(_chkStartup);

            root.Children.Add(MakeSectionCard("窗口交互与避让", "点击穿透、窗口置顶、全屏自动避让与开机自启", shieldContent, null, true, true, "shield"));

            StackPanel shortcutsContent = new StackPanel();
            // The shortcut rows are display-only text; nothing here registers the key
            // combinations.
            shortcutsContent.Children.Add(MakeShortcutRow("Ctrl + Alt + L", "显示 / 隐藏桌面歌词", "全局生效"));
            shortcutsContent.Children.Add(MakeRowDivider());
            shortcutsContent.Children.Add(MakeShortcutRow("Ctrl + Alt + K", "锁定 / 解锁鼠标点击穿透", "全局生效"));
            shortcutsContent.Children.Add(MakeRowDivider());
            shortcutsContent.Children.Add(MakeShortcutRow("Ctrl + Alt + ←", "歌词时间提前 0.5 秒", "全局生效"));
            shortcutsContent.Children.Add(MakeRowDivider());
            shortcutsContent.Children.Add(MakeShortcutRow("Ctrl + Alt + →", "歌词时间延后 0.5 秒", "全局生效"));
            shortcutsContent.Children.Add(MakeRowDivider());
            shortcutsContent.Children.Add(MakeShortcutRow("鼠标滚轮", "悬停歌词上滚动直接缩放字号", "解锁态"));
            root.Children.Add(MakeSectionCard("全局快捷键", "穿透锁定状态下依然生效", shortcutsContent, null, true, false, "keyboard"));

            StackPanel cacheContent = new StackPanel();
            // Three columns: two equal star columns for the tiles with a fixed 12 px gap between
            // them, so the tiles go in columns 0 and 2.
            Grid kpiStats = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            kpiStats.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kpiStats.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
            kpiStats.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // The out parameters return the value text blocks, which RefreshCacheInfo overwrites
            // later; "0" and "0.0" are only the starting texts until that first refresh.
            Border kpiCount = MakeKpiTile("已缓存歌曲", "0", " 首", "切回历史歌曲 0ms 秒开", out _lblCacheCount);
            System.Windows.Controls.Grid.SetColumn(kpiCount, 0);
            kpiStats.Children.Add(kpiCount);

            // The size tile's footnote shows the host's cache directory path.
            Border kpiSize = MakeKpiTile("本地存储占用", "0.0", " KB", _host.CacheDirPath, out _lblCacheSize);
            System.Windows.Controls.Grid.SetColumn(kpiSize, 2);
            kpiStats.Children.Add(kpiSize);
            cacheContent.Children.Add(kpiStats);

            // Starts collapsed; RefreshCacheInfo shows it only when the cache count is zero.
            _lblCacheEmptyHint = new System.Windows.Controls.TextBlock
            {
                Text = "暂无缓存记录 · 播放任意歌曲后将自动保存在 E 盘本地缓存中", FontSize = 11.5, LineHeight = 18, Margin = new Thickness(0, 0, 0, 10), Visibility = System.Windows.Visibility.Collapsed
            };
            // Uses a resource reference instead of a fixed brush, so the text colour follows later
            // changes to the "Ink3Brush" resource.
            _lblCacheEmptyHint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3Brush");
            cacheContent.Children.Add(_lblCacheEmptyHint);

            // Five columns: three equal button columns separated by two fixed 10 px gaps, so the
            // buttons use columns 0, 2 and 4.
            Grid cacheActions = new Grid();
            cacheActions.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cacheActions.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            cacheActions.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cacheActions.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
            cacheActions.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _btnClearCache = new System.Windows.Controls.Button { Content = "清空歌词缓存", Style = (Style)this.FindResource("DangerButtonStyle") };
            // After clearing, RefreshCacheInfo reads the stats again so the count, size, button
            // state and empty hint match the emptied cache.
            _btnClearCache.Click += delegate(object s, System.Windows.RoutedEventArgs e) { _host.ClearCache(); RefreshCacheInfo(); };
            System.Windows.Controls.Grid.SetColumn(_btnClearCache, 0);
            cacheActions.Children.Add(_btnClearCache);

            System.Windows.Controls.Button btnOpenDir = new System.Windows.Controls.Button { Content = "打开程序目录", Padding = new Thickness(10, 7, 10, 7) };
            // Opens Explorer at the application's base directory. Any exception from starting the
            // process is swallowed, so a failure shows nothing to the user.
            btnOpenDir.Click += delegate(object s, System.Windows.RoutedEventArgs e) { try { Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory); } catch { } };
            System.Windows.Controls.Grid.SetColumn(btnOpenDir, 2);
            cacheActions.Children.Add(btnOpenDir);

            System.Windows.Controls.Button btnReset = new System.Windows.Controls.Button { Content = "恢复默认配置", Padding = new Thickness(10, 7, 10, 7) };
            // Resets the host's settings, then SyncFromHost loads them back into every control on
            // the window.
            btnReset.Click += delegate(object s, System.Windows.RoutedEventArgs e) { _host.ResetAllDefaults(); SyncFromHost(); };
            System.Windows.Controls.Grid.SetColumn(btnReset, 4);
            cacheActions.Children.Add(btnReset);
            cacheContent.Children.Add(cacheActions);

            root.Children.Add(MakeSectionCard("缓存与维护", "本地歌词缓存与 E 盘目录管理", cacheContent, null, true, false, "database"));
            return root;
        }

        /// <summary>
        /// Reads (count, size in KB) from the host and shows them. Returns early while any of the
        /// four controls is still null, which is the case before BuildSystemPage has run.
        /// </summary>
        private void RefreshCacheInfo()
        {
            if (_lblCacheCount == null || _lblCacheSize == null || _btnClearCache == null || _lblCacheEmptyHint == null) return;
            Tuple<int, double> stats = _host.GetCacheStats();
            int count = stats.Item1;
            double kb = stats.Item2;

            _lblCacheCount.Text = count.ToString();
            // Shows one decimal place: 12.345 KB displays as "12.3" and 0 as "0.0".
            _lblCacheSize.Text = string.Format("{0:0.0}", kb);

            // A count of 0 disables the clear button and shows the empty-cache hint; any positive
            // count does the reverse. The size is not consulted.
            bool hasCache = count > 0;
            _btnClearCache.IsEnabled = hasCache;
            _lblCacheEmptyHint.Visibility = hasCache ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Applies the window chrome on SourceInitialized, once the window's native handle exists.
        /// </summary>
        private void OnSourceInitialized(object s, EventArgs e) => ApplyWin11Chrome(this);

        /// <summary>
        /// Sets the drag cursor. Only the first dragged path is checked, by extension and ignoring
        /// case, so "Song.LRC" is accepted while an extensionless path gets DragDropEffects.None.
        /// Marking the event handled stops WPF from applying its own effect.
        /// </summary>
        private static void OnFileDragOver(object s, System.Windows.DragEventArgs e)
        {
            bool can = false;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] f = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (f != null && f.Length > 0)
                {
                    // GetExtension includes the dot, e.g. ".lrc"; the null-coalesce keeps
                    // ToLowerInvariant from throwing.
                    string ext = (Path.GetExtension(f[0]) ?? "").ToLowerInvariant();
                    can = ext == ".lrc" || ext == ".txt" || ext == ".ttf" || ext == ".otf" || ext == ".woff2" || ext == ".snowtheme";
                }
            }
            e.Effects = can ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Hands the first dropped path to the host whatever its extension; any further paths are
        /// ignored.
        /// </summary>
        private void OnFileDrop(object s, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] f = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (f != null && f.Length > 0)
                {
                    string ext = (Path.GetExtension(f[0]) ?? "").ToLowerInvariant();
                    _host.HandleDroppedFile(f[0]);
                    // Font and theme files reach the host without a following SyncFromHost. Every
                    // other extension, lyrics included, re-syncs the controls afterwards.
                    if (ext != ".ttf" && ext != ".otf" && ext != ".woff2" && ext != ".snowtheme") SyncFromHost();
                }
            }
        }

        /// <summary>
        /// Each status-timer tick refreshes only the live status; the controls are not re-synced.
        /// </summary>
        private void OnRefreshTick(object s, EventArgs e) => RefreshLiveStatus();

        /// <summary>
        /// Ties the status timer to visibility so it ticks only while the window is shown. On
        /// showing, the controls are re-synced and the live status refreshed at once instead of
        /// waiting for the first tick.
        /// </summary>
        private void OnVisibleChanged(object s, System.Windows.DependencyPropertyChangedEventArgs e)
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
        }

        /// <summary>
        /// Stops the timer on close so it no longer ticks for a closed window.
        /// </summary>
        private void OnWindowClosed(object s, EventArgs e)
        {
            _statusTimer.Stop();
        }

        /// <summary>
        /// Unless the host reports that the whole app is closing, the close is cancelled and the
        /// window is only hidden, so the same instance and its built pages can be shown again.
        /// Hiding changes IsVisible, so OnVisibleChanged also stops the timer.
        /// </summary>
        private void OnWindowClosing(object s, System.ComponentModel.CancelEventArgs e)
        {
            if (!_host.IsClosingApp)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// Each of these classes holds a handler's values as fields and is attached through its
        /// methods, so every row or button gets its own instance with its own target.
        /// </summary>
        private sealed class SummaryRowHandler
        {
            public System.Windows.Controls.Border row;
            public SettingsWindow owner;
            public string targetTab;
            public SummaryRowHandler() { }
            /// <summary>
            /// Hover sets the themed Paper2Brush. Leaving sets a fixed transparent brush, which
            /// replaces that resource reference.
            /// </summary>
            public void OnRowMouseEnter(object s, System.Windows.Input.MouseEventArgs e) => row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Paper2Brush");
            public void OnRowMouseLeave(object s, System.Windows.Input.MouseEventArgs e) => row.Background = System.Windows.Media.Brushes.Transparent;
            /// <summary>
            /// A click anywhere on the summary row switches to its tab, passing true as SwitchTab's
            /// second argument.
            /// </summary>
            public void OnRowClick(object s, System.Windows.Input.MouseButtonEventArgs e) => owner.SwitchTab(targetTab, true);
        }
        private sealed class ModuleTagHandler
        {
            public SettingsWindow owner;
            public string targetTab;
            public ModuleTagHandler() { }
            public void OnTabLinkClick(object s, System.Windows.Input.MouseButtonEventArgs e) => owner.SwitchTab(targetTab, true);
        }
        private sealed class NavButtonHandler
        {
            public SettingsWindow owner;
            public string key;
            public NavButtonHandler() { }
            public void OnTabKeyClick(object s, System.Windows.RoutedEventArgs e) => owner.SwitchTab(key, true);
        }
        /// <summary>
        /// Expand state for a card toggled by clicking its header. isExpanded has to start out
        /// matching the body's initial visibility, because the handler only flips it.
        /// </summary>
        private sealed class SectionCardState
        {
            public bool isExpanded;
            public System.Windows.Controls.Grid hdrGrid;
            public System.Windows.Controls.TextBlock chevron;
            public System.Windows.Controls.ContentPresenter bodyHost;
            public System.Windows.UIElement headerRight;
            public SectionCardState() { }
            /// <summary>
            /// Leaves clicks that start inside headerRight to that control: it walks up the parents
            /// from the original source to hdrGrid and cancels the toggle if it meets headerRight.
            /// With headerRight null the walk is skipped and every header click toggles.
            /// </summary>
            public void OnHeaderClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                DependencyObject originObj = e.OriginalSource as DependencyObject;
                if (headerRight != null && originObj != null)
                {
                    DependencyObject curr = originObj;
                    // The walk stops at hdrGrid, or at the tree root when the source is not inside
                    // the header.
                    while (curr != null && curr != hdrGrid)
                    {
                        if (curr == headerRight) return;
                        curr = VisualTreeHelper.GetParent(curr);
                    }
                }
                isExpanded = !isExpanded;
                bodyHost.Visibility = isExpanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // The 14 px bottom margin separates the header from the body only while expanded;
                // collapsed cards have no gap.
                hdrGrid.Margin = new Thickness(0, 0, 0, isExpanded ? 14 : 0);
                if (chevron != null) chevron.Text = isExpanded ? "▾" : "▸";
            }
        }
        /// <summary>
        /// A variant driven by separate expand and collapse buttons. applyExpanded sets the visuals
        /// and onToggle reports the change, but onToggle is skipped while _suppressEvents is set,
        /// so the visuals still change with no callback.
        /// </summary>
        private sealed class SectionExpander
        {
            public System.Windows.Controls.Grid hdrGrid;
            public System.Windows.Controls.ContentPresenter bodyHost;
            public Action<bool> applyExpanded;
            public SettingsWindow owner;
            public Action<bool> onToggle;
            public System.Windows.UIElement extraRight;
            public SectionExpander() { }
            public void SetExpandedState(bool exp)
            {
                bodyHost.Visibility = exp ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                hdrGrid.Margin = new Thickness(0, 0, 0, exp ? 14 : 0);
                // extraRight, when present, is visible only while the section is expanded.
                if (extraRight != null) extraRight.Visibility = exp ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            public void OnExpandClick(object s, System.Windows.RoutedEventArgs e)
            {
                applyExpanded(true);
                if (!owner._suppressEvents) onToggle(true);
            }
            public void OnCollapseClick(object s, System.Windows.RoutedEventArgs e)
            {
                applyExpanded(false);
                if (!owner._suppressEvents) onToggle(false);
            }
        }

        /// <summary>
        /// Passes wheel scrolling from an inner ScrollViewer to its parent once the inner one
        /// cannot move further in that direction.
        /// </summary>
        private sealed class ScrollChainHandler
        {
            public ScrollViewer sv;
            public ScrollChainHandler() { }
            public void OnMouseWheel(object s, MouseWheelEventArgs e)
            {
                // The boundary cases are: nothing to scroll, wheel up (positive Delta) at the top,
                // or wheel down at the bottom, each with a 0.1 px tolerance. For example,
                // ScrollableHeight 300, offset 299.95 and Delta -120 count as at the bottom.
                bool atBoundary =
                   sv.ScrollableHeight <= 0 ||
                  (e.Delta > 0 && sv.VerticalOffset <= 0.1) ||
                  (e.Delta < 0 && sv.VerticalOffset >= (sv.ScrollableHeight - 0.1));
                if (atBoundary)
                {
                    // Handled stops the inner viewer's own processing. A new MouseWheel event with
                    // the same device, timestamp and delta is then raised on the visual parent so
                    // an enclosing scroller receives it. Away from a boundary the event is left
                    // alone and the inner viewer scrolls normally.
                    e.Handled = true;
                    MouseWheelEventArgs forwardEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = sv };
                    System.Windows.UIElement parent = VisualTreeHelper.GetParent(sv) as System.Windows.UIElement;
                    if (parent != null) parent.RaiseEvent(forwardEvent);
                }
            }
        }

        private sealed class ChevronToggleHandler
        {
            public System.Windows.Controls.TextBlock chev;
            public FrameworkElement content;
            public ChevronToggleHandler() { }
            public void OnChevronHeaderClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Toggles based on the content's current visibility, so Hidden counts as collapsed
                // and becomes Visible.
                bool expand = content.Visibility != System.Windows.Visibility.Visible;
                content.Visibility = expand ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                chev.Text = expand ? "▾" : "▸";
            }
        }
        /// <summary>
        /// Shared by every option in one segmented group; each SegmentedItemState holds its own key
        /// and points here for the owner and the callback.
        /// </summary>
        private sealed class SegmentedGroupState
        {
            public SettingsWindow owner;
            public Action<string> onSelect;
            public SegmentedGroupState() { }
        }
        private sealed class SegmentedItemState
        {
            public SegmentedGroupState context;
            public string key;
            public SegmentedItemState() { }
            /// <summary>
            /// Reports the option's stored key, not the sender, so the group callback learns which
            /// option was picked.
            /// </summary>
            public void OnSelect(object s, System.Windows.RoutedEventArgs e) { if (!context.owner._suppressEvents) context.onSelect(key); }
        }
        /// <summary>
        /// SwitchRowState and FullSwitchRowState behave the same way: the on and off buttons report
        /// a fixed true or false instead of reading control state, and are ignored while
        /// _suppressEvents is set.
        /// </summary>
        private sealed class SwitchRowState
        {
            public SettingsWindow owner;
            public Action<bool> onChange;
            public SwitchRowState() { }
            public void OnEnabledClick(object s, System.Windows.RoutedEventArgs e) { if (!owner._suppressEvents) onChange(true); }
            public void OnDisabledClick(object s, System.Windows.RoutedEventArgs e) { if (!owner._suppressEvents) onChange(false); }
        }
        private sealed class FullSwitchRowState
        {
            public SettingsWindow owner;
            public Action<bool> onChange;
            public FullSwitchRowState() { }
            public void OnOnClick(object s, System.Windows.RoutedEventArgs e) { if (!owner._suppressEvents) onChange(true); }
            public void OnOffClick(object s, System.Windows.RoutedEventArgs e) { if (!owner._suppressEvents) onChange(false); }
        }

        /// <summary>
        /// Lets a press anywhere on the slider jump the value to that point, and a drag make the
        /// value follow the pointer.
        /// </summary>
        private sealed class SliderDragHandler
        {
            public System.Windows.Controls.Slider sld;
            public bool trackDragging;
            public SettingsWindow owner;
            public Action<double> onChange;
            public SliderDragHandler() { }
            public void OnTrackMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (sld.ActualWidth <= 0) return;
                sld.Focus();
                trackDragging = true;
                // Capture sends mouse input to the slider until OnTrackMouseUp releases it.
                sld.CaptureMouse();
                // The usable track is the width minus 13 px at each end. For example, a width of
                // 226 gives denom 200, and a press at X 113 gives rel 0.5, so a 0–100 slider
                // becomes 50. Presses inside the 13 px margins clamp to 0 or 1, and the Max with 1
                // keeps the division valid when the slider is 26 px or narrower.
                double denom = Math.Max(1.0, sld.ActualWidth - 26.0);
                double rel = Math.Max(0.0, Math.Min(1.0, (e.GetPosition(sld).X - 13.0) / denom));
                sld.Value = sld.Minimum + rel * (sld.Maximum - sld.Minimum);
                e.Handled = true;
            }
            public void OnTrackMouseMove(object s, System.Windows.Input.MouseEventArgs e)
            {
                // Ignores moves unless a drag began on this slider and the left button is still
                // down.
                if (!trackDragging || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || sld.ActualWidth <= 0) return;
                double denom = Math.Max(1.0, sld.ActualWidth - 26.0);
                double rel = Math.Max(0.0, Math.Min(1.0, (e.GetPosition(sld).X - 13.0) / denom));
                sld.Value = sld.Minimum + rel * (sld.Maximum - sld.Minimum);
            }
            public void OnTrackMouseUp(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (trackDragging)
                {
                    trackDragging = false;
                    sld.ReleaseMouseCapture();
                }
            }
            public void OnTrackMouseLeave(object s, System.Windows.Input.MouseEventArgs e)
            {
                // Leaving only clears the drag flag; capture is released only in OnTrackMouseUp.
                trackDragging = false;
            }
            public void OnValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> e)
            {
                // Every value change, whether from presses, drags or the slider itself, goes to
                // onChange unless _suppressEvents is set.
                if (!owner._suppressEvents) onChange(e.NewValue);
            }
        }
        private sealed class ClickActionHandler
        {
            public Action onClick;
            public ClickActionHandler() { }
            public void OnRoutedClick(object s, System.Windows.RoutedEventArgs e) => onClick();
        }
        /// <summary>
        /// PresetButtonHandler and NamedPresetHandler both apply a preset by name on the host and
        /// re-sync the window, without checking _suppressEvents.
        /// </summary>
        private sealed class PresetButtonHandler
        {
            public string targetPreset;
            public SettingsWindow owner;
            public PresetButtonHandler() { }
            public void OnPresetClick(object s, System.Windows.RoutedEventArgs e)
            {
                owner._host.ApplyNamedPreset(targetPreset);
                owner.SyncFromHost();
            }
        }
        private sealed class NamedPresetHandler
        {
            public string pName;
            public SettingsWindow owner;
            public NamedPresetHandler() { }
            public void OnNamedPresetClick(object s, System.Windows.RoutedEventArgs e)
            {
                owner._host.ApplyNamedPreset(pName);
                owner.SyncFromHost();
            }
        }
        /// <summary>
        /// Checks the name before asking the host to save. A blank or whitespace name shows an
        /// error and keeps the dialog open. A false result from SaveCurrentAsPreset shows a
        /// different error, and only success re-syncs and closes.
        /// </summary>
        private sealed class SavePresetDialog
        {
            public System.Windows.Window dlg;
            public System.Windows.Controls.TextBox tb;
            public System.Windows.Controls.TextBlock errTb;
            public SettingsWindow owner;
            public SavePresetDialog() { }
            /// <summary>
            /// Applies the same chrome treatment to the dialog once it has loaded.
            /// </summary>
            public void OnDialogLoaded(object ds, EventArgs de) => owner.ApplyWin11Chrome(dlg);
            public void OnCancelClick(object s, System.Windows.RoutedEventArgs e) => dlg.Close();
            public void OnSaveClick(object s, System.Windows.RoutedEventArgs e)
            {
                if (string.IsNullOrWhiteSpace(tb.Text))
                {
                    errTb.Text = "请输入有效的预设名称";
                    errTb.Visibility = System.Windows.Visibility.Visible;
                }
                else if (owner._host.SaveCurrentAsPreset(tb.Text))
                {
                    owner.SyncFromHost();
                    dlg.Close();
                }
                else
                {
                    errTb.Text = "保存失败，请检查名称是否包含非法字符或权限受限";
                    errTb.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private sealed class PaletteChoice
        {
            public string key;
            public SettingsWindow owner;
            public PaletteChoice() { }
            /// <summary>
            /// Palette changes go through the owner's ApplyPalettePreset, not directly to the host.
            /// </summary>
            public void OnPaletteClick(object s, System.Windows.RoutedEventArgs e) { if (!owner._suppressEvents) owner.ApplyPalettePreset(key); }
        }
        private sealed class SkinLabelMapper
        {
            public System.Collections.Generic.Dictionary<string, string> skinLabels;
            public SettingsWindow owner;
            public SkinLabelMapper() { }
            /// <summary>
            /// Returns (display label, key); a key with no entry in skinLabels uses itself as its
            /// label.
            /// </summary>
            public Tuple<string, string> CreateLabelPair(string s) => Tuple.Create(skinLabels.ContainsKey(s) ? skinLabels[s] : s, s);
        }
        private sealed class FontSelection
        {
            public string disp;
            public string file;
            public string shortLabel;
            public SettingsWindow owner;
            public FontSelection() { }
            /// <summary>
            /// Sets both the custom file and the family before a single ApplyAndSaveFromSettings
            /// call, whose message includes the short label.
            /// </summary>
            public void OnApplyFont(object s, System.Windows.RoutedEventArgs e)
            {
                owner._host.Config.CustomFontFile = file;
                owner._host.Config.FontFamily = disp;
                owner._host.ApplyAndSaveFromSettings("已启用开源字体：" + shortLabel);
                owner.SyncFromHost();
            }
        }
        private sealed class BuiltInFontChipContext
        {
            public string fam;
            public SettingsWindow owner;
            public BuiltInFontChipContext() { }
            /// <summary>
            /// Clears CustomFontFile and sets the built-in family, then applies with no message and
            /// re-syncs.
            /// </summary>
            public void OnResetFont(object s, System.Windows.RoutedEventArgs e)
            {
                owner._host.Config.CustomFontFile = "";
                owner._host.Config.FontFamily = fam;
                owner._host.ApplyAndSaveFromSettings(null);
                owner.SyncFromHost();
            }
        }
        /// <summary>
        /// Holds the font picker's controls and lists. renderList is the callback used for every
        /// redraw: both the debounce tick and row clicks go through it rather than calling
        /// RenderFontList directly.
        /// </summary>
        private sealed class FontPickerDialog
        {
            public System.Windows.Window dlg;
            public System.Windows.Controls.TextBox searchBox;
            public System.Windows.Controls.StackPanel listStack;
            public System.Collections.Generic.List<Tuple<string, string>> imported;
            public System.Collections.Generic.List<Tuple<string, string>> sysFonts;
            public Action<string> renderList;
            public System.Windows.Threading.DispatcherTimer filterTimer;
            public SettingsWindow owner;
            public FontPickerDialog() { }
            public void OnDialogLoaded(object ds, EventArgs de) => owner.ApplyWin11Chrome(dlg);
            /// <summary>
            /// Rebuilds the list from scratch, imported fonts first and then system fonts, filtered
            /// case-insensitively by the trimmed keyword.
            /// </summary>
            public void RenderFontList(string kw)
            {
                listStack.Children.Clear();
                string fKeyword = (kw ?? "").Trim();
                // A non-empty CustomFontFile means an imported font is current; system rows can be
                // marked selected only while it is empty.
                string curFile = owner._host.Config.CustomFontFile ?? "";
                string curFam = owner._host.Config.FontFamily ?? "";

                foreach (Tuple<string, string> tpl in imported)
                {
                    ImportedFontRow item = new ImportedFontRow();
                    item.owner = this;
                    // Imported fonts match on display name only; an empty keyword shows them all.
                    if (!string.IsNullOrEmpty(fKeyword) && tpl.Item1.IndexOf(fKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    item.disp = tpl.Item1;
                    item.file = tpl.Item2;
                    // Selection compares file paths ignoring case; with no custom file, no
                    // imported row is selected.
                    item.isSel = !string.IsNullOrEmpty(curFile) && string.Equals(curFile, item.file, StringComparison.OrdinalIgnoreCase);

                    item.row = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 1, 0, 1), Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Selected rows use AccentSoftBrush. For any other row, the transparent brush
                    // set on the next line replaces the PaperBrush reference.
                    item.row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, item.isSel ? "AccentSoftBrush" : "PaperBrush");
                    if (!item.isSel) item.row.Background = System.Windows.Media.Brushes.Transparent;

                    System.Windows.Controls.TextBlock txt = new System.Windows.Controls.TextBlock
                    {
                        Text = (item.isSel ? "✓ [外部字体] " : "[外部字体] ") + item.disp, FontSize = 13, FontWeight = item.isSel ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Medium
                    };
                    // Imported rows always use AccentBrush text; selection shows only through the
                    // check mark and the SemiBold weight.
                    txt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");
                    item.row.Child = txt;

                    item.row.MouseEnter += item.OnRowMouseEnter;
                    item.row.MouseLeave += item.OnRowMouseLeave;
                    item.row.MouseLeftButtonDown += item.OnRowMouseDown;
                    listStack.Children.Add(item.row);
                }

                // limit counts only system fonts that passed the filter, so at most 140 matches
                // are shown whatever the total; imported fonts are not counted.
                int limit = 0;
                foreach (Tuple<string, string> sp in sysFonts)
                {
                    SystemFontRow item = new SystemFontRow();
                    item.owner = this;
                    // System fonts match on either the label or the family source name.
                    if (!string.IsNullOrEmpty(fKeyword) && sp.Item1.IndexOf(fKeyword, StringComparison.OrdinalIgnoreCase) < 0 && sp.Item2.IndexOf(fKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (++limit > 140) break; // 最多载入140款，防界面卡顿

                    item.label = sp.Item1;
                    item.src = sp.Item2;
                    // A system row is selected only when no custom file is set and the current
                    // family equals its source or its label, ignoring case.
                    item.isSel = string.IsNullOrEmpty(curFile) && (string.Equals(curFam, item.src, StringComparison.OrdinalIgnoreCase) || string.Equals(curFam, item.label, StringComparison.OrdinalIgnoreCase));

                    item.row = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 1, 0, 1), Cursor = System.Windows.Input.Cursors.Hand
                    };
                    if (item.isSel) item.row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AccentSoftBrush");
                    else item.row.Background = System.Windows.Media.Brushes.Transparent;

                    // Each system row previews its name in its own font through
                    // FontFamily(item.src).
                    System.Windows.Controls.TextBlock txt = new System.Windows.Controls.TextBlock
                    {
                        Text = item.isSel ? "✓ " + item.label : item.label, FontSize = 13, FontFamily = new System.Windows.Media.FontFamily(item.src), FontWeight = item.isSel ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
                    };
                    txt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, item.isSel ? "AccentBrush" : "InkBrush");
                    item.row.Child = txt;

                    item.row.MouseEnter += item.OnRowMouseEnter;
                    item.row.MouseLeave += item.OnRowMouseLeave;
                    item.row.MouseLeftButtonDown += item.OnRowMouseDown;
                    listStack.Children.Add(item.row);
                }
            }
            /// <summary>
            /// Debounce: each keystroke restarts the timer, so the list is rebuilt once, on the
            /// first tick after typing pauses for the timer's interval, using the box's text at
            /// that moment.
            /// </summary>
            public void OnFilterTimerTick(object ts, EventArgs te)
            {
                filterTimer.Stop();
                renderList(searchBox.Text);
            }
            public void OnSearchTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                filterTimer.Stop();
                filterTimer.Start();
            }
            /// <summary>
            /// Stops the timer so a pending tick cannot rebuild the list after the dialog closes.
            /// </summary>
            public void OnDialogClosed(object ds, EventArgs de) => filterTimer.Stop();

            internal sealed class ImportedFontRow
            {
                public FontPickerDialog owner;
                public string disp;
                public string file;
                public bool isSel;
                public System.Windows.Controls.Border row;
                public ImportedFontRow() { }
                public void OnRowMouseEnter(object s, System.Windows.Input.MouseEventArgs e)
                {
                    if (!isSel) row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Paper2Brush");
                }
                public void OnRowMouseLeave(object s, System.Windows.Input.MouseEventArgs e)
                {
                    if (!isSel) row.Background = System.Windows.Media.Brushes.Transparent;
                }
                /// <summary>
                /// Choosing an imported font sets both the file and the family, applies with a
                /// message and re-syncs the settings window. It then redraws the list with the
                /// current search text so the check mark moves.
                /// </summary>
                public void OnRowMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
                {
                    owner.owner._host.Config.CustomFontFile = file;
                    owner.owner._host.Config.FontFamily = disp;
                    owner.owner._host.ApplyAndSaveFromSettings("已启用外部字体：" + disp);
                    owner.owner.SyncFromHost();
                    owner.renderList(owner.searchBox.Text);
                }
            }

            internal sealed class SystemFontRow
            {
                public FontPickerDialog owner;
                public string label;
                public string src;
                public bool isSel;
                public System.Windows.Controls.Border row;
                public SystemFontRow() { }
                public void OnRowMouseEnter(object s, System.Windows.Input.MouseEventArgs e)
                {
                    if (!isSel) row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Paper2Brush");
                }
                public void OnRowMouseLeave(object s, System.Windows.Input.MouseEventArgs e)
                {
                    if (!isSel) row.Background = System.Windows.Media.Brushes.Transparent;
                }
                /// <summary>
                /// Choosing a system font clears CustomFontFile first, because RenderFontList marks
                /// system rows as selected only when that file is empty.
                /// </summary>
                public void OnRowMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
                {
                    owner.owner._host.Config.CustomFontFile = "";
                    owner.owner._host.Config.FontFamily = src;
                    owner.owner._host.ApplyAndSaveFromSettings("已切换字体：" + label);
                    owner.owner.SyncFromHost();
                    owner.renderList(owner.searchBox.Text);
                }
            }
        }
        private sealed partial class CssLabDialog
        {
            public System.Windows.Window dlg;
            public System.Windows.Controls.TextBox editor;
            public SettingsWindow Owner;
            public CssLabDialog() { }
            public void OnDialogLoaded(object ds, EventArgs de) => Owner.ApplyWin11Chrome(dlg);
            /// <summary>
            /// Empties both the editor and the stored CustomCss, applies and saves, then refreshes
            /// the owner's custom badge.
            /// </summary>
            public void OnResetClick(object s, System.Windows.RoutedEventArgs e)
            {
                editor.Text = "";
                Owner._host.Config.CustomCss = "";
                Owner._host.ApplyAndSaveFromSettings(null);
                Owner.UpdateAdvCustomBadge();
            }
        }
    }
}
