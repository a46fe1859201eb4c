/*
 * A Windows Forms window that takes a YouTube URL, an output kind (MP4, MP3 or WAV), a height cap
 * and a target folder, then runs yt-dlp from the tools folder on a worker thread and shows its
 * output live. Lines from the child process go through OnLine, which records any FILE: path at
 * once and hands progress, status and log updates to the UI thread through Post. The running
 * process and its job handle are shared between the worker thread (Run) and the UI thread (Cancel)
 * under processLock. The busy and updating flags decide which buttons work and whether the window
 * may close. Settings live in data/settings.xml, and each run's log is written to data/latest.log
 * when it ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace YouTubePocket
{
    public class PocketForm : Form
    {
        /// <summary>
        /// The executable's base directory; tools, data, source, the help file and the child's
        /// working directory are all resolved from here.
        /// </summary>
        readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        TextBox url, folder, details;
        ComboBox mode, quality;
        Button paste, browse, start, cancel, open, update;
        Label status, hint;
        ProgressBar progress;
        /// <summary>
        /// Set only while a Download is in progress; Download's finally disposes it and sets it to
        /// null, so Cancel does nothing between runs.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Written by Run on a worker thread and read by Cancel on the UI thread, so both these
        /// fields are touched only under processLock.
        /// </summary>
        Process running;
        IntPtr runningJob = IntPtr.Zero;
        readonly object processLock = new object();
        /// <summary>
        /// busy covers both a download and a tool update; updating marks the update, which cannot
        /// be cancelled or closed over.
        /// </summary>
        bool busy, updating;
        /// <summary>
        /// Written on the process output reader threads and read on the UI thread after the run,
        /// hence volatile.
        /// </summary>
        volatile string lastFile = "";
        string lastLog = "";
        readonly Color ink = Color.FromArgb(28, 39, 57);
        readonly Color muted = Color.FromArgb(100, 113, 134);
        readonly Color blue = Color.FromArgb(38, 99, 235);

        /// <summary>
        /// Win32 job object calls: putting the child in a job lets Cancel end it together with any
        /// processes it starts later, in one call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        public PocketForm()
        {
            Text = "YouTube Pocket";
            Font = new Font("Yu Gothic UI", 10F);
            ClientSize = new Size(760, 714);
            MinimumSize = new Size(776, 753);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 248, 252);
            ForeColor = ink;
            Icon = SystemIcons.Application;

            LabelAt("YouTube Pocket", 30, 24, 540, 40, 23, true);
            LabelAt("動画も、音声も。URLを貼って、かんたん保存。", 32, 70, 690, 28, 11, false).ForeColor = muted;
            var card = new Panel { Left = 26, Top = 112, Width = 708, Height = 327, BackColor = Color.White };
            Controls.Add(card);
            LabelOn(card, "01   YouTubeのURL", 20, 16, 600, 25, true);
            url = new TextBox { Left = 20, Top = 48, Width = 548, Height = 32, Font = new Font("Yu Gothic UI", 11F), AccessibleName = "YouTubeのURL" };
            card.Controls.Add(url);
            paste = ButtonOn(card, "貼り付け", 580, 45, 108, 36, false);
            // Clipboard access can throw, for example when another program holds the clipboard, so
            // the error is shown instead of crashing.
            paste.Click += delegate {
                try { if (Clipboard.ContainsText()) url.Text = Clipboard.GetText().Trim(); }
                catch (Exception ex) { ShowError(ex.Message); }
            };
            LabelOn(card, "02   保存するもの", 20, 101, 280, 25, true);
            LabelOn(card, "画質（動画のみ）", 372, 101, 280, 25, true);
            mode = new ComboBox { Left = 20, Top = 133, Width = 326, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "保存形式" };
            mode.Items.AddRange(new object[] { "動画  /  MP4", "音声のみ  /  MP3", "音声のみ  /  WAV" }); mode.SelectedIndex = 0;
            quality = new ComboBox { Left = 372, Top = 133, Width = 316, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "動画の画質" };
            quality.Items.AddRange(new object[] { "1080pまで（おすすめ）", "720pまで（容量を抑える）", "2160pまで（4K）" }); quality.SelectedIndex = 0;
            card.Controls.Add(mode); card.Controls.Add(quality);
            hint = LabelOn(card, "選んだ画質を上限に、取得できる画質で保存します。", 20, 174, 668, 26, false);
            hint.ForeColor = muted;
            mode.SelectedIndexChanged += delegate { RefreshMode(); };
            LabelOn(card, "03   保存先", 20, 218, 600, 25, true);
            folder = new TextBox { Left = 20, Top = 250, Width = 548, ReadOnly = true, BackColor = Color.White, AccessibleName = "保存先フォルダ" };
            card.Controls.Add(folder);
            browse = ButtonOn(card, "変更", 580, 246, 108, 36, false);
            browse.Click += delegate {
                // The dialog starts at the current folder, and the choice is saved at once.
                using (var d = new FolderBrowserDialog { Description = "動画・音声の保存先を選んでください", SelectedPath = folder.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) { folder.Text = d.SelectedPath; SaveSettings(); }
            };
            start = ButtonOn(this, "ダウンロード", 26, 457, 554, 49, true);
            cancel = ButtonOn(this, "中止", 594, 457, 140, 49, false); cancel.Enabled = false;
            start.Click += async delegate { await Download(); };
            cancel.Click += delegate { Cancel(); };
            status = LabelAt("URLを貼り付けてください", 28, 524, 704, 30, 11, true);
            progress = new ProgressBar { Left = 28, Top = 562, Width = 704, Height = 7, Style = ProgressBarStyle.Continuous };
            Controls.Add(progress);
            open = ButtonOn(this, "保存先を開く", 26, 589, 172, 37, false);
            open.Click += delegate { try { Directory.CreateDirectory(folder.Text); Process.Start(new ProcessStartInfo(folder.Text) { UseShellExecute = true }); } catch (Exception ex) { ShowError(ex.Message); } };
            update = ButtonOn(this, "取得ツールを更新", 212, 589, 190, 37, false);
            update.Click += async delegate { await UpdateTools(); };
            var detailsButton = ButtonOn(this, "詳細ログ", 416, 589, 140, 37, false);
            detailsButton.Click += delegate { ShowDetails(); };
            var help = ButtonOn(this, "使い方", 570, 589, 164, 37, false);
            help.Click += delegate { try { Process.Start(new ProcessStartInfo(Path.Combine(root, "使い方.txt")) { UseShellExecute = true }); } catch (Exception ex) { ShowError(ex.Message); } };
            LabelAt("ご自身の動画や、保存・利用の許可がある動画にお使いください。", 28, 648, 700, 25, 9, false).ForeColor = muted;
            LabelAt("広告なし  ·  アカウント登録なし  ·  パソコンに直接保存", 28, 675, 700, 23, 9, false).ForeColor = muted;
            // Never added to the window; it is a hidden buffer for the log that ShowDetails,
            // FriendlyError and SaveLog read.
            details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 9F) };
            // The handler wired above already runs when LoadSettings changes the mode; the
            // explicit RefreshMode covers a mode that stays at index 0.
            LoadSettings(); RefreshMode();
            // While busy, closing is refused: a download is cancelled and the user must close
            // again, and during an update only a message is shown.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (busy) { e.Cancel = true; if (!updating) Cancel(); else status.Text = "更新が終わってから閉じてください。"; }
                else SaveSettings();
            };
        }

        Label LabelAt(string text, int x, int y, int w, int h, float size, bool bold) { var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Yu Gothic UI", size, bold ? FontStyle.Bold : FontStyle.Regular) }; Controls.Add(l); return l; }
        Label LabelOn(Control parent, string text, int x, int y, int w, int h, bool bold) { var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Yu Gothic UI", 10F, bold ? FontStyle.Bold : FontStyle.Regular) }; parent.Controls.Add(l); return l; }
        Button ButtonOn(Control parent, string text, int x, int y, int w, int h, bool primary) { var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat, BackColor = primary ? blue : Color.White, ForeColor = primary ? Color.White : ink, Cursor = Cursors.Hand }; b.FlatAppearance.BorderColor = primary ? blue : Color.FromArgb(215, 222, 233); parent.Controls.Add(b); return b; }
        /// <summary>
        /// Quality applies only to MP4 (index 0) and is locked while busy.
        /// </summary>
        void RefreshMode() { quality.Enabled = !busy && mode.SelectedIndex == 0; hint.Text = mode.SelectedIndex == 0 ? "選んだ画質を上限に、取得できる画質で保存します。" : mode.SelectedIndex == 1 ? "MP3：容量が小さく、普段使いにおすすめです。" : "WAV：編集向け。容量は大きくなります（元の音質は変わりません）。"; }
        void ShowError(string text) { MessageBox.Show(this, text, "YouTube Pocket", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        string DataPath { get { return Path.Combine(root, "data"); } }
        /// <summary>
        /// Defaults to Downloads\YouTube Pocket under the user profile; a stored folder is used
        /// only if it is rooted, and indices only if they are 0 to 2. Any load failure leaves the
        /// defaults.
        /// </summary>
        void LoadSettings() { folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "YouTube Pocket"); try { var x = XDocument.Load(Path.Combine(DataPath, "settings.xml")).Root; string s = (string)x.Element("folder"); if (!string.IsNullOrEmpty(s) && Path.IsPathRooted(s)) folder.Text = s; int m; if (int.TryParse((string)x.Element("mode"), out m) && m >= 0 && m < 3) mode.SelectedIndex = m; int q; if (int.TryParse((string)x.Element("quality"), out q) && q >= 0 && q < 3) quality.SelectedIndex = q; } catch { } }
        void SaveSettings() { try { Directory.CreateDirectory(DataPath); new XDocument(new XElement("settings", new XElement("folder", folder.Text), new XElement("mode", mode.SelectedIndex), new XElement("quality", quality.SelectedIndex))).Save(Path.Combine(DataPath, "settings.xml")); } catch { } }
        /// <summary>
        /// Cancel stays disabled during an update; the marquee shows activity until a percentage
        /// arrives.
        /// </summary>
        void SetBusy(bool value) { busy = value; start.Enabled = !value; url.Enabled = !value; paste.Enabled = !value; mode.Enabled = !value; browse.Enabled = !value; update.Enabled = !value; cancel.Enabled = value && !updating; RefreshMode(); if (value) { progress.Value = 0; progress.Style = ProgressBarStyle.Marquee; } else { progress.Style = ProgressBarStyle.Continuous; } }
        /// <summary>
        /// Drops the action if the form is gone or has no handle yet; the swallowed exception
        /// covers the handle being destroyed between the check and BeginInvoke.
        /// </summary>
        void Post(Action a) { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(a); } catch (InvalidOperationException) { } } }
        /// <summary>
        /// Runs on reader threads; null marks end of stream. lastFile is set here directly rather
        /// than through Post, so it is already set when Run returns.
        /// </summary>
        void OnLine(string line) { if (line == null) return; if (line.StartsWith("FILE:")) lastFile = line.Substring(5).Trim();
            Post(delegate {
                // Keeps the box bounded: past 100,000 characters only the last 50,000 remain, so a
                // 100,040-character log drops to 50,000 before the new line.
                if (details.TextLength > 100000) details.Text = details.Text.Substring(details.TextLength - 50000);
                details.AppendText(line + Environment.NewLine);
                // For example, "PROGRESS: 42.7%" parses with the invariant culture to 42.7, then
                // truncates to 42 and is clamped to 0–100; the status shows the text after the
                // 9-character prefix.
                if (line.StartsWith("PROGRESS:")) { var m = Regex.Match(line, @"PROGRESS:\s*([\d.]+)%"); double p; if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p)) { progress.Style = ProgressBarStyle.Continuous; progress.Value = Math.Max(0, Math.Min(100, (int)p)); } status.Text = "取得中  " + line.Substring(9).Trim(); return; }
                // Post-processing steps give no percentage, so the bar goes back to marquee.
                if (line.StartsWith("[ExtractAudio]") || line.StartsWith("[Merger]") || line.StartsWith("[VideoConvertor]")) { progress.Style = ProgressBarStyle.Marquee; status.Text = "ファイルを仕上げています…"; }
            });
        }
        /// <summary>
        /// Blocks until the child exits and returns its exit code; throws
        /// OperationCanceledException if cancelled before start or by the time it exits.
        /// </summary>
        int Run(string exe, string args, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            using (var p = new Process()) {
                p.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = root };
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(e.Data); };
                // Checking the token inside the lock pairs with Cancel, which cancels before
                // taking the same lock: either Cancel sees running and kills it, or Run sees the
                // cancellation and never starts.
                lock (processLock) { token.ThrowIfCancellationRequested(); p.Start(); running = p;
                    runningJob = CreateJobObject(IntPtr.Zero, null);
                    // If the job cannot be created or assigned, runningJob stays zero and Cancel
                    // falls back to taskkill.
                    if (runningJob != IntPtr.Zero && !AssignProcessToJobObject(runningJob, p.Handle)) { CloseHandle(runningJob); runningJob = IntPtr.Zero; }
                }
                // The parameterless WaitForExit also waits for the redirected streams to drain, so
                // every line has reached OnLine before the exit code is read.
                try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(); token.ThrowIfCancellationRequested(); return p.ExitCode; }
                finally { lock (processLock) { running = null; if (runningJob != IntPtr.Zero) { CloseHandle(runningJob); runningJob = IntPtr.Zero; } } }
            }
        }
        /// <summary>
        /// Ignored with no download or during an update. It tries TerminateJobObject first; with no
        /// job or on failure, it runs taskkill on the process tree, waits up to 3 seconds, then
        /// calls Kill. Errors are swallowed because the child may already have exited.
        /// </summary>
        void Cancel() { if (cancellation == null || updating) return; cancellation.Cancel(); cancel.Enabled = false; status.Text = "中止しています…"; lock (processLock) { if (running != null) { try { if (runningJob == IntPtr.Zero || !TerminateJobObject(runningJob, 1)) { using (var k = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + running.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true })) k.WaitForExit(3000); if (!running.HasExited) running.Kill(); } } catch { } } } }
        async Task Download() {
            string normalized;
            // An exception from normalization is shown as a message, and nothing starts.
            try { normalized = Engine.NormalizeUrl(url.Text); }
            catch (Exception ex) { ShowError(ex.Message); return; }
            string tools = Path.Combine(root, "tools");
            // All four tools must exist; the first missing one is named.
            foreach (string needed in new[] { "yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "deno.exe" })
                if (!File.Exists(Path.Combine(tools, needed))) { ShowError("必要なファイルがありません。フォルダ全体を展開し直すか、source内のUpdate-Tools.ps1で修復してください。\n不足：" + needed); return; }
            // Write probe: a uniquely named file created with CreateNew and DeleteOnClose
            // disappears on dispose; any failure means the folder is not usable.
            try { Directory.CreateDirectory(folder.Text); using (var probe = new FileStream(Path.Combine(folder.Text, ".pocket-write-test-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { } }
            catch (Exception ex) { ShowError("保存先に書き込めません。「変更」で別のフォルダを選んでください。\n" + ex.Message); return; }
            // Indices map to these arrays in the same order as the combo items, so mode 1 and
            // quality 1 give "MP3" and 720.
            string format = new string[] { "MP4", "MP3", "WAV" }[mode.SelectedIndex]; int height = new int[] { 1080, 720, 2160 }[quality.SelectedIndex];
            string args = Engine.Arguments(normalized, folder.Text, format, height, tools);
            // Clearing lastFile stops a path from an earlier run from counting as success.
            SaveSettings(); lastFile = ""; details.Clear(); cancellation = new CancellationTokenSource();
            SetBusy(true); status.Text = "動画の情報を確認しています…";
            try {
                int code = await Task.Run(() => Run(Path.Combine(tools, "yt-dlp.exe"), args, cancellation.Token));
                // This BeginInvoke is queued behind every Post made while Run was reading output,
                // so awaiting it guarantees details holds the full log before it is checked.
                var flushed = new TaskCompletionSource<bool>(); BeginInvoke(new Action(delegate { flushed.SetResult(true); })); await flushed.Task;
                // Success needs exit code 0, a reported FILE: path and that file on disk.
                if (code == 0 && lastFile.Length > 0 && File.Exists(lastFile)) { progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; status.Text = "保存しました。「保存先を開く」から確認できます。"; }
                else { progress.Value = 0; status.Text = "保存できませんでした。詳細ログを確認してください。"; ShowError(FriendlyError(details.Text)); }
            } catch (OperationCanceledException) { progress.Value = 0; status.Text = "中止しました。途中のファイルは再実行時に利用します。"; }
            catch (Exception ex) { status.Text = "エラーが発生しました。"; OnLine(ex.ToString()); ShowError(ex.Message); }
            finally { SetBusy(false); cancellation.Dispose(); cancellation = null; SaveLog(); }
        }
        /// <summary>
        /// The first matching rule wins, so a log with both "Private video" and "403" gets the
        /// unavailable message; "403" and "429" match anywhere in the text.
        /// </summary>
        static string FriendlyError(string log) {
            if (log.Contains("Sign in") || log.Contains("confirm you") || log.Contains("age-restricted")) return "YouTube側でログイン確認や年齢確認が必要です。このアプリでは取得できません。\n別の公開動画でお試しください。";
            if (log.Contains("Private video") || log.Contains("Video unavailable") || log.Contains("not available")) return "非公開・削除済み・地域制限などにより、この動画を取得できません。";
            if (log.Contains("does not pass filter")) return "ライブ配信中・公開前の動画には対応していません。配信終了後にお試しください。";
            if (log.Contains("403") || log.Contains("429")) return "YouTube側から取得が制限されました。しばらく待つか、「取得ツールを更新」後に再試行してください。";
            return "取得できませんでした。URLとネット接続を確認してください。\n「取得ツールを更新」で改善する場合があります。原因は「詳細ログ」で確認できます。";
        }
        /// <summary>
        /// Runs with CancellationToken.None and updating set, so neither Cancel nor closing
        /// interrupts it.
        /// </summary>
        async Task UpdateTools() { updating = true; details.Clear(); SetBusy(true); status.Text = "取得ツールを更新しています…"; try { int code = await Task.Run(() => Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + Engine.Quote(Path.Combine(root, "source", "Update-Tools.ps1")) + " -EngineOnly", CancellationToken.None)); status.Text = code == 0 ? "取得ツールを更新しました。" : "更新できませんでした。詳細ログを確認してください。"; } catch (Exception ex) { status.Text = "更新できませんでした。"; OnLine(ex.ToString()); } finally { updating = false; SetBusy(false); SaveLog(); } }
        /// <summary>
        /// Overwrites the previous log in UTF-8 after each download or update.
        /// </summary>
        void SaveLog() { try { Directory.CreateDirectory(DataPath); lastLog = Path.Combine(DataPath, "latest.log"); File.WriteAllText(lastLog, details.Text, Encoding.UTF8); } catch { } }
        /// <summary>
        /// Shows the in-memory log, falling back to latest.log when it is empty, as after a
        /// restart.
        /// </summary>
        void ShowDetails() { using (var win = new Form { Text = "詳細ログ — YouTube Pocket", Size = new Size(800, 480), StartPosition = FormStartPosition.CenterParent }) { var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = details.Text, Font = new Font("Consolas", 10F) }; if (box.TextLength == 0 && File.Exists(Path.Combine(DataPath, "latest.log"))) try { box.Text = File.ReadAllText(Path.Combine(DataPath, "latest.log")); } catch { } win.Controls.Add(box); win.ShowDialog(this); } }
    }
}
