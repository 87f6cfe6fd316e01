namespace SnowLyricsApp
{
    /// <summary>手动检索得到的一条候选歌词（酷狗 / 网易云）。</summary>
    public class LyricCandidateInfo
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        /// <summary>"酷狗" 或 "网易云"</summary>
        public string Source { get; set; } = "";
        /// <summary>歌词内容标记，如 逐字 KRC / LRC / 含翻译</summary>
        public string Badge { get; set; } = "";
        public int DurationSec { get; set; }
        /// <summary>下载所需：酷狗为歌词 id 与 accesskey，网易云为歌曲 id。</summary>
        public string Id { get; set; } = "";
        public string AccessKey { get; set; } = "";
    }
}
