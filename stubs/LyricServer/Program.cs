// Stand-in for the Kugou, NetEase and LRCLIB lyric servers, which can't be reached here.
// A small HttpListener program that serves the same paths the SnowLyrics providers call,
// answering from the .lrc files in songs/ (embedded): real keyword search, and KRC answers
// built from the LRC lines (word timings, translation, zlib, XOR key, "krc1", base64).
// Start: mono LyricServer.exe 5077, then set SNOWLYRICS_LYRICS_HOST=http://127.0.0.1:5077
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LyricServer
{
    /// <summary>一首歌：songs/*.lrc 的标签与时间行。同一时间的第二行是翻译，第三行是罗马音。</summary>
    public sealed class Song
    {
        public int Id;
        public string Title, Artist, Text;
        public int DurationSec;
        public string[] Sources;
        public List<double> Times = new List<double>();
        public List<string> Lines = new List<string>(), Trans = new List<string>(), Romaji = new List<string>();

        public bool Timed => Times.Count > 0;

        public static Song Parse(int id, string text)
        {
            var s = new Song { Id = id, Text = text, Title = Tag(text, "ti"), Artist = Tag(text, "ar") };
            string len = Tag(text, "length");
            if (len.Contains(":")) s.DurationSec = int.Parse(len.Split(':')[0]) * 60 + int.Parse(len.Split(':')[1]);
            string src = Tag(text, "sources");
            s.Sources = src.Length > 0 ? src.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray() : new[] { "kugou", "netease", "lrclib" };
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                MatchCollection tags = Regex.Matches(raw, @"\[(\d+):(\d+\.\d+)\]");
                if (tags.Count == 0) continue;
                string line = Regex.Replace(raw, @"\[\d+:\d+\.\d+\]", "").Trim();
                foreach (Match m in tags)
                {
                    double t = int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    int i = s.Times.IndexOf(t);
                    if (i < 0) { s.Times.Add(t); s.Lines.Add(line); s.Trans.Add(""); s.Romaji.Add(""); }
                    else if (s.Trans[i] == "") s.Trans[i] = line;
                    else s.Romaji[i] = line;
                }
            }
            List<int> order = Enumerable.Range(0, s.Times.Count).OrderBy(i => s.Times[i]).ToList();
            s.Times = order.Select(i => s.Times[i]).ToList();
            s.Lines = order.Select(i => s.Lines[i]).ToList();
            s.Trans = order.Select(i => s.Trans[i]).ToList();
            s.Romaji = order.Select(i => s.Romaji[i]).ToList();
            return s;
        }

        private static string Tag(string text, string name)
        {
            Match m = Regex.Match(text, @"^\[" + name + @":(.*)\]\s*$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        public bool Matches(string keyword, string source)
        {
            if (!Sources.Contains(source)) return false;
            string hay = (Title + " " + Artist).ToLowerInvariant();
            string[] words = (keyword ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 0 && words.All(hay.Contains);
        }

        private static string Stamp(double t) => string.Format(CultureInfo.InvariantCulture, "[{0:00}:{1:00.00}]", (int)(t / 60), t % 60);

        /// <summary>LRC 文本：原文、翻译或罗马音中的一列；没有时间行的歌原样返回正文。</summary>
        public string Lrc(List<string> column)
        {
            if (!Timed) return column == Lines ? Regex.Replace(Text, @"^\[[a-z]+:.*\]\s*$\n?", "", RegexOptions.Multiline) : "";
            if (column.All(x => x == "")) return "";
            return string.Join("\n", Times.Select((t, i) => Stamp(t) + column[i]));
        }

        /// <summary>KRC 文本：每句均分为逐字时间，翻译放进 [language:]。</summary>
        public string Krc()
        {
            var sb = new StringBuilder();
            sb.Append("[ti:").Append(Title).Append("]\n[ar:").Append(Artist).Append("]\n");
            if (Trans.Any(x => x != ""))
            {
                var lang = new Dictionary<string, object>
                {
                    { "content", new object[] { new Dictionary<string, object> { { "language", 0 }, { "type", 1 }, { "lyricContent", Trans.Select(x => new[] { x }).ToArray() } } } },
                    { "version", 1 }
                };
                sb.Append("[language:").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(lang)))).Append("]\n");
            }
            for (int i = 0; i < Times.Count; i++)
            {
                int start = (int)Math.Round(Times[i] * 1000);
                int dur = (int)Math.Round(((i + 1 < Times.Count ? Times[i + 1] : Times[i] + 4) - Times[i]) * 1000);
                List<string> words = Regex.Matches(Lines[i], @"[A-Za-z']+\s*|\S\s*").Cast<Match>().Select(m => m.Value).ToList();
                sb.Append('[').Append(start).Append(',').Append(dur).Append(']');
                for (int w = 0; w < words.Count; w++)
                    sb.Append('<').Append(dur * w / words.Count).Append(',').Append(dur / words.Count).Append(",0>").Append(words[w]);
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }

    public sealed class Server : IDisposable
    {
        private static readonly byte[] KrcKey = { 0x40, 0x47, 0x61, 0x77, 0x5e, 0x32, 0x74, 0x47, 0x51, 0x36, 0x31, 0x2d, 0xce, 0xd2, 0x6e, 0x69 };
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Song> _songs = new List<Song>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>在 127.0.0.1:port 上开始服务，songs/ 中的歌曲随程序内嵌。</summary>
        public static Server Start(int port)
        {
            var server = new Server();
            var asm = typeof(Server).Assembly;
            foreach (string name in asm.GetManifestResourceNames().Where(n => n.StartsWith("songs.")).OrderBy(n => n))
                using (var reader = new StreamReader(asm.GetManifestResourceStream(name), Encoding.UTF8))
                    server._songs.Add(Song.Parse(server._songs.Count + 1, reader.ReadToEnd()));
            server._listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server._listener.Start();
            new Thread(server.Loop) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose() { try { _listener.Close(); } catch { } }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                try { Reply(ctx, Handle(ctx.Request.Url.AbsolutePath, ctx.Request.QueryString)); }
                catch (Exception ex) { ctx.Response.StatusCode = 500; Reply(ctx, new Dictionary<string, object> { { "error", ex.Message } }); }
            }
        }

        private void Reply(HttpListenerContext ctx, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private Song ById(string id) => _songs.FirstOrDefault(s => s.Id.ToString() == id);

        private object Handle(string path, System.Collections.Specialized.NameValueCollection q)
        {
            switch (path)
            {
                case "/search": // krcs.kugou.com
                    return new Dictionary<string, object>
                    {
                        { "status", 200 },
                        { "candidates", _songs.Where(s => s.Matches(q["keyword"], "kugou")).Select(s => new Dictionary<string, object>
                            { { "id", s.Id.ToString() }, { "accesskey", "key" + s.Id }, { "song", s.Title }, { "singer", s.Artist }, { "duration", s.DurationSec * 1000 } }).ToArray() }
                    };
                case "/download": // lyrics.kugou.com
                {
                    Song s = ById(q["id"]);
                    if (s == null || q["accesskey"] != "key" + s.Id || !s.Sources.Contains("kugou")) return new Dictionary<string, object> { { "status", 404 }, { "content", "" } };
                    return new Dictionary<string, object> { { "status", 200 }, { "fmt", "krc" }, { "content", EncodeKrc(s.Krc()) } };
                }
                case "/api/search/get/web": // music.163.com
                    return new Dictionary<string, object>
                    {
                        { "code", 200 },
                        { "result", new Dictionary<string, object> { { "songs", _songs.Where(s => s.Matches(q["s"], "netease")).Select(s => new Dictionary<string, object>
                            { { "id", s.Id }, { "name", s.Title }, { "artists", new[] { new Dictionary<string, object> { { "name", s.Artist } } } }, { "duration", s.DurationSec * 1000 } }).ToArray() } } }
                    };
                case "/api/song/lyric": // music.163.com
                {
                    Song s = ById(q["id"]);
                    if (s == null || !s.Sources.Contains("netease")) return new Dictionary<string, object> { { "code", 404 } };
                    return new Dictionary<string, object>
                    {
                        { "code", 200 }, { "lrc", new Dictionary<string, object> { { "lyric", s.Lrc(s.Lines) } } },
                        { "tlyric", new Dictionary<string, object> { { "lyric", s.Lrc(s.Trans) } } }, { "romalrc", new Dictionary<string, object> { { "lyric", s.Lrc(s.Romaji) } } }
                    };
                }
                // This search reads only q. lrclib.net's /api/search also accepts track_name and
                // artist_name, which are ignored here, so such a query matches no song.
                case "/api/search": // lrclib.net
                    return _songs.Where(s => s.Matches(q["q"], "lrclib")).Select(Lrclib).ToArray();
            }
            if (path.StartsWith("/api/get/")) // lrclib.net
            {
                Song s = ById(path.Substring("/api/get/".Length));
                if (s != null && s.Sources.Contains("lrclib")) return Lrclib(s);
            }
            // This 404 body is sent with HTTP status 200, unlike lrclib.net, which answers a
            // missing track with status 404. lrclib.net's /api/get with track_name, artist_name
            // and duration query parameters also ends up here, because only /api/get/{id} is
            // served.
            return new Dictionary<string, object> { { "code", 404 } };
        }

        private static Dictionary<string, object> Lrclib(Song s) => new Dictionary<string, object>
        {
            { "id", s.Id }, { "trackName", s.Title }, { "artistName", s.Artist }, { "duration", s.DurationSec },
            { "syncedLyrics", s.Timed ? s.Lrc(s.Lines) : null }, { "plainLyrics", string.Join("\n", s.Lines) }
        };

        /// <summary>UTF-8 → zlib（头 + deflate + adler32）→ 按密钥异或 → "krc1" 头 → base64。</summary>
        public static string EncodeKrc(string krc)
        {
            byte[] raw = Encoding.UTF8.GetBytes(krc);
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var ds = new DeflateStream(z, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            z.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            byte[] zb = z.ToArray();
            var outBytes = new byte[zb.Length + 4];
            Encoding.ASCII.GetBytes("krc1").CopyTo(outBytes, 0);
            for (int i = 0; i < zb.Length; i++) outBytes[i + 4] = (byte)(zb[i] ^ KrcKey[i % KrcKey.Length]);
            return Convert.ToBase64String(outBytes);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5077;
            using (Start(port))
            {
                Console.WriteLine("LyricServer stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C to stop)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
