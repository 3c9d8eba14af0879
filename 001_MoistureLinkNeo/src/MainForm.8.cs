/*
 * Turns each polled DeviceStatus into screen state and a live sample buffer, and exports that
 * buffer as CSV or xlsx. ApplyStatus compares the running flag with _prevRunning to catch run
 * start and stop, then resets or closes out _live and the chart. It appends a sample while running
 * or paused, and refreshes the status pill, hints and mode labels. Outside the hold windows it
 * pushes device values back into the editor controls, then calls SyncStopParams. ExportLive picks
 * a format by extension and falls back to CSV if the export throws. The xlsx core writes four
 * sheets and then rewrites the picture anchor inside the saved package.
 */
namespace MoistureLinkNeo;

using System.Text;

public partial class MainForm
{
    /// <summary>
    /// Order matters here: the start and stop branches read _prevRunning before it is overwritten
    /// further down, so each fires once per transition.
    /// </summary>
    private void ApplyStatus(DeviceStatus s)
    {
        _lastStatus = s;
        // Logs only when the sign flips, not on every poll, because _prevSignConflict keeps the
        // previous sign.
        if (s.WeightNegative != _prevSignConflict)
        {
            _prevSignConflict = s.WeightNegative;
            if (s.WeightNegative) Logger.Log("通讯", Actor, "重量读数负值（如实反映仪器寄存器）", "addr12=" + s.CurWeightRaw + " → " + FmtWeight(s.CurWeight) + "g / addr16=" + s.WeightSignBit);
            else Logger.Log("通讯", Actor, "重量读数恢复正值", "addr12=" + s.CurWeightRaw);
        }

        SetCard(heroWCVal, FmtPct(s.Moisture));
        SetCard(cardTempVal, s.CurTemp.ToString("0.0") + " ℃");
        SetCard(cardWeightVal, FmtWeight(s.CurWeight) + " g");
        // The tooltip is rebuilt only when the raw weight register changes; a _instWeightSel
        // outside 0..2 shows the unknown label.
        if (s.CurWeightRaw != _tipRaw)
        {
            _tipRaw = s.CurWeightRaw;
            string[] wl = { "当前重量", "起始重量", "水分重量" };
            _wtip.SetToolTip(cardWeightVal, "addr12 原始值 " + s.CurWeightRaw + "（×0.0001 g）\naddr16 符号位 " + s.WeightSignBit + "\n仪器屏重量口径 " + (_instWeightSel >= 0 && _instWeightSel < wl.Length ? wl[_instWeightSel] : "未知"));
        }
        SetCard(cardStartVal, FmtWeight(s.StartWeight) + " g");
        SetCard(cardEndVal, FmtWeight(s.EndWeight) + " g");
        SetCard(cardRunVal, FormatDuration(s.RunSeconds));
        UpdateTargetCard(s);

        // On the rising edge, the chart and buffer are emptied and _finalStatus and _endHealed are
        // cleared, so the new run can get its own end point.
        if (s.Running && !_prevRunning)
        {
            _chart.Clear(); _live.Clear(); _finalStatus = null; _endHealed = false; HideSaveData();
            Logger.Log("测定", Actor, "测定开始", "目标温度 " + s.TargetTemp.ToString("0.0") + "℃");
        }
        else if (!s.Running && _prevRunning)
        {
            // On the falling edge, this status is kept as the run's result; the save button
            // appears only if samples were collected.
            _finalStatus = s;
            if (_live.Count > 0) ShowSaveData();
            // 终点补齐：停止判定后以此时读到的终点结果再追加一个终点样本
            if (_live.Count < 40000 && s.RunSeconds > 0 && s.RunSeconds > _live[^1].RunSec)
            {
                // Solid content is 100 minus moisture only when moisture is within 0..100,
                // otherwise 0; for example, 12.5 % moisture gives 87.5.
                double fsol = s.Moisture >= 0 && s.Moisture <= 100 ? 100 - s.Moisture : 0;
                var fls = new LiveSample { Time = DateTime.Now, RunSec = s.RunSeconds, Weight = s.CurWeight, Moisture = s.Moisture, Solid = fsol, Temp = s.CurTemp };
                _live.Add(fls); _chart.Add((float)fls.Moisture, (float)fls.Solid, (float)fls.Weight, (float)fls.Temp, fls.RunSec);
            }
            // Set even when no point was appended, so the finished-state branch below cannot add a
            // second end point for this run.
            _endHealed = true;
            Logger.Log("测定", Actor, s.Done ? "测定完成" : "测定中断", "含水率 " + FmtPct(s.Moisture) + "% / 终止重量 " + FmtWeight(s.EndWeight) + "g / 时长 " + FormatDuration(s.RunSeconds));
        }
        else if (!_endHealed && !s.Running && !s.Paused && s.Done
                 && _live.Count > 0 && s.RunSeconds > _live[^1].RunSec && _live.Count < 40000)
        {
            // 完成态补齐：同样追加终点样本
            double fsol = s.Moisture >= 0 && s.Moisture <= 100 ? 100 - s.Moisture : 0;
            // Reached for a finished, non-paused status seen without a falling edge, when the
            // device run time is past the last sample. This branch does not set _endHealed, so a
            // later poll with a larger RunSeconds can append again.
            var fls = new LiveSample { Time = DateTime.Now, RunSec = s.RunSeconds, Weight = s.CurWeight, Moisture = s.Moisture, Solid = fsol, Temp = s.CurTemp };
            _live.Add(fls); _chart.Add((float)fls.Moisture, (float)fls.Solid, (float)fls.Weight, (float)fls.Temp, fls.RunSec);
            // After the Add, _live[^2] is the sample that was last before it, so the log shows the
            // gap that was closed.
            Logger.Log("测定", Actor, "终点补齐", "曲线末点 " + _live[^2].RunSec + "s → " + s.RunSeconds + "s / 含水率 " + FmtPct(s.Moisture) + "%");
        }
        // Stored only after both edge checks, so the next call compares against this poll.
        _prevRunning = s.Running;
        // Also shows the save button for a finished run whose stop edge was never observed here.
        if (!s.Running && !s.Paused && s.Done && _live.Count > 0 && _btnSaveData != null && !_btnSaveData.Visible) ShowSaveData();

        // 梯度模式阶段信息栏
        if (_lblStageInfo != null)
        {
            // The stage bar shows only in Step heat mode while running or paused; once the save
            // button is visible it is hidden.
            bool showStage = s.HeatMode == (int)DeviceClient.HeatMode.Step && (s.Running || s.Paused) && _btnSaveData?.Visible != true;
            _lblStageInfo.Visible = showStage;
            if (_lblStageInfo2 != null) _lblStageInfo2.Visible = showStage;
            if (showStage)
            {
                // CurStage is 1-based and is clamped to index 0..9; a CurStage of 0 gives 0, and
                // 12 gives 9.
                int idx = Math.Max(0, Math.Min(9, s.CurStage - 1));
                _lblStageInfo.Text = StageInfoText(s, idx);
                if (_lblStageInfo2 != null) _lblStageInfo2.Text = Lang.T("LiveTarget") + " " + s.LiveTarget.ToString("0.0") + " ℃";
            }
        }

        if (s.Running || s.Paused)
        {
            double sol = s.Moisture >= 0 && s.Moisture <= 100 ? 100 - s.Moisture : 0;
            // The buffer stops growing at 40000 samples, but the chart still receives every point.
            if (_live.Count < 40000) _live.Add(new LiveSample { Time = DateTime.Now, RunSec = s.RunSeconds, Weight = s.CurWeight, Moisture = s.Moisture, Solid = sol, Temp = s.CurTemp });
            _chart.Add((float)s.Moisture, (float)sol, (float)s.CurWeight, (float)s.CurTemp, s.RunSeconds);
        }

        // 状态
        string st; Color bg, fg, led;
        // While testing, the LED uses the primary color when heating and the warning color when
        // not.
        if (s.Running && !s.Paused) { st = Lang.T("Testing"); bg = C_PRIMARY_BG; fg = C_PRIMARY_DK; led = s.Heating ? C_PRIMARY : C_WARN; }
        else if (s.Paused) { st = Lang.T("Paused"); bg = Color.FromArgb(252, 240, 220); fg = Color.FromArgb(176, 118, 30); led = C_WARN; }
        else if (s.Done) { st = Lang.T("Finished"); bg = C_PRIMARY_BG; fg = C_PRIMARY_DK; led = C_PRIMARY; }
        else
        {
            st = Lang.T("Standby");
            bg = Color.FromArgb(239, 241, 240); fg = C_MUTED; led = Color.Gray;
            // 待机态附加样品就绪状态
            if (s.SampleReady == 1) st += " · " + Lang.T("Ready");
            else if (s.SampleReady == 2) st += " · " + Lang.T("LessWeight");
        }
        // The pill is resized only when its text changes: text width plus 30, at least 96, kept 20
        // px from the right edge of the hero panel.
        if (pillState.Text != st) { pillState.Set(st, bg, fg); pillState.Width = Math.Max(96, TextRenderer.MeasureText(st, pillState.Font).Width + 30); pillState.Location = new Point(heroWC.Width - pillState.Width - 20, 18); }

        LayoutHeroUnit();          // 状态胶囊变更下 WC 行重新定位
        LayoutDemoBadge();
        heroWCUnit.Visible = heroWCVal.Text != "--";  // 丢包/未采集时隐藏单位，避免 "--%"
        _ledTest.BackColor = led;

        // 底部提示
        string hint = s.Hint == 1 ? Lang.T("LessWeight") : s.Hint == 2 ? Lang.T("OverTemp") : (s.SampleReady == 1 ? Lang.T("Ready") : Lang.T("WaitSample"));
        // Device hint codes 1 and 2 take priority over the sample-ready state.
        _lblHintVal.Text = hint;
        string heatState = s.Heating ? "🔥 " + Lang.T("Heating") : Lang.T("Idle");
        string liveTarget = Lang.T("LiveTarget") + " " + s.LiveTarget.ToString("0.0") + " ℃";
        string tempSub = heatState + " · " + liveTarget;
        // 卡片宽度不足时省略加热状态文字
        if (TextRenderer.MeasureText(tempSub, cardTempSub.Font).Width > Math.Max(80, cardTemp.Width - 24))
            tempSub = (s.Heating ? "🔥 " : "") + liveTarget;
        // When the full line is too wide, the heating word is dropped and only the flame icon and
        // live target remain.
        cardTempSub.Text = tempSub;
        cardWeightSub.Text = "";
        cardWeightSub.Visible = false;
        CenterSub(cardTemp, cardTempSub);
        // While MethodHeld is set, these labels keep what the user set up; unknown mode codes are
        // shown as raw numbers.
        if (!MethodHeld)
        {
            _lblHeatModeVal.Text = Lang.T("HeatMode") + "：" + (s.HeatMode >= 0 && s.HeatMode < Lang.HeatModes.Length ? Lang.HeatModes[s.HeatMode] : s.HeatMode.ToString());
            _lblStopModeVal.Text = Lang.T("StopMode") + "：" + (s.StopMode >= 0 && s.StopMode < Lang.StopModes.Length ? Lang.StopModes[s.StopMode] : s.StopMode.ToString());
            // The stage shows as at least 1 over HistPageSize in Step mode, and as a dash in any
            // other mode.
            _lblStageVal.Text = Lang.T("Stage") + "：" + (s.HeatMode == (int)DeviceClient.HeatMode.Step ? Math.Max(1, s.CurStage) + "/" + HistPageSize : "-");
        }
        _lblSampleVal.Text = Lang.T("SampleNo") + "：" + s.ReportNo;
        // 模式文本宽度不同，动态排列（避免某一语言下重叠）
        int col1 = 22 + Math.Max(118, Math.Min(175, TextRenderer.MeasureText(_lblHeatModeVal.Text, _lblHeatModeVal.Font).Width + 12));
        // col1 is 22 plus the heat-mode text width plus 12, clamped to 118..175; a width of 90
        // gives 140, and a width of 200 gives 197.
        _lblStopModeVal.Location = new Point(col1, 38);
        _lblStageVal.Location = new Point(col1, 82);

        // 方法锁定、刚写入或用户刚操作时不同步仪器内容到 UI，其余时候以仪器为准
        bool liveKeep = MethodHeld || (DateTime.Now - _lastApply).TotalSeconds < 1.5;  // 串口写入的采样竞态窗口
        bool cooling = liveKeep || (DateTime.Now - _lastUserPick).TotalSeconds < 8;  // 用户刚操作，不让旧查询回读抢回
        // The heat combo is written when it is unfocused or its list is open. Each remote write
        // sets _applyingRemote and clears it in finally, even if the assignment throws.
        if (!cooling)
            if (!_cmbHeat.Focused || _cmbHeat.DroppedDown)
            { GuardEnter(); _applyingRemote = true; try { _cmbHeat.SelectedIndex = Math.Max(0, Math.Min(3, s.HeatMode)); } finally { _applyingRemote = false; } }
        // Mode codes are clamped to the combo ranges, 0..3 for heat and 0..2 for stop.
        if (!cooling && !_cmbStop.Focused)
        { GuardEnter(); _applyingRemote = true; try { _cmbStop.SelectedIndex = Math.Max(0, Math.Min(2, s.StopMode)); UpdateTimerLabel(); } finally { _applyingRemote = false; } }
        // A target temperature of 0 or below leaves the control as it is.
        if (!cooling && !_numTarget.Focused && s.TargetTemp > 0)
        { GuardEnter(); _applyingRemote = true; try { _numTarget.Value = (decimal)s.TargetTemp; } finally { _applyingRemote = false; } }
        // Seconds become whole minutes, at least 1, within the control's range; 90 s rounds to 2
        // and 20 s becomes 1.
        if (!cooling && !_numTimer.Focused && s.TargetTimeSec > 0)
        { GuardEnter(); _applyingRemote = true; try { int tm = Math.Max(1, (int)Math.Round(s.TargetTimeSec / 60.0)); _numTimer.Value = Math.Max(_numTimer.Minimum, Math.Min(_numTimer.Maximum, tm)); } finally { _applyingRemote = false; } }

        SyncStopParams();
    }

