using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MoistureLinkNeo.Tests
{
    /// <summary>Jobs 14 (online update) and 15/16 (mail): the update server and the mail server
    /// run on 127.0.0.1, started and stopped by the tests.</summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// A new temp root for each test, since xUnit creates a new instance of the class for each
        /// test.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "mln-svc-" + Guid.NewGuid().ToString("N"));
        readonly List<IDisposable> _own = new List<IDisposable>();
        public ServiceTests() { Directory.CreateDirectory(_root); }
        public void Dispose()
        {
            // Released in reverse order of registration; each error is ignored, so one failing
            // Dispose does not stop the rest.
            foreach (var d in Enumerable.Reverse(_own)) try { d.Dispose(); } catch { }
            try { Directory.Delete(_root, true); } catch { }
        }
        /// <summary>
        /// Returns its argument, so a resource is created and registered in one expression.
        /// </summary>
        T Own<T>(T d) where T : IDisposable { _own.Add(d); return d; }

        static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

        // ---------------- online update ----------------

        [Fact]
        public void ManualCheckDownloadsVerifiesAndMLNUpdaterSwapsAndRestarts()
        {
            var srv = Own(new RangeServer(Path.Combine(_root, "www")));
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Version 3.12.3 holds the built exe, a readme whose text names the version, and a
            // file in a subfolder, so the swap must also create folders.
            Pkg.Make(srv, "3.12.3", new Dictionary<string, byte[]> {
                ["MoistureLinkNeo.exe"] = File.ReadAllBytes(Path.Combine(bin, "MoistureLinkNeo.exe")),
                ["readme.txt"] = Utf8("v3.12.3"), ["lang/whatsnew.txt"] = Utf8("new") });
            // config.txt is written into the data folder before start, so the start-up check and
            // the manual check both use the local server.
            var h = Own(AppHost.Start(d => File.WriteAllText(Path.Combine(d, "config.txt"), "update_url=" + srv.Base + "/\n")));

            // Manual check (the settings page button) → UpdateForm → download, verify, extract, per-file check.
            Assert.True(AppHost.WaitFor(() => !h.Field<bool>("_updBusy"), 15000), "start-up check still busy");
            h.Form.BeginInvoke(new Action(() => h.Call("CheckUpdate", false)));   // as the button's click: the dialog is modal
            var dlg = h.WaitDialog<UpdateForm>();
            h.Form.BeginInvoke(new Action(() => UiX.Click(UiX.Get<Control>(dlg, "_btnPrimary"))));
            // Polls the dialog's _readyToApply on the UI thread for up to 20 s; on failure the
            // message shows the phase label's text.
            Assert.True(AppHost.WaitFor(() => h.Ui(() => UiX.Get<bool>(dlg, "_readyToApply")), 20000),
                "not ready: " + h.Ui(() => UiX.Get<Control>(dlg, "_lblPhase").Text));
            // _stage is the folder the verified package was extracted to, which LaunchUpdater is
            // given below.
            string stage = h.Ui(() => UiX.Get<string>(dlg, "_stage"));
            Assert.Equal("v3.12.3", File.ReadAllText(Path.Combine(stage, "readme.txt")));

            // Apply: this process can't exit and its ExecutablePath is the test host, so the one
            // replaced is a terminal running from a copy of the program folder (same data folder).
            // LaunchUpdater gets what ApplyAndExit passes; killing it stands for Application.Exit.
            string app = Path.Combine(_root, "app");
            Directory.CreateDirectory(app);
            // Only .dll, .exe and .config files are copied, which is enough for the copy to run.
            foreach (var f in Directory.GetFiles(bin).Where(f => Regex.IsMatch(f, @"\.(dll|exe|config)$")))
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            // The old readme text lets the check below prove this file was replaced.
            File.WriteAllText(Path.Combine(app, "readme.txt"), "v3.12.2");
            string exe = Path.Combine(app, "MoistureLinkNeo.exe"), home = Path.Combine(_root, "home");
            Directory.CreateDirectory(home);
            // Mono's registry is in $HOME/.mono: the copies get their own.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            // Registered before the copy starts, so Dispose ends both the copy and any restarted
            // one even when an assertion fails.
            Own(new Killer(app));
            var old = Process.Start(psi);
            Assert.True(AppHost.WaitFor(() => Killer.Find(app).Any(), 10000), "terminal copy did not start");
            string log = Path.Combine(h.Dir, "MoistureLinkNeo", "logs", "updater.log");
            string realHome = Environment.GetEnvironmentVariable("HOME");
            // The process's own HOME is changed only around LaunchUpdater and is put back in
            // finally, so processes started later by this test host are not affected.
            Environment.SetEnvironmentVariable("HOME", home);   // inherited by MLN-Updater and the restarted terminal
            try { UpdateEngine.LaunchUpdater(stage, app, exe, old.Id, log); }
            finally { Environment.SetEnvironmentVariable("HOME", realHome); }
            old.Kill();

            // Up to 20 s for the updater's success line; on failure the assertion message is the
            // log itself.
            Assert.True(AppHost.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("UPDATE OK, restarting"), 20000),
                File.Exists(log) ? File.ReadAllText(log) : "no updater.log");
            Assert.Equal("v3.12.3", File.ReadAllText(Path.Combine(app, "readme.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "lang", "whatsnew.txt")));
            // After a successful swap neither the backup folder nor the staging folder may remain.
            Assert.False(Directory.Exists(Path.Combine(app, "_update_backup")) || Directory.Exists(stage));
            // A process running from the app folder with a PID other than the killed one shows the
            // terminal was restarted.
            Assert.True(AppHost.WaitFor(() => Killer.Find(app).Any(p => p != old.Id), 10000), "terminal not restarted");
        }

        [Fact]
        public void DownloadResumesAPartialZipWithRange()
        {
            // The data folder is set first, so UpdateEngine.WorkDir and ZipPath lie under this
            // test's root.
            AppHost.UseDataDir(Path.Combine(_root, "data"));
            var srv = Own(new RangeServer(Path.Combine(_root, "www")));
            // 300000 random bytes with seed 1 barely compress, so the zip is larger than the
            // 100000-byte and 5000-byte partial files written below.
            var big = new byte[300000]; new Random(1).NextBytes(big);
            var info = Pkg.Make(srv, "4.0.0", new Dictionary<string, byte[]> { ["MoistureLinkNeo.exe"] = big });
            byte[] whole = File.ReadAllBytes(Path.Combine(srv.Dir, "MLN-v4.0.0.zip"));
            string zip = UpdateEngine.ZipPath(info);
            var seen = new List<UpdateProgress>();
            // The async download runs on a pool thread and is waited for; seen collects every
            // progress report.
            string Get() => Task.Run(() => UpdateEngine.DownloadAsync(info, seen.Add, CancellationToken.None)).Result;

            Directory.CreateDirectory(UpdateEngine.WorkDir);
            // A partial download: the first 100000 bytes of the real zip.
            File.WriteAllBytes(zip, whole.Take(100000).ToArray());
            Assert.Equal(zip, Get());
            // Exactly one zip request so far, and it resumed at byte 100000.
            Assert.Equal(new[] { "bytes=100000-" }, srv.Ranges);
            Assert.Equal(whole, File.ReadAllBytes(zip));
            Assert.Equal(100, seen.Last().Percent);

            // A whole, verified zip is not fetched again.
            Get();
            // Still a single recorded zip request: the whole zip already on disk was not
            // downloaded again.
            Assert.Single(srv.Ranges);
            Assert.Equal("cached", seen.Last().Detail);

            // A server that ignores Range answers 200: the download starts over.
            srv.IgnoreRange = true;
            File.WriteAllBytes(zip, whole.Take(5000).ToArray());
            Get();
            // The engine still sends a Range; the server's 200 with the whole file must replace
            // the partial file, which the byte comparison below checks.
            Assert.Equal("bytes=5000-", srv.Ranges.Last());
            Assert.Equal(whole, File.ReadAllBytes(zip));
        }

        [Fact]
        public void VerifyRejectsWrongHashesAndExtractStagesTheFiles()
        {
            AppHost.UseDataDir(Path.Combine(_root, "data"));
            // The package is built straight into the root with a placeholder URL; no server is
            // needed, because nothing is downloaded.
            var info = Pkg.Make(_root, "http://127.0.0.1", "4.1.0", new Dictionary<string, byte[]> {
                ["MoistureLinkNeo.exe"] = Utf8("exe"), ["sub/a.dll"] = Utf8("a") });
            string zip = Path.Combine(_root, "MLN-v4.1.0.zip");
            Assert.True(UpdateEngine.VerifyZip(zip, info));
            string good = info.Sha256;
            // 64 zeros: a well-formed hash that does not match the zip.
            info.Sha256 = new string('0', 64);
            Assert.False(UpdateEngine.VerifyZip(zip, info));
            info.Sha256 = "";
            Assert.True(UpdateEngine.VerifyZip(zip, info));   // no hash in the manifest: not checked
            info.Sha256 = good;

            var seen = new List<UpdateProgress>();
            string stage = UpdateEngine.Extract(zip, info, seen.Add);
            Assert.Equal(UpdateEngine.StageDir(info), stage);
            Assert.Equal("a", File.ReadAllText(Path.Combine(stage, "sub", "a.dll")));
            // With two entries in the package, extraction reports 50 and then 100.
            Assert.Equal(new[] { 50, 100 }, seen.Select(p => p.Percent));
            Assert.True(UpdateEngine.VerifyFiles(stage, info));

            File.WriteAllText(Path.Combine(stage, "sub", "a.dll"), "tampered");
            Assert.False(UpdateEngine.VerifyFiles(stage, info));
            info.Files.Clear();
            Assert.True(UpdateEngine.VerifyFiles(stage, info));          // no file list: only the exe must be there
            File.Delete(Path.Combine(stage, "MoistureLinkNeo.exe"));
            Assert.False(UpdateEngine.VerifyFiles(stage, info));
        }

        /// <summary>
        /// Lets test JSON use single quotes; all of them become double quotes, so values here
        /// cannot contain an apostrophe.
        /// </summary>
        static UpdateInfo Parse(string json) => UpdateInfo.Parse(json.Replace('\'', '"'));

        [Fact]
        public void ManifestParseRules()
        {
            // Four file entries: a backslash path ("\\\\" in C# is an escaped backslash in the
            // JSON), the same path with '/', an empty path and an empty hash. Both hashes carry
            // spaces or uppercase.
            var u = Parse("{'version':'3.13.0','url':'http://127.0.0.1/x.zip','size':12.5,'sha256':' ABCD ','files':[" +
                "{'path':'lang\\\\a.dll','sha256':'FF'},{'path':'lang/a.dll','sha256':'EE '},{'path':'','sha256':'1'},{'path':'b','sha256':''}]}");
            Assert.Equal("abcd", u.Sha256);
            Assert.Equal(0, u.Size);                                           // not a whole number
            Assert.Equal("ee", Assert.Single(u.Files, kv => kv.Key == "lang/a.dll").Value);   // backslash → '/', last wins
            Assert.Single(u.Files);                                            // empty path or hash skipped
            Assert.Equal(7, Parse("{'version':'1','url':'u','size':7}").Size);
            // Blank version gives FormatException, missing url or file hash gives
            // KeyNotFoundException, a numeric version gives InvalidOperationException, and text
            // that is not JSON gives a JsonException.
            Assert.Throws<FormatException>(() => Parse("{'version':' ','url':'u'}"));
            Assert.Throws<KeyNotFoundException>(() => Parse("{'version':'1'}"));
            Assert.Throws<KeyNotFoundException>(() => Parse("{'version':'1','url':'u','files':[{'path':'a'}]}"));
            Assert.Throws<InvalidOperationException>(() => Parse("{'version':1,'url':'u'}"));
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => Parse("not json"));
        }

        // ---------------- mail ----------------

        static string MailConfig(MailServer m) => "smtp_host=localhost\nsmtp_port=" + m.Port + "\nsmtp_user=" + MailServer.User +
            "\nsmtp_pass=" + MailServer.Pass + "\nmail_to=orders@mail.example\n";

        [Fact]
        public void LogUploadMailsTheLastSevenDaysOfLogs()
        {
            var mail = Own(MailServer.Start(_root));
            var h = Own(AppHost.Start(d =>
            {
                File.WriteAllText(Path.Combine(d, "config.txt"), MailConfig(mail));
                Directory.CreateDirectory(Path.Combine(d, "logs"));
                // An old log whose write time is 8 days back, outside the seven-day window, so it
                // must not be attached.
                string old = Path.Combine(d, "logs", "2000-01-01.log");
                File.WriteAllText(old, "old");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            }));
            // Starts UploadLog on the UI thread without waiting, then CloseDialogs answers the
            // confirmation.
            void Upload() { h.Form.BeginInvoke(new Action(() => h.Call("UploadLog"))); h.CloseDialogs(); }   // confirm: OK

            // Refused login: the message says so and nothing arrives.
            h.SetField("SmtpPass", "wrong");
            Upload();
            // Up to 20 s for the message about the refused login.
            var texts = string.Join("\n", h.CloseDialogs(20000));
            // Formatting with an empty argument and trimming leaves the message's fixed text,
            // which any failure reason still contains.
            Assert.Contains(Lang.F("UploadFailFmt", "").Trim(), texts);
            Assert.Empty(mail.Messages());

            h.SetField("SmtpPass", MailServer.Pass);
            Upload();
            // WaitOne needs exactly one .eml, so the refused attempt must have left nothing in the
            // mail folder.
            var eml = mail.WaitOne();
            Assert.Contains(Lang.T("UploadOK"), string.Join("\n", h.CloseDialogs(10000)));
            Assert.StartsWith("SELRELIN_MoistureLink 日志上传 v3.12.2", Eml.Header(eml, "Subject"));
            Assert.Equal(MailServer.User, Eml.Header(eml, "From"));
            Assert.Equal("orders@mail.example", Eml.Header(eml, "To"));
            // The zip attachment is decoded from its base64 part and opened in memory.
            using var zip = new ZipArchive(new MemoryStream(Eml.Attachment(eml, "application/zip")));
            // Today's log must be in the zip, and the 8-day-old one must not.
            Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd") + ".log", zip.Entries.Select(e => e.Name));
            Assert.DoesNotContain("2000-01-01.log", zip.Entries.Select(e => e.Name));
        }

        [Fact]
        public void LicenceRequestMailsTheMachineCodeWithReplyTo()
        {
            var mail = Own(MailServer.Start(_root));
            var h = Own(AppHost.Start(d => File.WriteAllText(Path.Combine(d, "config.txt"), MailConfig(mail))));
            // Mailer reads config.txt once per process; a new process would read this test's.
            typeof(Mailer).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            h.Form.BeginInvoke(new Action(() => UiX.Click(h.Field<Control>("_btnLic"))));
            var act = h.WaitDialog<ActivationForm>();
            h.Form.BeginInvoke(new Action(() => UiX.Click(UiX.Get<Control>(act, "_btnReq"))));
            var req = h.WaitDialog<LicenseRequestForm>();
            // Fills the four request fields and clicks send on the UI thread, then returns the
            // form's message label.
            string Send(string phone, string mailAddr) => h.Ui(() =>
            {
                foreach (var (f, v) in new[] { ("_txtName", "张三"), ("_txtCompany", "Acme 公司"), ("_txtPhone", phone), ("_txtMail", mailAddr) })
                    UiX.Get<TextBox>(req, f).Text = v;
                UiX.Click(UiX.Get<Control>(req, "_btnSend"));
                return UiX.Get<Label>(req, "_lblMsg").Text;
            });

            // A bad phone number and then a mail address without a dotted domain are each rejected
            // with their own message and send nothing.
            Assert.Equal(Lang.T("ReqNeedPhone"), Send("12-34", "buyer@acme.example"));
            Assert.Equal(Lang.T("ReqNeedMail"), Send("138-0000-0000", "buyer@acme"));
            Send("138-0000-0000", "buyer@acme.example");
            var eml = mail.WaitOne();
            // Disposed once ActivationForm has handled the OK (the label is set before the using ends).
            Assert.True(AppHost.WaitFor(() => h.Ui(() => req.IsDisposed), 10000), "request form still open");
            // The activation dialog then shows that the request was sent to the buyer's address.
            Assert.Equal(Lang.F("ReqSentFmt", "buyer@acme.example"), h.Ui(() => UiX.Get<Label>(act, "_lblMsg").Text));
            // The subject is the bracketed tag, the company, " - " and this machine's code.
            Assert.Equal("[" + Lang.T("ReqMailTag") + "] Acme 公司 - " + License.MachineCode, Eml.Header(eml, "Subject"));
            Assert.Equal("buyer@acme.example", Eml.Header(eml, "Reply-To"));
            Assert.Equal(MailServer.User, Eml.Header(eml, "From"));
            // The contact details are also written to lic_contact.txt in the data folder.
            Assert.Contains("mail=buyer@acme.example", File.ReadAllText(h.DataPath("lic_contact.txt")));
        }
    }

    /// <summary>Reflection and clicks on a form's private controls.</summary>
    static class UiX
    {
        /// <summary>
        /// Looks up a public or non-public instance field on the object's runtime type.
        /// </summary>
        public static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        /// <summary>
        /// Calls the protected OnClick, which raises the control's Click event and so runs its
        /// handlers.
        /// </summary>
        public static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
    }

    /// <summary>Makes an update package (zip + manifest.json) in the server's folder, like stubs/update/serve.sh.</summary>
    static class Pkg
    {
        /// <summary>
        /// Lowercase hex with no dashes, 64 characters, the same form as the manifest hashes
        /// UpdateInfo.Parse returns.
        /// </summary>
        public static string Sha(byte[] b) { using var s = SHA256.Create(); return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        public static UpdateInfo Make(RangeServer srv, string ver, Dictionary<string, byte[]> files) => Make(srv.Dir, srv.Base, ver, files);
        public static UpdateInfo Make(string dir, string url, string ver, Dictionary<string, byte[]> files)
        {
            string name = "MLN-v" + ver + ".zip", zip = Path.Combine(dir, name);
            // Entry names are the dictionary keys, so "sub/a.dll" puts a.dll in a subfolder of the
            // zip.
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var kv in files) using (var s = z.CreateEntry(kv.Key).Open()) s.Write(kv.Value, 0, kv.Value.Length);
            var data = File.ReadAllBytes(zip);
            // The manifest's url is the base, "/" and the zip name; size and sha256 describe the
            // whole zip, and each file's sha256 is that of its uncompressed content.
            string json = ("{'version':'" + ver + "','url':'" + url + "/" + name + "','notes':'test','size':" + data.Length + ",'sha256':'" +
                Sha(data) + "','files':[" + string.Join(",", files.Select(kv => "{'path':'" + kv.Key + "','sha256':'" + Sha(kv.Value) + "'}")) + "]}").Replace('\'', '"');
            File.WriteAllText(Path.Combine(dir, "manifest.json"), json);
            // The returned info is parsed from the same JSON that was written to disk.
            return UpdateInfo.Parse(json);
        }
    }

    /// <summary>Static files over HTTP on 127.0.0.1 with "Range: bytes=N-" (python's http.server has no Range).</summary>
    sealed class RangeServer : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        public readonly string Dir, Base;
        /// <summary>
        /// volatile because the test thread sets it while the listener thread reads it.
        /// </summary>
        public volatile bool IgnoreRange;
        public readonly List<string> Ranges = new List<string>();   // Range header of each zip request ("" when none)

        public RangeServer(string dir)
        {
            Dir = dir; Directory.CreateDirectory(dir);
            Base = "http://127.0.0.1:" + MailServer.FreePort();
            _l.Prefixes.Add(Base + "/");
            _l.Start();
            // Background accept loop; an error from one request, or from the listener being
            // closed, is swallowed, and the loop ends once the listener stops.
            Task.Run(async () => { while (_l.IsListening) { try { Serve(await _l.GetContextAsync()); } catch { } } });
        }

        void Serve(HttpListenerContext c)
        {
            using var r = c.Response;
            string path = Path.Combine(Dir, c.Request.Url.AbsolutePath.TrimStart('/')), range = c.Request.Headers["Range"] ?? "";
            // Only .zip requests are recorded, so manifest fetches do not show up in Ranges.
            if (path.EndsWith(".zip")) lock (Ranges) Ranges.Add(range);
            if (!File.Exists(path)) { r.StatusCode = 404; return; }
            var data = File.ReadAllBytes(path);
            int from = 0;
            // Only the open-ended form "bytes=N-" is honoured. For a 300000-byte file and
            // "bytes=100000-" the answer is 206 with "bytes 100000-299999/300000" and a
            // 200000-byte body; otherwise, or with IgnoreRange, from stays 0 and the whole file is
            // sent with the default status.
            var m = Regex.Match(range, @"^bytes=(\d+)-$");
            if (!IgnoreRange && m.Success)
            {
                from = int.Parse(m.Groups[1].Value);
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            r.ContentLength64 = data.Length - from;
            r.OutputStream.Write(data, from, data.Length - from);
        }

        public void Dispose() { try { _l.Close(); } catch { } }
    }

    /// <summary>The mail stand-in stubs/mail/mail_server.py (aiosmtpd, STARTTLS + AUTH), saving .eml files.</summary>
    sealed class MailServer : IDisposable
    {
        public const string User = "sender@mail.example", Pass = "test-pass";
        public int Port; public string Dir;
        Process _p;

        /// <summary>
        /// Port 0 makes the system choose a free port; the listener is stopped again so a server
        /// can bind that number.
        /// </summary>
        public static int FreePort() { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int p = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return p; }

        static string Script([CallerFilePath] string src = "")
        {
            // Looks upward from the test binaries' folder for stubs/mail/mail_server.py; if no
            // folder has it, the path is taken relative to this source file's path, which
            // CallerFilePath supplies.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "mail", "mail_server.py"))) return Path.Combine(d.FullName, "stubs", "mail", "mail_server.py");
            return Path.Combine(Path.GetDirectoryName(src), "..", "stubs", "mail", "mail_server.py");
        }

        public static MailServer Start(string root)
        {
            // The certificate folder comes from MLN_MAIL_CERTS, else the default path.
            string certs = Environment.GetEnvironmentVariable("MLN_MAIL_CERTS") ?? "/usr/local/share/mln-mail";
            Assert.True(File.Exists(Path.Combine(certs, "server.crt")),
                "mail stand-in certificate missing: run `bash stubs/mail/setup.sh` as root (.ci/run does)");
            var m = new MailServer { Port = FreePort(), Dir = Path.Combine(root, "mail") };
            m._p = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Script() + "\" --port " + m.Port + " --user " + User +
                " --password " + Pass + " --maildir \"" + m.Dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Waits up to 15 s for the script's first output line, which must start with "ready";
            // otherwise the script is stopped and the test fails with its error output.
            var line = m._p.StandardOutput.ReadLineAsync();
            if (!line.Wait(15000) || line.Result == null || !line.Result.StartsWith("ready"))
            {
                m.Dispose();
                Assert.Fail("mail stand-in did not start: " + (line.IsCompleted ? line.Result : "timeout") + " " + m._p.StandardError.ReadToEnd());
            }
            return m;
        }

        /// <summary>
        /// Before the mail folder exists there are no messages.
        /// </summary>
        public string[] Messages() => Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.eml") : new string[0];
        public string WaitOne(int ms = 25000)
        {
            Assert.True(AppHost.WaitFor(() => Messages().Length > 0, ms), "no mail arrived at the mail stand-in");
            // Single fails if more than one message has arrived.
            return File.ReadAllText(Messages().Single());
        }

        public void Dispose() { try { if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(5000); } } catch { } }
    }

    /// <summary>Header (RFC 2047 words decoded; Mono writes UTF-8) and attachment readers for saved .eml files.</summary>
    static class Eml
    {
        public static string Header(string eml, string name)
        {
            // The header block ends at the first blank line; folded continuation lines are joined
            // into one line.
            string head = Regex.Replace(eml.Substring(0, eml.IndexOf("\r\n\r\n")), @"\r\n[ \t]+", " ");
            // The first matching header, matched case-insensitively and trimmed; whitespace
            // between two adjacent encoded words is removed, as RFC 2047 requires when the words
            // are decoded.
            string v = Regex.Replace(Regex.Match(head, "^" + name + @":[ \t]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Groups[1].Value.Trim(), @"\?=\s+=\?", "?==?");
            var b = new List<byte>(); int at = 0;
            // Plain text between encoded words is kept as UTF-8 bytes; B words are base64, and Q
            // words turn '_' into a space and =XX into a byte. The charset name is not read.
            foreach (Match w in Regex.Matches(v, @"=\?[^?]+\?([BbQq])\?([^?]*)\?="))
            {
                b.AddRange(Encoding.UTF8.GetBytes(v.Substring(at, w.Index - at)));
                string t = w.Groups[2].Value;
                b.AddRange(char.ToUpper(w.Groups[1].Value[0]) == 'B' ? Convert.FromBase64String(t) : Regex.Replace(t.Replace('_', ' '),
                    "=([0-9A-Fa-f]{2})", x => ((char)Convert.ToByte(x.Groups[1].Value, 16)).ToString()).Select(c => (byte)c));
                at = w.Index + w.Length;
            }
            b.AddRange(Encoding.UTF8.GetBytes(v.Substring(at)));
            // All bytes are decoded once, so a UTF-8 character split across two encoded words
            // comes out whole.
            return Encoding.UTF8.GetString(b.ToArray());
        }

        /// <summary>The base64 body of the first part whose Content-Type is type.</summary>
        public static byte[] Attachment(string eml, string type)
        {
            // The first occurrence of the Content-Type line, matched case-insensitively.
            int i = eml.IndexOf("Content-Type: " + type, StringComparison.OrdinalIgnoreCase);
            Assert.True(i >= 0, "no " + type + " part");
            // The body starts after the part's blank line and runs to the next boundary line;
            // Convert.FromBase64String skips the line breaks inside it.
            int body = eml.IndexOf("\r\n\r\n", i) + 4;
            return Convert.FromBase64String(eml.Substring(body, eml.IndexOf("\r\n--", body) - body));
        }
    }

    /// <summary>Ends every terminal running from folder (the copy and the one MLN-Updater restarts).</summary>
    sealed class Killer : IDisposable
    {
        readonly string _dir;
        public Killer(string dir) { _dir = dir; }
        public static List<int> Find(string dir)
        {
            var found = new List<int>();
            // Each numeric /proc folder is a process; cmdline is NUL-separated, and the entry
            // after the program (mono) must be this folder's exe. Processes that end or cannot be
            // read are skipped.
            foreach (var p in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)))
                try { if (File.ReadAllText("/proc/" + p + "/cmdline").Split('\0').ElementAtOrDefault(1) == Path.Combine(dir, "MoistureLinkNeo.exe")) found.Add(int.Parse(p)); } catch { }
            return found;
        }
        /// <summary>
        /// Kills every process found at Dispose time, including the one the updater restarted;
        /// errors are ignored.
        /// </summary>
        public void Dispose() { foreach (var id in Find(_dir)) try { Process.GetProcessById(id).Kill(); } catch { } }
    }
}
