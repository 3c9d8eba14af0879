using System.Reflection;
using System.Windows.Forms;

namespace MoistureLinkNeo.Tests
{
    /// <summary>
    /// Runs the real MainForm on its own STA thread with a message loop, with config, logs,
    /// licence state and methods in a fresh folder (XDG_CONFIG_HOME / XDG_DATA_HOME), so each
    /// test starts as a first run. The trial notice of a first run is answered like a user would.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public string Dir { get; private set; }
        public MainForm Form { get; private set; }
        private Thread _thread;
        private readonly ManualResetEventSlim _shown = new ManualResetEventSlim();

        /// <summary>Fresh data folder; prepare may write files (config.txt, methods.json) into
        /// Dir/MoistureLinkNeo before the form starts.</summary>
        public static AppHost Start(Action<string> prepare = null, string dir = null, bool dismissNotice = true)
        {
            var h = new AppHost { Dir = dir ?? Path.Combine(Path.GetTempPath(), "mln-test-" + Guid.NewGuid().ToString("N")) };
            UseDataDir(h.Dir);
            prepare?.Invoke(Path.Combine(h.Dir, "MoistureLinkNeo"));
            Exception err = null;
            h._thread = new Thread(() =>
            {
                try
                {
                    // Mono's WindowsFormsSynchronizationContext posts every await continuation to
                    // one static control made on the first UI thread of the process; from the
                    // second AppHost on they would never run. Each UI thread gets its own.
                    var marshal = new Control();
                    marshal.CreateControl();
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(new UiContext(marshal));
                    h.Form = new MainForm();
                    h.Form.Shown += (s, e) => h._shown.Set();
                    Application.Run(h.Form);
                }
                catch (Exception ex) { err = ex; h._shown.Set(); }
            }) { IsBackground = true };
            h._thread.SetApartmentState(ApartmentState.STA);
            h._thread.Start();
            if (!h._shown.Wait(60000)) throw new TimeoutException("MainForm was not shown");
            if (err != null) throw new Exception("MainForm failed to start", err);
            if (dismissNotice) h.CloseDialogs(3000);
            return h;
        }

        private sealed class UiContext : SynchronizationContext
        {
            private readonly Control _c;
            public UiContext(Control c) { _c = c; }
            public override void Post(SendOrPostCallback d, object state) { try { _c.BeginInvoke(d, state); } catch (Exception) { } }
            public override void Send(SendOrPostCallback d, object state) => _c.Invoke(d, state);
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Points ApplicationData and LocalApplicationData at dir (Mono reads XDG_*).</summary>
        public static void UseDataDir(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "MoistureLinkNeo"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "local"));
        }

        public string DataPath(string name) => Path.Combine(Dir, "MoistureLinkNeo", name);

        /// <summary>Runs f on the UI thread.</summary>
        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
        public void Ui(Action a) => Form.Invoke(a);

        /// <summary>A private or public field of MainForm, read on the UI thread.</summary>
        public T Field<T>(string name) => Ui(() => (T)Find(typeof(MainForm), name).GetValue(Form));
        public void SetField(string name, object value) => Ui(() => Find(typeof(MainForm), name).SetValue(Form, value));

        /// <summary>Calls a (private) MainForm method on the UI thread.</summary>
        public object Call(string name, params object[] args) => Ui(() =>
            typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args));

        private static FieldInfo Find(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Open forms other than the main window (dialogs, message boxes).</summary>
        /// <summary>OpenForms is process-wide: a form made on another host's thread is not ours.</summary>
        public List<Form> Dialogs() => Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != Form && !f.InvokeRequired).ToList());

        /// <summary>Waits up to ms for a dialog of type T (or whose type name contains T's name) to open.</summary>
        public T WaitDialog<T>(int ms = 10000) where T : Form
        {
            var dl = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < dl)
            {
                var d = Dialogs().OfType<T>().FirstOrDefault();
                if (d != null) return d;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no dialog " + typeof(T).Name);
        }

        /// <summary>Waits up to ms for any dialog, then closes every open one; returns their texts.</summary>
        public List<string> CloseDialogs(int ms = 5000)
        {
            var texts = new List<string>();
            var dl = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < dl && Dialogs().Count == 0) Thread.Sleep(100);
            foreach (var d in Dialogs())
                Ui(() => { texts.Add(d.Text + "\n" + BoxText(d) + string.Join("\n", AllText(d))); d.DialogResult = DialogResult.OK; d.Close(); });
            Thread.Sleep(200);
            return texts;
        }

        /// <summary>Mono's MessageBox draws its text itself (no Label): it is in msgbox_text.</summary>
        private static string BoxText(Form d) =>
            d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(d) is string s ? s + "\n" : "";

        private static IEnumerable<string> AllText(Control c)
        {
            foreach (Control k in c.Controls)
            {
                if (!string.IsNullOrEmpty(k.Text)) yield return k.Text;
                foreach (var t in AllText(k)) yield return t;
            }
        }

        /// <summary>Polls cond (on the test thread) until it holds or ms pass.</summary>
        public static bool WaitFor(Func<bool> cond, int ms = 10000)
        {
            var dl = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < dl) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }

        public void Dispose()
        {
            try
            {
                foreach (var d in Dialogs()) Ui(() => d.Close());
                Form.BeginInvoke(new Action(() => Form.Close()));
                // A modal box still open keeps the loop alive: end the thread's loops outright, since
                // Mono's X11 driver hangs when several UI threads are left pumping.
                if (!_thread.Join(5000)) Form.BeginInvoke(new Action(Application.ExitThread));
            }
            catch { }
            _thread?.Join(10000);
        }
    }
}
