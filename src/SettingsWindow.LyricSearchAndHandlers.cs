/*
 * Adds the settings window's manual lyric search, plus small handler classes that carry per-row or
 * per-control state into WPF event handlers. RunManualSearch takes the typed text or the host's
 * active search seed and awaits the host's candidate search. It then rebuilds _candStack with one
 * clickable row per candidate, each wired to its own CandidateRowHandler. Clicking a row awaits
 * the host's apply call while _isApplyingCandidate and a disabled stack block further clicks. The
 * CSS and 3D-shadow handlers write into _host.Config and then call ApplyAndSaveFromSettings. A
 * shared search sequence counter keeps superseded searches from touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SnowLyricsApp
{
    public partial class SettingsWindow : Window
    {
        private sealed partial class CssLabDialog
        {
            /// <summary>
            /// Replaces the whole CustomCss with the editor's text, storing an empty string when
            /// the text is null. It saves with a status message and refreshes the advanced badge
            /// only after the config has been applied.
            /// </summary>
            public void OnApplyCssClick(object s, RoutedEventArgs e)
            {
                Owner._host.Config.CustomCss = editor.Text ?? "";
                Owner._host.ApplyAndSaveFromSettings("已注入自定义 CSS");
                Owner.UpdateAdvCustomBadge();
            }
        }

        /// <summary>
        /// Binds one CSS snippet to the dialog so a button can append it. Appending keeps the
        /// existing editor text, so clicking the same snippet twice adds it twice. Unlike the apply
        /// click, this saves with a null message instead of a status text.
        /// </summary>
        private sealed class CssSnippetContext
        {
            public CssLabDialog CssHandler;
            public string code;

            public void OnAppendCssClick(object s, RoutedEventArgs e)
            {
                CssHandler.editor.Text = (CssHandler.editor.Text ?? "") + code;
                CssHandler.Owner._host.Config.CustomCss = CssHandler.editor.Text;
                CssHandler.Owner._host.ApplyAndSaveFromSettings(null);
                CssHandler.Owner.UpdateAdvCustomBadge();
            }
        }

        /// <summary>
        /// Applies a chosen 3D shadow style to the config and labels it for the status message
        /// through shadow3dLabelMap, which must be set before use.
        /// </summary>
        private sealed class Shadow3dStyleSelector
        {
            public Dictionary<string, string> shadow3dLabelMap;
            public SettingsWindow Owner;

            public void ApplyShadowStyle(string style)
            {
                Owner._host.Config.Shadow3dStyle = style;
                // Any style other than "Off" turns the cast shadow on, compared
                // case-insensitively, so "off" and "OFF" both disable it.
                Owner._host.Config.Enable3dCastShadow = !string.Equals(style, "Off", StringComparison.OrdinalIgnoreCase);
                if (Owner._sld3dShadowDepth != null)
                {
                    // The depth slider is usable only while the cast shadow is on; the null check
                    // lets this run before that slider exists.
                    Owner._sld3dShadowDepth.IsEnabled = Owner._host.Config.Enable3dCastShadow ?? true;
                }
                string label;
                // A style with no entry in shadow3dLabelMap is shown under its own name rather
                // than failing.
                if (!shadow3dLabelMap.TryGetValue(style, out label)) label = style;
                Owner._host.ApplyAndSaveFromSettings("3D 投影：" + label);
            }
        }

        /// <summary>
        /// Carries one lyric line's index and its row border so the shared handlers know which line
        /// a mouse event belongs to.
        /// </summary>
        private sealed class LyricRowContext
        {
            public int idx;
            public Border row;
            public SettingsWindow Owner;

            public void OnRowMouseEnter(object s, MouseEventArgs e)
            {
                // The row of the line the host is currently on is skipped, so hovering never
                // overwrites its own highlight.
                if (idx != Owner._host.CurrentLyricIndex) row.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            }

            public void OnRowMouseLeave(object s, MouseEventArgs e)
            {
                // Only non-current rows are reset to transparent, for the same reason as on enter.
                if (idx != Owner._host.CurrentLyricIndex) row.Background = Brushes.Transparent;
            }

            public void OnRowMouseLeftDown(object s, MouseButtonEventArgs e)
            {
                // Moves the host to this line first, so the refreshed live status reflects the new
                // position.
                Owner._host.SyncToLyricLine(idx);
                Owner.RefreshLiveStatus();
            }
        }

        /// <summary>
        /// Holds one search candidate, its row and its display label so the click handler can apply
        /// that exact candidate and name it in status messages.
        /// </summary>
        private sealed class CandidateRowHandler
        {
            public LyricCandidateInfo Candidate;
            public Border row;
            public string label;
            public SettingsWindow Owner;

            public void OnRowEnter(object s, MouseEventArgs e)
            {
                row.SetResourceReference(Border.BackgroundProperty, "Paper2Brush");
            }

            public void OnRowLeave(object s, MouseEventArgs e)
            {
                row.Background = Brushes.Transparent;
            }

            /// <summary>
            /// Because this is async void, every exception must be caught inside, which the inner
            /// catch does.
            /// </summary>
            public async void OnRowLeftButtonDown(object s, MouseButtonEventArgs e)
            {
                // Re-entrancy guard: a click while another candidate is still being applied is
                // ignored. Disabling _candStack also blocks clicks on the other rows during the
                // await.
                if (Owner._isApplyingCandidate) return;
                Owner._isApplyingCandidate = true;
                Owner._candStack.IsEnabled = false;
                try
                {
                    try
                    {
                        Owner._lblSearchStatus.Text = "正在下载并绑定：「" + label + "」…";
                        Owner._lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                        // The host returns false when the candidate has no usable timed lyrics.
                        // That case gets its own message, distinct from an exception.
                        bool applied = await Owner._host.ApplyLyricCandidateAsync(Candidate);
                        if (applied)
                        {
                            Owner._lblSearchStatus.Text = "已切换并永久绑定：「" + label + "」（下次播放自动记住）";
                            Owner._lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                            Owner.RefreshLiveStatus();
                        }
                        else
                        {
                            Owner._lblSearchStatus.Text = "该候选暂无有效时间轴歌词，请点选其他版本";
                            Owner._lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                        }
                    }
                    catch
                    {
                        // Any exception, network or otherwise, ends up with this generic retry
                        // message.
                        Owner._lblSearchStatus.Text = "下载或绑定候选歌词失败，请检查网络后重试";
                        Owner._lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    }
                }
                finally
                {
                    // Runs on success, false and failure alike, so the rows always become
                    // clickable again.
                    Owner._isApplyingCandidate = false;
                    Owner._candStack.IsEnabled = true;
                }
            }
        }

        private async void RunManualSearch()
        {
            // Does nothing until the search box and button exist, and ignores presses while a
            // search is already running.
            if (_txtManualSearch == null || _btnManualSearch == null) return;
            if (_isSearching) return;

            string searchText = (_txtManualSearch.Text ?? "").Trim();
            // An empty or whitespace-only box falls back to the host's active search seed. If that
            // is also empty, no search starts and no state changes.
            if (string.IsNullOrEmpty(searchText)) searchText = _host.GetActiveSearchSeed();
            if (string.IsNullOrEmpty(searchText)) return;

            _isSearching = true;
            // Each search takes a new sequence number; results and errors are applied only if
            // _searchSeq still equals it when the await returns.
            int requestSeq = ++_searchSeq;
            _btnManualSearch.IsEnabled = false;
            _btnManualSearch.Content = "检索中…";
            _lblSearchStatus.Text = "正在从酷狗 / 网易云检索「" + searchText + "」多版本候选…";
            _lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            try
            {
                try
                {
                    List<LyricCandidateInfo> candidates = await _host.SearchLyricCandidatesAsync(searchText);
                    // A superseded request returns here without clearing or filling the candidate
                    // list.
                    if (requestSeq != _searchSeq) return;
                    if (_candStack != null && _candCard != null)
                    {
                        // Old rows are removed before rebuilding. An empty or null result also
                        // hides the candidate card.
                        _candStack.Children.Clear();
                        if (candidates == null || candidates.Count == 0)
                        {
                            _candCard.Visibility = Visibility.Collapsed;
                            _lblSearchStatus.Text = "未找到匹配的候选歌词，请尝试简化关键词或仅输入歌名";
                            _lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                        }
                        else
                        {
                            foreach (LyricCandidateInfo candidate in candidates)
                            {
                                // A new handler per candidate gives each row its own candidate and
                                // label, so clicks never act on a neighbouring row's data.
                                var handler = new CandidateRowHandler { Owner = this, Candidate = candidate };
                                handler.row = new Border
                                {
                                    CornerRadius = new CornerRadius(7),
                                    Padding = new Thickness(10, 6, 10, 6),
                                    Margin = new Thickness(0, 1, 0, 1),
                                    Cursor = Cursors.Hand,
                                    Background = Brushes.Transparent
                                };

                                var grid = new Grid();
                                // Four columns: source badge, title taking the remaining width,
                                // duration, and the pick text.
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                                // Candidates whose Source is exactly "酷狗" get the accent badge
                                // colours; all others get the neutral pair.
                                bool isKugou = handler.Candidate.Source == "酷狗";
                                var badge = new Border
                                {
                                    CornerRadius = new CornerRadius(5),
                                    Padding = new Thickness(6, 2, 6, 2),
                                    Margin = new Thickness(0, 0, 8, 0),
                                    VerticalAlignment = VerticalAlignment.Center
                                };
                                badge.SetResourceReference(Border.BackgroundProperty, isKugou ? "AccentSoftBrush" : "Paper2Brush");
                                var badgeText = new TextBlock
                                {
                                    Text = handler.Candidate.Source + " · " + handler.Candidate.Badge,
                                    FontSize = 10.5,
                                    FontWeight = FontWeights.Medium
                                };
                                badgeText.SetResourceReference(TextBlock.ForegroundProperty, isKugou ? "AccentBrush" : "Ink2Brush");
                                badge.Child = badgeText;
                                grid.Children.Add(badge);

                                // The label is the title alone when Artist is null or empty,
                                // otherwise "Title - Artist". It is reused in the click handler's
                                // status messages.
                                handler.label = string.IsNullOrEmpty(handler.Candidate.Artist)
                                    ? handler.Candidate.Title
                                    : handler.Candidate.Title + " - " + handler.Candidate.Artist;
                                var titleText = new TextBlock
                                {
                                    Text = handler.label,
                                    FontSize = 12.5,
                                    FontWeight = FontWeights.Medium,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 8, 0)
                                };
                                titleText.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
                                Grid.SetColumn(titleText, 1);
                                grid.Children.Add(titleText);

                                int durationSec = handler.Candidate.DurationSec;
                                // Seconds become zero-padded minutes and seconds, e.g. 245 gives
                                // "04:05". Zero or negative durations show "--:--". Minutes are
                                // not capped, so 6000 gives "100:00".
                                string durationLabel = durationSec > 0
                                    ? string.Format("{0:D2}:{1:D2}", durationSec / 60, durationSec % 60)
                                    : "--:--";
                                var durationText = new TextBlock
                                {
                                    Text = durationLabel,
                                    FontFamily = new FontFamily("Consolas"),
                                    FontSize = 11.5,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 10, 0)
                                };
                                durationText.SetResourceReference(TextBlock.ForegroundProperty, "Ink3Brush");
                                Grid.SetColumn(durationText, 2);
                                grid.Children.Add(durationText);

                                var pickText = new TextBlock
                                {
                                    Text = "选用",
                                    FontSize = 11.5,
                                    FontWeight = FontWeights.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center
                                };
                                pickText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                                Grid.SetColumn(pickText, 3);
                                grid.Children.Add(pickText);

                                handler.row.Child = grid;
                                handler.row.MouseEnter += handler.OnRowEnter;
                                handler.row.MouseLeave += handler.OnRowLeave;
                                handler.row.MouseLeftButtonDown += handler.OnRowLeftButtonDown;
                                _candStack.Children.Add(handler.row);
                            }

                            _candCard.Visibility = Visibility.Visible;
                            _lblSearchStatus.Text = "找到 " + candidates.Count + " 个版本 · 点击任意一条即可立即预览并永久绑定当前歌曲";
                            _lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                        }
                    }
                }
                catch
                {
                    // A failed search reports an error only if no newer search has started.
                    if (requestSeq == _searchSeq)
                    {
                        _lblSearchStatus.Text = "检索候选失败，请检查网络连接后重试";
                        _lblSearchStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    }
                }
            }
            finally
            {
                // Only the current request resets the searching flag and button. A superseded one
                // leaves them to the search that advanced the counter.
                if (requestSeq == _searchSeq)
                {
                    _isSearching = false;
                    _btnManualSearch.Content = "检索候选";
                    // The button was disabled at the start and is not re-enabled directly here.
                    // UpdateManualSearchButtonState decides its enabled state.
                    UpdateManualSearchButtonState();
                }
            }
        }
    }
}
