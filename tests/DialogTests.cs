/*
 * Drives the method and stage dialogs end to end through a live AppHost, clicking controls and
 * reading private fields by reflection, and checks what reaches methods.json, the library grid and
 * a simulated instrument. Clicks that open modal dialogs go through BeginInvoke, which leaves the
 * test thread free to find the dialog with WaitDialog and act on it. Stage rows are compared as
 * int arrays of enabled flag, temperature times ten, end index, loss index and value times ten.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using static MoistureLinkNeo.Tests.UserInput;

namespace MoistureLinkNeo.Tests
{
    public class DialogTests
    {
        /// <summary>The instrument simulator (stubs/instrument/sim.py) behind PORT; killing it removes PORT.</summary>
        sealed class Sim : IDisposable
        {
            /// <summary>
            /// The simulator process; disposing the Sim kills it, and that removes its port.
            /// </summary>
            readonly Process _p;
            public Sim(string port, [CallerFilePath] string src = "")
            {
                // src is this source file's path; two directory steps up reach the folder that
                // holds stubs, so the script is found in the source tree rather than the build
                // output.
                string py = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(src)), "stubs", "instrument", "sim.py");
                // The port path is the script's only argument, so this simulator runs with the
                // script's defaults.
                _p = Process.Start(new ProcessStartInfo("python3", py + " " + port) { UseShellExecute = false });
                // The simulator creates the port path itself; until it exists the app cannot list
                // the port, so a start that takes over 5 s fails here.
                if (!AppHost.WaitFor(() => File.Exists(port), 5000)) throw new TimeoutException("simulator did not start");
            }
            /// <summary>
            /// Kill and wait errors are swallowed, so disposal after a failed test does not throw a
            /// second exception.
            /// </summary>
            public void Dispose() { try { _p.Kill(); _p.WaitForExit(3000); } catch { } }
        }

        /// <summary>Clicks c on its UI thread without waiting (the click may open a modal dialog).</summary>
        static void ClickAsync(Control c) => c.BeginInvoke(new Action(() => Click(c)));

        /// <summary>
        /// Polls the host's own dialog list: a dialog counts as closed once it is gone from
        /// OpenForms for this host's thread.
        /// </summary>
        static void WaitClosed(AppHost h, Form f) => Assert.True(AppHost.WaitFor(() => !h.Dialogs().Contains(f), 5000));

        /// <summary>
        /// Reads a public property of a method object whose type the test reaches only through
        /// reflection.
        /// </summary>
        static object Prop(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

        /// <summary>Edits group g of an open StageHeatForm like a user would (on its thread).</summary>
        static void SetGroup(StageHeatForm d, int g, bool on, decimal temp, int end, int loss, decimal val) => d.Invoke(new Action(() =>
        {
            // Each group's controls sit at index g of parallel arrays kept by the dialog; setting
            // them inside Invoke raises the same change events a user edit would.
            Get<CheckBox[]>(d, "_chkOn")[g].Checked = on;
            Get<NumericUpDown[]>(d, "_numTemp")[g].Value = temp;
            Get<ComboBox[]>(d, "_cmbEnd")[g].SelectedIndex = end;
            Get<ComboBox[]>(d, "_cmbLoss")[g].SelectedIndex = loss;
            Get<NumericUpDown[]>(d, "_numVal")[g].Value = val;
        }));

        [Fact]
        public void NewSteppedMethod_KeepsItsStagesThroughMethodsJsonAndRestart()
        {
            // The folder is kept, so the second host below starts on the same config and
            // methods.json.
            string dir;
            using (var h = AppHost.Start())
            {
                dir = h.Dir;
                // Tab 3 is where the test finds _btnNewMeth.
                h.Call("SwitchTab", 3);
                ClickAsync(h.Field<RoundedButton>("_btnNewMeth"));
                var dlg = h.WaitDialog<MethodEditForm>();

                // An empty name is refused with a message box; the dialog stays open.
                h.Ui(() => Get<TextBox>(dlg, "_txtName").Text = "  ");
                // The OK click goes through BeginInvoke because the refusal box is modal and would
                // block a synchronous call.
                ClickAsync(Get<RoundedButton>(dlg, "_btnOk"));
                // Two dialogs means the method dialog plus the refusal box; the box is told apart
                // by type and carries the dialog's caption.
                Assert.True(AppHost.WaitFor(() => h.Dialogs().Count == 2, 5000));
                var box = h.Dialogs().First(f => !(f is MethodEditForm));
                Assert.Equal(dlg.Text, h.Ui(() => box.Text));
                h.Ui(() => box.Close());
                Assert.True(AppHost.WaitFor(() => h.Dialogs().Count == 1, 3000));
                Assert.True(h.Ui(() => dlg.Visible));

                // Stepped method: two stages set in the stage dialog opened from the method dialog.
                h.Ui(() => { Get<TextBox>(dlg, "_txtName").Text = "Stepped A"; Get<ComboBox>(dlg, "_cmbHeat").SelectedIndex = 3; });
                // The stage dialog is modal over the method dialog, so it too is opened without
                // waiting.
                ClickAsync(Get<RoundedButton>(dlg, "_btnStages"));
                var st = h.WaitDialog<StageHeatForm>();
                // Group 0: on, 110 ℃, end index 1, loss index 2, value 5; after the restart it
                // reads back as {1, 1100, 1, 2, 50}.
                SetGroup(st, 0, true, 110m, 1, 2, 5m);
                SetGroup(st, 3, true, 130.5m, 2, 0, 1.5m);
                h.Ui(() => Click(Get<RoundedButton>(st, "_btnOk")));
                WaitClosed(h, st);
                h.Ui(() => Click(Get<RoundedButton>(dlg, "_btnOk")));
                WaitClosed(h, dlg);
                // The file is read while the host is still running, so the save has already
                // happened on OK.
                Assert.Contains("Stepped A", File.ReadAllText(h.DataPath("methods.json")));
            }

            // A second host on the same folder loads the saved methods.json, so this checks that
            // the stages survive a restart.
            using (var h = AppHost.Start(dir: dir))
            {
                var m = h.Field<IList>("_methods")[0];
                Assert.Equal("Stepped A", Prop(m, "Name"));
                Assert.Equal(3, Prop(m, "Heat"));
                var stages = (int[][])Prop(m, "Stages");
                // 110 becomes 1100 and 5 becomes 50: temperatures and values are stored as
                // integers times ten. Group 3 likewise gives 1305 and 15.
                Assert.Equal(new[] { 1, 1100, 1, 2, 50 }, stages[0]);
                Assert.Equal(new[] { 1, 1305, 2, 0, 15 }, stages[3]);
                // A group the user never touched stays disabled.
                Assert.Equal(0, stages[1][0]);
                // The library's first row shows the stage brief.
                string brief = h.Ui(() => (string)h.Field<DataGridView>("_gridMeth").Rows[0].Cells[4].Value);
                // The brief holds the temperatures of enabled groups 0 and 3 with one decimal.
                Assert.Contains("110.0→130.5", brief);
            }
        }

        [Fact]
        public void SteppedMethod_WritesGroupsToInstrument_StageDialogReadsAndWritesBack()
        {
            const string port = "/dev/ttyUSB73";
            // Row g is {g even ? 1 : 0, 800 + 30g, g mod 3, (g + 2) mod 9, 10 + 5g}; g = 4 gives
            // {1, 920, 1, 6, 30}, so groups differ in every field and both enabled states occur.
            var stages = Enumerable.Range(0, 10).Select(g => new[] { g % 2 == 0 ? 1 : 0, 800 + 30 * g, g % 3, (g + 2) % 9, 10 + 5 * g }).ToArray();
            string json = "[{\"Name\":\"Sim steps\",\"Heat\":3,\"Stop\":1,\"TargetX10\":1050,\"TimerMin\":10,\"RateIdx\":4,\"Stages\":["
                + string.Join(",", stages.Select(r => "[" + string.Join(",", r) + "]")) + "]}]";
            using var sim = new Sim(port);
            // methods.json is written into the fresh data folder before MainForm starts, so the
            // library holds this one method from the first run.
            using var h = AppHost.Start(d => File.WriteAllText(Path.Combine(d, "methods.json"), json));
            // Refresh comes first so the simulator's port is in the combo before it is selected.
            h.Ui(() => { Click(h.Field<RoundedButton>("_btnRefresh")); h.Field<ComboBox>("_cmbPort").SelectedItem = port; Click(h.Field<RoundedButton>("_btnConnect")); });
            // A first status from the instrument shows the connection is live.
            Assert.True(AppHost.WaitFor(() => h.Field<DeviceStatus>("_lastStatus") != null, 10000));

            // Apply from the library: the 10 groups go to the instrument.
            h.Call("SwitchTab", 3);
            // Making a cell of row 0 current selects that method for Apply.
            h.Ui(() => { var g = h.Field<DataGridView>("_gridMeth"); g.CurrentCell = g.Rows[0].Cells[1]; Click(h.Field<RoundedButton>("_btnApplyMeth")); });
            // Success is read from the log files under logs, waiting for the count of 10 of 10
            // groups written.
            Assert.True(AppHost.WaitFor(() => Directory.GetFiles(h.DataPath("logs")).Any(f => File.ReadAllText(f).Contains("已写入 10/10")), 15000));

            // The stage dialog reads the groups back from the instrument.
            ClickAsync(h.Field<RoundedButton>("_btnStage"));
            var st = h.WaitDialog<StageHeatForm>();
            // Waiting for the localized read message with a count of 10 means the dialog has
            // filled all ten groups from the instrument.
            Assert.True(AppHost.WaitFor(() => h.Ui(() => Get<Label>(st, "_lblMsg").Text) == Lang.F("StgReadOkFmt", 10), 10000));
            // Collect is the dialog's private conversion of its controls into rows, so this
            // compares what the dialog shows.
            int[][] Rows(StageHeatForm d) => h.Ui(() => (int[][])typeof(StageHeatForm).GetMethod("Collect", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d, null));
            Assert.Equal(stages, Rows(st));

            // One edited group is written; reopening reads it from the instrument.
            SetGroup(st, 4, true, 155.5m, 2, 7, 12.5m);
            h.Ui(() => Click(Get<RoundedButton>(st, "_btnOk")));
            WaitClosed(h, st);
            // Right after OK the form's stage cache holds the edited row: 155.5 becomes 1555 and
            // 12.5 becomes 125.
            Assert.Equal(new[] { 1, 1555, 2, 7, 125 }, h.Ui(() => h.Form.StageGetCache()[4]));
            ClickAsync(h.Field<RoundedButton>("_btnStage"));
            st = h.WaitDialog<StageHeatForm>();
            Assert.True(AppHost.WaitFor(() => h.Ui(() => Get<Label>(st, "_lblMsg").Text) == Lang.F("StgReadOkFmt", 10), 10000));
            var back = Rows(st);
            Assert.Equal(new[] { 1, 1555, 2, 7, 125 }, back[4]);
            // Group 4 reads back as edited, while its neighbour group 3 keeps its generated row.
            Assert.Equal(stages[3], back[3]);
        }
    }
}
