/*
 * Splits the bytes received from each device into frames, checks them, and sends the contents
 * either to the on-screen device or to the background record of another device. It also moves the
 * shared form fields in and out of per-device DeviceContext objects when the user switches,
 * removes or restores devices. ProcessRx cuts frames from a context's RxBuf and passes frames from
 * non-active devices to IngestBackground. For the active device it updates form fields and posts
 * UI changes through BeginInvoke. SaveActiveContext must run before LoadActiveContext for another
 * device, or the outgoing device's mirrored state is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace MoistureLinkNeo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Loops until the buffer holds no further complete frame. It resynchronises on the EA 7A
        /// header, works out the frame length from the command byte at offset 2, then removes and
        /// checks the frame. It returns when more bytes are needed, so a later call picks up where
        /// this one stopped.
        /// </summary>
        void ProcessRx(DeviceContext dc)
        {
            while (true)
            {
                // 找帧头 EA 7A
                int start = -1;
                for (int i = 0; i + 1 < dc.RxBuf.Count; i++)
                    if (dc.RxBuf[i] == 0xEA && dc.RxBuf[i + 1] == 0x7A) { start = i; break; }
                // With no header in the buffer, the last two bytes are kept so that a header split
                // across two reads (EA at the very end) can still be matched.
                if (start < 0) { if (dc.RxBuf.Count > 512) dc.RxBuf.RemoveRange(0, dc.RxBuf.Count - 2); return; }  // 防无帧头持续涌入的垃圾字节无界增长
                if (start > 0) dc.RxBuf.RemoveRange(0, start);
                if (dc.RxBuf.Count < 6) return;
                byte cmd = dc.RxBuf[2];
                int frameLen;
                // For this command the byte at offset 5 counts words. For example, a count of 4
                // gives 6 + 8 + 2 = 16 bytes: a 6-byte header, 8 data bytes and a 2-byte trailer.
                if (cmd == 0x10)
                    frameLen = 6 + dc.RxBuf[5] * 2 + 2;
                else if (cmd == 0x30 || cmd == 0x2A)
                    frameLen = 8;
                else if (cmd == 0x40)
                {
                    // 历史数据应答帧必须使用真实长度切帧：在合法长度中找首个校验通过的长度。
                    frameLen = -1;
                    // Tries eleven payload sizes from 28 to 48 bytes, which gives total lengths of
                    // 36 to 56. It stops at the first that passes validation, or as soon as the
                    // buffer is too short for the next candidate.
                    for (int L = 28; L <= 48; L += 2)
                    {
                        int fl = 6 + L + 2;
                        if (dc.RxBuf.Count < fl) break;
                        if (Protocol.ValidateResponse(dc.RxBuf.Take(fl).ToArray(), fl)) { frameLen = fl; break; }
                    }
                    if (frameLen < 0)
                    {
                        // Only when more than 64 bytes are buffered and no length validates is the
                        // leading byte dropped so the header search can move on; otherwise the
                        // method waits for more data.
                        if (dc.RxBuf.Count > 64) { Logger.Log("通讯", "App", "历史应答异常", BitConverter.ToString(dc.RxBuf.Take(Math.Min(dc.RxBuf.Count, 64)).ToArray())); dc.RxBuf.RemoveAt(0); }
                        return;
                    }
                    // Logs at most three raw history frames per context. The request index is read
                    // little-endian from bytes 3 and 4, because << binds tighter than |.
                    if (dc.HistFramesLogged < 3)
                    {
                        dc.HistFramesLogged++;
                        Logger.Log("通讯", "App", "历史应答原始帧 " + dc.HistFramesLogged, "请求序号 " + (dc.RxBuf[3] | dc.RxBuf[4] << 8) + " 帧长 " + frameLen + " | " + BitConverter.ToString(dc.RxBuf.Take(frameLen).ToArray()));
                    }
                }
                else { dc.RxBuf.RemoveAt(0); continue; }
                // Fixed-length and word-count frames may still be incomplete here. For 0x40
                // frames, the full length was already confirmed by the loop above.
                if (dc.RxBuf.Count < frameLen) return;
                // 取出整帧并从缓冲移除
                byte[] frame = dc.RxBuf.Take(frameLen).ToArray();
                // The whole frame is removed before checking, so a frame that fails validation is
                // dropped as a block and not shifted byte by byte.
                dc.RxBuf.RemoveRange(0, frameLen);
                if (Protocol.ValidateResponse(frame, frameLen))
                {
                    dc.LastRx = DateTime.Now;
                    if (dc == _active) _lastRx = dc.LastRx;   // UpdateCommState reads the active mirror
                    // Data excludes the 6-byte header and 2-byte trailer. A 16-byte frame yields 8
                    // data bytes.
                    byte[] data = frame.Skip(6).Take(frameLen - 8).ToArray();
                    // 非活动设备：只做后台采集并更新副上下文，绝不操作界面
                    if (dc != _active) { IngestBackground(dc, frame, cmd, data); continue; }
                    switch (cmd)
                    {
                        case 0x10:  // 读参数应答（或地址0状态）
                            // Register address is little-endian in bytes 3 and 4. Bytes EA 7A 10
                            // 55 00 give address 0x55.
                            int addr = frame[3] | (frame[4] << 8);
                            // Hands the payload to a waiting query when its address matches,
                            // before any address-specific handling; _qrAddr below zero means
                            // nothing is waiting.
                            if (_qrAddr >= 0 && addr == _qrAddr) { _qrData = data; _qrAck.Set(); }
                            if (addr == 0)
                            {
                                DeviceStatus st = DeviceStatus.Parse(data, frame[5]);
                                // The active check is repeated inside the posted delegate because
                                // the user may switch devices before the UI thread runs it.
                                BeginInvoke(new Action(() => { if (dc == _active) ApplyStatus(st); }));
                            }
                            else if (addr == 0xBE)
                            {
                                // The word is read at byte offset (0xC6 − 0xBE) × 2 = 16 from the
                                // start of the block.
                                int u = Protocol.GetWord(data, (0xC6 - addr) * 2);
                                BeginInvoke(new Action(() => SetDeviceUser(u)));
                            }
                            else if (addr == 0x55)
                            {
                                // The word is read at byte offset (0x5A − 0x55) × 2 = 10.
                                int lr = Protocol.GetWord(data, (0x5A - addr) * 2);
                                BeginInvoke(new Action(() =>
                                {
                                    int rIdx = ResolveRateIndex(lr);
                                    // Within four seconds of a rate write, a readback that
                                    // resolves to a different index than the one written is
                                    // treated as stale and ignored.
                                    if ((DateTime.Now - _rateWriteAt).TotalSeconds < 4 && _lastWriteIdx >= 0 && rIdx >= 0 && rIdx != _lastWriteIdx)
                                    {
                                        // 写入窗口内收到写入前发出的旧帧：保留预期，暂不覆盖界面
                                        Logger.Log("通讯", Actor, "失重率回读（写入窗口内跳过）", "目标档位 " + _lastWriteIdx + "，收到写入前发出的旧帧 " + lr + "（解析档位 " + rIdx + "），暂不覆盖界面");
                                    }
                                    else
                                    {
                                        _deviceLossRate = lr;
                                        // Marks the value as an index when it resolves to a rate
                                        // index but does not appear in LOSS_RATE_SECS as a seconds
                                        // value.
                                        _rateIsIndex = rIdx >= 0 && Array.IndexOf(Protocol.LOSS_RATE_SECS, lr) < 0;
                                        if (_lastWriteIdx >= 0)
                                        {
                                            // 按档位索引比对回读值与上位机所写档位
                                            if (rIdx >= 0 && rIdx != _lastWriteIdx)
                                                Logger.Log("通讯", Actor, "失重率与仪器不一致",
                                                    "上位机写入档位 " + _lastWriteIdx + "，仪器 addr90 回读 " + lr + "（解析档位 " + rIdx + "）；若持续不一致需厂家固件确认");
                                            // The written index is cleared after one comparison,
                                            // so later readbacks are not compared against an old
                                            // write.
                                            _lastWriteIdx = -1;
                                        }
                                        _lastWrittenRate = -1;   // addr90 为设备权威源；回读后清放行锁
                                    }
                                    // Runs in both branches, so stop parameters are re-synced even
                                    // when the stale readback was skipped.
                                    SyncStopParams();   // addr90 为权威
                                }));
                            }
                            else if (addr == 0x4F)
                            {
                                // 仪器零点限/量程/分辨率/滤波回读（addr79）
                                int zeroLim = Protocol.GetWord(data, 0);
                                int range = Protocol.GetWord(data, 2);
                                // Offset 4 of this block is not read.
                                int resol = Protocol.GetWord(data, 6);                             // 量程/分辨率必须以回读的量程帧为准
                                int filter = Protocol.GetWord(data, 8);
                                BeginInvoke(new Action(() =>
                                {
                                    // Range, zero limit and filter are always stored. Resolution
                                    // changes only for values 0–7, the valid indexes of
                                    // ResolTexts; other values leave _sensorResol as it was.
                                    bool resolChanged = resol != _sensorResol;
                                    _sensorRange = range;
                                    _zeroLim = zeroLim;
                                    _filterLvl = filter;
                                    // 分辨率变更同步 UI（idx 为协议枚举 0~7）
                                    if (resol != _sensorResol && resol >= 0 && resol < 8)
                                    {
                                        _sensorResol = resol;
                                        if (resolChanged)
                                        {
                                            // Range is held in tenths of a gram: 2000 is logged as
                                            // "200.0 g".
                                            Logger.Log("通讯", Actor, "同步机型分辨率", ResolTexts[resol] + " g（量程 " + (range / 10.0).ToString("0.0") + " g）");
                                            UpdateAboutLabels();
                                        }
                                    }
                                }));
                            }
                            else if (addr == 0x32)
                            {
                                // 仪器屏比率/重量口径回读（addr50）
                                int ratio = Protocol.GetWord(data, 0);
                                int wsel = Protocol.GetWord(data, 2);
                                BeginInvoke(new Action(() =>
                                {
                                    // Logs only when either selection changes. Values outside the
                                    // name arrays are logged as plain numbers.
                                    if (ratio != _instRatioSel || wsel != _instWeightSel)
                                    {
                                        _instRatioSel = ratio; _instWeightSel = wsel;
                                        string[] rn = { "含水率", "含固率", "干重率", "湿重率", "含水率ppm", "含固率ppm" };
                                        string[] wn = { "当前重量", "起始重量", "水分重量" };
                                        Logger.Log("通讯", Actor, "仪器屏显示口径", "比率=" + (ratio >= 0 && ratio < rn.Length ? rn[ratio] : ratio.ToString()) + " / 重量=" + (wsel >= 0 && wsel < wn.Length ? wn[wsel] : wsel.ToString()));
                                    }
                                }));
                            }
                            else if (addr == 0x42)
                            {
                                var c = data;   // 校准数据
                                // break leaves the switch case, so calibration payloads under 20
                                // bytes are ignored without logging or PushCalib.
                                if (c.Length < 20) break;
                                int calStep = Protocol.GetWord(c, 0), calStable = Protocol.GetWord(c, 2);
                                if (_calibFramesLogged < 3)
                                {
                                    _calibFramesLogged++;
                                    Logger.Log("校准", "App", "校准数据帧 " + _calibFramesLogged, "步骤 " + calStep + " / 稳定 " + calStable + " | " + BitConverter.ToString(c));
                                }
                                // Logs the step only when it differs from the last one logged, so
                                // repeated frames for the same step produce one entry.
                                if (calStep != _lastCalibStepLogged)
                                {
                                    _lastCalibStepLogged = calStep;
                                    Logger.Log("校准", "App", "设备校准步骤", calStep + "（稳定 " + calStable + "）");
                                }
                                PushCalib(c);
                            }
                            break;

                        case 0x40:  // 历史数据
                            // Record index comes from the same little-endian header field that
                            // carries the register address in 0x10 frames.
                            int recIdx = frame[3] | (frame[4] << 8);
                            var rec = HistoryRecord.Parse(data, recIdx);
                            BeginInvoke(new Action(() => OnHistoryRecord(rec)));
                            break;

                        case 0x30:  // 写参数确认
                            int ackAddr = frame[3] | (frame[4] << 8);
                            // The pending write is read into a local once, so the null check and
                            // Set act on the same object even if _pw is replaced meanwhile.
                            MainForm.PendingWrite pw = _pw;
                            if (pw != null && pw.Addr == ackAddr) pw.Ack.Set();
                            break;
                    } // switch(cmd)
                } // if(frame valid)
            } // while(true)
        } // ProcessRx()

        /// <summary>后台设备采集：更新该设备的状态/曲线/任务判定，绝不操作界面。</summary>
        void IngestBackground(DeviceContext dc, byte[] frame, byte cmd, byte[] data)
        {
            // Keeps recording for a device that is not on screen. Only 0x10 frames matter here;
            // history and write acks from background devices are dropped.
            dc.LastRx = DateTime.Now;
            if (cmd != 0x10) return;
            int addr = frame[3] | (frame[4] << 8);
            if (addr == 0)
            {
                DeviceStatus st = DeviceStatus.Parse(data, frame[5]);
                dc.LastStatus = st;
                // Locking the Live list co-ordinates with RebuildChart, which locks the same list
                // once this device becomes active.
                lock (dc.Live)
                {
                    // A rising Running edge starts a new run: the sample list is cleared and the
                    // end-of-run state reset.
                    if (st.Running && !dc.PrevRunning) { dc.Live.Clear(); dc.FinalStatus = null; dc.EndHealed = false; }
                    else if (!st.Running && dc.PrevRunning)
                    {
                        dc.FinalStatus = st;
                        // On the falling edge one final sample is added only if the run time moved
                        // past the last stored sample. This avoids a duplicate end point. The list
                        // is capped at 40,000 samples.
                        if (dc.Live.Count > 0 && dc.Live.Count < 40000 && st.RunSeconds > 0 && st.RunSeconds > dc.Live[dc.Live.Count - 1].RunSec)
                            dc.Live.Add(BgSample(st));
                        dc.EndHealed = true;
                    }
                    else if (!dc.EndHealed && !st.Running && !st.Paused && st.Done && dc.Live.Count > 0 && dc.Live.Count < 40000 && st.RunSeconds > dc.Live[dc.Live.Count - 1].RunSec)
                        dc.Live.Add(BgSample(st));
                    dc.PrevRunning = st.Running;
                    // While running or paused, every status adds a sample. After the rising edge
                    // above, this makes the first sample of the new run.
                    if ((st.Running || st.Paused) && dc.Live.Count < 40000) dc.Live.Add(BgSample(st));
                }
            }
            else if (addr == 0xBE)
            {
                dc.DeviceUser = Protocol.GetWord(data, (0xC6 - addr) * 2);
            }
            else if (addr == 0x55)
            {
                dc.DeviceLossRate = Protocol.GetWord(data, (0x5A - addr) * 2);
            }
            else if (addr == 0x4F)
            {
                dc.ZeroLim = Protocol.GetWord(data, 0);
                dc.SensorRange = Protocol.GetWord(data, 2);
                dc.SensorResol = Protocol.GetWord(data, 6);
                dc.FilterLvl = Protocol.GetWord(data, 8);
            }
            else if (addr == 0x32) { dc.InstRatioSel = Protocol.GetWord(data, 0); dc.InstWeightSel = Protocol.GetWord(data, 2); }
        }

        /// <summary>
        /// Solid is 100 minus moisture only when moisture lies in 0–100; otherwise it is 0. For
        /// example, 12.5 gives 87.5.
        /// </summary>
        LiveSample BgSample(DeviceStatus st) =>
            new LiveSample { Time = DateTime.Now, RunSec = st.RunSeconds, Weight = st.CurWeight, Moisture = st.Moisture, Solid = st.Moisture >= 0 && st.Moisture <= 100 ? 100 - st.Moisture : 0, Temp = st.CurTemp };

        /// <summary>把“当前 UI 活动上下文”的可变状态快照写回其 _active（切换/读取/断开前调用），保证离开时不丢状态。</summary>
        void SaveActiveContext()
        {
            // Port, RxBuf, Live and the history collections are not written back, because
            // LoadActiveContext assigned those references directly and they stay shared.
            var d = _active; if (d == null) return;
            d.LastStatus = _lastStatus; d.FinalStatus = _finalStatus;
            d.PrevRunning = _prevRunning; d.EndHealed = _endHealed; d.PrevSignConflict = _prevSignConflict;
            d.TipRaw = _tipRaw; d.PollTick = _pollTick;
            d.HistStartIndex = _histStartIndex; d.HistLatestIdx = _histLatestIdx; d.HistRetryLeft = _histRetryLeft;
            d.HistFramesLogged = _histFramesLogged; d.ReadingHistory = _readingHistory;
            d.DeviceUser = _deviceUser; d.DeviceLossRate = _deviceLossRate; d.LastWrittenRate = _lastWrittenRate;
            d.RateIsIndex = _rateIsIndex; d.LastRatePick = _lastRatePick; d.LastUserPick = _lastUserPick;
            d.RatePending = _ratePending; d.RatePendingIdx = _ratePendingIdx; d.LastWriteIdx = _lastWriteIdx; d.RateWriteAt = _rateWriteAt; d.LastApply = _lastApply;
            d.SensorResol = _sensorResol; d.SensorRange = _sensorRange;
            d.ZeroLim = _zeroLim; d.FilterLvl = _filterLvl;
            d.InstRatioSel = _instRatioSel; d.InstWeightSel = _instWeightSel;
            d.AppliedMethodName = _appliedMethodName; d.MethodHoldUntil = _methodHoldUntil;
            d.CalibFramesLogged = _calibFramesLogged; d.LastCalibStepLogged = _lastCalibStepLogged;
            d.StageReadBusy = _stageReadBusy;
            d.Connected = _connected; d.LinkLost = _linkLost; d.TxFailCount = _txFailCount; d.ReconnFailCount = _reconnFailCount; d.LastRx = _lastRx;
            // UI combo and number selections are stored last, through CaptureUiParams.
            CaptureUiParams(d);
        }

        /// <summary>把设备上下文的状态载入“活动上下文”。</summary>
        void LoadActiveContext(DeviceContext d)
        {
            // References such as _rxBuf and _live point at the context's own objects, so later
            // changes land in the device context directly.
            _active = d;
            _port = d.Port; _rxBuf = d.RxBuf;
            _connected = d.Connected; _linkLost = d.LinkLost; _txFailCount = d.TxFailCount; _reconnFailCount = d.ReconnFailCount; _lastRx = d.LastRx;
            _lastStatus = d.LastStatus; _finalStatus = d.FinalStatus;
            _prevRunning = d.PrevRunning; _endHealed = d.EndHealed; _prevSignConflict = d.PrevSignConflict;
            _tipRaw = d.TipRaw; _pollTick = d.PollTick;
            _live = d.Live; _history = d.History; _histRows = d.HistRows; _histRecs = d.HistRecs;
            _stageCache = d.StageCache; _stageRowLoaded = d.StageRowLoaded;
            _histStartIndex = d.HistStartIndex; _histLatestIdx = d.HistLatestIdx; _histRetryLeft = d.HistRetryLeft;
            _histFramesLogged = d.HistFramesLogged; _readingHistory = false;
            _deviceUser = d.DeviceUser; _deviceLossRate = d.DeviceLossRate; _lastWrittenRate = d.LastWrittenRate;
            _rateIsIndex = d.RateIsIndex; _lastRatePick = d.LastRatePick; _lastUserPick = d.LastUserPick;
            // The rate retry count restarts at zero for each load and is not restored.
            _ratePending = d.RatePending; _ratePendingIdx = d.RatePendingIdx; _lastWriteIdx = d.LastWriteIdx; _rateWriteAt = d.RateWriteAt; _rateRetry = 0; _lastApply = d.LastApply;
            _sensorResol = d.SensorResol; _sensorRange = d.SensorRange;
            _zeroLim = d.ZeroLim; _filterLvl = d.FilterLvl;
            _instRatioSel = d.InstRatioSel; _instWeightSel = d.InstWeightSel;
            _appliedMethodName = d.AppliedMethodName; _methodHoldUntil = d.MethodHoldUntil;
            _calibFramesLogged = d.CalibFramesLogged; _lastCalibStepLogged = d.LastCalibStepLogged;
            _stageReadBusy = d.StageReadBusy;
            // Any pending query handshake or pending write belongs to the previous device and is
            // discarded. A failing Reset on _qrAck is swallowed.
            _qrAddr = -1; _qrData = null; try { _qrAck.Reset(); } catch { }
            _settingsBusy = false; _settingsDirty = false; _pw = null;
            ApplyUiParams(d);
        }

        /// <summary>切换当前活动设备：保存旧、清界面快照、载入新。</summary>
        void SwitchDevice(DeviceContext d)
        {
            if (d == null) return;
            // Selecting the already-active device only refreshes the list.
            if (d == _active) { RefreshDeviceList(); return; }
            if (_demo) return;   // 演示模式下不切换设备
            SaveActiveContext();
            // 停掉旧设备的瞬态定时器/标志，不让定时器把老设备命令发到新设备口
            try { _histRetryTimer?.Stop(); } catch { }
            _readingHistory = false; _stageReadBusy = false;
            LoadActiveContext(d);
            // 重建图表缓冲
            RebuildChart();
            // 清空 UI 历史列表
            _grid?.Rows.Clear(); _history.Clear(); _histRows.Clear(); _histRecs.Clear();
            if (_lblHistCount != null) _lblHistCount.Text = "0 " + Lang.T("RecordsLoaded");
            RefreshDeviceUi();
            RefreshDeviceList();
            Logger.Log("操作", Actor, "切换设备", d.DisplayName);
        }

        void RebuildChart()
        {
            if (_chart == null) return;
            _chart.Clear();
            // Rebuilds the chart from the active sample list under its lock, converting values to
            // float.
            lock (_live) foreach (var s in _live) _chart.Add((float)s.Moisture, (float)s.Solid, (float)s.Weight, (float)s.Temp, s.RunSec);
            _chart.Invalidate();
        }

        void CaptureUiParams(DeviceContext d)
        {
            // A missing combo skips the whole capture, leaving the stored UI values unchanged.
            if (_cmbHeat == null || _cmbStop == null || _cmbRate == null) return;
            // An index of −1 (no selection) is stored as 0.
            d.UiHeat = Math.Max(0, _cmbHeat.SelectedIndex); d.UiStop = Math.Max(0, _cmbStop.SelectedIndex); d.UiRate = Math.Max(0, _cmbRate.SelectedIndex);
            d.UiTarget = _numTarget.Value; d.UiTimer = _numTimer.Value;
        }

        /// <summary>把设备上下文的参数载入当前 UI（不触发 ApplySettings）。</summary>
        void ApplyUiParams(DeviceContext d)
        {
            if (_cmbHeat == null || _cmbStop == null || _cmbRate == null) return;
            // _suppressApply is set for the duration, and cleared in finally, so the index and
            // value changes below are applied without triggering ApplySettings.
            GuardEnter();
            _suppressApply = true;
            try
            {
                // Stored indexes are clamped to the current option lists. For example, 9 with five
                // heat modes becomes 4.
                _cmbHeat.SelectedIndex = Math.Max(0, Math.Min(Lang.HeatModes.Length - 1, d.UiHeat));
                _cmbStop.SelectedIndex = Math.Max(0, Math.Min(Lang.StopModes.Length - 1, d.UiStop));
                _cmbRate.SelectedIndex = Math.Max(0, Math.Min(Protocol.LOSS_RATE_SECS.Length - 1, d.UiRate));
                // Values are clamped to each control's Minimum and Maximum. Any exception from
                // setting Value is swallowed.
                try { _numTarget.Value = Math.Max(_numTarget.Minimum, Math.Min(_numTarget.Maximum, d.UiTarget)); } catch { }
                try { _numTimer.Value = Math.Max(_numTimer.Minimum, Math.Min(_numTimer.Maximum, d.UiTimer)); } catch { }
            }
            finally { _suppressApply = false; }
            ApplyHeatModeUi();
        }

        void RefreshDeviceUi()
        {
            var d = _active;
            // With no active device, placeholders are shown and the method returns before the hero
            // unit, user and method labels are laid out.
            if (d == null)
            {
                SetCard(heroWCVal, "--"); SetCard(cardTempVal, "--"); SetCard(cardWeightVal, "--");
                SetCard(cardStartVal, "--"); SetCard(cardEndVal, "--"); SetCard(cardRunVal, "--"); SetCard(cardTargetVal, "--");
                if (heroWCUnit != null) heroWCUnit.Visible = false;
                if (_lblComm != null) { _lblComm.Text = Lang.T("CommClosed"); _ledComm.BackColor = Color.Gray; }
                HideSaveData();
                LayoutHeader();
                return;
            }
            // An added device that is disconnected, or has sent no status yet, shows the same
            // placeholders but still runs the shared layout calls at the end.
            if (!d.Connected || d.LastStatus == null)
            {
                // 已添加但未连接：界面显示未连接状态
                SetCard(heroWCVal, "--"); SetCard(cardTempVal, "--"); SetCard(cardWeightVal, "--");
                SetCard(cardStartVal, "--"); SetCard(cardEndVal, "--"); SetCard(cardRunVal, "--"); SetCard(cardTargetVal, "--");
                if (heroWCUnit != null) heroWCUnit.Visible = false;
                if (_lblComm != null) { _lblComm.Text = Lang.T("CommClosed"); _ledComm.BackColor = Color.Gray; }
                HideSaveData();
            }
            else
            {
                var st = d.LastStatus;
                SetCard(heroWCVal, FmtPct(st.Moisture));
                SetCard(cardTempVal, st.CurTemp.ToString("0.0") + " ℃");
                SetCard(cardWeightVal, FmtWeight(st.CurWeight) + " g");
                SetCard(cardStartVal, FmtWeight(st.StartWeight) + " g");
                SetCard(cardEndVal, FmtWeight(st.EndWeight) + " g");
                SetCard(cardRunVal, FormatDuration(st.RunSeconds));
                UpdateTargetCard(st);
                if (heroWCUnit != null) heroWCUnit.Visible = true;
                if (_lblComm != null) { _lblComm.Text = Lang.T("CommConn"); _ledComm.BackColor = C_PRIMARY; }
                // The save-data control appears only for a finished run (not running, not paused,
                // done) that has at least one live sample.
                if (!st.Running && !st.Paused && st.Done && _live.Count > 0) ShowSaveData(); else HideSaveData();
            }
            LayoutHeroUnit(); UpdateUserLabel(); RefreshCurMethodLabel(); LayoutHeader();
        }

        void RefreshDeviceList()
        {
            // The flag stays raised while both lists are rebuilt. finally clears it even if
            // repopulating throws.
            _devSwitching = true;
            try
            {
                if (_cmbDevice != null)
                {
                    _cmbDevice.Items.Clear();
                    // Items follow the order of _devices, so a list index maps directly to a
                    // device index.
                    foreach (var d in _devices) _cmbDevice.Items.Add(d.ListText);
                    if (_active != null) { int i = _devices.IndexOf(_active); if (i >= 0 && i < _cmbDevice.Items.Count) _cmbDevice.SelectedIndex = i; }
                }
                if (_lstDev != null)
                {
                    // The device list keeps the user's previous selection if it still exists;
                    // otherwise it selects the active device.
                    int sel = _lstDev.SelectedIndex;
                    _lstDev.Items.Clear();
                    foreach (var d in _devices) _lstDev.Items.Add(d.ListText);
                    if (sel >= 0 && sel < _lstDev.Items.Count) _lstDev.SelectedIndex = sel;
                    else if (_active != null) { int i = _devices.IndexOf(_active); if (i >= 0 && i < _lstDev.Items.Count) _lstDev.SelectedIndex = i; }
                }
                // The hint shows the total device count and the count of connected devices.
                if (_lblDevHint != null) _lblDevHint.Text = Lang.F("DevCountFmt", _devices.Count, _devices.FindAll(d => d.Connected).Count);
            }
            finally { _devSwitching = false; }
            LayoutHeader();
        }

        void RemoveDevice(DeviceContext d)
        {
            if (d == null) return;
            // Disconnects before removal, so the port is dealt with while the context is still
            // known.
            Disconnect(d);
            _devices.Remove(d);
            if (_active == d)
            {
                var firstD = _devices.Count > 0 ? _devices[0] : null;
                // _active is cleared first so LoadActiveContext is not tied to the removed
                // context. The first remaining device is loaded without SaveActiveContext.
                if (firstD != null) { _active = null; LoadActiveContext(firstD); }
                else
                {
                    // With no devices left, every shared field gets fresh empty objects, so UI
                    // code no longer touches the removed device's collections.
                    _active = null; _port = null; _connected = false; _linkLost = false;
                    _rxBuf = new System.Collections.Generic.List<byte>();
                    _live = new System.Collections.Generic.List<LiveSample>();
                    _history = new System.Collections.Generic.List<HistoryRecord>();
                    _histRows = new Dictionary<int, int>(); _histRecs = new Dictionary<int, HistoryRecord>();
                    // Stage cache has HistPageSize rows of five values each.
                    _stageCache = new int[HistPageSize, 5]; _stageRowLoaded = new bool[HistPageSize];
                    _lastStatus = null; _finalStatus = null; _deviceUser = -1; _deviceLossRate = -1;
                    _appliedMethodName = ""; _methodHoldUntil = DateTime.MinValue;
                    _grid?.Rows.Clear();
                    if (_lblHistCount != null) _lblHistCount.Text = "0 " + Lang.T("RecordsLoaded");
                }
                RebuildChart();
                RefreshDeviceUi();
            }
            RefreshDeviceList();
            // Persists the shortened device list.
            SaveConfig();
        }

        /// <summary>当前 UI 操作的设备标识（用于日志/确认弹窗，多设备区分）。</summary>
        string ActiveDeviceTag => _active != null ? _active.PortName.Replace(" ", "") : "DEV";

        /// <summary>启动时恢复上次退出时的设备列表（只加回 COM 端口，不自动连接）。</summary>
        void RestoreDeviceList()
        {
            // Ports are comma-separated. "COM3, COM4,,COM3" yields COM3 and COM4: entries are
            // trimmed, empty ones skipped and duplicates ignored.
            if (string.IsNullOrEmpty(_cfgDevPorts)) return;
            foreach (var p in _cfgDevPorts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string port = p.Trim();
                if (port.Length == 0) continue;
                if (_devices.Exists(d => d.PortName == port)) continue;
                // The port name also serves as the context Id, and an alias is attached when one
                // was saved for that port.
                var dc = new DeviceContext { Id = port, PortName = port };
                if (_cfgDevAlias.TryGetValue(port, out string a)) dc.Alias = a;
                _devices.Add(dc);
            }
        }

        DeviceContext SelectedDevice()
        {
            if (_lstDev == null) return null;
            int i = _lstDev.SelectedIndex;
            // Relies on _lstDev listing devices in _devices order, as RefreshDeviceList fills it.
            if (i < 0 || i >= _devices.Count) return null;
            return _devices[i];
        }

        void SetCard(Label lbl, string text)
        {
            // Calls from other threads are re-posted to the UI thread. Identical text is not
            // reassigned.
            if (InvokeRequired) { BeginInvoke(new Action(() => SetCard(lbl, text))); return; }
            if (lbl.Text == text) return;
            lbl.Text = text;
        }

        void UpdateTargetCard(DeviceStatus s)
        {
            if (cardTargetVal == null) return;
            // Heat mode index 3 is stepped heating. Other modes show the device's target
            // temperature unless MethodHeld is true.
            if (_cmbHeat == null || _cmbHeat.SelectedIndex != 3)
            {
                if (s != null && !MethodHeld) SetCard(cardTargetVal, s.TargetTemp.ToString("0.0") + " ℃");
                if (cardTargetSub != null) cardTargetSub.Visible = false;
                return;
            }
            // 分步升温：主卡显示进行中工艺段的目标温度
            int stage = s != null && (s.Running || s.Paused) ? Math.Max(1, s.CurStage) : 1;
            if (stage > HistPageSize) stage = HistPageSize;
            if (cardTargetSub != null)
            {
                string sub = Lang.T("StageTag") + " " + stage + "/" + HistPageSize;
                if (cardTargetSub.Text != sub) cardTargetSub.Text = sub;
                cardTargetSub.Visible = true;
            }
            int si = stage - 1;
            // An unloaded stage row triggers an async read when connected, and shows "-- ℃" until
            // it arrives.
            if (!_stageRowLoaded[si])
            {
                if (_connected) ReadStageGroupAsync(si);
                SetCard(cardTargetVal, "-- ℃");
                return;
            }
            // Column 1 of the stage row is in tenths of a degree: 1055 shows as "105.5 ℃".
            SetCard(cardTargetVal, (_stageCache[si, 1] / 10.0).ToString("0.0") + " ℃");
        }

    }
} // namespace
