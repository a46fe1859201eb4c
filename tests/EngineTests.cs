/*
 * Checks Engine's three functions with fixed inputs. Each accepted link must collapse to the
 * canonical URL in Video, and each refused text must throw the exact message. Quote and Arguments
 * must give exact strings, so any change to the yt-dlp command line shows up here.
 */
using System;
using System.IO;
using Xunit;

namespace YouTubePocket.Tests
{
    public class EngineTests
    {
        const string Video = "https://www.youtube.com/watch?v=dQw4w9WgXcQ";

        [Fact]
        public void NormalizeUrlGivesOneVideoFromEachForm() {
            // Covers trimming, a list parameter before v, t or si after it, the m. and music.
            // hosts, a missing scheme, and the youtu.be, shorts, live and embed paths.
            foreach (var text in new[] { " https://www.youtube.com/watch?v=dQw4w9WgXcQ\n", "youtube.com/watch?list=PL123&v=dQw4w9WgXcQ&t=42s", "http://m.youtube.com/watch?v=dQw4w9WgXcQ&si=x", "music.youtube.com/watch?v=dQw4w9WgXcQ",
                "https://youtu.be/dQw4w9WgXcQ?si=abc", "www.youtube.com/shorts/dQw4w9WgXcQ", "https://www.youtube.com/live/dQw4w9WgXcQ?feature=share", "https://www.youtube.com/embed/dQw4w9WgXcQ" })
                Assert.Equal(Video, Engine.NormalizeUrl(text));
        }

        [Fact]
        public void NormalizeUrlRefusesWhatIsNotOneVideo() {
            // notyoutube.com fails the anchored host part, the youtu.be id is too short, and the
            // last link has a 12th id character that the lookahead refuses.
            foreach (var text in new[] { "", "  ", "https://vimeo.com/dQw4w9WgXcQ", "https://notyoutube.com/watch?v=dQw4w9WgXcQ", "https://www.youtube.com/playlist?list=PL1234567890",
                "https://www.youtube.com/@channel", "https://youtu.be/short", "https://www.youtube.com/watch?v=dQw4w9WgXcQx" })
                Assert.Equal("YouTubeの動画のURLを貼り付けてください。", Assert.Throws<ArgumentException>(() => Engine.NormalizeUrl(text)).Message);
        }

        [Fact]
        public void QuoteKeepsSpacesQuotesAndBackslashesWhole() {
            Assert.Equal("\"a b\"", Engine.Quote("a b"));
            Assert.Equal("\"it\\\"s\"", Engine.Quote("it\"s"));
            // One backslash before a quote becomes two, then the escaped quote follows, giving
            // three backslashes in a row.
            Assert.Equal("\"a\\\\\\\"b\"", Engine.Quote("a\\\"b"));
            // The trailing backslash is doubled so the closing quote is not read as escaped.
            Assert.Equal("\"D:\\\\\"", Engine.Quote("D:\\"));
        }

        [Fact]
        public void ArgumentsCapTheVideoHeight() {
            Assert.Equal("--ignore-config --no-playlist --newline --no-quiet --encoding utf-8 --ffmpeg-location \"" + Path.Combine("t", "ffmpeg.exe") + "\" --js-runtimes \"deno:" + Path.Combine("t", "deno.exe")
                + "\" --match-filters \"!is_live & live_status!=is_upcoming\" --progress-template \"download:PROGRESS: %(progress._percent_str)s\" --print \"after_move:FILE:%(filepath)s\" -P \"D:\\\\\" -o \"%(title)s [%(id)s].%(ext)s\""
                + " -f \"bv*[height<=720]+ba/b[height<=720]\" -S \"vcodec:h264,acodec:aac\" --merge-output-format mp4 --recode-video mp4 \"" + Video + "\"", Engine.Arguments(Video, "D:\\", "MP4", 720, "t"));
        }

        [Fact]
        public void ArgumentsExtractAudioWithoutHeight() {
            // Height 1080 leaves no trace in audio modes, and only MP3 adds --audio-quality 0.
            Assert.EndsWith("-o \"%(title)s [%(id)s].%(ext)s\" -f \"ba/b\" -x --audio-format mp3 --audio-quality 0 \"" + Video + "\"", Engine.Arguments(Video, "d", "MP3", 1080, "t"));
            Assert.EndsWith("-f \"ba/b\" -x --audio-format wav \"" + Video + "\"", Engine.Arguments(Video, "d", "WAV", 1080, "t"));
        }
    }
}
