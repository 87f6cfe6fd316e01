/*
 * Fetches timed lyrics for a song and keeps them in a per-song JSON cache. FetchAsync tries the
 * cache first, then each ILyricProvider returned by Order, taking only the first search hit per
 * provider and accepting a download only if it has timed lines. Manual candidate selection and
 * dropped files end in the same Cache.Save, so a later FetchAsync without skipCache returns that
 * choice. Providers share LyricHttp for one HttpClient, host redirection and loose navigation of
 * deserialized JSON, and hand raw lyric text to LyricParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SnowLyricsApp
{
    /// <summary>cache/ 中每首歌一个 JSON 文件（键由歌名与歌手生成）。</summary>
    public class LyricCache
    {
        public string Dir { get; }
        public LyricCache(string dir) { Dir = dir; }

        public string PathFor(string title, string artist)
        {
            // Null becomes empty and both parts are trimmed, so "Song " and "Song" share one file;
            // every character invalid in a file name then becomes '_', e.g. title "A/B" with
            // artist "C" gives "A_B - C.json".
            string key = (title ?? "").Trim() + " - " + (artist ?? "").Trim();
            foreach (char ch in Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|")) key = key.Replace(ch, '_');
            return Path.Combine(Dir, key + ".json");
        }

        public LyricDocument Load(string title, string artist)
        {
            try
            {
                string p = PathFor(title, artist);
                // A cache file that fails to parse is treated like a missing one; MaxJsonLength is
                // raised because the default limit can reject long documents with per-word
                // timings.
                return File.Exists(p) ? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<LyricDocument>(File.ReadAllText(p, Encoding.UTF8)) : null;
            }
            catch { return null; }
        }

        public void Save(LyricDocument doc, string title, string artist)
        {
            // Creates the cache directory on first save; errors are not caught here, and inside
            // FetchAsync a failed save sends control on to the next provider.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathFor(title, artist), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(doc), Encoding.UTF8);
        }

        /// <summary>(歌曲数, KB)</summary>
        public Tuple<int, double> Stats()
        {
            if (!Directory.Exists(Dir)) return Tuple.Create(0, 0.0);
            FileInfo[] files = new DirectoryInfo(Dir).GetFiles("*.json");
            // Counts only *.json files and sums their byte sizes, e.g. two files of 1024 and 512
            // bytes give (2, 1.5).
            return Tuple.Create(files.Length, files.Sum(f => f.Length) / 1024.0);
        }

        public void Clear()
        {
            if (!Directory.Exists(Dir)) return;
            // Deletes every file in Dir, not only *.json, and skips any file that cannot be
            // deleted so the remaining files are still removed.
            foreach (string f in Directory.GetFiles(Dir)) { try { File.Delete(f); } catch { } }
        }
    }

    /// <summary>
    /// 歌词源的 HTTP 访问。环境变量 SNOWLYRICS_LYRICS_HOST（如 http://127.0.0.1:5077）替换
    /// 三个歌词源的协议与主机，路径不变。
    /// </summary>
    public static class LyricHttp
    {
        /// <summary>
        /// One client shared by all providers; a request running past 10 seconds throws, which the
        /// engine's catch blocks treat like finding nothing.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static string Url(string realUrl)
        {
            // The variable is read on every call rather than cached. A host ending in '/' loses
            // that slash before PathAndQuery, which always begins with '/', is appended, so no
            // double slash appears.
            string host = Environment.GetEnvironmentVariable("SNOWLYRICS_LYRICS_HOST");
            if (string.IsNullOrEmpty(host)) return realUrl;
            var u = new Uri(realUrl);
            return host.TrimEnd('/') + u.PathAndQuery;
        }

        public static async Task<object> GetJsonAsync(string realUrl)
        {
            string text = await Client.GetStringAsync(Url(realUrl)).ConfigureAwait(false);
            // DeserializeObject yields Dictionary<string, object> for JSON objects, object[] for
            // arrays and boxed scalars otherwise, which is the shape Get and the providers' casts
            // rely on.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
        }

        public static string Escape(string s) => Uri.EscapeDataString(s ?? "");

        public static object Get(object obj, params string[] path)
        {
            foreach (string k in path)
            {
                // Each step requires the current value to be a JSON object; an array, a scalar,
                // null or a missing key anywhere on the path yields null instead of throwing, and
                // an empty path returns the input unchanged.
                var d = obj as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(k, out obj)) return null;
            }
            return obj;
        }

        /// <summary>
        /// Missing values become the empty string, so callers test Length rather than null.
        /// </summary>
        public static string Str(object obj, params string[] path) => Convert.ToString(Get(obj, path) ?? "");
    }

    /// <summary>一个歌词源：检索候选并下载其中一条。</summary>
    public interface ILyricProvider
    {
        /// <summary>
        /// Name is what LyricDocument.Source records and what Order's switch matches; candidates
        /// carry a separate display label in their own Source field.
        /// </summary>
        string Name { get; }
        Task<List<LyricCandidateInfo>> SearchAsync(string keyword);
        Task<LyricDocument> DownloadAsync(LyricCandidateInfo candidate);
    }

    public class KugouProvider : ILyricProvider
    {
        public string Name => "Kugou";

        public async Task<List<LyricCandidateInfo>> SearchAsync(string keyword)
        {
            // Duration arrives in milliseconds and is cut to whole seconds, e.g. 215999 becomes
            // 215.
            object root = await LyricHttp.GetJsonAsync("http://krcs.kugou.com/search?ver=1&man=yes&client=mobi&keyword=" + LyricHttp.Escape(keyword) + "&duration=&hash=").ConfigureAwait(false);
            var list = new List<LyricCandidateInfo>();
            // A response without a candidates array yields an empty list rather than an error.
            foreach (object c in (LyricHttp.Get(root, "candidates") as object[]) ?? new object[0])
            {
                // The Source label set here is the string ApplyCandidateAsync compares to pick the
                // provider again, and AccessKey is kept because the download request sends it.
                list.Add(new LyricCandidateInfo
                {
                    Title = LyricHttp.Str(c, "song"), Artist = LyricHttp.Str(c, "singer"), Source = "酷狗", Badge = "逐字 KRC",
                    DurationSec = (int)(Convert.ToInt64(LyricHttp.Get(c, "duration") ?? 0) / 1000),
                    Id = LyricHttp.Str(c, "id"), AccessKey = LyricHttp.Str(c, "accesskey")
                });
            }
            return list;
        }

        public async Task<LyricDocument> DownloadAsync(LyricCandidateInfo c)
        {
            object root = await LyricHttp.GetJsonAsync("http://lyrics.kugou.com/download?ver=1&client=pc&id=" + LyricHttp.Escape(c.Id) + "&accesskey=" + LyricHttp.Escape(c.AccessKey) + "&fmt=krc&charset=utf8").ConfigureAwait(false);
            string content = LyricHttp.Str(root, "content");
            var doc = new LyricDocument { Title = c.Title, Artist = c.Artist, Source = Name };
            // Empty content leaves Lines empty, so HasTimedLines is false and callers skip the
            // result; DecodeKrc throws on data without the krc1 header, and that exception reaches
            // the caller.
            if (content.Length > 0) doc.Lines = LyricParser.ParseKrc(LyricParser.DecodeKrc(content));
            return doc;
        }
    }

    public class NetEaseProvider : ILyricProvider
    {
        public string Name => "NetEase";

        public async Task<List<LyricCandidateInfo>> SearchAsync(string keyword)
        {
            object root = await LyricHttp.GetJsonAsync("https://music.163.com/api/search/get/web?s=" + LyricHttp.Escape(keyword) + "&type=1&offset=0&limit=10").ConfigureAwait(false);
            var list = new List<LyricCandidateInfo>();
            foreach (object s in (LyricHttp.Get(root, "result", "songs") as object[]) ?? new object[0])
            {
                // Several artists are joined with " / ", e.g. artists A and B give "A / B"; a song
                // without an artists array gets an empty artist.
                var artists = (LyricHttp.Get(s, "artists") as object[]) ?? new object[0];
                list.Add(new LyricCandidateInfo
                {
                    Title = LyricHttp.Str(s, "name"), Artist = string.Join(" / ", artists.Select(a => LyricHttp.Str(a, "name"))),
                    Source = "网易云", Badge = "LRC", DurationSec = (int)(Convert.ToInt64(LyricHttp.Get(s, "duration") ?? 0) / 1000),
                    Id = LyricHttp.Str(s, "id")
                });
            }
            return list;
        }

        public async Task<LyricDocument> DownloadAsync(LyricCandidateInfo c)
        {
            object root = await LyricHttp.GetJsonAsync("https://music.163.com/api/song/lyric?id=" + LyricHttp.Escape(c.Id) + "&lv=1&tv=-1&rv=-1").ConfigureAwait(false);
            var doc = new LyricDocument { Title = c.Title, Artist = c.Artist, Source = Name, Lines = LyricParser.ParseLrc(LyricHttp.Str(root, "lrc", "lyric")) };
            // The main lyric defines the lines, and translation and romanized text attach to them
            // by start time. Either extra part may be absent, in which case ParseLrc returns an
            // empty list and Merge changes nothing.
            LyricParser.Merge(doc.Lines, LyricParser.ParseLrc(LyricHttp.Str(root, "tlyric", "lyric")), false);
            LyricParser.Merge(doc.Lines, LyricParser.ParseLrc(LyricHttp.Str(root, "romalrc", "lyric")), true);
            return doc;
        }
    }

    public class LrclibProvider : ILyricProvider
    {
        public string Name => "LRCLIB";

        public async Task<List<LyricCandidateInfo>> SearchAsync(string keyword)
        {
            object root = await LyricHttp.GetJsonAsync("https://lrclib.net/api/search?q=" + LyricHttp.Escape(keyword)).ConfigureAwait(false);
            var list = new List<LyricCandidateInfo>();
            foreach (object r in (root as object[]) ?? new object[0])
            {
                list.Add(new LyricCandidateInfo
                {
                    Title = LyricHttp.Str(r, "trackName"), Artist = LyricHttp.Str(r, "artistName"), Source = "LRCLIB", Badge = "LRC",
                    DurationSec = (int)Convert.ToDouble(LyricHttp.Get(r, "duration") ?? 0), Id = LyricHttp.Str(r, "id")
                });
            }
            return list;
        }

        public async Task<LyricDocument> DownloadAsync(LyricCandidateInfo c)
        {
            object root = await LyricHttp.GetJsonAsync("https://lrclib.net/api/get/" + LyricHttp.Escape(c.Id)).ConfigureAwait(false);
            // Only syncedLyrics is used; if it is missing, the document has no lines and callers
            // reject it.
            return new LyricDocument { Title = c.Title, Artist = c.Artist, Source = Name, Lines = LyricParser.ParseLrc(LyricHttp.Str(root, "syncedLyrics")) };
        }
    }

    /// <summary>自动取词（缓存优先，再按 PreferredSource）、手动检索、选用候选与拖入 .lrc 的永久绑定。</summary>
    public class LyricEngine
    {
        public LyricCache Cache { get; }
        public ILyricProvider Kugou { get; set; } = new KugouProvider();
        public ILyricProvider NetEase { get; set; } = new NetEaseProvider();
        public ILyricProvider Lrclib { get; set; } = new LrclibProvider();

        public LyricEngine(string cacheDir) { Cache = new LyricCache(cacheDir); }

        /// <summary>Folia 依次尝试酷狗、网易云、LRCLIB；其余只用所选的一个源。</summary>
        public IEnumerable<ILyricProvider> Order(string preferredSource)
        {
            // A null or unknown source falls to the default single provider, which matches
            // AppConfig's default PreferredSource of "Kugou".
            switch (preferredSource)
            {
                case "NetEase": return new[] { NetEase };
                case "LRCLIB": return new[] { Lrclib };
                case "Folia": return new[] { Kugou, NetEase, Lrclib };
                default: return new[] { Kugou };
            }
        }

        /// <summary>返回第一份带时间轴的歌词并写入缓存；都没有时返回 null。</summary>
        public async Task<LyricDocument> FetchAsync(string title, string artist, string preferredSource, bool skipCache)
        {
            // skipCache forces a network lookup whose result then overwrites the cached file; a
            // cached document without lines is ignored either way.
            if (!skipCache)
            {
                LyricDocument cached = Cache.Load(title, artist);
                if (cached != null && cached.HasTimedLines) return cached;
            }
            // An empty artist still works because Trim removes the trailing space, e.g. "Song"
            // plus empty gives "Song".
            string keyword = (title + " " + artist).Trim();
            foreach (ILyricProvider p in Order(preferredSource))
            {
                try
                {
                    // Any exception from search, download or saving moves on to the next provider,
                    // so failures never reach the caller and null means nothing usable was found.
                    LyricCandidateInfo first = (await p.SearchAsync(keyword).ConfigureAwait(false)).FirstOrDefault();
                    if (first == null) continue;
                    LyricDocument doc = await p.DownloadAsync(first).ConfigureAwait(false);
                    if (doc == null || !doc.HasTimedLines) continue;
                    Cache.Save(doc, title, artist);
                    return doc;
                }
                catch { }
            }
            return null;
        }

        /// <summary>酷狗与网易云的候选合并；单个源失败不影响另一个。</summary>
        public async Task<List<LyricCandidateInfo>> SearchCandidatesAsync(string keyword)
        {
            var result = new List<LyricCandidateInfo>();
            // Providers are queried one after another, and LrclibProvider is not included;
            // candidates keep provider order.
            foreach (ILyricProvider p in new[] { Kugou, NetEase })
            {
                try { result.AddRange(await p.SearchAsync(keyword).ConfigureAwait(false)); }
                catch { }
            }
            return result;
        }

        /// <summary>下载候选并永久绑定到这首歌；没有时间轴歌词时返回 null。</summary>
        public async Task<LyricDocument> ApplyCandidateAsync(LyricCandidateInfo c, string title, string artist)
        {
            // The provider is chosen from the candidate's display label, and any label other than
            // the two checked goes to Lrclib; exceptions from download or saving are not caught
            // here.
            ILyricProvider p = c.Source == "酷狗" ? Kugou : c.Source == "网易云" ? NetEase : Lrclib;
            LyricDocument doc = await p.DownloadAsync(c).ConfigureAwait(false);
            // A result without lines is not cached, so any earlier binding for this song stays in
            // place.
            if (doc == null || !doc.HasTimedLines) return null;
            Cache.Save(doc, title, artist);
            return doc;
        }

        /// <summary>拖入的 .lrc / .txt 解析后绑定到这首歌；没有时间轴时返回 null。</summary>
        public LyricDocument BindLrcFile(string path, string title, string artist)
        {
            // The file is keyed under the playing song's title and artist, not under tags inside
            // the file; ReadAllText still honours a byte-order mark.
            string text = File.ReadAllText(path, Encoding.UTF8);
            var doc = new LyricDocument { Title = title, Artist = artist, Source = "Local", Lines = LyricParser.ParseLrc(text) };
            if (!doc.HasTimedLines) return null;
            Cache.Save(doc, title, artist);
            return doc;
        }
    }
}
