/*
 * Runs LyricEngine against a stub lyric server that LyricServerFixture starts once for the test
 * class. The fixture finds a free loopback port and publishes it in SNOWLYRICS_LYRICS_HOST before
 * any test builds an engine. Every test builds its own engine through NewEngine, which gives it a
 * fresh cache directory, so cached lyrics never carry over between tests. The tests cover
 * searching candidates, applying a candidate, automatic fetching with its cache and
 * preferred-source rules, LRC parsing, binding dropped files and carrying on when one provider
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SnowLyricsApp;
using Xunit;

namespace SnowLyrics.Tests
{
    /// <summary>在空闲的回环端口上启动 stubs/LyricServer，并让三个歌词源指向它。</summary>
    public sealed class LyricServerFixture : IDisposable
    {
        /// <summary>
        /// Kept for the fixture's whole lifetime so the stub keeps answering until Dispose.
        /// </summary>
        private readonly LyricServer.Server _server;

        public LyricServerFixture()
        {
            // Port 0 lets the operating system choose a free port. The probe is stopped straight
            // away so that the stub server can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = LyricServer.Server.Start(port);
            // The variable is process-wide and is set in the fixture constructor, which xUnit runs
            // before it constructs the test class.
            Environment.SetEnvironmentVariable("SNOWLYRICS_LYRICS_HOST", "http://127.0.0.1:" + port);
        }

        /// <summary>
        /// xUnit calls this once, after every test in the class has finished.
        /// </summary>
        public void Dispose() => _server.Dispose();
    }

    public class LyricEngineTests : IClassFixture<LyricServerFixture>
    {
        /// <summary>
        /// Nothing is kept from the fixture. Only its side effects matter: the running server and
        /// the environment variable.
        /// </summary>
        public LyricEngineTests(LyricServerFixture server) { }

        /// <summary>
        /// TestDirs.NewTemp returns a new GUID-named directory on every call, so each engine starts
        /// with an empty cache.
        /// </summary>
        private static LyricEngine NewEngine() => new LyricEngine(Path.Combine(TestDirs.NewTemp(), "cache"));

        [Fact]
        public async Task SearchFindsKugouAndNetEaseCandidates()
        {
            // The query joins the title and the artist. The stub returns exactly one candidate per
            // source, and Single fails if either source returns none or more than one.
            var found = await NewEngine().SearchCandidatesAsync("雪夜 林晚");
            var kugou = found.Single(c => c.Source == "酷狗");
            var netease = found.Single(c => c.Source == "网易云");
            Assert.Equal(("雪夜", "林晚", "逐字 KRC", 185), (kugou.Title, kugou.Artist, kugou.Badge, kugou.DurationSec));
            Assert.Equal(("雪夜", "林晚", "LRC", 185), (netease.Title, netease.Artist, netease.Badge, netease.DurationSec));
            // A query that matches nothing gives an empty list rather than null.
            Assert.Empty(await NewEngine().SearchCandidatesAsync("没有这首歌"));
        }

        [Fact]
        public async Task KugouCandidateGivesWordTimingsAndTranslationAndIsBound()
        {
            var engine = NewEngine();
            var cand = (await engine.SearchCandidatesAsync("雪夜")).Single(c => c.Source == "酷狗");
            var doc = await engine.ApplyCandidateAsync(cand, "正在播放", "某歌手");
            Assert.Equal("Kugou", doc.Source);
            var first = doc.Lines[0];
            Assert.Equal(("窗外的雪落下来", 1.0, "Snow is falling past the window"), (first.Text, first.Start, first.Translation));
            // The first line has seven characters and seven word timings, and the first word
            // starts exactly when the line starts.
            Assert.Equal(7, first.Words.Count);
            Assert.Equal(first.Start, first.Words[0].Start);
            Assert.True(first.Words[1].Start > first.Words[0].Start);
            // These are the line start times in seconds, in document order.
            Assert.Equal(new[] { 1.0, 5.5, 10, 15.2, 24, 30 }, doc.Lines.Select(l => l.Start).ToArray());
            Assert.Equal("我在等你回家", engine.Cache.Load("正在播放", "某歌手").Lines[2].Text);
        }

        [Fact]
        public async Task NetEaseCandidateGivesTranslationAndRomaji()
        {
            var engine = NewEngine();
            // Single checks that, across all sources, only NetEase returns this title.
            var cand = (await engine.SearchCandidatesAsync("はるかぜ")).Single();
            Assert.Equal("网易云", cand.Source);
            var doc = await engine.ApplyCandidateAsync(cand, "はるかぜ", "Aoi");
            Assert.Equal(("そらがひかる", "天空闪耀", "sora ga hikaru"), (doc.Lines[1].Text, doc.Lines[1].Translation, doc.Lines[1].Romaji));
        }

        [Fact]
        public async Task CandidateWithoutTimedLyricsIsRefusedAndNotCached()
        {
            var engine = NewEngine();
            var cand = (await engine.SearchCandidatesAsync("无时间轴")).Single();
            // Lyrics without timestamps are refused with null, and the first value of the cache
            // stats stays 0.
            Assert.Null(await engine.ApplyCandidateAsync(cand, "无时间轴", "林晚"));
            Assert.Equal(0, engine.Cache.Stats().Item1);
        }

        [Fact]
        public async Task AutomaticFetchTakesCacheFirst()
        {
            var engine = NewEngine();
            // The cache is seeded with a one-line Local document. With false as the last argument
            // the fetch returns the cached copy; with true it downloads from Kugou and overwrites
            // the cache entry.
            engine.Cache.Save(new LyricDocument { Source = "Local", Lines = { new LyricLine { Start = 2, Text = "缓存里的歌词" } } }, "雪夜", "林晚");
            var doc = await engine.FetchAsync("雪夜", "林晚", "Kugou", false);
            Assert.Equal("缓存里的歌词", doc.Lines.Single().Text);
            var fresh = await engine.FetchAsync("雪夜", "林晚", "Kugou", true);
            Assert.Equal("Kugou", fresh.Source);
            Assert.Equal("Kugou", engine.Cache.Load("雪夜", "林晚").Source);
        }

        [Theory]
        [InlineData("雪夜", "林晚", "NetEase", "NetEase")]
        [InlineData("雪夜", "林晚", "LRCLIB", "LRCLIB")]
        [InlineData("はるかぜ", "Aoi", "Folia", "NetEase")]
        [InlineData("Paper Boats", "June", "Folia", "LRCLIB")]
        [InlineData("Paper Boats", "June", "Kugou", null)]
        [InlineData("无时间轴", "林晚", "Folia", null)]
        public async Task AutomaticFetchFollowsPreferredSource(string title, string artist, string preferred, string expectedSource)
        {
            // The data shows that Folia may resolve to NetEase or LRCLIB, but a named source such
            // as Kugou does not fall back to others. "Paper Boats" gives null there even though
            // LRCLIB has it. The ?. handles a null document.
            var doc = await NewEngine().FetchAsync(title, artist, preferred, false);
            Assert.Equal(expectedSource, doc?.Source);
        }

        [Fact]
        public void LrcParsingHandlesSeveralTagsOffsetOrderAndBlankLines()
        {
            // Trace: the offset of 500 ms is subtracted from every tag, so 1.00→0.5, 5.00→4.5,
            // 12.50→12.0 and 20.00→19.5. A line with two tags becomes two lines, and the result is
            // sorted by time. Header tags, blank lines, the untimed "纯文字" and the empty-text
            // [00:25.00] give no line.
            string lrc = "[ti:t]\n[offset:500]\n\n[00:20.00]第三\n[00:05.00][00:12.50]重复\r\n\n[00:01.00]第一\n[00:25.00]\n纯文字";
            var lines = LyricParser.ParseLrc(lrc);
            Assert.Equal(new[] { "第一", "重复", "重复", "第三" }, lines.Select(l => l.Text).ToArray());
            Assert.Equal(new[] { 0.5, 4.5, 12.0, 19.5 }, lines.Select(l => l.Start).ToArray());
            // The last line runs from 19.5 to 24.5, the shifted [00:25.00], so a tag with no text
            // still ends the line before it.
            Assert.Equal(5.0, lines[3].Duration, 6);
        }

        [Fact]
        public void DroppedLrcIsBoundToTheSongAndReadBackFromCache()
        {
            var engine = NewEngine();
            string file = Path.Combine(TestDirs.NewTemp(), "song.lrc");
            // BindLrcFile parses the file, returns it with Source "Local" and caches it under the
            // given song.
            File.WriteAllText(file, "[00:01.00]拖进来的歌词\n[00:04.00]第二句");
            Assert.Equal("Local", engine.BindLrcFile(file, "夜曲", "某人").Source);
            Assert.Equal("拖进来的歌词", engine.Cache.Load("夜曲", "某人").Lines[0].Text);
            // A file without any timestamp gives null.
            File.WriteAllText(file, "没有时间");
            Assert.Null(engine.BindLrcFile(file, "别的歌", "某人"));
        }

        /// <summary>
        /// Both methods throw while they are being called instead of returning a faulted task. The
        /// engine therefore has to cope with exceptions thrown at call time.
        /// </summary>
        private sealed class FailingProvider : ILyricProvider
        {
            public string Name => "Down";
            public Task<List<LyricCandidateInfo>> SearchAsync(string keyword) => throw new System.Net.WebException("down");
            public Task<LyricDocument> DownloadAsync(LyricCandidateInfo candidate) => throw new System.Net.WebException("down");
        }

        [Fact]
        public async Task AFailingSourceDoesNotStopTheOthers()
        {
            var engine = NewEngine();
            // Kugou is a settable provider, so the failing one replaces it for this engine only.
            engine.Kugou = new FailingProvider();
            Assert.Equal(new[] { "网易云" }, (await engine.SearchCandidatesAsync("雪夜")).Select(c => c.Source).ToArray());
            Assert.Equal("NetEase", (await engine.FetchAsync("雪夜", "林晚", "Folia", false)).Source);
            // Because Kugou is named and the last argument is true, the fetch neither uses the
            // cache nor falls back to NetEase.
            Assert.Null(await engine.FetchAsync("雪夜", "林晚", "Kugou", true));
        }

        [Fact]
        public void KrcWithoutItsHeaderIsRejected()
        {
            // The Base64 payload lacks the KRC header, so decoding stops with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => LyricParser.DecodeKrc(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("lrc1xxxxxx"))));
        }
    }
}
