using System;
using System.IO;
using System.Text.RegularExpressions;

namespace YouTubePocket
{
    /// <summary>
    /// Builds what the form hands to yt-dlp: the canonical URL of one video and its command line.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// watch?v=, youtu.be/, shorts/, live/ and embed/ links give one 11-character id; the
        /// other query parameters are dropped, and anything else is refused with a message.
        /// </summary>
        public static string NormalizeUrl(string text) {
            var m = Regex.Match((text ?? "").Trim(), @"^(?:https?://)?(?:(?:www|m|music)\.)?(?:youtube\.com/(?:watch\?(?:[^#]*&)?v=|(?:shorts|live|embed)/)|youtu\.be/)([A-Za-z0-9_-]{11})(?![A-Za-z0-9_-])", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("YouTubeの動画のURLを貼り付けてください。");
            return "https://www.youtube.com/watch?v=" + m.Groups[1].Value;
        }
        /// <summary>
        /// Quotes one argument as CommandLineToArgvW reads it: backslashes before a quote or the
        /// closing quote are doubled, and inner quotes are escaped.
        /// </summary>
        public static string Quote(string value) { return "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""; }
        /// <summary>
        /// format is "MP4", "MP3" or "WAV"; height caps the video only. --no-quiet keeps the normal
        /// output that --print would silence, and --encoding utf-8 matches what the form reads.
        /// </summary>
        public static string Arguments(string url, string folder, string format, int height, string tools) {
            string options = format == "MP4" ? "-f " + Quote("bv*[height<=" + height + "]+ba/b[height<=" + height + "]") + " -S " + Quote("vcodec:h264,acodec:aac") + " --merge-output-format mp4 --recode-video mp4"
                : "-f " + Quote("ba/b") + " -x --audio-format " + format.ToLowerInvariant() + (format == "MP3" ? " --audio-quality 0" : "");
            return "--ignore-config --no-playlist --newline --no-quiet --encoding utf-8 --ffmpeg-location " + Quote(Path.Combine(tools, "ffmpeg.exe")) + " --js-runtimes " + Quote("deno:" + Path.Combine(tools, "deno.exe"))
                + " --match-filters " + Quote("!is_live & live_status!=is_upcoming") + " --progress-template " + Quote("download:PROGRESS: %(progress._percent_str)s") + " --print " + Quote("after_move:FILE:%(filepath)s")
                + " -P " + Quote(folder) + " -o " + Quote("%(title)s [%(id)s].%(ext)s") + " " + options + " " + Quote(url);
        }
    }
}
