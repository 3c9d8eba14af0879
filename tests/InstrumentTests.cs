/*
 * Runs the full app against Python instrument simulators, each serving a pseudo-terminal port, and
 * checks live readings, a complete run, history reads, settings round trips, link loss and
 * reconnection, the calibration wizard and several devices at once. Private MainForm fields and
 * methods are reached through AppHost reflection on the UI thread, while the test thread polls
 * with WaitFor. One test feeds hand-built reply frames straight into ProcessRx, so framing is
 * checked without a port. Each simulator is started before its AppHost, so the port already exists
 * when the form lists ports.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MoistureLinkNeo.Tests
{
    /// <summary>The terminal against the simulated instrument (stubs/instrument) on a socat pty.</summary>
    public class InstrumentTests
    {
        /// <summary>
        /// Tests that run one simulator each share this port path.
        /// </summary>
        const string PortA = "/dev/ttyUSB5";

        /// <summary>One simulator process (it owns its socat pair; killing it removes the port).</summary>
        sealed class Sim : IDisposable
        {
            /// <summary>
            /// speed and sample go to the script on every start, so a restarted simulator comes
            /// back with the same settings.
            /// </summary>
            readonly string _port; readonly double _speed, _sample; Process _p;
            public Sim(string port, double speed, double sample = 5) { _port = port; _speed = speed; _sample = sample; Start(); }
            public void Start()
            {
                // Here() yields this source file's path, so the script is found relative to the
                // tests folder in the source tree.
                string script = Path.Combine(Path.GetDirectoryName(Here()), "..", "stubs", "instrument", "sim.py");
                // water 0.2 is passed to every simulator; the run test below relies on it for the
                // final moisture of about 20 %.
                _p = Process.Start(new ProcessStartInfo("python3", $"{script} {_port} --speed {_speed} --sample {_sample} --water 0.2") { UseShellExecute = false });
                // The port path is made by the simulator; the assert fails the test if it has not
                // appeared within 5 s.
                Assert.True(AppHost.WaitFor(() => File.Exists(_port), 5000), "simulator port did not appear");
            }
            public void Stop()
            {
                try { _p.Kill(); _p.WaitForExit(3000); } catch { }
                // Waiting until the port path is gone lets a caller rely on the port being absent
                // when Stop returns, as the link-loss test does.
                AppHost.WaitFor(() => !File.Exists(_port), 3000);
            }
            public void Dispose() => Stop();
            /// <summary>
            /// CallerFilePath fills f at compile time with this file's path.
            /// </summary>
            static string Here([CallerFilePath] string f = "") => f;
        }

        /// <summary>
        /// Connects through the same steps as the UI: refresh the port list, select the port, then
        /// toggle the connection.
        /// </summary>
        static void Connect(AppHost h, string port)
        {
            h.Call("RefreshPorts");
            h.Ui(() => h.Field<ComboBox>("_cmbPort").SelectedItem = port);
            // The read-back fails early if the port was not in the list, since SelectedItem then
            // stays unchanged.
            Assert.Equal(port, h.Ui(() => h.Field<ComboBox>("_cmbPort").SelectedItem as string));
            h.Call("ToggleConnect");
            // The first decoded status frame marks the link as working.
            Assert.True(AppHost.WaitFor(() => h.Field<DeviceStatus>("_lastStatus") != null, 5000), "no status from the instrument");
        }

        /// <summary>
        /// Reads a Label's text on the UI thread.
        /// </summary>
        static string Text(AppHost h, string label) => h.Ui(() => h.Field<Label>(label).Text);
        /// <summary>
        /// Takes the number before the first space with invariant culture: "23.5 ℃" gives 23.5.
        /// </summary>
        static double Num(string s) => double.Parse(s.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void ConnectShowsLiveReadings_RunEndsWithCurve_HistoryReadsTheRecord()
        {
            // Speed 60 makes the simulated run end in seconds rather than minutes.
            using var sim = new Sim(PortA, 60);
            using var h = AppHost.Start();
            Connect(h, PortA);
            // Waits until both cards show formatted values with their units, so the Num parses
            // below see numbers.
            Assert.True(AppHost.WaitFor(() => Text(h, "cardTempVal").EndsWith("℃") && Text(h, "cardWeightVal").EndsWith(" g"), 5000));
            Assert.InRange(Num(Text(h, "cardTempVal")), 20, 30);             // the simulator idles at room temperature
            Assert.InRange(Num(Text(h, "cardWeightVal")), 4.999, 5.001);     // --sample 5

            // Command 0x10 sent through SendAction starts a run, as the Running check below
            // confirms.
            h.Call("SendAction", (byte)0x10);
            Assert.True(AppHost.WaitFor(() => h.Field<DeviceStatus>("_lastStatus").Running, 3000), "run did not start");
            // Default stop mode of the simulator: loss rate (< 1 mg in 60 s), some 7 s at speed 60.
            Assert.True(AppHost.WaitFor(() => h.Field<DeviceStatus>("_finalStatus")?.Done == true, 25000), "run did not end");
            var fin = h.Field<DeviceStatus>("_finalStatus");
            Assert.InRange(fin.Moisture, 19.0, 20.1);                        // water 0.2 nearly all gone
            // The first run on a fresh simulator gets report number 1.
            Assert.Equal(1, fin.ReportNo);
            var live = h.Field<List<MainForm.LiveSample>>("_live");
            // The last live sample's RunSec equals the final RunSeconds, so the live series ran up
            // to the end of the run.
            Assert.True(live.Count > 5 && live[live.Count - 1].RunSec == fin.RunSeconds);
            var chart = h.Field<TrendChart>("_chart");
            // The chart's private point count matches the live list, so every sample was plotted.
            Assert.Equal(live.Count, (int)typeof(TrendChart).GetField("_count", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(chart));
            Assert.True(h.Ui(() => h.Field<Control>("_btnSaveData").Visible));

            // The history page is opened before reading, so its grid is live when the record
            // arrives.
            h.Call("SwitchTab", 1);
            h.Call("ReadLatestHistory");
            // Index 0 is the newest history slot on the instrument.
            Assert.True(AppHost.WaitFor(() => h.Field<List<HistoryRecord>>("_history").Any(r => r.Index == 0), 8000), "record 0 not read");
            var rec = h.Field<List<HistoryRecord>>("_history").First(r => r.Index == 0);
            Assert.Equal(1, rec.ReportNo);
            // The stored record must agree with the final status: moisture to 3 decimals, start
            // weight to 4, run time exactly.
            Assert.Equal(fin.Moisture, rec.Moisture, 3);
            Assert.Equal(fin.StartWeight, rec.StartWeight, 4);
            Assert.Equal(fin.RunSeconds, rec.RunSeconds);
            // The record's date text begins with the test's own date, so the simulator stamps the
            // run with the current clock.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), rec.DateTimeText);
            // Slot 1 is still empty: its row shows dashes and it stays out of the record list.
            Assert.True(AppHost.WaitFor(() => h.Ui(() => h.Field<DataGridView>("_grid").Rows.Count) >= 2, 5000));
            // Column 2 of row 1 shows "-" for the empty slot.
            Assert.Equal("-", h.Ui(() => h.Field<DataGridView>("_grid").Rows[1].Cells[2].Value as string));
            // Only slot 0 is kept in the record list.
            Assert.Single(h.Field<List<HistoryRecord>>("_history"));
            Assert.Empty(h.Dialogs());                                        // no error box from painting the page
        }

        [Fact]
        public void TargetAndTimer_AreWrittenReadBack_AndFlowBackIntoControls()
        {
            // Speed 1 keeps the simulator from running ahead while settings are checked.
            using var sim = new Sim(PortA, 1);
            using var h = AppHost.Start();
            Connect(h, PortA);
            h.Ui(() =>
            {
                // Setting the controls normally sends them; the status must then report stop mode
                // 0, 120 ℃ and 7 min as 420 s.
                h.Field<ComboBox>("_cmbStop").SelectedIndex = 0;
                h.Field<NumericUpDown>("_numTarget").Value = 120;
                h.Field<NumericUpDown>("_numTimer").Value = 7;
            });
            Assert.True(AppHost.WaitFor(() =>
            {
                var s = h.Field<DeviceStatus>("_lastStatus");
                // TargetTimeSec is in seconds: 7 min in the control gives 420.
                return s.StopMode == 0 && s.TargetTemp == 120 && s.TargetTimeSec == 420;
            }, 10000), "settings not on the instrument");
            // Stale controls (set without sending) are put right from the instrument's registers.
            h.Ui(() =>
            {
                // With _suppressApply on, these values change the controls without reaching the
                // instrument, leaving them out of step with its registers.
                h.SetField("_suppressApply", true);
                h.Field<NumericUpDown>("_numTarget").Value = 90;
                h.Field<NumericUpDown>("_numTimer").Value = 3;
                h.SetField("_suppressApply", false);
                // _lastUserPick is set to its minimum before the test expects the controls to
                // follow the instrument again.
                h.SetField("_lastUserPick", DateTime.MinValue);
            });
            // Within 5 s the controls are back at 120 and 7 from the instrument's registers.
            Assert.True(AppHost.WaitFor(() => h.Ui(() => h.Field<NumericUpDown>("_numTarget").Value == 120m && h.Field<NumericUpDown>("_numTimer").Value == 7m), 5000));
            Assert.Equal("120.0 ℃", Text(h, "cardTargetVal"));
        }

        /// <summary>A reply frame as the instrument sends it (CRC-16/MODBUS, low byte first).</summary>
        static byte[] Reply(byte cmd, int addr, int count, byte[] data)
        {
            // Header bytes EA 7A, then the command, the address low byte first, and a count byte,
            // followed by the data.
            var f = new List<byte> { 0xEA, 0x7A, cmd, (byte)addr, (byte)(addr >> 8), (byte)count };
            f.AddRange(data);
            // CRC-16/MODBUS over header and data: start 0xFFFF, reflected polynomial 0xA001,
            // appended low byte first.
            int crc = 0xFFFF;
            foreach (byte b in f) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1; }
            f.Add((byte)crc); f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        /// <summary>
        /// A 100-byte status block with the temperature times ten, low byte first, at offsets 4 and
        /// 5: 1234 reads as 123.4 ℃.
        /// </summary>
        static byte[] StatusData(int tempX10) { var d = new byte[100]; d[4] = (byte)tempX10; d[5] = (byte)(tempX10 >> 8); return d; }

        [Fact]
        public void ProcessRx_SkipsGarbage_JoinsSplitFrames_DropsBadCheck()
        {
            // No simulator is needed: frames are fed straight into the receive path.
            using var h = AppHost.Start();
            var dc = new DeviceContext { PortName = "test" };      // not the active device: background path
            var rx = typeof(MainForm).GetMethod("ProcessRx", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each part is appended under the buffer's lock and ProcessRx runs after every part,
            // as if the bytes had arrived in separate reads.
            void Feed(DeviceContext d, params byte[][] parts) => h.Ui(() => { foreach (var p in parts) lock (d.RxBuf) { d.RxBuf.AddRange(p); rx.Invoke(h.Form, new object[] { d }); } });

            // A corrupt byte and an unknown command before a good frame are skipped.
            Feed(dc, new byte[] { 0x55, 0xEA, 0x7A, 0x99 }, Reply(0x10, 0, 50, StatusData(1234)));
            // 0x55 is not a header and EA 7A 99 has an unknown command, so both are skipped up to
            // the good frame.
            Assert.Equal(123.4, dc.LastStatus.CurTemp, 1);
            // A frame split in two is joined; the first half alone gives nothing.
            var f = Reply(0x10, 0, 50, StatusData(555));
            // The frame is 6 + 100 + 2 = 108 bytes; its first 40 alone leave the last status
            // unchanged.
            Feed(dc, f.Take(40).ToArray());
            Assert.Equal(123.4, dc.LastStatus.CurTemp, 1);
            Feed(dc, f.Skip(40).ToArray());
            Assert.Equal(55.5, dc.LastStatus.CurTemp, 1);
            // Once the frame is complete the buffer is emptied.
            Assert.Empty(dc.RxBuf);
            // A frame with a bad check is dropped whole; the frame after it is read.
            var bad = Reply(0x10, 0, 50, StatusData(999)); bad[bad.Length - 1] ^= 0xFF;
            // The last CRC byte is flipped, so that frame is dropped and the one after it sets
            // 77.7.
            Feed(dc, bad, Reply(0x10, 0, 50, StatusData(777)));
            Assert.Equal(77.7, dc.LastStatus.CurTemp, 1);

            // History replies carry no length: a 48-byte record arriving in pieces is sized by its check.
            var act = new DeviceContext { PortName = "hist" };
            // The form's active device and its history lists are pointed at act's, so the history
            // reply lands where the test reads it.
            h.SetField("_active", act); h.SetField("_history", act.History); h.SetField("_histRows", act.HistRows); h.SetField("_histRecs", act.HistRecs);
            // Bytes 8 and 9 hold 0xC350, that is 50000, read as 50.000 %.
            var rec = new byte[48]; rec[0] = 7; rec[6] = 30; rec[8] = 0x50; rec[9] = 0xC3;  // report 7, run 30 s, moisture 50.000 %
            // The address 3 becomes the record's Index; count is 0 because history replies carry
            // no length.
            var hf = Reply(0x40, 3, 0, rec);
            // The 56-byte frame is cut after 37 bytes; the record is only taken once the CRC
            // matches at a whole length.
            Feed(act, hf.Take(37).ToArray(), hf.Skip(37).ToArray());
            Assert.True(AppHost.WaitFor(() => act.History.Count == 1, 3000));
            Assert.Equal(3, act.History[0].Index);
            Assert.Equal(50.0, act.History[0].Moisture, 3);
            Assert.Equal(30, act.History[0].RunSeconds);
            // A 0x40 header that no length validates is given up once past 64 bytes; the next frame is read.
            Feed(act, new byte[] { 0xEA, 0x7A, 0x40 }.Concat(new byte[70]).ToArray(), Reply(0x10, 0, 50, StatusData(432)));
            Assert.True(AppHost.WaitFor(() => h.Field<DeviceStatus>("_lastStatus")?.CurTemp == 43.2, 3000));
        }

        [Fact]
        public void LostPort_IsDetected_AndReconnectedWhenItReturns()
        {
            // Speed 1 is used; only the port's disappearance and return matter here.
            using var sim = new Sim(PortA, 1);
            using var h = AppHost.Start();
            Connect(h, PortA);
            // Stop waits until the port path is gone before link loss is expected.
            sim.Stop();
            Assert.True(AppHost.WaitFor(() => h.Field<bool>("_linkLost"), 8000), "link loss not detected");
            Assert.Equal(Lang.T("CommLost"), Text(h, "_lblComm"));
            // The restarted simulator recreates the same port path.
            sim.Start();
            // Reconnection needs both the flag cleared and a frame received within the last
            // second.
            Assert.True(AppHost.WaitFor(() => !h.Field<bool>("_linkLost") && (DateTime.Now - h.Field<DateTime>("_lastRx")).TotalSeconds < 1, 10000), "not reconnected");
            Assert.True(AppHost.WaitFor(() => Text(h, "_lblComm") == Lang.T("CommOK"), 3000));
        }
        [Fact]
        public void CalibrationWizard_StartsConfirmsThreeGatedSteps_AndExits()
        {
            // The wizard's weights come from the simulator.
            using var sim = new Sim(PortA, 1);
            using var h = AppHost.Start();
            Connect(h, PortA);
            h.Call("SwitchTab", 2);
            var p = h.Field<CalibrationPanel>("_calibPanel");
            // Reads a private member of the calibration panel on the UI thread.
            T F<T>(string n) => h.Ui(() => UserInput.Get<T>(p, n));
            var main = F<RoundedButton>("_btnMain");
            // Weight a is 40 g and weight b 80 g; steps 2 and 3 expect these on the simulated pan.
            h.Ui(() => { F<NumericUpDown>("_numA").Value = 40; F<NumericUpDown>("_numB").Value = 80; });
            h.Ui(() => UserInput.Click(main));
            // Steps 1..3 put 0 g, weight a (register 72) and weight b (75) on the simulated pan.
            foreach (var (step, grams) in new[] { (1, 0.0), (2, 40.0), (3, 80.0) })
            {
                // Each step starts when the panel reports that step number and is no longer busy.
                Assert.True(AppHost.WaitFor(() => F<int>("_step") == step && !F<bool>("_busy"), 8000), "step " + step + " not reached");
                // The main button stays disabled until the reading settles, and then enables
                // within 10 s.
                Assert.False(h.Ui(() => main.Enabled));                      // gate closed until the weight settles
                Assert.Equal(step + " / 4", F<Label>("_lblStepCount").Text);
                Assert.True(AppHost.WaitFor(() => h.Ui(() => main.Enabled), 10000), "gate did not open at step " + step);
                // The pan weight must equal the step's expected load to within 1 mg.
                Assert.InRange(h.Field<DeviceStatus>("_lastStatus").CurWeight, grams - 0.001, grams + 0.001);
                Assert.EndsWith("%", h.Ui(() => F<Label>("_lblDelayVal").Text));  // live delay from address 67
                h.Ui(() => UserInput.Click(main));
            }
            // After step 3 the wizard reaches step 4, where the main button shows the close text.
            Assert.True(AppHost.WaitFor(() => F<int>("_step") == 4 && h.Ui(() => main.Enabled), 8000), "wizard did not finish");
            Assert.Equal(Lang.T("CalibClose"), h.Ui(() => main.Text));
            h.Ui(() => UserInput.Click(main));
            // Clicking close returns to step 0 once the instrument confirms the exit.
            Assert.True(AppHost.WaitFor(() => F<int>("_step") == 0 && !F<bool>("_busy"), 8000), "exit not read back");
            Assert.Equal(Lang.T("CalibStart"), h.Ui(() => main.Text));
            Assert.Equal("0 / 4", F<Label>("_lblStepCount").Text);
            Assert.False(h.Ui(() => F<RoundedButton>("_btnExit").Enabled));
            Assert.Equal(Lang.T("CalibExitOk"), F<Label>("_lblDiag").Text);
            // After the exit the pan reads the 5 g sample again.
            Assert.True(AppHost.WaitFor(() => Math.Abs(h.Field<DeviceStatus>("_lastStatus").CurWeight - 5) < 0.001, 5000)); // sample back
            Assert.Empty(h.Dialogs());
        }

        [Fact]
        public void TwoInstruments_SwitchActive_OtherCollectsInBackground_ListSaved()
        {
            // Each simulator gets its own port; c's sample is 8 g, so the two devices can be told
            // apart by weight.
            const string PortB = "/dev/ttyUSB6", PortC = "/dev/ttyUSB7";
            using var b = new Sim(PortB, 1);
            using var c = new Sim(PortC, 1, 8);
            using var h = AppHost.Start();
            Connect(h, PortB);
            Connect(h, PortC);
            var devs = h.Field<List<DeviceContext>>("_devices");
            // Devices are listed in the order they were connected.
            Assert.Equal(new[] { PortB, PortC }, devs.Select(d => d.PortName));
            Assert.Same(devs[1], h.Field<DeviceContext>("_active"));           // a new connection becomes the active one
            // The card shows the active device, here C at 8 g.
            Assert.True(AppHost.WaitFor(() => Text(h, "cardWeightVal").StartsWith("8.0"), 5000));

            h.Call("SwitchTab", 4);
            // Tab 4 holds the device list; switching to index 0 makes B active.
            h.Ui(() => h.Field<ListBox>("_lstDev").SelectedIndex = 0);
            h.Ui(() => UserInput.Click(h.Field<RoundedButton>("_btnDevSwitch")));
            Assert.Same(devs[0], h.Field<DeviceContext>("_active"));
            Assert.True(AppHost.WaitFor(() => Text(h, "cardWeightVal").StartsWith("5.0"), 5000));
            var rx = devs[1].LastRx;
            // The now inactive C keeps receiving: its LastRx moves forward and its status still
            // shows about 8 g.
            Assert.True(AppHost.WaitFor(() => devs[1].LastRx > rx && devs[1].LastStatus?.CurWeight > 7.99, 5000), "inactive device not polled");
            // The device combo lists both connections.
            Assert.Equal(2, h.Ui(() => h.Field<ComboBox>("_cmbDevice").Items.Count));

            // The list (ports, aliases, the active one) goes to config.txt when an alias is renamed.
            h.Ui(() => { h.Field<ListBox>("_lstDev").SelectedIndex = 1; h.Field<TextBox>("_txtDevAlias").Text = "Oven B"; });
            h.Ui(() => UserInput.Click(h.Field<RoundedButton>("_btnDevRename")));
            var cfg = File.ReadAllLines(h.DataPath("config.txt"));
            // config.txt records the ports in order, the alias under the port's key, and the
            // active port as dev_last.
            Assert.Contains("dev_ports=" + PortB + "," + PortC, cfg);
            Assert.Contains("dev_alias_" + PortC + "=Oven B", cfg);
            Assert.Contains("dev_last=" + PortB, cfg);
            Assert.Empty(h.Dialogs());
        }
    }
}
