/*
 * Keeps the form's captions, layout and stage-heat displays in step with the heat mode, language
 * and connection state, and runs the serial links to devices. Stage parameters are read group by
 * group on a background worker into _stageCache and _stageRowLoaded. That one cache feeds the
 * settings-card brief, the History badges and their tooltips. Connecting opens a SerialPort per
 * DeviceContext and mirrors it into the form-level fields when it is _active, and writes go
 * through SendTo. Three consecutive write failures mark the link lost and start a 3-second
 * reconnect timer, while Disconnect resets both the context and the mirrored fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MoistureLinkNeo
{
    public partial class MainForm
    {
        // Show stage params instead of the target temperature when heat mode = stage-heat.
        private void ApplyHeatModeUi()
        {
            // Nothing to lay out until both the heat combo and the target spin box exist.
            if (_cmbHeat == null || _numTarget == null) return;
            // Index 3 of the heat combo means stage heating; ApplyHistStageCell tests
            // HistoryRecord.HeatMode against the same value, so both rely on one numbering.
            bool staged = _cmbHeat.SelectedIndex == 3;
            // The button fills the settings card minus 44 px of margin, never narrower than 118;
            // with no setCard a 292-wide card is assumed, giving 248.
            int stageBtnW = Math.Max(118, (setCard != null ? setCard.Width : 292) - 44);
            if (_lblTarget != null) _lblTarget.Text = staged ? Lang.T("StageParamCap") : Lang.T("TargetTempL");
            // The target spin box and the stage button share one slot, and only one of them is
            // visible at a time.
            _numTarget.Visible = !staged;
            if (_btnStage != null)
            {
                _btnStage.Visible = staged;
                _btnStage.Location = new Point(22, 94);
                _btnStage.Size = new Size(stageBtnW, 30);
                _btnStage.Text = "⚙ " + Lang.T("StageParamSet");
            }
            if (_lblStageBrief != null)
            {
                _lblStageBrief.Visible = staged;
                _lblStageBrief.Location = new Point(22, 130);
                _lblStageBrief.Size = new Size(stageBtnW, 18);
                _lblStageBrief.Text = StageBriefText();
            }
            if (_lblAuto != null)
            {
                _lblAuto.Text = Lang.T("AutoHint");
                _lblAuto.Visible = !staged;
            }
            // Dependent labels, the target card and the History grid are refreshed afterwards so
            // they all reflect the new mode.
            UpdateTimerLabel();
            UpdateTargetCard(_lastStatus);
            RefreshHistStageCells();
        }

        // Brief shown below the "⚙ Set" button.
        private string StageBriefText()
        {
            // n counts enabled stages (field 0 equal to 1) among loaded groups, but only the first
            // three temperatures are listed.
            int n = 0;
            var secs = new System.Collections.Generic.List<string>();
            for (int i = 0; i < HistPageSize; i++)
            {
                if (_stageRowLoaded[i] && _stageCache[i, 0] == 1)
                {
                    n++;
                    // Field 1 holds the temperature in tenths of a degree, so 1055 becomes
                    // "105.5".
                    if (secs.Count < 3) secs.Add((_stageCache[i, 1] / 10.0).ToString("0.0"));
                }
            }
            if (n == 0) return Lang.T("StageParamEmpty");
            // With four enabled stages at 1000, 1050, 1100 and 1150 this gives
            // "100.0→105.0→110.0…℃"; the ellipsis appears only when more stages are enabled than
            // listed.
            string sec = string.Join("→", secs) + (n > secs.Count ? "…" : "") + "℃";
            return Lang.F("StageParamBriefFmt", n, sec);
        }

        // Cached stage data summary, used by History rows.
        private string StageCacheBrief()
        {
            // Separates "nothing read yet" from "read but no stage enabled"; the second case
            // returns a count of 0 below.
            if (!StageAnyLoaded()) return Lang.T("HistStageNoData");
            int n = 0;
            var secs = new System.Collections.Generic.List<string>();
            for (int i = 0; i < HistPageSize; i++)
            {
                if (_stageRowLoaded[i] && _stageCache[i, 0] == 1)
                {
                    n++;
                    if (secs.Count < 3) secs.Add((_stageCache[i, 1] / 10.0).ToString("0.0"));
                }
            }
            if (n == 0) return Lang.F("MethStageCount", 0);
            string sec = string.Join("→", secs) + (n > secs.Count ? "…" : "") + "℃";
            return Lang.F("MethStageCount", n) + "：" + sec;
        }

        // Full per-stage list for tooltip / method detail.
        private string StageCacheDetail()
        {
            var lines = new System.Collections.Generic.List<string>();
            for (int i = 0; i < HistPageSize; i++)
            {
                if (!_stageRowLoaded[i]) continue;
                // A filled dot marks an enabled stage and a hollow one a disabled stage; groups
                // not yet loaded are left out rather than shown blank.
                string mark = _stageCache[i, 0] == 1 ? "● " : "○ ";
                // The stage number is shown 1-based; fields 2 and 3 go through StageEndText and
                // StageLossSec, and field 4 is shown in tenths like field 1.
                lines.Add(mark + Lang.F("MethStageLine", i + 1,
                    (_stageCache[i, 1] / 10.0).ToString("0.0"),
                    StageEndText(_stageCache[i, 2]),
                    StageLossSec(_stageCache[i, 3]),
                    (_stageCache[i, 4] / 10.0).ToString("0.0")));
            }
            return string.Join("\r\n", lines);
        }

        // Show the stage-heat badge in the History row's Set Temp cell.
        // No sending occurs. We just display whatever the user configured.
        private void ApplyHistStageCell(DataGridViewRow row, HistoryRecord r)
        {
            // Column 7 is the Set Temp column, so grids with fewer than 8 columns are left
            // untouched.
            if (row == null || _grid == null || _grid.Columns.Count < 8) return;
            var cell = row.Cells[7];
            // Non-stage rows reset the tooltip and the 34 px height only when they differ, and the
            // cell value is left as it is.
            if (r == null || r.HeatMode != 3)
            {
                if (cell.ToolTipText.Length > 0) cell.ToolTipText = "";
                if (row.Height != 34) row.Height = 34;
                return;
            }
            // Every stage-heat row shows the same text, because the cache holds the device's
            // current stage table rather than per-record data.
            cell.Value = StageCacheBrief();
            cell.ToolTipText = StageCacheDetail();
            // Allow 2-line cell
            cell.Style.WrapMode = DataGridViewTriState.True;
            cell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // 50 px fits the two wrapped lines; rows switched back to another mode return to 34 px
            // above.
            row.Height = 50;
        }

        // Refresh stage cells for any rows currently in the grid, using the
        // live _stageCache if loaded.
        private void RefreshHistStageCells()
        {
            if (_grid == null || _grid.Rows.Count == 0) return;
            // _histRows maps a record key to its grid row index. Indices outside the current row
            // count are skipped, and so are keys with no entry in _histRecs.
            foreach (var kv in _histRows)
            {
                int row = kv.Value;
                if (row < 0 || row >= _grid.Rows.Count) continue;
                if (_histRecs.TryGetValue(kv.Key, out HistoryRecord rec))
                    ApplyHistStageCell(_grid.Rows[row], rec);
            }
        }

        private bool StageAllLoaded()
        {
            // Every one of the HistPageSize groups must be loaded; a single missing group lets
            // ReadStageAllAsync run again.
            for (int i = 0; i < HistPageSize; i++) if (!_stageRowLoaded[i]) return false;
            return true;
        }

        private void ReadStageAllAsync()
        {
            // Skips when offline, in demo, while another stage, settings or history read is in
            // progress, or when nothing is left to fetch.
            if (!_connected || _demo || _stageAllBusy || _settingsBusy || _readingHistory || StageAllLoaded()) return;
            // A test that is running or paused also blocks the read.
            if (_lastStatus != null && (_lastStatus.Running || _lastStatus.Paused)) return;
            // Set before the work is queued, so a second call returns at once; the finally below
            // clears it.
            _stageAllBusy = true;
            CalibWork("stage-hist", () =>
            {
                int consecFail = 0;
                try
                {
                    for (int i = 0; i < HistPageSize; i++)
                {
                    // Groups loaded on an earlier pass are skipped, so a retry fetches only the
                    // gaps.
                    if (_stageRowLoaded[i]) continue;
                    byte[] d = StageReadGroup(i);
                    // A missing or short reply counts as a failure and is followed by a 60 ms
                    // pause; three failures in a row end the pass, and any success resets the
                    // count.
                    if (d == null || d.Length < HistPageSize)
                    {
                        if (++consecFail >= 3) break;
                        Thread.Sleep(60);
                        continue;
                    }
                    consecFail = 0;
                    var row = new int[5];
                    // Five 16-bit words are taken at byte offsets 0, 2, 4, 6 and 8.
                    for (int f = 0; f < 5; f++) row[f] = Protocol.GetWord(d, f * 2);
                    // A fresh copy of i for the lambda, since the loop moves on before the queued
                    // update runs.
                    int idx = i;
                    // The five fields and the loaded flag are written together inside StageUi, so
                    // a group is flagged only once its values are stored.
                    StageUi(() =>
                    {
                        for (int f = 0; f < 5; f++) _stageCache[idx, f] = row[f];
                        _stageRowLoaded[idx] = true;
                    });
                    // A 40 ms gap separates successful group reads.
                    Thread.Sleep(40);
                }
                }
                finally
                {
                    // Runs on completion, early break or exception, so the busy flag is always
                    // cleared and the History cells redraw with whatever was loaded.
                    _stageAllBusy = false;
                    StageUi(RefreshHistStageCells);
                }
            });
        }

        private void OpenStageParams()
        {
            // The dialog is modal, and the heat-mode UI is reapplied after it closes so the brief
            // and grid show the current cache.
            using (var d = new StageHeatForm(this, false, null))
                d.ShowDialog(this);
            ApplyHeatModeUi();
        }

        private void ApplyLang()
        {
            ApplyTitleBadge();
            _btnConnect.Text = "➕ " + Lang.T("DevConnectAdd");
            if (_lblDeviceCap != null) _lblDeviceCap.Text = Lang.T("DevCap");
            if (_btnDevDisconnect != null) _btnDevDisconnect.Text = Lang.T("DevDrop");
            if (devCard != null && devCard.Controls.Count > 0)
                Cap(devCard).Text = Lang.T("DevCardTitle");
            // Only _btnDevRename is null-checked; the other device-management buttons are set
            // under the same check.
            if (_btnDevRename != null)
            {
                _btnDevSwitch.Text = "▶ " + Lang.T("DevSwitch");
                _btnDevRename.Text = Lang.T("DevRename");
                _btnDevDrop.Text = Lang.T("DevDrop");
                _btnDevRemove.Text = Lang.T("DevRemove");
                _btnDevAdd.Text = "➕ " + Lang.T("DevConnectAdd");
            }
            RefreshDeviceList();
            _btnRefresh.Text = Lang.T("Refresh");
            _lblComm.Text = _connected ? Lang.T("CommOK") : Lang.T("CommClosed");
            LayoutHeader();
            ((Label)_navReal.Controls[1]).Text = Lang.T("Realtime");
            ((Label)_navHist.Controls[1]).Text = Lang.T("History");
            ((Label)_navCalib.Controls[1]).Text = Lang.T("Calibration");
            ((Label)_navMeth.Controls[1]).Text = Lang.T("MethodLib");
            ((Label)_navSet.Controls[1]).Text = Lang.T("Settings");
            _calibPanel?.RefreshLang();
            // The title comes from _curPage: 0 Realtime, 1 History, 2 Calibration, 3 Method
            // Library, and any other value Settings.
            _lblPageTitle.Text = _curPage == 0 ? Lang.T("Realtime") : _curPage == 1 ? Lang.T("History") : _curPage == 2 ? Lang.T("Calibration") : _curPage == 3 ? Lang.T("MethodLibTitle") : Lang.T("Settings");

            if (_btnNewMeth != null)
            {
                _btnNewMeth.Text = Lang.T("MethNew");
                _btnRenameMeth.Text = Lang.T("MethRename");
                _btnApplyMeth.Text = "▶  " + Lang.T("MethApply");
                _btnCopyMeth.Text = Lang.T("MethCopy");
                _btnDelMeth.Text = Lang.T("MethDelChecked");
                _btnSelPageMeth.Text = Lang.T("MethSelPage");
                _btnSelAllMeth.Text = Lang.T("MethSelAll");
                UpdateMethHint();
                // Method grid headers are looked up by column name and set only once the columns
                // exist.
                if (_gridMeth.Columns.Count > 0)
                {
                    _gridMeth.Columns["name"].HeaderText = Lang.T("MethodLibTitle");
                    _gridMeth.Columns["heat"].HeaderText = Lang.T("HeatMode");
                    _gridMeth.Columns["stop"].HeaderText = Lang.T("StopMode");
                    _gridMeth.Columns["temp"].HeaderText = Lang.T("TargetTempL");
                    _gridMeth.Columns["param"].HeaderText = Lang.T("TimerMin") + " / " + Lang.T("LossRate");
                    _btnPrevMeth.Text = "◀ " + Lang.T("PrevPage");
                    _btnNextMeth.Text = Lang.T("NextPage") + " ▶";
                }
                RefreshMethodList();
            }
            if (_btnSaveMethReal != null) _btnSaveMethReal.Text = Lang.T("MethSaveCurShort");
            if (_btnUpd != null) _btnUpd.Text = Lang.T("CheckUpdate");
            // The version text is rewritten only while the label shows the version and no update
            // check is running, so a status message is not overwritten.
            if (_lblUpd != null && !_updBusy && _updShowingVer) _lblUpd.Text = Lang.T("CurrentVer") + AppVersion;
            if (_chkDemo != null)
            {
                _chkDemo.Text = Lang.T("DemoHint");
                // The badge text is chosen by language index here rather than taken from Lang.
                _lblDemoBadge.Text = Lang.LangIndex == 0 ? "演示数据 · DEMO" : "DEMO DATA";
                _lblDemoHint.Text = Lang.T("DemoDesc");
            }
            _btnStart.Text = "▶  " + Lang.T("Start");
            _btnTare.Text = "⟲  " + Lang.T("Zero");
            _btnStop.Text = "■  " + Lang.T("Stop");
            if (_lblAuto != null) _lblAuto.Text = Lang.T("AutoHint");
            RefreshCurMethodLabel();
            _btnHistRead.Text = Lang.T("GetPage");
            if (_btnHistLatest != null) _btnHistLatest.Text = "⏱ " + Lang.T("HistLatest");
            _btnPrev.Text = "◀ " + Lang.T("PrevPage");
            _btnNext.Text = Lang.T("NextPage") + " ▶";
            // Export button is text + icon
            _btnExport.Text = "⬇ " + Lang.T("Export");
            _btnExportLive.Text = "⬇ " + Lang.T("ExportCurve");
            _btnShot.Text = "📷 " + Lang.T("SaveImage");
            _btnReport.Text = "🖨 " + Lang.T("PdfReport");
            if (_btnSaveExcel != null) _btnSaveExcel.Text = "💾 " + Lang.T("SaveExcel");
            _btnFull.Text = "⛶ " + (_fullscreen ? Lang.T("ExitFull") : Lang.T("Fullscreen"));
            _btnFull2.Text = "⛶ " + (_fullscreen ? Lang.T("ExitFull") : Lang.T("Fullscreen"));
            _chkStartFull.Text = Lang.T("StartFull");
            if (_btnLog != null) _btnLog.Text = "📁 " + Lang.T("OpenLogFolder");
            if (_btnSaveData != null) _btnSaveData.Text = "💾 " + Lang.T("SaveData");
            if (_btnUpLog != null) _btnUpLog.Text = "⬆ " + Lang.T("UploadLog");
            if (heroWC != null)
            {
                Cap(heroWC).Text = Lang.T("WC");
                Cap(cardTemp).Text = Lang.T("CurTemp");
                Cap(cardWeight).Text = Lang.T("CurWeight");
                Cap(cardStart).Text = Lang.T("StartW");
                Cap(cardEnd).Text = Lang.T("EndW");
                Cap(cardRun).Text = Lang.T("RunTime");
                Cap(cardTarget).Text = Lang.T("SetTemp");
                Cap(ctrlCard).Text = Lang.T("Controls");
                Cap(setCard).Text = Lang.T("HeatMode") + " / " + Lang.T("StopMode");
                Cap(infoCard).Text = Lang.T("TestState");
                Cap(cardChart).Text = Lang.T("Trend");
                // The stop-mode and stage value labels sit at x=172 for language index 1 and at
                // 152 otherwise.
                _lblStopModeVal.Location = new Point(Lang.LangIndex == 1 ? 172 : 152, 38);
                _lblStageVal.Location = new Point(Lang.LangIndex == 1 ? 172 : 152, 82);
                ApplyHeatModeUi();  // update visibility of the Target Temp row
            }
            _lblPageTitle.Text = _curPage == 0 ? Lang.T("Realtime") : _curPage == 1 ? Lang.T("History") : _curPage == 2 ? Lang.T("Calibration") : _curPage == 3 ? Lang.T("MethodLibTitle") : Lang.T("Settings");
            RefreshNavText(_navReal, "Realtime");
            RefreshNavText(_navHist, "History");
            RefreshNavText(_navCalib, "Calibration");
            RefreshNavText(_navMeth, "MethodLib");
            RefreshNavText(_navSet, "Settings");
            if (_lblHintVal != null && _lblHintVal.Parent != null && _lblHintVal.Parent.Controls.Count > 1)
                ((Label)_lblHintVal.Parent.Controls[1]).Text = Lang.T("TestState");
            if (userCard != null) Cap(userCard).Text = Lang.T("CurrentUser");
            if (licCard != null) Cap(licCard).Text = Lang.T("LicCardTitle");
            if (demoCard != null) Cap(demoCard).Text = Lang.T("DemoMode");
            if (updCard != null) Cap(updCard).Text = Lang.T("UpdTitle");
            if (_cmbHeat != null && _cmbStop != null)
            {
                // Both selections are saved by index before the items are rebuilt in the new
                // language, then restored if still in range.
                int h = _cmbHeat.SelectedIndex;
                int s = _cmbStop.SelectedIndex;
                // The rebuild and restore run inside GuardEnter with _applyingRemote set, marking
                // them as a programmatic change rather than user input.
                GuardEnter();
                _applyingRemote = true;
                try
                {
                    _cmbHeat.Items.Clear(); _cmbHeat.Items.AddRange(Lang.HeatModes);
                    _cmbStop.Items.Clear(); _cmbStop.Items.AddRange(Lang.StopModes);
                    if (h >= 0 && h < _cmbHeat.Items.Count) _cmbHeat.SelectedIndex = h;
                    if (s >= 0 && s < _cmbStop.Items.Count) _cmbStop.SelectedIndex = s;
                }
                finally { _applyingRemote = false; }
            }
            UpdateAboutLabels();
            UpdateLicLabels();
            if (langCard != null) Cap(langCard).Text = Lang.T("Language");
            if (dispCard != null) Cap(dispCard).Text = Lang.T("Display");
            if (aboutCard != null) Cap(aboutCard).Text = Lang.T("About");
            // The cached caption fonts are cleared, the header is laid out again because button
            // texts changed width, and the UI font is applied to the whole tree.
            _fCap = null; _fCap2 = null; LayoutHeader(); ApplyUIFont(this);
            // The user box is left alone while focused, so text being typed is not replaced.
            if (_txtUser != null && !_txtUser.Focused) _txtUser.Text = _userName;
            UpdateUserLabel();
            if (_btnStyle != null)
                _btnStyle.Text = _chart.Scatter ? "∴ " + Lang.T("StyleDot") : "〰 " + Lang.T("StyleCurve");
            if (_lblHistIdx != null) _lblHistIdx.Text = Lang.T("RecordIndex");
            UpdateTimerLabel();
            // Headers are set by position; column 7 is the Set Temp column that ApplyHistStageCell
            // writes into.
            if (_grid.Columns.Count > 0)
            {
                _grid.Columns[0].HeaderText = Lang.T("No");
                _grid.Columns[1].HeaderText = Lang.T("SampleNo");
                _grid.Columns[2].HeaderText = Lang.T("WC") + " %";
                _grid.Columns[3].HeaderText = Lang.T("SC") + " %";
                _grid.Columns[4].HeaderText = Lang.T("StartW") + " g";
                _grid.Columns[5].HeaderText = Lang.T("EndW") + " g";
                _grid.Columns[6].HeaderText = Lang.T("RunTime") + " s";
                _grid.Columns[7].HeaderText = Lang.T("SetTemp") + " ℃";
                _grid.Columns[8].HeaderText = Lang.T("HeatMode");
                _grid.Columns[9].HeaderText = Lang.T("TestTime");
            }
        }

        private void ApplyUIFont(Control root)
        {
            // Switches only the font family and keeps each control's size and style; a failure on
            // one control is swallowed and its children are still visited.
            try { root.Font = new Font(Lang.UIFont, root.Font.Size, root.Font.Style); } catch { }
            foreach (Control c in root.Controls) ApplyUIFont(c);
        }

        private void SetPos(Control c, int x, int y)
        {
            // Assigns only when the value changed, so unchanged controls get no extra layout work;
            // SetW below works the same way.
            if (c.Left != x || c.Top != y) c.Location = new Point(x, y);
        }

        private void SetW(Control c, int w)
        {
            if (c.Width != w) c.Width = w;
        }

        // Buttons are sized from their text and lined from right → left
        // so connect / fullscreen / refresh each get a fixed slot.
        private void LayoutHeader()
        {
            // _layoutBusy blocks a nested call while a layout pass is in progress.
            if (_lblPageTitle==null || _lblPageTitle.Parent==null || _layoutBusy) return; _layoutBusy=true;
            try {
            // x is a cursor moving leftwards from 14 px inside the right edge; each button ends at
            // x, and x then moves left by the button's width plus an 8 px gap.
            int cw = _lblPageTitle.Parent.Width; int x = cw - 14;
            if (_btnConnect != null)
            {
                // Width is the measured text plus 30 px of padding, with a floor: text 70 px wide
                // gives 100, text 50 px wide gives 92.
                int w = Math.Max(92, TextRenderer.MeasureText(_btnConnect.Text, _btnConnect.Font).Width + 30);
                SetW(_btnConnect, w);
                SetPos(_btnConnect, x - _btnConnect.Width, 18); x -= _btnConnect.Width + 8;
            }
            if (_btnFull != null)
            {
                int w = Math.Max(60, TextRenderer.MeasureText(_btnFull.Text, _btnFull.Font).Width + 30);
                SetW(_btnFull, w);
                SetPos(_btnFull, x - _btnFull.Width, 18); x -= _btnFull.Width + 8;
            }
            if (_btnRefresh != null)
            {
                int w = Math.Max(70, TextRenderer.MeasureText(_btnRefresh.Text, _btnRefresh.Font).Width + 30);
                SetW(_btnRefresh, w);
                SetPos(_btnRefresh, x - _btnRefresh.Width, 18); x -= _btnRefresh.Width + 8;
            }
            // Port dropdown
            if (_cmbPort != null)
            {
                SetPos(_cmbPort, x - _cmbPort.Width, 20); x -= _cmbPort.Width + 6;
            }
            // The port and user labels continue leftwards from the dropdown but never start before
            // x=230.
            if (_lblPort != null) SetPos(_lblPort, Math.Max(230, x - _lblPort.Width), 26);
            if (_lblUser != null) SetPos(_lblUser, Math.Max(230, x - _lblUser.Width - 28), 24);
            // LED + comm label right-aligned, always inside the panel (readable on HiDPI)
            if (_lblComm != null)
            {
                // The comm label is placed from the panel's right edge independently of x, with
                // the LED 18 px to its left.
                SetPos(_lblComm, cw - _lblComm.Width - 14, 27);
                if (_ledComm != null) SetPos(_ledComm, _lblComm.Left - 18, 31);
            }
            } finally { _layoutBusy=false; }
        }

        private void RefreshNavText(Panel nav, string key)
        {
            if (nav == null) return;
            // Takes the first Label in the nav panel; when the panel has none, nothing changes.
            var lbl = nav.Controls.OfType<Label>().FirstOrDefault();
            if (lbl != null) lbl.Text = Lang.T(key);
        }

        private void RefreshPorts()
        {
            _cmbPort.Items.Clear();
            _cmbPort.Items.AddRange(SerialPort.GetPortNames());
            // Selects the first listed port; with no ports the selection stays empty and
            // ToggleConnect shows the not-connected message.
            if (_cmbPort.Items.Count > 0) _cmbPort.SelectedIndex = 0;
        }

        private void ToggleConnect()
        {
            if (_demo)
            {
                MessageBox.Show(this, Lang.T("DevDemoBlocked"));
                return;
            }
            if (_cmbPort.SelectedItem == null)
            {
                MessageBox.Show(this, Lang.T("NotConnected"));
                return;
            }
            string port = _cmbPort.SelectedItem.ToString();
            // There is one DeviceContext per port name. The same button drops the active device,
            // switches to another connected one, or reopens a known disconnected one.
            var existing = _devices.Find(d => d.PortName == port);
            if (existing != null)
            {
                if (existing.Connected && _active == existing)
                    Disconnect(existing);
                else if (existing.Connected)
                    SwitchDevice(existing);
                else
                    ConnectDevice(existing);
                return;
            }
            // An unknown port gets a new context keyed by its name, added before connecting, so it
            // stays listed even if opening fails.
            var dc = new DeviceContext { Id = port, PortName = port };
            _devices.Add(dc);
            ConnectDevice(dc);
        }

        private void ConnectDevice(DeviceContext dc)
        {
            try
            {
                // 19200 baud, 8 data bits, no parity, one stop bit, with 300 ms read and write
                // timeouts.
                dc.Port = new SerialPort(dc.PortName, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 300, WriteTimeout = 300 };
                // The handler passes dc along, so data from each port is tied to its own context.
                dc.Port.DataReceived += (_, _e) => OnDataReceived(dc, _, _e);
                dc.Port.Open();
                // State and failure counters are reset only after Open succeeds.
                dc.Connected = true;
                dc.LinkLost = false;
                dc.TxFailCount = 0;
                dc.ReconnFailCount = 0;
                dc.RxBuf.Clear();
                StartTxThread(dc);
                Logger.Log("通讯", Actor, "连接设备", dc.PortName + " @ 19200bps · 当前共 " + _devices.Count + " 台");
                // A device that is not active becomes active through SwitchDevice; an already
                // active one has the form-level mirrors updated here directly.
                if (_active != dc)
                    SwitchDevice(dc);
                else
                {
                    _connected = true;
                    _port = dc.Port;
                    _rxBuf = dc.RxBuf;
                    _linkLost = false;
                    _txFailCount = 0;
                    _reconnFailCount = 0;
                    RefreshDeviceUi();
                }
                RefreshDeviceList();
            }
            catch (Exception ex)
            {
                Logger.Log("通讯", Actor, "连接失败", dc.PortName + " | " + ex.Message);
                // A failed open closes and drops the port, and the context remains in _devices as
                // disconnected.
                try { dc.Port?.Close(); } catch { }
                dc.Port = null;
                dc.Connected = false;
                MessageBox.Show(this, ex.Message, "Serial", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshDeviceList();
            }
        }

        private void Disconnect(DeviceContext dc = null)
        {
            // Persistent disconnect: user intent, never auto-reconnect.
            if (dc == null) dc = _active;
            // With no argument the active device is dropped; with no active device either, nothing
            // happens.
            if (dc == null) return;
            if (dc.Connected) Logger.Log("通讯", Actor, "断开连接", dc.PortName);
            // The sender thread is stopped before the port is closed.
            StopTxThread(dc);
            try { dc.Port?.Close(); } catch { }
            dc.Port = null;
            dc.Connected = false;
            dc.LinkLost = false;
            dc.TxFailCount = 0;
            dc.ReconnFailCount = 0;
            dc.RxBuf.Clear();
            dc.LastStatus = null;
            // -1 marks the device user, loss rate and pending indices as unknown.
            dc.DeviceUser = -1;
            dc.DeviceLossRate = -1;
            dc.RatePending = false;
            dc.RatePendingIdx = -1;
            dc.LastWriteIdx = -1;
            dc.RateIsIndex = false;
            // The form-level mirrors and value cards are reset only when the active device is
            // dropped, and the reconnect timer is stopped as well.
            if (dc == _active)
            {
                try { if (_reconnTimer != null) _reconnTimer.Stop(); } catch { }
                _port = null;
                _connected = false;
                _linkLost = false;
                _txFailCount = 0;
                _reconnFailCount = 0;
                _lastStatus = null;
                _deviceUser = -1;
                _deviceLossRate = -1;
                _ratePending = false;
                _ratePendingIdx = -1;
                _lastWriteIdx = -1;
                _rateIsIndex = false;
                UpdateUserLabel();
                _chart.Clear();
                HideSaveData();
                SetCard(heroWCVal, "--");
                SetCard(cardTempVal, "--");
                SetCard(cardWeightVal, "--");
                SetCard(cardStartVal, "--");
                SetCard(cardEndVal, "--");
                SetCard(cardRunVal, "--");
                SetCard(cardTargetVal, "--");
                _lblComm.Text = Lang.T("CommClosed");
                _ledComm.BackColor = Color.Gray;
                LayoutHeader();
            }
            RefreshDeviceList();
        }

        // Writers only talk to the active device's port (UI assumption preserved).
        private void Send(byte[] frame)
        {
            SendTo(_active, frame);
        }

        // Queue-based: the UI thread never blocks on a serial write.
        private void SendTo(DeviceContext dc, byte[] frame)
        {
            if (_demo) return;
            // Frames are dropped without notice for demo mode, lost or closed links, and missing
            // ports.
            if (dc == null || dc.LinkLost || !dc.Connected || dc.Port == null || !dc.Port.IsOpen) return;
            var q = dc.TxQueue;
            // Without a queue that accepts items, the frame is written at once on the caller's
            // thread; any exception from Add is swallowed and the frame dropped.
            if (q == null || q.IsAddingCompleted) { WriteFrame(dc, frame); return; }
            try { q.Add(frame); } catch { }
        }

        private void WriteFrame(DeviceContext dc, byte[] frame)
        {
            try
            {
                dc.Port?.Write(frame, 0, frame.Length);
                // A successful write resets the consecutive failure count.
                if (dc.TxFailCount > 0) dc.TxFailCount = 0;
            }
            catch (Exception ex)
            {
                dc.TxFailCount++;
                bool first = dc.TxFailCount == 1;
                // The first failure is always logged, then at most one entry every 30 s while
                // failures continue.
                if (first || (DateTime.Now - dc.LastTxFailLog).TotalSeconds >= 30)
                {
                    dc.LastTxFailLog = DateTime.Now;
                    Logger.Log("通讯", Actor, "串口发送失败",
                        dc.PortName + " | " + ex.Message +
                        (first ? "" : "（已连续失败 " + dc.TxFailCount + " 次，日志已降频至每 30s 一条）"));
                }
                // The third consecutive failure reports the link lost; later failures call
                // OnLinkLost again, but it returns at once.
                if (dc.TxFailCount >= 3) OnLinkLost(dc, ex.Message);
            }
        }

        private void OnLinkLost(DeviceContext dc, string reason)
        {
            // Runs once per loss; the flag stays set until a reconnect or Disconnect resets it.
            if (dc.LinkLost) return;
            dc.LinkLost = true;
            Logger.Log("通讯", Actor, "串口掉线", dc.PortName + " | 连续 3 次写入失败：" + reason + " → 自动重连（每 3s 一次）");
            try
            {
                // UI changes are queued through BeginInvoke because the failing write may run off
                // the UI thread, and an exception from BeginInvoke is swallowed.
                var dd = dc;
                BeginInvoke(new Action(() =>
                {
                    // The header shows the lost state only for the active device, but reconnecting
                    // starts for any device.
                    if (dd == _active)
                    {
                        _linkLost = true;
                        _lblComm.Text = Lang.T("CommLost");
                        _ledComm.BackColor = C_WARN;
                        LayoutHeader();
                    }
                    StartReconnect();
                    RefreshDeviceList();
                }));
            }
            catch { }
        }

        private void StartReconnect()
        {
            // The timer is created once, on first use, and each 3000 ms tick calls TryReconnect;
            // Start is skipped while it runs, so repeated losses share one timer.
            if (_reconnTimer == null)
            {
                _reconnTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                _reconnTimer.Tick += (s, e) => TryReconnect();
            }
            if (!_reconnTimer.Enabled) _reconnTimer.Start();
        }
    }
}
