/*
 * Tracks which song is playing and derives lyric time from a monotonic clock. Callers poll Update
 * with the title from TryParseTitle, or null when paused; Update resets the clock for a new song
 * and otherwise starts or stops it. Seek, SyncFromPlayer, SyncToLine and StepOffset correct the
 * clock. Elapsed time is the value saved at the last mark plus, while playing, the clock time
 * since then, and Position adds the user offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SnowLyricsApp
{
    /// <summary>
    /// 当前歌曲与歌词时钟：从播放器窗口标题识别歌曲，歌曲开始后经过的时间加上偏移即歌词时间。
    /// 播放器标题不显示歌曲时视为暂停，时钟停住。
    /// </summary>
    public class NowPlaying
    {
        /// <summary>已知播放器的进程名（不含 .exe）。</summary>
        public static readonly string[] PlayerProcesses = { "cloudmusic", "KuGou", "QQMusic", "Spotify" };

        /// <summary>
        /// Any monotonic seconds source can be passed in; the parameterless constructor uses the
        /// shared Stopwatch below.
        /// </summary>
        private readonly Func<double> _now;
        /// <summary>
        /// Together with _markTime this is the clock state: song time saved at the last mark, and
        /// the clock reading at that mark.
        /// </summary>
        private double _elapsedAtMark;
        private double _markTime;

        public string Title { get; private set; } = "";
        public string Artist { get; private set; } = "";
        public bool HasSong => Title.Length > 0;
        public bool Playing { get; private set; }
        public double Offset { get; private set; }
        /// <summary>为 true 时时钟按播放器界面上的进度对齐过。</summary>
        public bool UiSynced { get; private set; }

        public NowPlaying() : this(StopwatchSeconds) { }
        public NowPlaying(Func<double> now) { _now = now; }

        private static readonly Stopwatch Watch = Stopwatch.StartNew();
        private static double StopwatchSeconds() => Watch.Elapsed.TotalSeconds;

        /// <summary>
        /// 解析播放器窗口标题。网易云、QQ 音乐为「歌名 - 歌手」，酷狗、Spotify 为「歌手 - 歌名」；
        /// 只有播放器名（暂停或空闲）时返回 false。
        /// </summary>
        public static bool TryParseTitle(string process, string windowTitle, out string title, out string artist)
        {
            title = artist = "";
            string t = (windowTitle ?? "").Trim();
            // For this process only, a trailing player-name suffix is removed first so that the
            // remaining text holds the song separator.
            if (string.Equals(process, "KuGou", StringComparison.OrdinalIgnoreCase)) t = Regex.Replace(t, @"\s*-\s*酷狗音乐$", "");
            int sep = t.IndexOf(" - ", StringComparison.Ordinal);
            // The first " - " splits the text, and a separator at the very start or with nothing
            // after it means no song. "Song - Singer" from a title-first player gives title Song
            // and artist Singer.
            if (sep <= 0 || sep + 3 >= t.Length) return false;
            string a = t.Substring(0, sep).Trim(), b = t.Substring(sep + 3).Trim();
            bool artistFirst = string.Equals(process, "KuGou", StringComparison.OrdinalIgnoreCase) || string.Equals(process, "Spotify", StringComparison.OrdinalIgnoreCase);
            title = artistFirst ? b : a;
            artist = artistFirst ? a : b;
            return true;
        }

        public double Position => Elapsed() + Offset;

        private double Elapsed() => _elapsedAtMark + (Playing ? _now() - _markTime : 0);

        /// <summary>每次轮询调用；返回 true 表示换了新歌（时钟与偏移归零）。title 为 null 表示暂停。</summary>
        public bool Update(string title, string artist)
        {
            // Pausing keeps title and artist, so resuming the same song continues the clock from
            // where it stopped.
            if (title == null) { SetPlaying(false); return false; }
            if (title == Title && artist == Artist) { SetPlaying(true); return false; }
            Title = title;
            Artist = artist ?? "";
            Offset = 0;
            UiSynced = false;
            _elapsedAtMark = 0;
            // For a new song the clock starts at zero from now, and the previous offset and UI
            // sync flag are discarded.
            _markTime = _now();
            Playing = true;
            return true;
        }

        private void SetPlaying(bool playing)
        {
            // Repeating the current state does nothing, so repeated polls do not move the mark.
            if (playing == Playing) return;
            // Elapsed is saved before Playing flips, so time spent playing is kept and time spent
            // paused is not counted.
            _elapsedAtMark = Elapsed();
            _markTime = _now();
            Playing = playing;
        }

        /// <summary>把歌曲时间（不含偏移）设为 seconds。</summary>
        public void Seek(double seconds)
        {
            // Works while playing or paused; when paused, the clock holds this value until play
            // resumes.
            _elapsedAtMark = seconds;
            _markTime = _now();
        }

        /// <summary>按播放器界面上的进度对齐时钟：读到进度即算已同步，与时钟相差超过 1.2 秒才改时钟。</summary>
        public void SyncFromPlayer(double seconds)
        {
            // Progress text has whole-second resolution, hence the tolerance. With a clock at
            // 62.7, a reading of 62 leaves it alone, while a reading of 64 seeks to 64.
            if (Math.Abs(seconds - Elapsed()) > 1.2) Seek(seconds);
            UiSynced = true;
        }

        /// <summary>
        /// Rounding to one decimal stops repeated 0.1 steps from gathering floating-point error, so
        /// three steps give exactly 0.3.
        /// </summary>
        public void StepOffset(double delta) { Offset = Math.Round(Offset + delta, 1); }

        /// <summary>跳到第 i 句：该句开始时间成为当前歌词时间。</summary>
        public void SyncToLine(IList<LyricLine> lines, int i)
        {
            if (lines == null || i < 0 || i >= lines.Count) return;
            // Offset is subtracted because Position adds it back, and the extra 0.01 s puts
            // Position just past the line start so CurrentIndex lands on line i.
            Seek(lines[i].Start - Offset + 0.01);
        }

        /// <summary>最后一句已开始的行号，第一句之前为 -1。</summary>
        public int CurrentIndex(IList<LyricLine> lines)
        {
            if (lines == null) return -1;
            double pos = Position;
            int idx = -1;
            // Relies on lines sorted by Start and stops at the first line that has not begun.
            for (int i = 0; i < lines.Count && lines[i].Start <= pos; i++) idx = i;
            return idx;
        }

        public string TimeDisplay() => FormatTime(Position);

        /// <summary>秒数显示为 mm:ss.f：先取到十分之一秒再拆分钟和秒，59.96 秒显示为 01:00.0。</summary>
        public static string FormatTime(double seconds)
        {
            double p = Math.Round(Math.Max(0, seconds), 1);
            // Example: 59.96 rounds to 60.0, giving 1 minute and 00.0 seconds; minutes of 100 or
            // more still print in full.
            return string.Format("{0:00}:{1:00.0}", (int)(p / 60), p % 60);
        }

        /// <summary>播放器界面上的 "mm:ss" 进度文字转为秒，不是进度文字时返回 null。</summary>
        public static double? ParseProgressText(string text)
        {
            // Accepts one to three minute digits and exactly two second digits, alone or followed
            // by '/', so "3:05 / 4:10" gives 185.
            Match m = Regex.Match(text ?? "", @"^\s*(\d{1,3}):(\d{2})\s*(?:/|$)");
            if (!m.Success) return null;
            return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
        }
    }
}
