/*
 * Serial traffic for the main form. It reopens lost ports, feeds each device's outgoing frames
 * through its own background writer thread, and polls connected devices. Settings, loss-rate,
 * calibration and stage-table writes run on worker threads and are confirmed either by an
 * acknowledgement or by reading the registers back. The _settingsBusy flag marks these worker
 * passes: polling skips while it is set, and a request deferred by _settingsDirty is replayed when
 * a pass ends. Workers report back to the UI through BeginInvoke, because controls and the Logger
 * calls here are driven from the UI thread.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Ports;

namespace MoistureLinkNeo;

public partial class MainForm : Form
{
    /// <summary>
    /// Retries every device flagged as lost that still has a port object. The port is reopened in
    /// place and its counters are cleared. When the reconnected device is the active one, its port
    /// and buffer are copied back into the form-level fields, which the rest of the form reads.
    /// When no device is lost, the reconnect timer is stopped.
    /// </summary>
    private void TryReconnect()
    {
        bool anyLost = false;
        // Iterates over a snapshot, so changes to the device list during the loop cannot break the
        // enumeration.
        foreach (var d in _devices.ToArray())
        {
            if (!d.LinkLost || d.Port == null) continue;
            anyLost = true;
            try
            {
                // The port is closed first, so a handle left half-open does not make Open fail;
                // any error from Close is ignored.
                try { d.Port.Close(); } catch { }
                d.Port.Open();
                d.LinkLost = false; d.TxFailCount = 0; d.ReconnFailCount = 0;
                d.Connected = true;
                Logger.Log("通讯", Actor, "串口自动重连成功", d.PortName);
                if (d == _active)
                {
                    _connected = true; _port = d.Port; _rxBuf = d.RxBuf;
                    _linkLost = false; _txFailCount = 0; _reconnFailCount = 0;
                    _lblComm.Text = Lang.T("CommConn"); _ledComm.BackColor = C_PRIMARY;
                    LayoutHeader();
                }
            }
            catch (Exception ex)
            {
                // Post-increment means only failure counts 0, 10, 20 and so on are logged. For
                // example, a counter of 0 logs and becomes 1, a counter of 9 stays silent, and a
                // counter of 10 logs again.
                if (d.ReconnFailCount++ % 10 == 0)
                    Logger.Log("通讯", Actor, "串口重连失败", d.PortName + " | " + ex.Message + "（每 3s 重试，日志每 30s 一条）");
            }
        }
        // The device list is refreshed whenever any link was lost, even if every reopen in this
        // pass failed.
        if (!anyLost) { _reconnTimer?.Stop(); return; }
        RefreshDeviceList();
    }
    /// <summary>
    /// Looks up the decimal count for the sensor resolution index, falling back to 4 while the
    /// index is unknown or out of range (for example -1).
    /// </summary>
    private int WeightDecimals =>
        (_sensorResol >= 0 && _sensorResol < ResolDecimals.Length) ? ResolDecimals[_sensorResol] : 4;
    private string FmtWeight(double g) => g.ToString("F" + WeightDecimals);
    /// <summary>
    /// Percentages use one decimal fewer than weights, clamped to 2..3. Weight decimals of 4 give
    /// 3, 1 gives 2, and 5 gives 3.
    /// </summary>
    private string FmtPct(double p) => p.ToString("F" + Math.Min(3, Math.Max(2, WeightDecimals - 1)));
    /// <summary>
    /// Any earlier writer is retired before a new queue and thread are created. The thread captures
    /// the local q, so an old consumer keeps draining its own queue and never reads the new one.
    /// Frames are written one by one with 12 ms between them.
    /// </summary>
    private void StartTxThread(DeviceContext dc)
    {
        StopTxThread(dc);
        dc.TxQueue  = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
        var q = dc.TxQueue;
        dc.TxThread = new Thread(() =>
        {
            try
            {
                // Blocks until a frame is queued, and ends once CompleteAdding has been called and
                // the queue is empty.
                foreach (var frame in q.GetConsumingEnumerable())
                {
                    WriteFrame(dc, frame);
                    Thread.Sleep(12);
                }
            }
            catch { }
        }) { IsBackground = true, Name = "MLN-TX-" + dc.PortName };
        dc.TxThread.Start();
    }
    /// <summary>
    /// Does not wait for the thread to exit. Completing the queue lets the old consumer finish any
    /// frames still queued and then end on its own.
    /// </summary>
    private void StopTxThread(DeviceContext dc)
    {
        if (dc == null) return;
        // CompleteAdding throws on an already completed or disposed collection, so the exception
        // is swallowed.
        try { dc.TxQueue?.CompleteAdding(); } catch { }
        dc.TxQueue  = null;
        dc.TxThread = null;
    }
    private void SendAction(byte act)
    {
        // Starting (0x10) requires a usable license. The activation dialog is shown modally, the
        // license is checked again afterwards, and nothing is sent if it is still unusable.
        if (act == 0x10 && !License.Info.Usable)
        {
            using (var dlg = new ActivationForm())
            {
                dlg.ShowDialog(this);
                UpdateLicLabels();
                if (!License.Info.Usable) return;
            }
        }
        string what = act switch
        {
            0x10 => "开始测定",
            0x11 => "去皮清零",
            0x12 => "停止测定",
            _    => "动作 0x" + act.ToString("X2")
        };
        Logger.Log("操作", Actor, what, null);
        // MinValue lies before any current time, so any hold-until comparison treats the hold as
        // already over.
        if (act == 0x10) _methodHoldUntil = DateTime.MinValue;
        Send(Protocol.BuildAction(act));
    }
    private void AutoApply()
    {
        GuardActive();
        // Skips sending while applying is suppressed, while values from the device are being
        // applied, or while disconnected.
        if (_suppressApply || _applyingRemote || !_connected) return;
        SendSettings(null);
    }
    /// <summary>
    /// UI values are read on the calling thread, then the register writes run on a worker thread. A
    /// call made while a pass is running only sets _settingsDirty, and the finally block replays it
    /// once.
    /// </summary>
    private void SendSettings(int[][]? stageWords = null)
    {
        if (!_connected) return;
        if (_settingsBusy) { _settingsDirty = true; return; }
        int heat = _cmbHeat.SelectedIndex;
        int stop = _cmbStop.SelectedIndex;
        if (heat < 0 || stop < 0) return;
        // The rate counts as fresh when a retry is pending or the rate was picked within the last
        // 10 seconds.
        bool rateFresh = _ratePending || (DateTime.Now - _lastRatePick).TotalSeconds < 10;
        int timerSec = 0;
        int rateIdx  = -1;
        // Target temperature is sent in tenths; for example 105.5 becomes 1055.
        int target   = (int)(_numTarget.Value * 10m);
        // Minutes become seconds, capped at 32767, the largest signed 16-bit value. For example
        // 600 min gives 36000, which is capped to 32767.
        if (stop == 0) timerSec = Math.Min(32767, (int)_numTimer.Value * 60);
        // A loss rate is only sent when heat mode is not 3 and either stop mode is 2 or the rate
        // is fresh. A pending retry index wins over the combo box, whose index is clamped to 0..8.
        if (heat != 3 && (stop == 2 || rateFresh))
            rateIdx = _ratePending && _ratePendingIdx >= 0 ? _ratePendingIdx : Math.Max(0, Math.Min(8, _cmbRate.SelectedIndex));
        string stopText = stop == 0 ? $"{_numTimer.Value} min({timerSec}s)" : stop == 2 ? _cmbRate.Text : "手动";
        Logger.Log("操作", Actor, "下发参数",
            $"{Lang.HeatModes[heat]} / {Lang.StopModes[stop]} / 目标温度 {_numTarget.Value}℃ / {stopText}");
        _lastApply = DateTime.Now;
        // Writes go in this order: heat to 22, stop to 21, target to 23; the timer goes to 26 only
        // for stop mode 0.
        var ops = new List<(int Addr, int[] Words)>
        {
            (22, new[] { heat }),
            (21, new[] { stop }),
            (23, new[] { target }),
        };
        if (stop == 0) ops.Add((26, new[] { timerSec }));
        // The flag is set before the thread starts, so polling and other workers see the pass at
        // once.
        _settingsBusy = true;
        new Thread(() =>
        {
            bool allOk = true;
            try
            {
                foreach (var op in ops)
                {
                    if (!WriteVerified(op.Addr, op.Words))
                    {
                        allOk = false;
                        LogUi("参数写入失败", Lang.F("WriteFailFmt", op.Addr));
                    }
                }
                // The timer register is read back after 200 ms. On a mismatch it is rewritten once
                // and read again, and any remaining mismatch is logged with the written and
                // read-back values.
                if (stop == 0 && allOk)
                {
                    Thread.Sleep(200);
                    byte[]? r = QueryReg(26, 1);
                    int back = r != null ? Protocol.GetWord(r, 0) : -1;
                    if (back == timerSec)
                    {
                        LogUi("定时时间校验", Lang.F("TimerOKFmt", timerSec));
                    }
                    else
                    {
                        if (WriteVerified(26, new[] { timerSec }))
                        {
                            Thread.Sleep(200);
                            r = QueryReg(26, 1);
                            back = r != null ? Protocol.GetWord(r, 0) : -1;
                            if (back == timerSec) LogUi("定时时间校验", Lang.F("TimerOKFmt", timerSec) + "（重写后）");
                            else allOk = false;
                        }
                        else allOk = false;
                        if (!allOk) LogUi("定时时间校验失败", $"写入 {timerSec} s，回读 {back}");
                    }
                }
                // WriteLossRate runs on this worker thread and blocks through its own sleeps and
                // read-backs. It runs even when earlier writes failed.
                if (rateIdx >= 0) WriteLossRate(rateIdx);
                // stageWords is indexed 0..9, so it must hold at least ten entries. Rows that are
                // null or shorter than 5 are skipped, but they still count in the /10 total, and
                // only the first five words of a row are sent.
                if (stageWords != null)
                {
                    int written = 0;
                    for (int g = 0; g < 10; g++)
                    {
                        int[] w = stageWords[g];
                        if (w != null && w.Length >= 5 && StageWriteGroup(g, new[] { w[0], w[1], w[2], w[3], w[4] }))
                            written++;
                    }
                    LogUi("阶段参数写入", $"已写入 {written}/10 组（方法库应用）");
                }
            }
            finally
            {
                _settingsBusy = false;
                // The replay passes the same stageWords, so a deferred request repeats the
                // stage-group writes too.
                if (_settingsDirty) { _settingsDirty = false; BeginInvoke(new Action(() => SendSettings(stageWords))); }
            }
        }) { IsBackground = true, Name = "settings-writer" }.Start();
    }
    /// <summary>
    /// The device may report either a seconds value or an index. A value found in the seconds table
    /// maps to its position. A value absent from the table but below its length is taken as the
    /// index itself. Anything else, including negatives, gives -1.
    /// </summary>
    private static int ResolveRateIndex(int raw)
    {
        if (raw < 0) return -1;
        int[] secs = Protocol.LOSS_RATE_SECS;
        int idx = Array.IndexOf(secs, raw);
        if (idx >= 0) return idx;
        return raw < secs.Length ? raw : -1;
    }
    /// <summary>
    /// The index is clamped to the table before looking up seconds. Register 90 receives either the
    /// index or the seconds, depending on Protocol.ADDR90_WRITE_INDEX. Each of up to two attempts
    /// reads the value back after 300 ms and compares it as an index.
    /// </summary>
    private void WriteLossRate(int rateIdx)
    {
        int secs = Protocol.LOSS_RATE_SECS[Math.Max(0, Math.Min(Protocol.LOSS_RATE_SECS.Length - 1, rateIdx))];
        _rateWriteAt  = DateTime.Now;
        _lastWriteIdx = rateIdx;
        bool ok = false;
        int lastRead = -1;
        for (int attempt = 1; attempt <= 2 && !ok; attempt++)
        {
            Send(Protocol.BuildWrite(90, new[] { Protocol.ADDR90_WRITE_INDEX ? rateIdx : secs }));
            Thread.Sleep(300);
            int raw = ReadLossRate();
            lastRead = raw;
            if (ResolveRateIndex(raw) == rateIdx)
            {
                // Records whether the device answered in index form, meaning the read-back value
                // is not one of the seconds values.
                _rateIsIndex     = Array.IndexOf(Protocol.LOSS_RATE_SECS, raw) < 0;
                _deviceLossRate  = raw;
                _lastWrittenRate = secs;
                LogUi("失重率写入", Lang.F(Protocol.ADDR90_WRITE_INDEX ? "RateSlotFmt" : "RateIdxFmt", rateIdx, secs)
                    + $"（写 {(Protocol.ADDR90_WRITE_INDEX ? "序号 " + rateIdx : "秒值 " + secs)} / 回读 {raw}{(_rateIsIndex ? " = 档位序号" : " = 秒值")}）");
                ok = true;
            }
        }
        if (!ok)
        {
            LogUi("失重率写入失败", Lang.F("RateFailFmt", lastRead)
                + $"（写 {(Protocol.ADDR90_WRITE_INDEX ? "序号 " + rateIdx : "秒值 " + secs + " s")} / 目标档位 {rateIdx}）");
            // _rateRetry counts failed calls. Rounds 1 to 3 set the pending state, which
            // SendSettings treats as fresh and uses through _ratePendingIdx, and schedule a
            // resend. The fourth failure gives up and resets the state.
            int round = ++_rateRetry;
            if (round <= 3)
            {
                _ratePending    = true;
                _ratePendingIdx = rateIdx;
                LogUi("失重率写入重试", $"第 {round}/3 轮补偿下发待执行（档位 {rateIdx} / {secs} s）");
                // BeginInvoke can throw once the form handle is gone, so the exception is
                // swallowed.
                try { BeginInvoke(new Action(ScheduleRateRetry)); } catch { }
            }
            else
            {
                _ratePending    = false;
                _ratePendingIdx = -1;
                _rateRetry      = 0;
                LogUi("失重率写入放弃", "连续 4 轮未获仪器确认，请检查串口通讯 / 仪器 addr90 档位");
            }
        }
        else
        {
            _ratePending    = false;
            _ratePendingIdx = -1;
            _rateRetry      = 0;
        }
        // Set again here, so the stamp marks when the whole exchange finished.
        _rateWriteAt = DateTime.Now;
    }
    /// <summary>
    /// One-shot WinForms timer: it fires once after 1.5 s and disposes itself. It is reached
    /// through BeginInvoke, so it is created on the UI thread. It resends only if still connected
    /// and GuardActive returns false.
    /// </summary>
    private void ScheduleRateRetry()
    {
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        t.Tick += (s, e) =>
        {
            t.Stop();
            t.Dispose();
            if (!_connected || GuardActive()) return;
            SendSettings(null);
        };
        t.Start();
    }
    private int ReadLossRate()
    {
        // Offsets are in bytes, two per word, so offset 10 is the sixth word: address 85 + 5 = 90.
        byte[]? r = QueryReg(85, 6);
        return r == null ? -1 : Protocol.GetWord(r, 10);
    }
    /// <summary>
    /// Each attempt publishes _pw so an acknowledgement can signal it, then waits 500 ms. Without
    /// an acknowledgement the same registers are read back, and an exact match also counts as
    /// success. The worst case per attempt is about 500 + 600 ms.
    /// </summary>
    private bool WriteVerified(int addr, int[] words, int tries = 2)
    {
        var pw = new PendingWrite { Addr = addr };
        for (int attempt = 1; attempt <= tries; attempt++)
        {
            pw.Ack.Reset();
            // Holds one pending write at a time and is cleared after the wait, whether or not the
            // acknowledgement came.
            _pw = pw;
            Send(Protocol.BuildWrite(addr, words));
            bool acked = pw.Ack.WaitOne(500);
            _pw = null;
            if (acked) return true;
            string tail = attempt < tries ? "，重试" : "，放弃";
            byte[]? r = QueryReg(addr, words.Length);
            if (r != null && r.Length >= words.Length * 2)
            {
                bool same = true;
                for (int k = 0; k < words.Length; k++)
                    if (Protocol.GetWord(r, k * 2) != words[k]) { same = false; break; }
                if (same)
                {
                    Logger.Log("通讯", Actor, "写入生效（回读确认）",
                        $"addr {addr} = {string.Join(",", words)}（仪器不回写应答帧，以回读为准）");
                    return true;
                }
                var got = new string[words.Length];
                for (int k = 0; k < words.Length; k++) got[k] = Protocol.GetWord(r, k * 2).ToString();
                Logger.Log("通讯", Actor, "写入未生效",
                    $"addr {addr} 回读 {string.Join(",", got)} ≠ 写入 {string.Join(",", words)}{tail}");
            }
            else
            {
                Logger.Log("通讯", Actor, "写入无应答", $"addr {addr} 第 {attempt}/{tries} 次未确认且回读超时{tail}");
            }
        }
        return false;
    }
    /// <summary>
    /// Clears the previous result and resets the event before sending. The caller blocks for up to
    /// timeoutMs and gets _qrData only if _qrAck was signalled, otherwise null. _qrAddr goes back
    /// to -1 afterwards.
    /// </summary>
    private byte[]? QueryReg(int addr, int count, int timeoutMs = 600)
    {
        _qrAddr = addr;
        _qrData = null;
        _qrAck.Reset();
        Send(Protocol.BuildQuery(addr, count));
        bool got = _qrAck.WaitOne(timeoutMs);
        _qrAddr = -1;
        return got ? _qrData : null;
    }
    /// <summary>
    /// Lets worker threads log by marshalling the call onto the UI thread.
    /// </summary>
    private void LogUi(string title, string detail)
    {
        BeginInvoke(new Action(() => Logger.Log("通讯", Actor, title, detail)));
    }
    /// <summary>
    /// Skipped while history is being read or a worker pass is busy. Every open, connected device
    /// gets a 50-word query from address 0. Because PollTick is incremented first, the four extra
    /// queries go out on ticks 1, 11, 21 and so on, which includes the very first poll.
    /// </summary>
    private void PollDevice()
    {
        if (_readingHistory) return;
        if (_settingsBusy) return;
        foreach (var dc in _devices.ToArray())
        {
            if (!dc.Connected || dc.LinkLost || dc.Port == null || !dc.Port.IsOpen) continue;
            SendTo(dc, Protocol.BuildQuery(0, 50));
            if (++dc.PollTick % 10 == 1)
            {
                SendTo(dc, Protocol.BuildQuery(190, 9));
                SendTo(dc, Protocol.BuildQuery(85, 6));
                SendTo(dc, Protocol.BuildQuery(79, 6));
                SendTo(dc, Protocol.BuildQuery(50, 2));
            }
        }
    }
    public DeviceStatus LastStatus => _lastStatus;
    public bool PortConnected => _connected || _demo;
    public int  SensorRange => _sensorRange;
    public string SensorResolText =>
        (_sensorResol >= 0 && _sensorResol < ResolTexts.Length) ? ResolTexts[_sensorResol] + " g" : "--";
    public string ZeroLimitText =>
        (_zeroLim >= 0 && _zeroLim < ZeroLimitTexts.Length) ? ZeroLimitTexts[_zeroLim] : "--";
    /// <summary>
    /// Level 2 gives "F2"; a negative level shows "--".
    /// </summary>
    public string FilterLevelText => _filterLvl < 0 ? "--" : "F" + _filterLvl;
    /// <summary>
    /// Demo mode pushes synthetic data. Otherwise a query is sent without waiting for the reply,
    /// and it is skipped while a worker is busy.
    /// </summary>
    public void SendCalibQuery()
    {
        if (_demo) { PushCalib(DemoCalibData()); return; }
        if (_settingsBusy) return;
        Send(Protocol.BuildQuery(66, 10));
    }
    private byte[]? CalibRead() => QueryReg(66, 10, 800);
    /// <summary>
    /// Data is dropped when it is null or the panel has no handle yet; otherwise it is delivered on
    /// the UI thread.
    /// </summary>
    private void PushCalib(byte[]? d)
    {
        if (d == null || _calibPanel == null || !_calibPanel.IsHandleCreated) return;
        var c = d;
        BeginInvoke(new Action(() => _calibPanel.OnCalibData(c)));
    }
    /// <summary>
    /// Returns the first word at 66, or -1 on timeout.
    /// </summary>
    private int ReadCalibStep()
    {
        byte[]? r = QueryReg(66, 2, 700);
        return r != null && r.Length >= 2 ? Protocol.GetWord(r, 0) : -1;
    }
    private void CalibReport(Action<string, bool>? cb, string text, bool ok)
    {
        if (cb == null) return;
        BeginInvoke(new Action(() => cb(text, ok)));
    }
    /// <summary>
    /// Runs work on a background thread under _settingsBusy. Exceptions are logged, and a deferred
    /// settings write is replayed when the work ends. Calibration and stage work both go through
    /// here.
    /// </summary>
    private void CalibWork(string name, Action work)
    {
        _settingsBusy = true;
        new Thread(() => {
            try { work(); }
            catch (Exception ex) { LogUi("校准异常", ex.Message); }
            finally
            {
                _settingsBusy = false;
                if (_settingsDirty) { _settingsDirty = false; BeginInvoke(new Action(() => SendSettings())); }
            }
        }) { IsBackground = true, Name = "MLN-" + name }.Start();
    }
    public bool StageConnected => _connected;
    public bool StageDemo => _demo;
    /// <summary>
    /// Group g starts at 700 + 10g, so g = 0 reads 700 and g = 9 reads 790, five words each.
    /// </summary>
    public byte[]? StageReadGroup(int g) => QueryReg(700 + g * 10, 5, 800);
    public bool StageWriteGroup(int g, int[] words) => WriteVerified(700 + g * 10, words);
    public void StageWork(Action work) => CalibWork("stage", work);
    public void StageUi(Action a) => BeginInvoke(a);
    /// <summary>
    /// Copies all 10×5 values and marks every row loaded, so w must be at least 10 by 5.
    /// </summary>
    public void StageSetCache(int[,] w)
    {
        for (int g = 0; g < 10; g++)
        {
            for (int k = 0; k < 5; k++) _stageCache[g, k] = w[g, k];
            _stageRowLoaded[g] = true;
        }
        RefreshHistStageCells();
    }
    /// <summary>
    /// Null or short rows are skipped, keeping their old cached values and loaded flags.
    /// </summary>
    public void StageSetCache(int[][] w)
    {
        for (int g = 0; g < 10 && g < w.Length; g++)
        {
            if (w[g] == null || w[g].Length < 5) continue;
            for (int k = 0; k < 5; k++) _stageCache[g, k] = w[g][k];
            _stageRowLoaded[g] = true;
        }
        RefreshHistStageCells();
    }
    /// <summary>
    /// Returns a copy, so callers cannot change the cache through it.
    /// </summary>
    public int[][] StageGetCache()
    {
        var rows = new int[10][];
        for (int g = 0; g < 10; g++)
        {
            rows[g] = new int[5];
            for (int k = 0; k < 5; k++) rows[g][k] = _stageCache[g, k];
        }
        return rows;
    }
    private bool StageAnyLoaded()
    {
        for (int g = 0; g < 10; g++)
            if (_stageRowLoaded[g]) return true;
        return false;
    }
    /// <summary>
    /// _stageReadBusy allows one live read at a time. _settingsBusy is set inside the thread and
    /// pauses polling during the query. An early return on a short reply still clears both flags in
    /// finally.
    /// </summary>
    private void ReadStageGroupAsync(int g)
    {
        if (_stageReadBusy || !_connected || _settingsBusy || g < 0 || g >= 10) return;
        _stageReadBusy = true;
        new Thread(() =>
        {
            try
            {
                _settingsBusy = true;
                byte[]? r = StageReadGroup(g);
                // Five words need 10 bytes.
                if (r == null || r.Length < 10) return;
                var row = new int[5];
                for (int k = 0; k < 5; k++) row[k] = Protocol.GetWord(r, k * 2);
                // The cache is written on the UI thread.
                StageUi(() =>
                {
                    for (int k = 0; k < 5; k++) _stageCache[g, k] = row[k];
                    _stageRowLoaded[g] = true;
                });
            }
            catch (Exception ex) { LogUi("阶段参数读取异常", ex.Message); }
            finally
            {
                _settingsBusy  = false;
                _stageReadBusy = false;
            }
        }) { IsBackground = true, Name = "MLN-stage-live" }.Start();
    }
    /// <summary>
    /// Without a cached row, a read is started and a placeholder is returned; a later call shows
    /// the data. Columns 1 and 4 are in tenths, so 1055 shows as "105.5". A column 0 value other
    /// than 1 appends an enable-0 note.
    /// </summary>
    private string StageInfoText(DeviceStatus s, int g)
    {
        if (g < 0 || g >= 10 || !_stageRowLoaded[g])
        {
            // Math.Max only lifts negative g to 0. A g of 10 or more still fails the range check
            // in ReadStageGroupAsync, so no read starts.
            if (_connected) ReadStageGroupAsync(Math.Max(0, g));
            return Lang.T("StageCurNoData");
        }
        string text = Lang.F("StageCurFmt", Math.Max(1, s.CurStage), 10,
            (_stageCache[g, 1] / 10.0).ToString("0.0"), StageEndText(_stageCache[g, 2]),
            StageLossSec(_stageCache[g, 3]), (_stageCache[g, 4] / 10.0).ToString("0.0"));
        if (_stageCache[g, 0] != 1) text += " (" + Lang.T("StageColEnable") + ": 0)";
        return text;
    }
    /// <summary>
    /// Writes the two weights to 72 and 75, then requests step 1 at 66. If the step still reads
    /// below 1, the write is retried once, and then register 66 is reset to 0 before writing 1
    /// again. Success needs the deciding acknowledgement and a read-back of at least 1.
    /// </summary>
    public void CalibStart(int aWeight, int bWeight, Action<string, bool>? done)
    {
        Logger.Log("校准", Actor, "开始校准", $"砝码 a点 {aWeight} g / b点 {bWeight} g");
        if (_demo) { _demoCalibStep = 1; _demoCalibDelay = 0; PushCalib(DemoCalibData());
            CalibReport(done, Lang.F("CalibWriteOkFmt", 66, 1, 1) + Lang.T("DemoTag"), true); return; }
        CalibWork("calib-start", () => {
            bool ackA  = WriteVerified(72, new[] { aWeight });
            bool ackB  = WriteVerified(75, new[] { bWeight });
            Logger.Log("校准", Actor, "写入砝码实际值", $"a点 {aWeight} g {(ackA ? "已确认" : "无应答")} / b点 {bWeight} g {(ackB ? "已确认" : "无应答")}");
            LogUi("校准砝码", Lang.F("CalibWeightSetFmt", aWeight, bWeight, ackA && ackB ? "OK" : "NO ACK"));
            int before = ReadCalibStep();
            Logger.Log("校准", Actor, "校准前步骤回读", before.ToString());
            bool ack1  = WriteVerified(66, new[] { 1 });
            System.Threading.Thread.Sleep(400);
            int after  = ReadCalibStep();
            Logger.Log("校准", Actor, "写 66=1", (ack1 ? "已应答" : "无应答") + $"，回读 {after}");
            // The |= keeps an acknowledgement from the first write if the retry gets none.
            if (after < 1) { ack1 |= WriteVerified(66, new[] { 1 });
                System.Threading.Thread.Sleep(400); after = ReadCalibStep();
                Logger.Log("校准", Actor, "写 66=1（重试）", (ack1 ? "已应答" : "无应答") + $"，回读 {after}"); }
            if (after < 1) { WriteVerified(66, new[] { 0 });
                System.Threading.Thread.Sleep(300);
                bool retry = WriteVerified(66, new[] { 1 });
                // After the reset, only the final write's acknowledgement decides ack1.
                System.Threading.Thread.Sleep(400); after = ReadCalibStep(); ack1 = retry;
                Logger.Log("校准", Actor, "复位后写 66=1", (retry ? "已应答" : "无应答") + $"，回读 {after}"); }
            PushCalib(CalibRead());
            CalibReport(done,
                !ack1          ? Lang.F("CalibWriteNoAckFmt", 66, 1) :
                after < 1      ? Lang.F("CalibStepStuckFmt", after) : Lang.F("CalibWriteOkFmt", 66, 1, after),
                ack1 && after >= 1);
        });
    }
    /// <summary>
    /// The target is the next step, capped at 4, so 3 gives 4 and 4 stays 4. If the read-back
    /// differs from the target, the current step is written back, and the outcome counts as ok when
    /// the step then reads as anything but curStep. For example, current 2 reads back 2 after
    /// writing 3, 2 is written, and 3 is read, so the result is ok.
    /// </summary>
    public void CalibConfirm(int curStep, Action<string, bool>? done)
    {
        int target = Math.Min(4, curStep + 1);
        Logger.Log("校准", Actor, "确认校准步骤", $"当前 {curStep} → 目标 {target}");
        if (_demo) { DemoCalibWrite(target); CalibReport(done, Lang.F("CalibWriteOkFmt", 66, target, _demoCalibStep) + Lang.T("DemoTag"), true); return; }
        CalibWork("calib-confirm", () => {
            bool ackT = WriteVerified(66, new[] { target });
            System.Threading.Thread.Sleep(350);
            int after = ReadCalibStep();
            bool ok; string msg;
            if (!ackT)    { msg = Lang.F("CalibWriteNoAckFmt", 66, target); ok = false; }
            else if (after == target) { msg = Lang.F("CalibWriteOkFmt", 66, target, after); ok = true; }
            else
            {
                bool back = WriteVerified(66, new[] { curStep });
                System.Threading.Thread.Sleep(350); int a2 = ReadCalibStep();
                ok = back && a2 != curStep;
                msg = ok ? Lang.F("CalibWriteOkFmt", 66, curStep, a2) : Lang.F("CalibStepStuckFmt", a2);
                Logger.Log("校准", Actor, "确认回退（写当前步骤）", (back ? "已应答" : "无应答") + $"，回读 {a2}");
            }
            Logger.Log("校准", Actor, "确认结果", $"写 {target} 回读 {after} → {msg}");
            PushCalib(CalibRead()); CalibReport(done, msg, ok);
        });
    }
    /// <summary>
    /// Writes step 0. The reported result depends only on the acknowledgement; the read-back step
    /// is just logged.
    /// </summary>
    public void CalibExit(Action<string, bool>? done)
    {
        Logger.Log("校准", Actor, "退出校准", null);
        if (_demo) { _demoCalibStep = 0; _demoCalibDelay = 0; PushCalib(DemoCalibData());
            CalibReport(done, Lang.T("CalibExitOk") + Lang.T("DemoTag"), true); return; }
        CalibWork("calib-exit", () => {
            bool ack = WriteVerified(66, new[] { 0 });
            System.Threading.Thread.Sleep(300);
            int after = ReadCalibStep();
            PushCalib(CalibRead()); Logger.Log("校准", Actor, "退出回读", "步骤 " + after);
            CalibReport(done, ack ? Lang.T("CalibExitOk") : Lang.F("CalibWriteNoAckFmt", 66, 0), ack);
        });
    }
    /// <summary>
    /// Builds a 10-word little-endian reply. Word 0 holds the demo step and word 1 the delay. SetI
    /// spreads a 32-bit value over two words, so words 2–3, 4–5 and 7–8 hold fixed 32-bit values
    /// and words 6 and 9 hold fixed 16-bit ones.
    /// </summary>
    private byte[] DemoCalibData()
    {
        byte[] b = new byte[20];
        void SetW(int word, int v) { b[word * 2] = (byte)(v & 0xFF); b[word * 2 + 1] = (byte)((v >> 8) & 0xFF); }
        void SetI(int word, int v) { for (int k = 0; k < 4; k++) b[word * 2 + k] = (byte)((v >> (8 * k)) & 0xFF); }
        SetW(0, _demoCalibStep); SetW(1, _demoCalibDelay);
        SetI(2, 107187); SetI(4, 177092); SetW(6, 50); SetI(7, 246997); SetW(9, 100);
        return b;
    }
    /// <summary>
    /// Writing 1 starts from step 0 or below. Writing step+1 or the current step (1..3) advances by
    /// one, capped at 4, and any other value leaves the state alone. For example, at step 2 writing
    /// 3 or 2 gives 3, and writing 1 changes nothing. Data is pushed after every call.
    /// </summary>
    private void DemoCalibWrite(int v)
    {
        if      (v == 1 && _demoCalibStep <= 0) { _demoCalibStep = 1; _demoCalibDelay = 0; }
        else if (v >= 2 && v <= 4 && v == _demoCalibStep + 1 && _demoCalibStep >= 1) { _demoCalibStep = Math.Min(4, v); _demoCalibDelay = 0; }
        else if (v >= 1 && v <= 3 && v == _demoCalibStep) { _demoCalibStep = Math.Min(4, v + 1); _demoCalibDelay = 0; }
        PushCalib(DemoCalibData());
    }

    private void SetDeviceUser(int idx)
    {
        // Calls from other threads are re-posted to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => SetDeviceUser(idx))); return; }
        // Only 0..24 are kept; anything else becomes -1, and the label then falls back to the
        // local user name.
        _deviceUser = (idx >= 0 && idx <= 24) ? idx : -1;
        UpdateUserLabel();
    }
    private void UpdateUserLabel()
    {
        _lblUser.Text = _deviceUser >= 0 ? "👤 " + Lang.T("DevUser") + " " + _deviceUser : "👤 " + _userName;
    }
    /// <summary>
    /// Does nothing while disconnected or while the link is marked lost. Data within the last 3
    /// seconds counts as OK. Unchanged text returns early, so the header is laid out again only on
    /// a change.
    /// </summary>
    private void UpdateCommState()
    {
        if (!_connected) return;
        if (_linkLost) return; 
        bool ok = (DateTime.Now - _lastRx).TotalSeconds < 3;
        string txt = ok ? Lang.T("CommOK") : Lang.T("CommNoData");
        if (_lblComm.Text == txt) return;
        _lblComm.Text       = txt;
        LayoutHeader();
        _ledComm.BackColor = ok ? C_PRIMARY : C_WARN;
    }
    /// <summary>
    /// Runs on the serial port's event thread. All bytes available now are read. Appending to RxBuf
    /// and parsing it happen under the same lock, so a second event cannot append in the middle of
    /// parsing. Exceptions are swallowed.
    /// </summary>
    private void OnDataReceived(DeviceContext dc, object? sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var sp = (SerialPort)sender!;
            int n  = sp.BytesToRead;
            if (n <= 0) return;
            var buf = new byte[n];
            sp.Read(buf, 0, n);
            lock (dc.RxBuf)
            {
                dc.RxBuf.AddRange(buf);
                ProcessRx(dc);
            }
        }
        catch { }
    }
}
