/*
 * Downloads, checks and stages an application update, then hands it to a separate updater program,
 * with a dialog window driving each step. UpdateForm.RunUpdateAsync calls
 * UpdateEngine.DownloadAsync, VerifyZip, Extract and VerifyFiles in that order. All of them work
 * under a per-version zip and staging folder in local application data. Each step sends
 * UpdateProgress values to UpdateForm.Report, which moves them onto the UI thread and lights four
 * stage labels. Only after staging passes does the primary button switch to apply, which starts
 * MLN-Updater.exe with the current process id and then calls the onApply callback.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using MoistureLinkNeo;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MoistureLinkNeo
{
    public static class UpdateEngine
    {
        public static string WorkDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MoistureLinkNeo", "update");

        public static string ZipPath(UpdateInfo i) => Path.Combine(WorkDir, "MLN-v" + i.Version + ".zip");
        public static string StageDir(UpdateInfo i) => Path.Combine(WorkDir, "staging-v" + i.Version);

        /// <summary>
        /// Hashes the whole file and returns lowercase hex, so the later string comparisons with
        /// info.Sha256 match only when the manifest value is also lowercase hex.
        /// </summary>
        public static string Sha256File(string path)
        {
            using var fs = File.OpenRead(path);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }

        /// <summary>
        /// Converts to binary megabytes with one decimal, so 5242880 bytes gives "5.0 MB".
        /// </summary>
        public static string FmtSize(long b) => (b / 1048576.0).ToString("0.0") + " MB";

        /// <summary>Download zip with progress + resume via Range. Returns local zip path.</summary>
        public static async Task<string> DownloadAsync(UpdateInfo info, Action<UpdateProgress> report,
            CancellationToken ct)
        {
            Directory.CreateDirectory(WorkDir);
            string zip = ZipPath(info);
            // A zip already on disk is reused only when a hash is given and matches. The size test
            // runs first when the size is known, so a partial file is not hashed. With no Sha256
            // the cache is never used and the code falls through to resuming.
            if (File.Exists(zip) && (info.Size <= 0 || new FileInfo(zip).Length == info.Size)
                && !string.IsNullOrEmpty(info.Sha256) && Sha256File(zip) == info.Sha256)
            {
                report(new UpdateProgress { Phase = UpdatePhase.Download, Percent = 100, Detail = "cached" });
                return zip;
            }

            // Bytes left on disk by an earlier interrupted run; this becomes the start offset of
            // the Range request.
            long existing = File.Exists(zip) ? new FileInfo(zip).Length : 0;
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var req = new HttpRequestMessage(HttpMethod.Get, info.Url);
            bool append = false;
            // Resumes only when partial data exists and is shorter than the expected size, or the
            // size is unknown. If the file is already at or past info.Size, no Range is sent,
            // append stays false, and FileMode.Create overwrites it.
            if (existing > 0 && (info.Size <= 0 || existing < info.Size))
            {
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                append = true;
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed chunk
            // by chunk below instead of being buffered whole, which lets progress update during
            // the transfer.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Only a 206 reply means the server honoured the range. Any other status means the
            // body starts at byte 0, so the file is recreated and the counters restart from zero.
            // This runs before EnsureSuccessStatusCode.
            if (append && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                append = false;   // server ignored Range: restart
                existing = 0;
            }
            resp.EnsureSuccessStatusCode();
            long clen = resp.Content.Headers.ContentLength ?? -1;
            // On resume, Content-Length covers only the remaining part. For example, 30 MB on disk
            // plus a Content-Length of 70 MB gives a total of 100 MB. Without a length the code
            // falls back to info.Size, and a value of 0 or less turns off the percent and ETA.
            long total = clen > 0 ? existing + clen : info.Size;
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new FileStream(zip, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 81920, true);
            byte[] buf = new byte[81920];
            // got starts at the resumed byte count, so the percent includes earlier data, while
            // the speed below uses got - existing, which counts only bytes from this session.
            long got = existing; var sw = Stopwatch.StartNew(); int lastPct = -1;
            while (true)
            {
                int n = await src.ReadAsync(buf, 0, buf.Length, ct);
                if (n <= 0) break;
                await dst.WriteAsync(buf, 0, n, ct);
                got += n;
                // For example, 45 MB received of 100 MB gives 45. Math.Min keeps the value at 100
                // if the server sends more than the expected total.
                int pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0;
                // Reports whenever the whole percent changes, or once the stopwatch has passed 400
                // ms since this download began.
                if (pct != lastPct || sw.ElapsedMilliseconds > 400)
                {
                    lastPct = pct;
                    // The 0.05 s guard avoids a huge speed reading at the very start. For the ETA,
                    // 55 MB left at 5.5 MB/s gives 10 s, and -1 drops the ETA from the text.
                    double mbps = sw.Elapsed.TotalSeconds > 0.05
                        ? ((got - existing) / 1048576.0) / sw.Elapsed.TotalSeconds : 0;
                    long eta = total > 0 && mbps > 0.01 ? (long)((total - got) / 1048576.0 / mbps) : -1;
                    report(new UpdateProgress {
                        Phase = UpdatePhase.Download, Percent = pct,
                        Detail = FmtSize(got) + " / " + (total > 0 ? FmtSize(total) : "?")
                                 + " · " + mbps.ToString("0.0") + " MB/s" + (eta >= 0 ? " · " + eta + "s" : "") });
                }
            }
            // Flushes before returning so that VerifyZip hashes the complete file.
            await dst.FlushAsync(ct);
            return zip;
        }

        /// <summary>
        /// A missing or empty hash counts as a pass, so without a manifest hash the zip is never
        /// rejected here.
        /// </summary>
        public static bool VerifyZip(string zip, UpdateInfo info)
            => string.IsNullOrEmpty(info.Sha256) || Sha256File(zip) == info.Sha256;

        /// <summary>
        /// Deletes any staging folder left from an earlier attempt at this version, so stale files
        /// cannot survive. It then counts file entries first so each report can show done/total.
        /// </summary>
        public static string Extract(string zip, UpdateInfo info, Action<UpdateProgress> report)
        {
            string stage = StageDir(info);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            using var arch = System.IO.Compression.ZipFile.OpenRead(zip);
            int total = 0;
            foreach (var e in arch.Entries) if (!string.IsNullOrEmpty(e.FullName) && !e.FullName.EndsWith("/")) total++;
            int done = 0;
            foreach (var e in arch.Entries)
            {
                // Backslashes are normalised first so directory entries written with '\' are also
                // recognised and skipped. The path is then rebuilt with the platform separator.
                string rel = e.FullName.Replace('\\', '/');
                if (string.IsNullOrEmpty(rel) || rel.EndsWith("/")) continue;
                string dest = Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar));
                string? d = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                // Overwrite is on, so if two entries map to the same path, the later one replaces
                // the earlier.
                e.ExtractToFile(dest, true);
                done++;
                report(new UpdateProgress { Phase = UpdatePhase.Extract, Percent = total > 0 ? done * 100 / total : 100,
                    Detail = done + "/" + total });
            }
            return stage;
        }

        /// <summary>
        /// The main executable must be present in the staging folder. With no per-file hashes in
        /// the manifest, its presence alone is a pass. Otherwise every listed file must exist and
        /// match its hash exactly. Files not in the list are not checked.
        /// </summary>
        public static bool VerifyFiles(string stage, UpdateInfo info)
        {
            if (!File.Exists(Path.Combine(stage, "MoistureLinkNeo.exe"))) return false;
            if (info.Files.Count == 0) return true;
            foreach (var kv in info.Files)
            {
                string p = Path.Combine(stage, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(p) || Sha256File(p) != kv.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// The updater is taken from the install folder, not from staging, and a
        /// FileNotFoundException is thrown if it is absent. ArgumentList passes each value as its
        /// own argument, so paths with spaces stay whole. Process.Start does not wait for the
        /// updater.
        /// </summary>
        public static void LaunchUpdater(string stage, string target, string exe, int pid, string logPath)
        {
            string updater = Path.Combine(target, "MLN-Updater.exe");
            if (!File.Exists(updater)) throw new FileNotFoundException("MLN-Updater.exe 缺失", updater);
            var psi = new ProcessStartInfo(updater) { UseShellExecute = true, WorkingDirectory = target };
            foreach (var a in new[] { "--pid", pid.ToString(), "--stage", stage, "--target", target,
                                      "--exe", exe, "--log", logPath })
                psi.ArgumentList.Add(a);
            Process.Start(psi);
        }
    }

    /// <summary>
    /// Report maps Download, Verify, Extract, Ready and Apply to stage labels. Failed has no case
    /// there, since failures arrive with Error set and take the early return.
    /// </summary>
    public enum UpdatePhase { Download, Verify, Extract, Ready, Apply, Failed }

    /// <summary>Update flow: 4 visual stages, cancel during download, applying blocked while busy.</summary>
    public sealed class UpdateForm : Form
    {
        static readonly Color Green = Color.FromArgb(25, 127, 59);
        static readonly Color GreenLight = Color.FromArgb(230, 242, 234);
        static readonly Color TextC = Color.FromArgb(31, 41, 55);
        static readonly Color Muted = Color.FromArgb(138, 148, 143);
        static readonly Color Danger = Color.FromArgb(192, 57, 43);

        /// <summary>
        /// _working is true while RunUpdateAsync runs and turns the primary button into cancel.
        /// _readyToApply and _stage are set together only after VerifyFiles passes.
        /// </summary>
        readonly UpdateInfo _info;
        readonly Func<bool> _isBusy;
        readonly Action<string?> _onApply;
        CancellationTokenSource? _cts;
        string? _stage;
        bool _working, _readyToApply;

        Label _lblTitle = null!, _lblVer = null!, _lblPhase = null!, _lblPct = null!, _lblDetail = null!,
              _lblHint = null!;
        TextBox _txtNotes = null!;
        ProgressBar _bar = null!;
        Button _btnPrimary = null!, _btnLater = null!;
        /// <summary>
        /// Four stage labels, indexed 0–3 to match SetStage's argument.
        /// </summary>
        readonly Label?[] _stageLabels = new Label?[4];

        public UpdateForm(UpdateInfo info, Func<bool> isBusy, Action<string?> onApply)
        {
            // A null busy check is replaced by one that always returns false, so the later
            // _isBusy() calls cannot fail on null.
            _info = info; _isBusy = isBusy ?? (() => false); _onApply = onApply;
            Text = Lang.T("UpdTitle");
            Font = new Font("Microsoft YaHei", 9F);
            // Autoscaling is off because BuildUi places every control at fixed pixel positions
            // within the 520×356 client area.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(520, 356); BackColor = Color.White;
            BuildUi();
        }

        void BuildUi()
        {
            _lblTitle = new Label { Text = Lang.T("UpdFormTitle"), Location = new Point(24, 16),
                Size = new Size(360, 28), Font = new Font("Microsoft YaHei", 14F, FontStyle.Bold), ForeColor = TextC, BackColor = Color.Transparent };
            // Shows a fixed current-version string, the new version, and the size in MB taken from
            // _info.Size.
            _lblVer = new Label { Text = Lang.F("UpdVerLineFmt", "3.12.2", _info.Version, ((_info.Size / 1048576.0).ToString("0.0"))), Location = new Point(24, 50),
                Size = new Size(472, 22), ForeColor = Muted };
            _txtNotes = new TextBox { Location = new Point(24, 78), Size = new Size(472, 86), Multiline = true,
                ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = GreenLight, ForeColor = TextC,
                ScrollBars = ScrollBars.Vertical,
                Text = string.IsNullOrWhiteSpace(_info.Notes) ? "-" : _info.Notes };
            _lblPhase = new Label { Text = Lang.T("UpdPhaseDownload"), Location = new Point(24, 176),
                Size = new Size(360, 20), ForeColor = TextC };
            _lblPct = new Label { Text = "0%", Location = new Point(396, 176), Size = new Size(100, 20),
                TextAlign = ContentAlignment.MiddleRight, ForeColor = Green,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold) };
            _bar = new ProgressBar { Location = new Point(24, 202), Size = new Size(472, 14),
                Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous };
            _lblDetail = new Label { Text = "", Location = new Point(24, 222), Size = new Size(472, 20), ForeColor = Muted };
            // The translated stage names come as one slash-separated string. Missing parts become
            // empty labels, so a translation with fewer than four names does not throw. Label i
            // sits at x = 24 + 120·i.
            string[] stg = Lang.T("UpdStages").Split('/');
            for (int i = 0; i < 4; i++)
            {
                string name = i < stg.Length ? stg[i].Trim() : "";
                _stageLabels[i] = new Label { Text = name, Location = new Point(24 + i * 120, 250),
                    Size = new Size(112, 22), TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = i == 0 ? Green : Muted, BackColor = i == 0 ? GreenLight : Color.Transparent };
                Controls.Add(_stageLabels[i]!);
            }
            _lblHint = new Label { Text = Lang.T("UpdSafeHint"), Location = new Point(24, 278),
                Size = new Size(472, 32), ForeColor = Muted };
            _btnLater = new Button { Text = Lang.T("UpdBtnLater"), Location = new Point(280, 314), Size = new Size(100, 28) };
            _btnLater.Click += (s, e) => Close();
            _btnPrimary = new Button { Text = Lang.T("UpdBtnNow"), Location = new Point(396, 314), Size = new Size(100, 28),
                BackColor = Green, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnPrimary.FlatAppearance.BorderSize = 0;
            _btnPrimary.Click += OnPrimary;
            Controls.AddRange(new Control[] { _lblTitle, _lblVer, _txtNotes, _lblPhase, _lblPct, _bar,
                                              _lblDetail, _lblHint, _btnLater, _btnPrimary });
        }

        /// <summary>
        /// Lights every label up to and including idx, so progress looks cumulative. For example,
        /// idx 2 highlights the first three labels.
        /// </summary>
        void SetStage(int idx)
        {
            for (int i = 0; i < 4; i++)
            {
                var l = _stageLabels[i]!;
                bool on = i <= idx;
                l.ForeColor = on ? Green : Muted;
                l.BackColor = on ? GreenLight : Color.Transparent;
            }
        }

        /// <summary>
        /// Report can be called from pool threads, for example by Extract inside Task.Run.
        /// BeginInvoke queues the call without waiting, and any exception, such as one after the
        /// window handle is gone, is swallowed. The bar value is clamped to 0–100, but the label
        /// shows the raw percent.
        /// </summary>
        public void Report(UpdateProgress p)
        {
            if (InvokeRequired) { try { BeginInvoke(new Action<UpdateProgress>(Report), p); } catch { } return; }
            if (!string.IsNullOrEmpty(p.Error)) { _lblPhase.Text = Lang.T("UpdFailed") + p.Error; _lblPhase.ForeColor = Danger; return; }
            _lblPhase.ForeColor = TextC;
            _bar.Value = Math.Max(0, Math.Min(100, p.Percent));
            _lblPct.Text = p.Percent + "%";
            _lblDetail.Text = p.Detail ?? "";
            switch (p.Phase)
            {
                case UpdatePhase.Download: _lblPhase.Text = Lang.T("UpdPhaseDownload"); SetStage(1); break;
                case UpdatePhase.Verify: _lblPhase.Text = Lang.T("UpdPhaseVerify"); SetStage(2); break;
                case UpdatePhase.Extract: _lblPhase.Text = Lang.T("UpdPhaseExtract"); SetStage(2); break;
                case UpdatePhase.Ready: _lblPhase.Text = Lang.T("UpdPhaseDone"); SetStage(3); break;
                case UpdatePhase.Apply: _lblPhase.Text = Lang.T("UpdPhaseApply"); SetStage(3); break;
            }
        }

        /// <summary>
        /// One button has three roles chosen by state: cancel while working, apply once staged,
        /// otherwise start. Because the _working test comes first, cancelling is never blocked by
        /// the busy check.
        /// </summary>
        async void OnPrimary(object? sender, EventArgs e)
        {
            if (_working) { _cts?.Cancel(); return; }
            if (_isBusy())
            {
                MessageBox.Show(this, Lang.T("UpdBusyBlock"), Lang.T("UpdTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_readyToApply) { ApplyAndExit(); return; }
            await RunUpdateAsync();
        }

        async Task RunUpdateAsync()
        {
            // Clears any state from a failed attempt so that a retry starts fresh.
            _working = true; _readyToApply = false; _stage = null;
            _btnPrimary.Text = Lang.T("DialogCancel");
            _cts = new CancellationTokenSource();
            try
            {
                var ct = _cts.Token;
                string zip = await UpdateEngine.DownloadAsync(_info, Report, ct);
                // DownloadAsync can finish normally just as cancel is pressed; this check still
                // stops the flow before verification.
                ct.ThrowIfCancellationRequested();
                Report(new UpdateProgress { Phase = UpdatePhase.Verify, Percent = 100 });
                // Hashing and extraction run on the thread pool so the window stays responsive.
                // The token passed to Task.Run only stops work that has not started yet.
                bool ok = await Task.Run(() => UpdateEngine.VerifyZip(zip, _info), ct);
                if (!ok) throw new Exception(Lang.T("ShaFail"));
                string stage = await Task.Run(() => UpdateEngine.Extract(zip, _info, Report), ct);
                Report(new UpdateProgress { Phase = UpdatePhase.Verify, Percent = 100 });
                ok = await Task.Run(() => UpdateEngine.VerifyFiles(stage, _info), ct);
                if (!ok) throw new Exception(Lang.T("ShaFail"));
                // This is the only place _readyToApply becomes true, so only a fully verified
                // staging folder leads the next click to ApplyAndExit.
                _stage = stage; _readyToApply = true;
                Report(new UpdateProgress { Phase = UpdatePhase.Ready, Percent = 100 });
                _btnPrimary.Text = Lang.T("UpdBtnApply");
            }
            catch (OperationCanceledException)
            {
                // A cancel resets the dialog to stage 0 with no message. The partial zip stays in
                // WorkDir, so the next attempt can resume it with a Range request.
                _bar.Value = 0; _lblPct.Text = "0%"; _lblDetail.Text = "";
                _lblPhase.Text = Lang.T("UpdPhaseDownload"); SetStage(0);
                _btnPrimary.Text = Lang.T("UpdBtnNow");
            }
            catch (Exception ex)
            {
                // Any other failure clears the staged state, shows the error in red in the phase
                // label, and repeats it in a warning box.
                _readyToApply = false; _stage = null;
                Report(new UpdateProgress { Phase = UpdatePhase.Failed, Error = ex.Message });
                _btnPrimary.Text = Lang.T("UpdBtnNow");
                MessageBox.Show(this, Lang.T("UpdFailed") + ex.Message, Lang.T("UpdTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on every path, so the button never stays in its cancel role after the
                // attempt ends.
                _working = false; _cts = null;
            }
        }

        /// <summary>
        /// Checks the busy state again just before launching. The target is the folder of the
        /// running executable, and the updater log goes under the roaming application-data folder.
        /// </summary>
        void ApplyAndExit()
        {
            if (_isBusy())
            {
                MessageBox.Show(this, Lang.T("UpdBusyBlock"), Lang.T("UpdTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                string target = Path.GetDirectoryName(Application.ExecutablePath)!;
                string exe = Application.ExecutablePath;
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MoistureLinkNeo", "logs", "updater.log");
                UpdateEngine.LaunchUpdater(_stage!, target, exe, Environment.ProcessId, log);
                // The Apply stage and the onApply callback run only after the updater has started.
                // If the launch fails, a warning is shown and _readyToApply stays true, so a later
                // click can try again.
                Report(new UpdateProgress { Phase = UpdatePhase.Apply, Percent = 100 });
                _onApply?.Invoke(_stage);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("UpdFailed") + ex.Message, Lang.T("UpdTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the dialog cancels any download in progress; the try/catch keeps closing
            // from failing because of the cancel.
            try { _cts?.Cancel(); } catch { }
            base.OnFormClosing(e);
        }
    }

    public enum LicStatus { Licensed, Trial, Expired, Broken }

    /// <summary>
    /// A plain value type holding one int and four doubles; as a struct, assigning it copies all
    /// five fields.
    /// </summary>
    public struct ReportRow { public int Sec; public double Weight, Moisture, Solid, Temp; }
}
