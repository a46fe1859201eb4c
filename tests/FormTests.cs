/*
 * Runs PocketForm end to end on the test thread. Each test gets a fresh form pointed at a unique
 * temporary save folder, sets its private controls by reflection, clicks its buttons and pumps
 * messages until a button is enabled again. Media for each video id is made by ffmpeg in the
 * folder named by POCKET_LIBRARY. Results are checked through the status label, the lastFile
 * field, ffprobe, files under the base directory and the text the timer captures from modal
 * windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace YouTubePocket.Tests
{
    /// <summary>
    /// Drives PocketForm as its buttons do, with the stand-ins that stubs/test sets up. A message box
    /// or the log window blocks, so a timer inside its loop closes it and keeps its text.
    /// </summary>
    public class FormTests : IDisposable
    {
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid folder for each test instance keeps one test's saved and *.part files out of
        /// another's checks.
        /// </summary>
        readonly string saveTo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        PocketForm form;
        /// <summary>
        /// Ticks every 100 ms, also inside a modal window's own message loop, so a blocking message
        /// box or log window can be read and closed.
        /// </summary>
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
        string message;

        public FormTests() {
            // Installing the Windows Forms context lets work that the form posts back to its
            // thread run here whenever Until pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            closer.Tick += delegate {
                // Each tick handles only the first modal form. A message box's text comes from its
                // private msgbox_text field, and any other modal window's text from its first
                // control.
                foreach (Form f in Application.OpenForms) if (f.Modal) { message = f.GetType().Name == "MessageBoxForm" ? (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) : f.Controls[0].Text; f.Close(); break; }
            };
            closer.Start();
            Restart();
            Get<TextBox>("folder").Text = saveTo;
        }

        void Restart() { if (form != null) { form.Close(); form.Dispose(); } form = new PocketForm(); form.Show(); }

        public void Dispose() { closer.Dispose(); form.Close(); form.Dispose(); }

        /// <summary>
        /// Reads a private instance field by name, so renaming a field in PocketForm breaks these
        /// tests at run time, not at build time.
        /// </summary>
        T Get<T>(string name) { return (T)typeof(PocketForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        /// <summary>
        /// Polls every 10 ms with DoEvents so the form keeps handling clicks and ticks, and fails
        /// with "timed out" after two minutes.
        /// </summary>
        void Until(Func<bool> done) { var end = DateTime.Now.AddMinutes(2); while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Application.DoEvents(); Thread.Sleep(10); } }

        static string Run(string exe, string args, string folder = null) {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder ?? Root })) {
                // Output is read to the end before WaitForExit so a full pipe cannot stall the
                // child. A nonzero exit fails with the command and its output.
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.True(p.ExitCode == 0, exe + " " + args + "\n" + output); return output;
            }
        }

        /// <summary>Puts a video into the stand-in library: media made by ffmpeg, and info.json.</summary>
        static string Library(string id, string info, params string[] encodes) {
            string dir = Path.Combine(Environment.GetEnvironmentVariable("POCKET_LIBRARY"), id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            if (info != null) File.WriteAllText(Path.Combine(dir, "info.json"), info);
            foreach (string e in encodes) Run("ffmpeg", "-v error " + e, dir);
            return "https://youtu.be/" + id;
        }
        /// <summary>
        /// Width is height * 16 / 9 in integer maths, so 360 gives 640x360 and 1080 gives
        /// 1920x1080, with one second of H.264 at 5 fps.
        /// </summary>
        static string Pattern(int height) { return "-f lavfi -i testsrc=size=" + height * 16 / 9 + "x" + height + ":rate=5 -t 1 -pix_fmt yuv420p -c:v libx264 -preset ultrafast v" + height + ".mp4"; }
        const string Tone = "-f lavfi -i sine=frequency=440 -t 1 -c:a aac audio.m4a";

        string Download(string link, int mode, int quality) {
            Get<TextBox>("url").Text = link; Get<ComboBox>("mode").SelectedIndex = mode; Get<ComboBox>("quality").SelectedIndex = quality;
            Get<Button>("start").PerformClick();
            Until(() => Get<Button>("start").Enabled);
            return Get<Label>("status").Text;
        }

        [Fact]
        public void VideoIsSavedAsMp4UnderTheQualityCap() {
            // The library holds 360p and 1080p video plus separate audio. Quality index 1 must
            // give an MP4 in the save folder no taller than 720.
            Assert.StartsWith("保存しました", Download(Library("video00720p", null, Pattern(360), Pattern(1080), Tone), 0, 1));
            string file = Get<string>("lastFile");
            Assert.Equal(saveTo, Path.GetDirectoryName(file));
            Assert.EndsWith(".mp4", file);
            Assert.InRange(int.Parse(Run("ffprobe", "-v error -select_streams v -show_entries stream=height -of csv=p=0 \"" + file + "\"")), 1, 720);
        }

        [Fact]
        public void AudioIsSavedAsMp3() {
            Assert.StartsWith("保存しました", Download(Library("audio000mp3", "{\"title\": \"音声\"}", Pattern(360), Tone), 1, 0));
            // The name follows the output template "title [id].ext", with the title taken from
            // info.json.
            Assert.Equal(Path.Combine(saveTo, "音声 [audio000mp3].mp3"), Get<string>("lastFile"));
            Assert.Equal("mp3", Run("ffprobe", "-v error -show_entries stream=codec_name -of csv=p=0 \"" + Get<string>("lastFile") + "\"").Trim());
        }

        [Fact]
        public void UnavailableAndUpcomingVideosGetTheirMessages() {
            // No library folder exists for this id, so the run fails and the captured message box
            // must start with the unavailable text.
            Assert.StartsWith("保存できませんでした", Download("https://www.youtube.com/watch?v=missing0000", 0, 0));
            Assert.StartsWith("非公開・削除済み", message);
            // An info.json with live_status is_upcoming is refused by the match filter, and that
            // refusal gets its own message.
            Download(Library("upcoming000", "{\"live_status\": \"is_upcoming\"}", Tone), 1, 0);
            Assert.StartsWith("ライブ配信中・公開前", message);
        }

        [Fact]
        public void LogOfARunIsKeptAndShownAfterARestart() {
            Download("https://youtu.be/missing0000", 0, 0);
            // The run's output lands in data/latest.log under the base directory, and a new form
            // must still show it.
            Assert.Contains("missing0000: Video unavailable", File.ReadAllText(Path.Combine(Root, "data", "latest.log")));
            Restart();
            form.Controls.OfType<Button>().First(b => b.Text == "詳細ログ").PerformClick();
            Assert.Contains("missing0000: Video unavailable", message);
        }

        [Fact]
        public void CancelAndClosingStopADownloadWithItsProcesses() {
            // Two uncompressed 3840x2160 yuv420p frames take about 24.9 MB (3840 × 2160 × 1.5
            // bytes each).
            string link = Library("video02160p", null, "-f lavfi -i testsrc=size=3840x2160:rate=1 -t 2 -c:v rawvideo -pix_fmt yuv420p v2160.nut", Tone);
            // The cancel button and closing the form must both stop the run the same way, and
            // closing during a download leaves the form visible.
            foreach (Action stop in new Action[] { () => Get<Button>("cancel").PerformClick(), () => form.Close() }) {
                Get<TextBox>("url").Text = link; Get<ComboBox>("mode").SelectedIndex = 0; Get<ComboBox>("quality").SelectedIndex = 2;
                Get<Button>("start").PerformClick();
                Until(() => Get<Label>("status").Text.StartsWith("取得中"));
                stop();
                Until(() => Get<Button>("start").Enabled);
                Assert.True(form.Visible);
                Assert.StartsWith("中止しました", Get<Label>("status").Text);
                Assert.NotEmpty(Directory.GetFiles(saveTo, "*.part"));
                // pgrep exits with 1 when no process command line contains the id, so every
                // process started for the download must be gone.
                using (var p = Process.Start(new ProcessStartInfo("pgrep", "-f video02160p") { UseShellExecute = false })) { p.WaitForExit(); Assert.Equal(1, p.ExitCode); }
            }
        }

        [Fact]
        public void PasteTakesTheTrimmedClipboardText() {
            Clipboard.SetText("  https://youtu.be/dQw4w9WgXcQ \n");
            Get<Button>("paste").PerformClick();
            Assert.Equal("https://youtu.be/dQw4w9WgXcQ", Get<TextBox>("url").Text);
        }

        [Fact]
        public void AudioModesDisableTheQualityAndChangeTheHint() {
            Get<ComboBox>("mode").SelectedIndex = 1;
            Assert.False(Get<ComboBox>("quality").Enabled);
            Assert.StartsWith("MP3", Get<Label>("hint").Text);
            Get<ComboBox>("mode").SelectedIndex = 2;
            Assert.StartsWith("WAV", Get<Label>("hint").Text);
            Get<ComboBox>("mode").SelectedIndex = 0;
            Assert.True(Get<ComboBox>("quality").Enabled);
        }

        [Fact]
        public void SettingsComeBackAndOutOfRangeValuesLeaveTheDefaults() {
            Get<ComboBox>("mode").SelectedIndex = 2; Get<ComboBox>("quality").SelectedIndex = 2;
            Restart();
            Assert.Equal(saveTo, Get<TextBox>("folder").Text);
            Assert.Equal(2, Get<ComboBox>("mode").SelectedIndex); Assert.Equal(2, Get<ComboBox>("quality").SelectedIndex);
            form.Close();
            // A relative folder, mode 3 and quality -1 are all out of range, so the next form must
            // fall back to Downloads\YouTube Pocket in the user profile and index 0 for both
            // boxes.
            File.WriteAllText(Path.Combine(Root, "data", "settings.xml"), "<settings><folder>relative</folder><mode>3</mode><quality>-1</quality></settings>");
            form = new PocketForm();
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "YouTube Pocket"), Get<TextBox>("folder").Text);
            Assert.Equal(0, Get<ComboBox>("mode").SelectedIndex); Assert.Equal(0, Get<ComboBox>("quality").SelectedIndex);
        }

        [Fact]
        public void UpdateReplacesTheEngine() {
            string engine = Path.Combine(Root, "tools", "yt-dlp.exe"), fresh = File.ReadAllText(engine);
            // The engine's real bytes are kept in fresh, and after the update the file must match
            // them again.
            File.WriteAllText(engine, "old");
            Get<Button>("update").PerformClick();
            Until(() => Get<Button>("update").Enabled);
            Assert.Equal("取得ツールを更新しました。", Get<Label>("status").Text);
            Assert.Equal(fresh, File.ReadAllText(engine));
        }

        [Fact]
        public void FullToolsRunFillsAnEmptyFolderAndFailsWithoutTheHost() {
            // The script is copied into a new source folder, so its run fills a tools folder
            // beside that folder rather than the one the other tests use.
            string program = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), script = Path.Combine(program, "source", "Update-Tools.ps1");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.Copy(Path.Combine(Root, "source", "Update-Tools.ps1"), script);
            Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + Engine.Quote(script));
            foreach (string tool in new[] { "yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "deno.exe" }) Assert.True(File.Exists(Path.Combine(program, "tools", tool)), tool);
            var info = new ProcessStartInfo("powershell.exe", "-NoProfile -File " + Engine.Quote(script) + " -EngineOnly") { UseShellExecute = false };
            // With the release base pointed at port 9 on the local machine, an engine-only run
            // must end with a nonzero exit code.
            info.EnvironmentVariables["POCKET_RELEASE_BASE"] = "http://127.0.0.1:9";
            using (var p = Process.Start(info)) { p.WaitForExit(); Assert.NotEqual(0, p.ExitCode); }
        }
    }
}