    /// <summary>
    /// Maps the device loss rate to a combo index through ResolveRateIndex; a negative index means
    /// no match, and the selection stays.
    /// </summary>
    private void SyncStopParams()
    {
        if (_cmbRate == null) return;
        int desired = ResolveRateIndex(_deviceLossRate);
        // 方法锁定 / 用户刚改干损率 / 刚写入干损率时不让查询回读覆盖所见
        bool rateHold = MethodHeld || (DateTime.Now - _lastRatePick).TotalSeconds < 8;
        // A separate 8 s window after a rate write keeps a stale read-back from replacing the
        // value just written.
        bool lossHold = (DateTime.Now - _rateWriteAt).TotalSeconds < 8;
        // Skips the write when the wanted item is already selected.
        if (desired >= 0 && !_cmbRate.Focused && !rateHold && !lossHold && _cmbRate.SelectedIndex != desired)
        { GuardEnter(); _applyingRemote = true; try { _cmbRate.SelectedIndex = desired; } finally { _applyingRemote = false; } }
        UpdateTimerLabel();   // 同步时限栏
    }

    // ── 实时曲线导出 ──
    private void ExportLive()
    {
        // With an empty buffer the user gets a message and no save dialog opens.
        if (_live.Count == 0) { MessageBox.Show(this, Lang.T("NoCurve"), AppCode); return; }
        using var dlg = new SaveFileDialog { Filter = "Excel 含图表 (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv", FileName = $"MoistureCurve_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The format follows the typed extension, not the filter index; any name not ending in
        // .xlsx is written as CSV.
        bool isXlsx = dlg.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
        Logger.Log("操作", Actor, isXlsx ? "导出实时曲线 (xlsx)" : "导出实时曲线 (csv)", dlg.FileName + " | " + _live.Count + " 行");
        try
        {
            if (isXlsx) ExportLiveXlsx(dlg.FileName);
            else ExportLiveCsv(dlg.FileName);
        }
        catch (Exception ex)
        {
            // 导出保护：导出失败时自动改存 CSV，数据不丢
            try { var csv = Path.ChangeExtension(dlg.FileName, ".csv"); ExportLiveCsv(csv); MessageBox.Show(this, Lang.F("CsvFailFmt", ex.Message, csv), AppCode); }
            catch (Exception ex2) { MessageBox.Show(this, ex2.Message, AppCode); }
            // Returns after the fallback so the success message is not shown as well.
            return;
        }
        MessageBox.Show(this, Lang.T("ExportDone") + "\n" + _live.Count + " rows", AppCode);
    }

    private void ExportLiveCsv(string path) => ExportLiveCsvCore(path, _live);

    // 静态核心，可脱离窗体复用
    public static void ExportLiveCsvCore(string path, List<LiveSample> live)
    {
        var sb = new StringBuilder();
        // Headers are localized, and the fields are joined with commas without quoting.
        sb.AppendLine(string.Join(",", Lang.T("HTime"), Lang.T("HRunSec"), Lang.T("CurWeight") + " g", Lang.T("WC") + " %", Lang.T("SC") + " %", Lang.T("CurTemp") + " ℃"));
        foreach (var r in live)
            sb.AppendLine(string.Join(",", r.Time.ToString("yyyy-MM-dd HH:mm:ss"), r.RunSec, r.Weight.ToString("F4"), r.Moisture.ToString("F3"), r.Solid.ToString("F3"), r.Temp.ToString("0.0")));
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private void ExportLiveXlsx(string path) => ExportLiveXlsxCore(path, _live, CurrentChartPng());

    /// <summary>
    /// Returns PNG bytes of the chart at the given scale, or null if there is no chart or rendering
    /// throws (the failure is logged). With null, the xlsx gets placeholder text instead of a
    /// picture.
    /// </summary>
    private byte[]? CurrentChartPng(int scale = 2)
    {
        try
        {
            if (_chart == null) return null;
            using var bmp = _chart.RenderToBitmap(scale);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            Logger.Log("错误", "曲线导出", "曲线渲染失败", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 实时曲线 xlsx 导出：曲线图片页、原始数据页与原生可编辑折线图页。
    /// 静态核心，可脱离窗体复用；值轴上限随实测温度峰值调整。
    /// </summary>
    public static void ExportLiveXlsxCore(string path, List<LiveSample> live, byte[]? chartPng = null)
    {
        // FileMode.Create truncates an existing file of the same name.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        var wb = new NPOI.XSSF.UserModel.XSSFWorkbook();
        // For example, with 5000 samples the step is (5000+1999)/2000 = 3, so about 1667 chart
        // rows; 2000 or fewer samples give a step of 1.
        int n = live.Count;
        // 导出降采样：图表数据表最多约 2000 行
        int exportStep = Math.Max(1, (n + 1999) / 2000);
        // 重量列归一化到 0-100（WC/SC/温度保持原值），便于同轴显示
        float wMin = float.MaxValue, wMax = float.MinValue;
        foreach (var s in live) { wMin = Math.Min(wMin, (float)s.Weight); wMax = Math.Max(wMax, (float)s.Weight); }
        // A span under 0.05 g is widened by 0.025 on each side, so a flat weight maps to about 50.
        if (wMax - wMin < 0.05f) { wMax += 0.025f; wMin -= 0.025f; }
        float NormW(float t) => (t - wMin) / (wMax - wMin + 0.000001f) * 100f;

        // 图表数据表名固定为 ChartData
        var chartData = wb.CreateSheet("ChartData");
        var cdHdr = chartData.CreateRow(0);
        cdHdr.CreateCell(0).SetCellValue(Lang.T("HRunSec"));
        cdHdr.CreateCell(1).SetCellValue(Lang.T("WC") + " %");
        cdHdr.CreateCell(2).SetCellValue(Lang.T("SC") + " %");
        cdHdr.CreateCell(3).SetCellValue(Lang.T("WeightNorm"));
        cdHdr.CreateCell(4).SetCellValue(Lang.T("CurTemp") + " ℃");
        // rp ends one past the last written row; lastRow is then the final data row that the chart
        // ranges refer to.
        int rp = 1;
        // The first sample is always included, but the last only if its index is a multiple of the
        // step.
        for (int i = 0; i < n; i += exportStep)
        {
            var s = live[i]; var r = chartData.CreateRow(rp++);
            r.CreateCell(0).SetCellValue(s.RunSec);
            r.CreateCell(1).SetCellValue(Math.Round(s.Moisture, 3));
            r.CreateCell(2).SetCellValue(Math.Round(s.Solid, 3));
            r.CreateCell(3).SetCellValue(Math.Round(NormW((float)s.Weight), 2));
            r.CreateCell(4).SetCellValue(Math.Round(s.Temp, 1));
        }
        int lastRow = rp - 1;

        // ── 曲线图片工作表：曲线渲染为 PNG 后嵌入 ──
        var sheet = wb.CreateSheet(Lang.T("CurvePicSheet"));
        sheet.CreateRow(0).CreateCell(0).SetCellValue("SELRELIN_MoistureLink - " + Lang.T("LiveCurve") + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        sheet.CreateRow(1).CreateCell(0).SetCellValue(Lang.T("CurvePicNote"));
        // chartRow is also used to place the native chart on its own sheet.
        int chartRow = 2;
        var picRow = sheet.CreateRow(chartRow);
        int embeddedCxEmu = 0, embeddedCyEmu = 0;
        if (chartPng != null && chartPng.Length > 0)
        {
            try
            {
                int pictureIdx = wb.AddPicture(chartPng, NPOI.SS.UserModel.PictureType.PNG);
                using (var imgStream = new MemoryStream(chartPng))
                using (var img = System.Drawing.Image.FromStream(imgStream))
                {
                    // The picture is scaled to 1000 px wide, keeping the aspect ratio; a 2000×1000
                    // PNG gives cy = 500.
                    int cx = 1000; int cy = Math.Max(1, (int)Math.Round(img.Height * (double)cx / img.Width));
                    // EMU：1 像素 = 9525 EMU
                    embeddedCxEmu = (int)((long)cx * 9525);
                    embeddedCyEmu = (int)((long)cy * 9525);
                    var picPatriarch = sheet.CreateDrawingPatriarch();
                    // Both corners are in the same cell, and the size is carried in the offsets;
                    // NormalizeCurvePictureAnchor later rewrites this anchor after saving.
                    var anchor = new NPOI.XSSF.UserModel.XSSFClientAnchor(0, 0, embeddedCxEmu, embeddedCyEmu, 0, chartRow, 0, chartRow);
                    picPatriarch.CreatePicture(anchor, pictureIdx);
                }
            }
            catch (Exception emEx)
            {
                // On failure the EMU sizes stay 0, so the anchor normalization after the write is
                // skipped.
                Logger.Log("错误", "EXCEL导出", "曲线图片嵌入失败", emEx.Message);
                picRow.CreateCell(0).SetCellValue("Curve image embed failed: " + emEx.Message);
            }
        }
        else
        {
            picRow.CreateCell(0).SetCellValue(Lang.T("NoCurve"));
        }

        // Data 原始数据表
        var sheetR = wb.CreateSheet("Data");
        var hr = sheetR.CreateRow(0);
        string[] dh = { Lang.T("HTime"), Lang.T("HRunSec"), Lang.T("CurWeight") + " g", Lang.T("WC") + " %", Lang.T("SC") + " %", Lang.T("CurTemp") + " ℃" };
        for (int c = 0; c < dh.Length; c++) hr.CreateCell(c).SetCellValue(dh[c]);
        int rr = 1;
        // Unlike ChartData, this sheet holds every sample at full precision.
        foreach (var s in live)
        {
            var rw = sheetR.CreateRow(rr++);
            rw.CreateCell(0).SetCellValue(s.Time.ToString("yyyy-MM-dd HH:mm:ss"));
            rw.CreateCell(1).SetCellValue(s.RunSec);
            rw.CreateCell(2).SetCellValue(Math.Round(s.Weight, 4));
            rw.CreateCell(3).SetCellValue(Math.Round(s.Moisture, 3));
            rw.CreateCell(4).SetCellValue(Math.Round(s.Solid, 3));
            rw.CreateCell(5).SetCellValue(Math.Round(s.Temp, 1));
        }
        // Column widths are in 1/256ths of a character: 20 characters for the timestamp, 12 for
        // the others.
        sheetR.SetColumnWidth(0, 20 * 256);
        for (int c = 1; c < dh.Length; c++) sheetR.SetColumnWidth(c, 12 * 256);

        // ── 可编辑曲线工作表：原生 Excel 折线图 ──
        var chartSheet = wb.CreateSheet(Lang.T("EditableCurveSheet"));
        chartSheet.CreateRow(0).CreateCell(0).SetCellValue("SELRELIN_MoistureLink - " + Lang.T("EditableCurveSheet"));
        chartSheet.CreateRow(1).CreateCell(0).SetCellValue(Lang.T("EditableCurveNote"));
        var patriarch = chartSheet.CreateDrawingPatriarch();
        // The chart spans columns 1–20 and rows 3–32; the note written at row 33 sits just below
        // it.
        var anchorChart = patriarch.CreateAnchor(0, 0, 0, 0, 1, chartRow + 1, 20, chartRow + 30);
        var chart = (NPOI.XSSF.UserModel.XSSFChart)patriarch.CreateChart(anchorChart);
        var catAx = chart.CreateCategoryAxis(NPOI.SS.UserModel.Charts.AxisPosition.Bottom);
        var valAx = chart.CreateValueAxis(NPOI.SS.UserModel.Charts.AxisPosition.Left);
        var data = chart.ChartDataFactory.CreateLineChartData<double, double>();
        // The category axis is run seconds from ChartData column 0, over the same row range as
        // each series.
        var catDs = NPOI.SS.UserModel.Charts.DataSources.FromNumericCellRange(chartData, new NPOI.SS.Util.CellRangeAddress(1, lastRow, 0, 0));
        string[] seriesNames = { Lang.T("WC") + " %", Lang.T("SC") + " %", Lang.T("WeightNorm"), Lang.T("CurTemp") + " ℃" };
        int[] seriesSrcCol = { 1, 2, 3, 4 };
        // The four series read ChartData columns 1–4, in the same order as seriesNames.
        for (int s = 0; s < seriesSrcCol.Length; s++)
        {
            var vDs = NPOI.SS.UserModel.Charts.DataSources.FromNumericCellRange(chartData, new NPOI.SS.Util.CellRangeAddress(1, lastRow, seriesSrcCol[s], seriesSrcCol[s]));
            var ser = data.AddSeries(catDs, vDs); ((NPOI.XSSF.UserModel.Charts.AbstractXSSFChartSeries)ser).SetTitle(seriesNames[s]);
        }
        // Plot comes before the raw XML edits below, which read lineChart[0] and valAx[0] from the
        // plotted chart.
        chart.Plot(data, catAx, valAx);
        // 图例置于底部，不覆盖绘图区
        var ctChart = chart.GetCTChart();
        var legend = ctChart.IsSetLegend() ? ctChart.legend : ctChart.AddNewLegend();
        if (!legend.IsSetLegendPos()) legend.AddNewLegendPos();
        legend.legendPos.val = NPOI.OpenXmlFormats.Dml.Chart.ST_LegendPos.b;
        // Overlay 0 keeps the legend out of the plot area.
        if (!legend.IsSetOverlay()) legend.AddNewOverlay(); legend.overlay.val = 0;
        var plot = ctChart.plotArea;
        var lineChart = plot.lineChart[0];
        // 各系列线色与线宽；归一化重量（第 3 个系列）用虚线区分
        byte[][] rgb = { new byte[] { 25, 127, 59 }, new byte[] { 42, 157, 143 }, new byte[] { 43, 108, 176 }, new byte[] { 230, 162, 60 } };
        int[] lw = { 28575, 22860, 19050, 17780 };
        // i indexes the four-entry color and width tables; the third series is the normalized
        // weight.
        for (int i = 0; i < lineChart.ser.Count; i++)
        {
            var ser = lineChart.ser[i];
            var spPr = new NPOI.OpenXmlFormats.Dml.Chart.CT_ShapeProperties();
            ser.spPr = spPr;
            var ln = new NPOI.OpenXmlFormats.Dml.CT_LineProperties(); spPr.ln = ln;
            ln.w = lw[i];
            var solid = new NPOI.OpenXmlFormats.Dml.CT_SolidColorFillProperties(); ln.solidFill = solid;
            var clr = new NPOI.OpenXmlFormats.Dml.CT_SRgbColor(); solid.srgbClr = clr; clr.val = rgb[i];
            if (i == 2) ln.prstDash = new NPOI.OpenXmlFormats.Dml.CT_PresetLineDashProperties { val = NPOI.OpenXmlFormats.Dml.ST_PresetLineDashVal.dash };
            // Smoothing is turned off so the lines run straight between samples.
            ser.smooth = new NPOI.OpenXmlFormats.Dml.Chart.CT_Boolean { val = 0 };
        }
        // 值轴上限随实测温度峰值调整，至少 110
        float maxT = 0f;
        foreach (var s in live) maxT = Math.Max(maxT, (float)s.Temp);
        var scaling = plot.valAx[0].scaling;
        if (!scaling.IsSetMax()) scaling.AddNewMax();
        // The maximum is the peak plus 5, rounded up to a multiple of 10, at least 110; 143.2 ℃
        // gives 150, and 80 ℃ gives 110.
        var maxVal = scaling.max; maxVal.val = Math.Max(110, Math.Ceiling((maxT + 5) / 10.0) * 10);
        scaling.max = maxVal;
        var note = chartSheet.CreateRow(33);
        note.CreateCell(1).SetCellValue(Lang.T("NormNote"));
        // ChartData 数据表保留供复算，但隐藏；打开时显示曲线图片页
        wb.SetSheetHidden(wb.GetSheetIndex("ChartData"), NPOI.SS.UserModel.SheetState.Hidden);
        wb.SetActiveSheet(wb.GetSheetIndex(Lang.T("CurvePicSheet")));
        // The package must be complete on disk before NormalizeCurvePictureAnchor reopens it as a
        // zip, so this write comes first.
        wb.Write(fs, false);
        // Runs only when a picture was embedded with a nonzero size.
        if (embeddedCxEmu > 0 && embeddedCyEmu > 0)
        {
            try { NormalizeCurvePictureAnchor(path, embeddedCxEmu, embeddedCyEmu); }
            catch (Exception normEx) { Logger.Log("错误", "EXCEL导出", "曲线图锚点规范化失败", normEx.Message); }
        }
    }

    /// <summary>
    /// NPOI's picture extension path can write zero EMU extent in this image case.
    /// Keep NPOI as the workbook writer, then store one absolute PNG anchor for
    /// consumers that prefer xdr:pos/xdr:ext over the generic two-cell anchor.
    /// </summary>
    private static void NormalizeCurvePictureAnchor(string path, int cx, int cy)
    {
        // The file is opened in place as a zip and the drawing part that contains a picture is
        // located. Its two-cell anchor is swapped for an absolute anchor, and the part is written
        // back under the same name.
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update);
        System.IO.Compression.ZipArchiveEntry? drawing = null;
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith("xl/drawings/drawing", StringComparison.OrdinalIgnoreCase) ||
                !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
            using var probe = new StreamReader(entry.Open(), Encoding.UTF8);
            // The first matching entry wins; a drawing part with only a chart has no pic element
            // and is passed over.
            if (probe.ReadToEnd().Contains("<xdr:pic>", StringComparison.Ordinal)) { drawing = entry; break; }
        }
        // With no picture part, or below with any tag missing, the file is left as NPOI wrote it.
        if (drawing == null) return;
        string name = drawing.FullName, xml;
        using (var reader = new StreamReader(drawing.Open(), Encoding.UTF8)) xml = reader.ReadToEnd();

        // Only the first twoCellAnchor, up to its closing tag, is replaced.
        int anchorStart = xml.IndexOf("<xdr:twoCellAnchor", StringComparison.Ordinal);
        int picStart = xml.IndexOf("<xdr:pic>", StringComparison.Ordinal);
        int picEnd = xml.IndexOf("</xdr:pic>", StringComparison.Ordinal);
        if (anchorStart < 0 || picStart < 0 || picEnd < 0) return;
        int anchorEnd = xml.IndexOf("</xdr:twoCellAnchor>", anchorStart, StringComparison.Ordinal);
        if (anchorEnd < 0) return;
        anchorEnd += "</xdr:twoCellAnchor>".Length;
        // Replaces a zero extent inside the picture with the real size.
        string pic = xml[picStart..(picEnd + "</xdr:pic>".Length)]
            .Replace("<a:ext cx=\"0\" cy=\"0\"/>", "<a:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/>");
        // The absolute anchor holds a position, the extent, the picture and the clientData
        // element.
        string absolute = "<xdr:absoluteAnchor><xdr:pos x=\"0\" y=\"342900" +
            "\"/><xdr:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/>" + pic + "<xdr:clientData/></xdr:absoluteAnchor>";
        // Everything before and after the old anchor is kept unchanged.
        string normalized = xml[..anchorStart] + absolute + xml[anchorEnd..];
        // 绘图关系按条目名引用，需以同名条目原地替换
        drawing.Delete();
        // Written without a byte-order mark.
        using var writer = new StreamWriter(zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(normalized);
    }
}
