/*
 * Partial class half that works out which song a known player is playing and keeps its lyrics and
 * play clock current. A one-second timer scans the visible top-level windows and parses the
 * player's window title into a song. When the song changes, the old lyrics are dropped, the page
 * is told, and a fetch starts; a late result is thrown away if the song changed in the meantime.
 * When UI sync is enabled, the player's mm:ss text is read on a worker thread and applied back on
 * the UI thread. The remaining public members let the settings window read status, shift the lyric
 * offset, and pick or bind lyrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Threading;

namespace SnowLyricsApp
{
    public partial class SnowLyricsWindow
    {
        private readonly LyricEngine _engine = new LyricEngine(Path.Combine(AppDir, "cache"));
        private readonly NowPlaying _playing = new NowPlaying();
        /// <summary>
        /// Caches process names by pid so the once-a-second window scan does not query every
        /// process again; a failed lookup is stored as "".
        /// </summary>
        private readonly Dictionary<uint, string> _processNames = new Dictionary<uint, string>();
        private DispatcherTimer _pollTimer;
        private IntPtr _playerHwnd;
        /// <summary>
        /// Stays true while a UI Automation scan is running, so the one-second poll cannot start a
        /// second scan on top of one that is still going.
        /// </summary>
        private bool _uiSyncBusy;
        private bool _fetching;
        private LyricDocument _lyrics;

        /// <summary>每次歌词变化加一，设置页据此重建歌词列表。</summary>
        public int LyricsVersion { get; private set; }
        /// <summary>
        /// Returns a fresh empty list when there are no lyrics, so callers never get null.
        /// </summary>
        public IList<LyricLine> LyricLines => _lyrics != null ? _lyrics.Lines : new List<LyricLine>();
        public int CurrentLyricIndex => _playing.CurrentIndex(LyricLines);

        /// <summary>
        /// Hides the window only while a known song is paused; with no song found, this never hides
        /// it.
        /// </summary>
        private bool PauseHidden => Config.AutoHideOnPause && _playing.HasSong && !_playing.Playing;

        private void InitNowPlaying()
        {
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pollTimer.Tick += (s, e) => PollPlayer();
            _pollTimer.Start();
        }

        /// <summary>每秒枚举顶层窗口，找到已知播放器并从标题识别歌曲。</summary>
        private void PollPlayer()
        {
            // The EnumWindows callback returns true to keep scanning and false to stop, so these
            // locals collect the result across calls.
            string title = null, artist = null;
            IntPtr found = IntPtr.Zero;
            Win32Helper.EnumWindows((h, l) =>
            {
                if (!Win32Helper.IsWindowVisible(h)) return true;
                var sb = new StringBuilder(256);
                if (Win32Helper.GetWindowText(h, sb, sb.Capacity) == 0) return true;
                uint pid;
                Win32Helper.GetWindowThreadProcessId(h, out pid);
                string proc = ProcessName(pid);
                if (Array.FindIndex(NowPlaying.PlayerProcesses, p => string.Equals(p, proc, StringComparison.OrdinalIgnoreCase)) < 0) return true;
                // The first window of a known player is kept even when its title cannot be parsed,
                // so UI sync still has a window to read; a parsed match later replaces it.
                if (found == IntPtr.Zero) found = h;
                string t, a;
                if (!NowPlaying.TryParseTitle(proc, sb.ToString(), out t, out a)) return true;
                title = t; artist = a; found = h;
                return false;
            }, IntPtr.Zero);
            _playerHwnd = found;

            // Update returning true is handled as a song change: the old lyrics are cleared and
            // shown as empty before the new fetch begins.
            if (_playing.Update(title, artist))
            {
                _lyrics = null;
                LyricsVersion++;
                SendLyrics();
                FetchLyrics(false);
            }
            // Sync runs only while playing and only after a player window has been found.
            if (Config.EnablePlayerUiSync && _playing.Playing && _playerHwnd != IntPtr.Zero) SyncFromPlayerUi(_playerHwnd);
            UpdateVisibility();
            SendClock();
        }

        private string ProcessName(uint pid)
        {
            string name;
            if (_processNames.TryGetValue(pid, out name)) return name;
            try { name = Process.GetProcessById((int)pid).ProcessName; } catch { name = ""; }
            _processNames[pid] = name;
            return name;
        }

        /// <summary>用 UI Automation 读取播放器界面上的 mm:ss 进度，在后台线程进行。</summary>
        private void SyncFromPlayerUi(IntPtr hwnd)
        {
            if (_uiSyncBusy) return;
            _uiSyncBusy = true;
            // The title is captured now so a result that comes back after the song has changed is
            // ignored.
            string song = _playing.Title;
            Task.Run(() =>
            {
                double? sec = null;
                try
                {
                    var texts = AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
                    foreach (AutomationElement el in texts)
                    {
                        // The first Text element whose name parses as progress wins; a caught
                        // failure leaves sec null and nothing is synced.
                        sec = NowPlaying.ParseProgressText(el.Current.Name);
                        if (sec.HasValue) break;
                    }
                }
                catch { }
                return sec;
            }).ContinueWith(t =>
            {
                // The continuation runs on the UI context, so clearing the busy flag and changing
                // _playing both happen on the dispatcher thread.
                _uiSyncBusy = false;
                if (t.Result.HasValue && song == _playing.Title)
                    _playing.SyncFromPlayer(t.Result.Value);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// 为当前歌曲取歌词（skipCache 为 true 时绕过缓存重新下载）。取回时歌曲已经换了就丢弃；
        /// 没取到时保留已有歌词。
        /// </summary>
        public async void FetchLyrics(bool skipCache)
        {
            if (!_playing.HasSong) return;
            // Title and artist are captured before the await so the result can be checked against
            // the song that is current when it arrives.
            string title = _playing.Title, artist = _playing.Artist;
            _fetching = true;
            LyricDocument doc = null;
            // With no preferred source set, "Kugou" is used; a failed fetch leaves doc null and
            // the current lyrics stay.
            try { doc = await _engine.FetchAsync(title, artist, Config.PreferredSource ?? "Kugou", skipCache); }
            catch { }
            // If the song changed during the fetch, the stale result is dropped and the newer
            // fetch's state is left alone.
            if (title != _playing.Title || artist != _playing.Artist) return;
            _fetching = false;
            if (doc != null) SetLyrics(doc);
        }

        private void SetLyrics(LyricDocument doc)
        {
            _lyrics = doc;
            // Raising the version tells the settings page to rebuild its lyric list.
            LyricsVersion++;
            SendLyrics();
        }

        public bool HasActiveSong() => _playing.HasSong;

        public string GetActiveSearchSeed() => _playing.HasSong ? (_playing.Title + " " + _playing.Artist).Trim() : "";

        public string GetNowPlayingDisplay()
        {
            if (!_playing.HasSong) return "未检测到播放器";
            string s = string.IsNullOrEmpty(_playing.Artist) ? _playing.Title : _playing.Title + " - " + _playing.Artist;
            return _playing.Playing ? s : s + "（暂停）";
        }

        public string GetLyricSourceBadge()
        {
            if (!_playing.HasSong && _lyrics == null) return "待机中";
            // Any Source value not listed below, null included, shows the local LRC badge.
            if (_lyrics == null) return _fetching ? "检索中" : "暂无歌词";
            switch (_lyrics.Source)
            {
                case "Kugou": return "酷狗 KRC";
                case "NetEase": return "网易云";
                case "LRCLIB": return "LRCLIB";
                default: return "本地 LRC";
            }
        }

        public string GetCurrentTimeDisplay() => _playing.TimeDisplay();

        public double GetTimeOffset() => _playing.Offset;

        public string GetSyncModeDisplay()
        {
            if (!Config.EnablePlayerUiSync) return "本地计时";
            return _playing.UiSynced ? "播放器界面同步" : "等待界面进度";
        }

        /// <summary>歌词时间偏移 ±0.5 秒（快捷键与歌词页按钮）。</summary>
        public void AdjustTimeOffset(double delta)
        {
            _playing.StepOffset(delta);
            // The format puts a sign on non-zero values: 1.5 shows "+1.5", -0.5 shows "-0.5", and
            // zero shows "0.0".
            ShowNotice(string.Format("歌词偏移 {0:+0.0;-0.0;0.0} 秒", _playing.Offset));
            SendClock();
        }

        /// <summary>
        /// Passes the negative of the current offset as the step, so an offset of 1.5 is stepped by
        /// -1.5.
        /// </summary>
        public void ResetTimeOffset() => AdjustTimeOffset(-_playing.Offset);

        public void SyncToLyricLine(int index)
        {
            _playing.SyncToLine(LyricLines, index);
            SendClock();
        }

        public Task<List<LyricCandidateInfo>> SearchLyricCandidatesAsync(string keyword) => _engine.SearchCandidatesAsync(keyword);

        /// <summary>下载候选，设为当前歌词并写入当前歌曲的缓存；没有时间轴歌词时返回 false。</summary>
        public async Task<bool> ApplyLyricCandidateAsync(LyricCandidateInfo candidate)
        {
            // With an active song, the candidate is filed under that song's title and artist;
            // otherwise it uses the candidate's own.
            string title = _playing.HasSong ? _playing.Title : candidate.Title;
            string artist = _playing.HasSong ? _playing.Artist : candidate.Artist;
            LyricDocument doc = await _engine.ApplyCandidateAsync(candidate, title, artist);
            if (doc == null) return false;
            SetLyrics(doc);
            return true;
        }

        private void BindDroppedLyrics(string path)
        {
            // With no song detected, the file name without its extension becomes the title and the
            // artist is empty.
            string title = _playing.HasSong ? _playing.Title : Path.GetFileNameWithoutExtension(path);
            string artist = _playing.HasSong ? _playing.Artist : "";
            try
            {
                LyricDocument doc = _engine.BindLrcFile(path, title, artist);
                if (doc == null) { ShowNotice("该文件没有时间轴歌词"); return; }
                SetLyrics(doc);
                ShowNotice("已绑定本地歌词：" + Path.GetFileName(path));
            }
            catch (Exception ex) { ShowNotice("读取歌词失败：" + ex.Message); }
        }
    }
}
