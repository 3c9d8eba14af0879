using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MoistureLinkNeo.Tests
{
    /// <summary>Job 1/16: trial state kept by License in lic.state and the registry, and the
    /// activation dialog's messages. Mono keeps HKCU in $HOME/.mono/registry, with the path and the
    /// open keys cached for the whole process (MONO_REGISTRY_PATH moves only HKLM), so each test
    /// removes License's key before and after, through the registry API (which drops the cache).</summary>
    public class LicenseTests : IDisposable
    {
        const string RegPath = @"Software\SELRELIN\MoistureLinkNeo";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "mln-lic-" + Guid.NewGuid().ToString("N"));
        public LicenseTests() { Registry.CurrentUser.DeleteSubKeyTree(RegPath, false); }
        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>A fresh data folder and no registry record: the next Init is a first run.</summary>
        void Fresh(string name)
        {
            AppHost.UseDataDir(Path.Combine(_dir, name));
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
        }

        /// <summary>License's own signed writers, with chosen dates.</summary>
        static void WriteFile(DateTime first, DateTime last) => Call("WriteState", License.StatePath, first, last, 3);
        static void WriteReg(DateTime first, DateTime last) => Call("WriteStateRegistry", first, last, 3);
        static void Call(string m, params object[] a) =>
            typeof(License).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);

        [Fact]
        public void TrialStateFromTheSignedRecords()
        {
            var today = DateTime.Today;
            Fresh("first");
            var li = License.Init();
            Assert.Equal((LicStatus.Trial, 29, "no_license"), (li.Status, li.TrialDaysLeft, li.ErrKey));
            Assert.Contains(today.ToString("yyyy-MM-dd"), File.ReadAllText(License.StatePath));
            using (var k = Registry.CurrentUser.OpenSubKey(RegPath)) Assert.Contains("\"first\":\"" + today.ToString("yyyy-MM-dd"), (string)k.GetValue("st"));
            Assert.Equal(LicStatus.Trial, License.Init().Status);      // the next run keeps the same first day

            // First run 31 days ago, kept only in the registry: deleting lic.state does not restart the trial.
            Fresh("expired");
            WriteReg(today.AddDays(-31), today.AddDays(-1));
            li = License.Init();
            Assert.Equal((LicStatus.Expired, -2), (li.Status, li.TrialDaysLeft));
            Assert.Contains(today.AddDays(-31).ToString("yyyy-MM-dd"), File.ReadAllText(License.StatePath));

            // Day 30 is still trial.
            Fresh("day30");
            WriteFile(today.AddDays(-29), today);
            Assert.Equal((LicStatus.Trial, 0), (License.Init().Status, License.Info.TrialDaysLeft));

            // The clock set back: last run 3 days ahead of today, or first run 2 days ahead.
            Fresh("back");
            WriteFile(today.AddDays(-5), today.AddDays(3));
            Assert.Equal((LicStatus.Broken, -1), (License.Init().Status, License.Info.TrialDaysLeft));
            Fresh("back2");
            WriteReg(today.AddDays(2), today.AddDays(2));
            Assert.Equal(LicStatus.Broken, License.Init().Status);

            // lic.state edited by hand (its signature no longer matches): ignored.
            Fresh("tampered");
            WriteFile(today.AddDays(-40), today);
            File.WriteAllText(License.StatePath, File.ReadAllText(License.StatePath).Replace(today.AddDays(-40).ToString("yyyy-MM-dd"), today.AddDays(-35).ToString("yyyy-MM-dd")));
            Assert.Equal((LicStatus.Trial, 29), (License.Init().Status, License.Info.TrialDaysLeft));
        }

        [Fact]
        public void StartShowsTheTrialNoticeOnce_AndAnExpiredTrialIsLockedOut()
        {
            var h = AppHost.Start(dismissNotice: false);
            try
            {
                var notice = h.CloseDialogs(5000);
                Assert.Contains(notice, t => t.Contains(Lang.F("TrialNoticeBody", 29, License.MachineCode)));
                Assert.EndsWith(Lang.F("TrialTitleFmt", 29), h.Ui(() => h.Form.Text));
            }
            finally { h.Dispose(); }
            using (var again = AppHost.Start(dir: h.Dir, dismissNotice: false))
                Assert.Empty(again.CloseDialogs(2000));                 // shown once only

            WriteReg(DateTime.Today.AddDays(-31), DateTime.Today.AddDays(-1));
            using var locked = AppHost.Start(dir: h.Dir, dismissNotice: false);
            var act = locked.WaitDialog<ActivationForm>();
            locked.Ui(() => act.Close());
            Assert.Contains(locked.CloseDialogs(5000), t => t.Contains(Lang.T("LicLockedTip")));
            Assert.True(AppHost.WaitFor(() => locked.Form.IsDisposed, 5000));   // not usable: the window closes
        }

        [Fact]
        public void ActivationShowsItsOwnMessageForEachFailure()
        {
            using var h = AppHost.Start();
            h.Form.BeginInvoke(new Action(() => UiX.Click(h.Field<Control>("_btnLic"))));
            var act = h.WaitDialog<ActivationForm>();
            string Activate(string code) => h.Ui(() =>
            {
                UiX.Get<TextBox>(act, "_txtCode").Text = code;
                UiX.Click(UiX.Get<Control>(act, "_btnAct"));
                return UiX.Get<Label>(act, "_lblMsg").Text;
            });
            string B64(string s) => License.B64UrlEncode(Encoding.UTF8.GetBytes(s));
            string payload = B64("{\"v\":1,\"app\":\"SELRELIN_MoistureLink\",\"cust\":\"Acme\",\"mc\":[\"AAAA\",\"BBBB\",\"CCCC\"]}");

            Assert.Equal(Lang.T("LicNeedCode"), Activate("   "));
            Assert.Equal(Lang.T("LicErr_bad_format"), Activate("MLN1.short"));
            Assert.Equal(Lang.T("LicErr_bad_format"), Activate("a.b.c.d." + new string('x', 40)));
            Assert.Equal(Lang.T("LicErr_bad_format"), Activate("MLN1." + payload + ".abcde"));   // not Base64URL
            // Well-formed, signed by someone else (Mono has no ECDsa: every well-formed code ends here).
            Assert.Equal(Lang.T("LicErr_bad_sign"), Activate("MLN1." + payload + "." + License.B64UrlEncode(new byte[70])));
            Assert.Equal(Lang.T("LicErr_bad_sign"), Activate(payload + "." + License.B64UrlEncode(new byte[64])));
            Assert.False(File.Exists(License.LicensePath));
            Assert.Equal(LicStatus.Trial, License.Info.Status);
        }
    }
}
