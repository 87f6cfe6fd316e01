/*
 * Tests NowPlaying: it parses player window titles per process, runs a playback clock that reads
 * time from an injected function, applies offset steps, syncs to player progress, picks the
 * current line and reads progress text. Tests move time by assigning _now, which the clock reads
 * through its lambda. Update returns true only when the song changes, and Update(null, null)
 * pauses the clock.
 */
using System.Collections.Generic;
using SnowLyricsApp;
using Xunit;

namespace SnowLyrics.Tests
{
    public class NowPlayingTests
    {
        /// <summary>
        /// The order depends on the player. cloudmusic uses "title - artist"; KuGou uses "artist -
        /// title" with an optional player suffix. For Spotify the first part is the artist and
        /// everything after it is the title.
        /// </summary>
        [Theory]
        [InlineData("cloudmusic", "雪夜 - 林晚", "雪夜", "林晚")]
        [InlineData("KuGou", "林晚 - 雪夜 - 酷狗音乐", "雪夜", "林晚")]
        [InlineData("KuGou", "林晚 - 雪夜", "雪夜", "林晚")]
        [InlineData("QQMusic", "Paper Boats - June", "Paper Boats", "June")]
        [InlineData("Spotify", "June - Paper Boats - Live", "Paper Boats - Live", "June")]
        public void KnownPlayerTitlesGiveTitleAndArtist(string process, string window, string title, string artist)
        {
            Assert.True(NowPlaying.TryParseTitle(process, window, out string t, out string a));
            Assert.Equal((title, artist), (t, a));
        }

        /// <summary>
        /// Titles that hold only the player's name, or nothing at all, give false.
        /// </summary>
        [Theory]
        [InlineData("cloudmusic", "网易云音乐")]
        [InlineData("KuGou", "酷狗音乐")]
        [InlineData("QQMusic", "QQ音乐")]
        [InlineData("Spotify", "Spotify Premium")]
        [InlineData("Spotify", "")]
        public void TitleWithoutSongGivesNone(string process, string window)
        {
            Assert.False(NowPlaying.TryParseTitle(process, window, out _, out _));
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so _now starts at 0 every time.
        /// </summary>
        private double _now;
        private NowPlaying NewClock() => new NowPlaying(() => _now);

        /// <summary>
        /// The lines start at 2, 5 and 9 seconds.
        /// </summary>
        private static readonly List<LyricLine> Lines = new List<LyricLine>
        {
            new LyricLine { Start = 2, Text = "一" }, new LyricLine { Start = 5, Text = "二" }, new LyricLine { Start = 9, Text = "三" }
        };

        [Fact]
        public void PlayerReadingMarksSyncedAndNewSongResetsClockOffsetAndSync()
        {
            var np = NewClock();
            Assert.True(np.Update("雪夜", "林晚"));
            _now = 30;
            np.StepOffset(0.5);
            Assert.Equal(30.5, np.Position, 6);
            // A reading of 31 leaves the position at 30.5 and still marks the clock synced. A
            // reading of 40 moves it to 40.5, so the offset is added on top of the player's time.
            np.SyncFromPlayer(31);
            Assert.True(np.UiSynced);
            Assert.Equal(30.5, np.Position, 6);
            np.SyncFromPlayer(40);
            Assert.Equal(40.5, np.Position, 6);
            // Reporting the same song again returns false and resets nothing. Only a new song
            // clears the position, the offset and the sync flag.
            Assert.False(np.Update("雪夜", "林晚"));
            Assert.True(np.Update("夜曲", "某人"));
            Assert.Equal((0.0, 0.0, false), (np.Position, np.Offset, np.UiSynced));
        }

        [Fact]
        public void OffsetStepsMoveTheTimeByHalfASecond()
        {
            var np = NewClock();
            np.Update("雪夜", "林晚");
            _now = 10;
            // 10 − 0.5 − 0.5 = 9.0, then +0.5 gives 9.5, which is shown as mm:ss.f.
            np.StepOffset(-0.5);
            np.StepOffset(-0.5);
            Assert.Equal(9.0, np.Position, 6);
            np.StepOffset(0.5);
            Assert.Equal(9.5, np.Position, 6);
            Assert.Equal("00:09.5", np.TimeDisplay());
            // 60.47 − 0.5 = 59.97, which rounds to 60.0, and the carry shows as "01:00.0".
            _now = 60.47;
            Assert.Equal("01:00.0", np.TimeDisplay());
        }

        [Fact]
        public void CurrentIndexRunsFromMinusOneToTheLastLineAndSyncJumpsToALine()
        {
            var np = NewClock();
            np.Update("雪夜", "林晚");
            _now = 1;
            Assert.Equal(-1, np.CurrentIndex(Lines));
            _now = 6;
            Assert.Equal(1, np.CurrentIndex(Lines));
            _now = 500;
            Assert.Equal(2, np.CurrentIndex(Lines));
            np.StepOffset(0.5);
            np.SyncToLine(Lines, 0);
            Assert.Equal(0, np.CurrentIndex(Lines));
            _now = 503.5;
            Assert.Equal(1, np.CurrentIndex(Lines));
        }

        [Fact]
        public void PausedClockDoesNotAdvance()
        {
            var np = NewClock();
            np.Update("雪夜", "林晚");
            _now = 4;
            // Pausing freezes the position at 4 s while _now jumps to 60. Resuming the same song
            // returns false and continues from 4, so _now = 61 gives 5.
            np.Update(null, null);
            Assert.False(np.Playing);
            _now = 60;
            Assert.Equal(4.0, np.Position, 6);
            Assert.False(np.Update("雪夜", "林晚"));
            _now = 61;
            Assert.Equal(5.0, np.Position, 6);
        }

        /// <summary>
        /// "mm:ss" becomes seconds (01:23 = 83). With "12:05 / 15:00" the first time is read (725).
        /// Text with no time, or single-digit parts such as "1:2", gives null.
        /// </summary>
        [Theory]
        [InlineData("01:23", 83.0)]
        [InlineData("12:05 / 15:00", 725.0)]
        [InlineData("雪夜", null)]
        [InlineData("1:2", null)]
        public void PlayerProgressTextIsReadAsSeconds(string text, double? expected)
        {
            Assert.Equal(expected, NowPlaying.ParseProgressText(text));
        }
    }
}
