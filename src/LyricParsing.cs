/*
 * Defines the lyric model that is both cached as JSON and sent to the skin, and turns raw LRC and
 * KRC text into lines of it with start times in seconds. ParseLrc sorts its lines by start time,
 * while ParseKrc keeps file order. Merge and the KRC language block then fill Translation and
 * Romaji on those lines. Downloaded KRC content must pass through DecodeKrc before ParseKrc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SnowLyricsApp
{
    public class LyricWord
    {
        /// <summary>
        /// Absolute song time in seconds, not relative to the line: ParseKrc adds the line start to
        /// each word's offset.
        /// </summary>
        public double Start { get; set; }
        public double Duration { get; set; }
        public string Text { get; set; } = "";
    }

    public class LyricLine
    {
        /// <summary>秒</summary>
        public double Start { get; set; }
        public double Duration { get; set; }
        public string Text { get; set; } = "";
        /// <summary>逐字时间（KRC）；LRC 歌词为空列表。</summary>
        public List<LyricWord> Words { get; set; } = new List<LyricWord>();
        public string Translation { get; set; } = "";
        public string Romaji { get; set; } = "";
    }

    /// <summary>一首歌的歌词，也是 cache/ 中每首歌一个 JSON 文件的内容。</summary>
    public class LyricDocument
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        /// <summary>Kugou / NetEase / LRCLIB / Local</summary>
        public string Source { get; set; } = "";
        public List<LyricLine> Lines { get; set; } = new List<LyricLine>();
        /// <summary>
        /// Any line counts as timed, since both parsers only produce lines that came from time
        /// tags.
        /// </summary>
        public bool HasTimedLines => Lines.Count > 0;
    }

    /// <summary>LRC 与 KRC 歌词解析，以及按时间合并翻译与罗马音。</summary>
    public static class LyricParser
    {
        /// <summary>
        /// Accepts [mm:ss], [mm:ss.xx] and [mm:ss:xx]. A colon before the fraction is turned into a
        /// dot before parsing, so [01:02:50] becomes 60 + 2.5 = 62.5 seconds.
        /// </summary>
        private static readonly Regex TimeTag = new Regex(@"\[(\d+):(\d+(?:[.:]\d+)?)\]");
        /// <summary>
        /// Multiline lets the tag start any line; only the first match is used.
        /// </summary>
        private static readonly Regex OffsetTag = new Regex(@"^\[offset:\s*([+-]?\d+)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// 一行可带多个时间标签；[offset:] 为毫秒，正值让歌词提前。无时间标签的行与空白行被忽略，
        /// 结果按开始时间排序；空文本的时间行只用来结束上一句。
        /// </summary>
        public static List<LyricLine> ParseLrc(string lrc)
        {
            var lines = new List<LyricLine>();
            if (string.IsNullOrEmpty(lrc)) return lines;
            double offset = 0;
            Match om = OffsetTag.Match(lrc);
            // Example: [offset:500] gives 0.5, so a line tagged 00:12.50 starts at 12.0; negative
            // values delay lines, and Math.Max below keeps starts at zero or later.
            if (om.Success) offset = int.Parse(om.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
            foreach (string raw in lrc.Replace("\r", "").Split('\n'))
            {
                MatchCollection tags = TimeTag.Matches(raw);
                if (tags.Count == 0) continue;
                // All tags are stripped, and the remaining text is shared by every tag on the
                // line, so "[00:10.00][01:10.00]Hi" yields two lines reading Hi.
                string text = TimeTag.Replace(raw, "").Trim();
                foreach (Match m in tags)
                {
                    double sec = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                        + double.Parse(m.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                    lines.Add(new LyricLine { Start = Math.Max(0, sec - offset), Text = text });
                }
            }
            lines = lines.OrderBy(l => l.Start).ToList();
            for (int i = 0; i < lines.Count; i++)
                lines[i].Duration = i + 1 < lines.Count ? lines[i + 1].Start - lines[i].Start : 5.0;
            return lines.Where(l => l.Text.Length > 0).ToList();
        }

        /// <summary>读取 [ti:] / [ar:] 这类标签的值，没有时返回空串。</summary>
        public static string Tag(string text, string name)
        {
            // Multiline anchors let the tag sit on any line, and the greedy capture runs to the
            // last ']' on that line.
            Match m = Regex.Match(text ?? "", @"^\[" + name + @":(.*)\]\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        /// <summary>把翻译（或罗马音）按时间对到最近的主歌词行（相差 0.5 秒以内）。</summary>
        public static void Merge(List<LyricLine> lines, List<LyricLine> extra, bool romaji)
        {
            foreach (LyricLine e in extra)
            {
                // Each extra line takes the main line nearest in start time, and a later extra
                // line overwrites an earlier one on the same target. For a main line at 10.0, a
                // translation at 10.3 attaches but one at 10.6 is dropped.
                LyricLine best = lines.OrderBy(l => Math.Abs(l.Start - e.Start)).FirstOrDefault();
                if (best == null || Math.Abs(best.Start - e.Start) > 0.5) continue;
                if (romaji) best.Romaji = e.Text; else best.Translation = e.Text;
            }
        }

        /// <summary>
        /// The line header is [startMs,durationMs]; in a word tag the third number is matched but
        /// not used.
        /// </summary>
        private static readonly Regex KrcLine = new Regex(@"^\[(\d+),(\d+)\](.*)$");
        private static readonly Regex KrcWord = new Regex(@"<(\d+),(\d+),\d+>([^<]*)");

        /// <summary>
        /// KRC 文本：[行开始ms,时长ms] 后接 &lt;相对ms,时长ms,0&gt;字。[language:] 标签为 base64 JSON，
        /// type 1 为逐行翻译，type 0 为逐字罗马音。
        /// </summary>
        public static List<LyricLine> ParseKrc(string krc)
        {
            var lines = new List<LyricLine>();
            foreach (string raw in (krc ?? "").Replace("\r", "").Split('\n'))
            {
                Match m = KrcLine.Match(raw.Trim());
                if (!m.Success) continue;
                // Milliseconds become seconds, e.g. [12000,3500] gives Start 12 and Duration 3.5.
                var line = new LyricLine { Start = int.Parse(m.Groups[1].Value) / 1000.0, Duration = int.Parse(m.Groups[2].Value) / 1000.0 };
                foreach (Match w in KrcWord.Matches(m.Groups[3].Value))
                {
                    line.Words.Add(new LyricWord
                    {
                        Start = line.Start + int.Parse(w.Groups[1].Value) / 1000.0,
                        Duration = int.Parse(w.Groups[2].Value) / 1000.0,
                        Text = w.Groups[3].Value
                    });
                }
                // Line text is rebuilt only from word texts, so text outside word tags is dropped
                // and a line without words is skipped.
                line.Text = string.Concat(line.Words.Select(w => w.Text)).Trim();
                if (line.Text.Length > 0) lines.Add(line);
            }
            // The tag is read after the lines are parsed because its rows are paired with the
            // lines by index, not by time.
            string lang = Tag(krc, "language");
            if (lang.Length > 0)
            {
                try
                {
                    var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(lang)));
                    foreach (Dictionary<string, object> part in (object[])root["content"])
                    {
                        var rows = (object[])part["lyricContent"];
                        bool isRomaji = Convert.ToInt32(part["type"]) == 0;
                        // Row i goes to the i-th parsed line, and surplus rows or lines are left
                        // alone. Romaji pieces are joined with spaces and translation pieces
                        // without, e.g. ["ko","n"] becomes "ko n" as romaji.
                        for (int i = 0; i < rows.Length && i < lines.Count; i++)
                        {
                            string s = string.Join(isRomaji ? " " : "", ((object[])rows[i]).Select(o => Convert.ToString(o).Trim())).Trim();
                            if (isRomaji) lines[i].Romaji = s; else lines[i].Translation = s;
                        }
                    }
                }
                catch { }
            }
            return lines;
        }

        /// <summary>
        /// The key is applied cyclically by DecodeKrc to the bytes after the 4-byte header.
        /// </summary>
        private static readonly byte[] KrcKey = { 0x40, 0x47, 0x61, 0x77, 0x5e, 0x32, 0x74, 0x47, 0x51, 0x36, 0x31, 0x2d, 0xce, 0xd2, 0x6e, 0x69 };

        /// <summary>酷狗下载内容：base64 → "krc1" 头 → 按 16 字节密钥异或 → zlib 解压 → UTF-8 文本。</summary>
        public static string DecodeKrc(string base64)
        {
            byte[] data = Convert.FromBase64String(base64);
            // Six bytes is the minimum: the 4-byte header plus the 2-byte zlib header skipped
            // below. Shorter or differently headed data throws InvalidDataException, and invalid
            // base64 throws FormatException from the line above.
            if (data.Length < 6 || Encoding.ASCII.GetString(data, 0, 4) != "krc1") throw new InvalidDataException("not krc1");
            byte[] z = new byte[data.Length - 4];
            // The key index restarts at zero right after the header, so data byte 4 uses key byte
            // 0, and so does data byte 20.
            for (int i = 0; i < z.Length; i++) z[i] = (byte)(data[i + 4] ^ KrcKey[i % KrcKey.Length]);
            // zlib: 2 字节头 + deflate 数据 + adler32；DeflateStream 只读 deflate 部分。
            using (var ds = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
            using (var reader = new StreamReader(ds, Encoding.UTF8))
                return reader.ReadToEnd().TrimStart('\uFEFF');
        }
    }
}
