/*
 * Builds the realtime measurement page and handles the fullscreen toggle. The page holds a status
 * bar, a hero card for the current moisture value, small value cards, a trend chart with its
 * toolbar, a control card, a parameter card and an info card, all added to _pageReal. Resize
 * handlers lay the children out, and LayoutRealtime runs once at the end for the first layout.
 * Each user edit on the parameter card goes through MarkUserEdit, stamps _lastUserPick and calls
 * AutoApply. MethodsPath gives the per-user location of the saved methods file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace MoistureLinkNeo;

public partial class MainForm : Form
{
    // =================== UI ===================
    private void BuildRealtimePage()
    {
        // 顶部：仪器测试状态（LED + 文字）
        RoundedPanel topBar = new() { Dock = DockStyle.Top, Height = 38, Radius = 12 };
        _ledTest = new Panel { Size = new Size(10, HistPageSize), Location = new Point(20, 14), BackColor = Color.Gray };
        Label lblTestState = new() { Text = Lang.T("TestState"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(38, 10), BackColor = Color.Transparent };
        _lblHintVal = new Label { Text = "-", Font = F_CAP2, ForeColor = C_TEXT, AutoSize = true, Location = new Point(150, 9), BackColor = Color.Transparent };
        topBar.Controls.AddRange(new Control[] { _ledTest, lblTestState, _lblHintVal });

        // ---- 当前含水量 hero（卡片头：Pill 状态 + 名称 + 数值单位）----
        heroWC = NewCard();
        heroWC.Controls.Add(new Caption(heroWC, Lang.T("WC")));
        heroWCVal = new Label { Text = "--", Font = F_HERO, ForeColor = C_PRIMARY, AutoSize = true, Location = new Point(22, 46), BackColor = Color.Transparent };
        // Re-running LayoutHeroUnit on every text change keeps the "%" unit label placed against
        // the value's current width, since the value label is AutoSize.
        heroWCVal.TextChanged += (s, e) => LayoutHeroUnit();
        heroWCUnit = new Label { Text = "%", Font = new Font("Segoe UI", 14f), ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent };
        pillState = new Pill { Size = new Size(110, 26), Location = new Point(20, 20) };
        pillState.Set(Lang.T("Standby"), Color.FromArgb(239, 241, 240), C_MUTED);   // 待机：浅灰底
        _lblDemoBadge = new Label { Text = "演示数据 · DEMO", Font = new Font(Lang.UIFont, 8f, FontStyle.Bold), ForeColor = Color.FromArgb(176, 120, 30), BackColor = Color.FromArgb(252, 240, 220), AutoSize = true, Padding = new Padding(8, 4, 8, 4), Visible = false };
        heroWC.Controls.AddRange(new Control[] { heroWCVal, heroWCUnit, pillState, _lblDemoBadge });
        // The hero card's text layout is recomputed whenever the card changes size.
        heroWC.Resize += (s, e) => LayoutRow1Text();

        // ---- 当前温度 / 当前质量（卡片名 + 数值 + 副标）----
        cardTemp = NewCard();
        cardTemp.Controls.Add(new Caption(cardTemp, Lang.T("CurTemp")));
        cardTempVal = MidVal(cardTemp, F_BIG, true);
        cardTempSub = SubVal(cardTemp);
        cardTemp.Controls.AddRange(new Control[] { cardTempVal, cardTempSub });
        cardWeight = NewCard();
        cardWeight.Controls.Add(new Caption(cardWeight, Lang.T("CurWeight")));
        cardWeightVal = MidVal(cardWeight, F_BIG, true);
        cardWeightSub = SubVal(cardWeight);
        // The sub label is still created and added so the weight card has the same controls as the
        // temperature card; it is just kept hidden.
        cardWeightSub.Visible = false;  // 质量卡不显示副标
        cardWeight.Controls.AddRange(new Control[] { cardWeightVal, cardWeightSub });

        // ---- 第3-4行：起始/结束水分、烘烤总时间、设定温度 ----
        cardStart = NewCard(); cardStart.Controls.Add(new Caption(cardStart, Lang.T("StartW"))); cardStartVal = MidVal(cardStart);       // 起始水分
        cardEnd = NewCard(); cardEnd.Controls.Add(new Caption(cardEnd, Lang.T("EndW"))); cardEndVal = MidVal(cardEnd);                    // 结束水分
        cardRun = NewCard(); cardRun.Controls.Add(new Caption(cardRun, Lang.T("RunTime"))); cardRunVal = MidVal(cardRun);                // 烘烤总时间
        cardTarget = NewCard(); cardTarget.Controls.Add(new Caption(cardTarget, Lang.T("SetTemp"))); cardTargetVal = MidVal(cardTarget); // 设定温度
        // This sub label starts hidden and empty; it only shows once other code fills and reveals
        // it.
        cardTargetSub = new Label { Text = "", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(22, 70), BackColor = Color.Transparent, Visible = false };
        cardTarget.Controls.Add(cardTargetSub);

        // ---- 水分曲线（含工具栏：导出曲线数据 / 曲线类型 / 保存图片 / PDF 报告 / 保存 Excel）----
        cardChart = NewCard();
        cardChart.Controls.Add(new Caption(cardChart, Lang.T("Trend")));

        _btnExportLive = MakeBtn("⬇ " + Lang.T("ExportCurve"), C_PRIMARY_BG, C_PRIMARY_DK, METHOD_HOLD_SEC, 26);   // 导出曲线数据
        _btnExportLive.Font = new Font(Lang.UIFont, 8f);
        _btnExportLive.Click += (s, e) => ExportLive();
        cardChart.Controls.Add(_btnExportLive);
        _btnStyle = MakeBtn("〰 " + Lang.T("StyleCurve"), Color.White, C_TEXT, 88, 26);  // 曲线类型
        _btnStyle.Font = new Font(Lang.UIFont, 8f);
        // Each click flips the chart between line and scatter drawing, then sets the button text
        // and colours to match the mode now active, so the button always shows the current style.
        _btnStyle.Click += (s, e) => { _chart.Scatter = !_chart.Scatter; _btnStyle.Text = _chart.Scatter ? "∴ " + Lang.T("StyleDot") : "〰 " + Lang.T("StyleCurve"); _btnStyle.BaseColor = _chart.Scatter ? C_PRIMARY_BG : Color.White; _btnStyle.TextColor = _chart.Scatter ? C_PRIMARY_DK : C_TEXT; };
        cardChart.Controls.Add(_btnStyle);
        _btnShot = MakeBtn("📷 " + Lang.T("SaveImage"), Color.White, C_TEXT, 110, 26);  // 保存图片
        _btnShot.Font = new Font(Lang.UIFont, 8f);
        _btnShot.Click += (s, e) => SaveChartImage();
        cardChart.Controls.Add(_btnShot);
        _btnReport = MakeBtn("🖨 " + Lang.T("PdfReport"), Color.White, C_TEXT, 104, 26);  // PDF 报告
        _btnReport.Font = new Font(Lang.UIFont, 8f);
        _btnReport.Click += (s, e) => ExportReportPdf();
        cardChart.Controls.Add(_btnReport);
        _btnSaveExcel = MakeBtn("💾 " + Lang.T("SaveExcel"), Color.White, C_TEXT, 108, 26);  // 保存曲线数据
        _btnSaveExcel.Font = new Font(Lang.UIFont, 8f);
        _btnSaveExcel.Click += (s, e) => ExportLive();
        cardChart.Controls.Add(_btnSaveExcel);

        _chart = new TrendChart { Location = new Point(12, 34), Size = new Size(100, 100), BackColor = Color.White };
        // The saved visibility string is read as comma-separated flags, where only "1" counts as
        // visible, e.g. "1,0,1" gives [true,false,true]. Any parse error is swallowed, so the
        // chart keeps its default visibility.
        try { bool[] v = _cfgChartVis.Split(',').Select(x => x.Trim() == "1").ToArray(); _chart.SetVis(v); } catch { }
        // Visibility changes are written back in the same "1"/"0" comma format and saved at once;
        // a failed save is ignored so a toggle never throws.
        _chart.VisChanged += () => { try { _cfgChartVis = string.Join(",", _chart.Vis.Select(b => b ? "1" : "0")); SaveConfig(); } catch { } };
        _chart.FmtWeight = v => FmtWeight(v);
        _chart.FmtPct = v => FmtPct(v);
        cardChart.Controls.Add(_chart);
        cardChart.Resize += (s, e) =>
        {
            // The chart fills the card, less 12 px on each side and 46 px for the caption and
            // toolbar row above it.
            _chart.Size = new Size(cardChart.Width - 24, cardChart.Height - 46);
            // 右上角按钮行：右→左排布，互不挤压
            int bx = cardChart.Width - 16; void put(RoundedButton b) { bx -= b.Width; b.Location = new Point(bx, 12); bx -= 10; }
            // Call order sets the on-screen order from right to left: export, style, image, Excel,
            // then the PDF report at the far left.
            put(_btnExportLive); put(_btnStyle); put(_btnShot); put(_btnSaveExcel); put(_btnReport);
        };

        // ---- 参数编辑 + 控制按钮 ----
        ctrlCard = NewCard();
        ctrlCard.Controls.Add(new Caption(ctrlCard, Lang.T("Controls")));
        _btnStart = MakeBtn("▶  " + Lang.T("Start"), C_PRIMARY, Color.White, 100, 46);
        _btnStart.Font = new Font(Lang.UIFont, 11.5f, FontStyle.Bold);
        // Each of the three control buttons sends its own action code through SendAction.
        _btnStart.Click += (s, e) => SendAction(0x10);   // 手动启动
        _btnTare = MakeBtn("⟲  " + Lang.T("Zero"), Color.White, C_TEXT, 100, 40);
        _btnTare.Font = new Font(Lang.UIFont, 10f);
        _btnTare.Click += (s, e) => SendAction(0x11);   // 去皮归零
        _btnStop = MakeBtn("■  " + Lang.T("Stop"), C_DANGER, Color.White, 100, 40);   // 强调：停止需确认
        _btnStop.Font = new Font(Lang.UIFont, 10f); _btnStop.HoverColor = Color.FromArgb(192, 58, 54);
        // Stop only sends its action after the user answers Yes in the confirmation box; No or
        // closing the box does nothing.
        _btnStop.Click += (s, e) => { if (MessageBox.Show(this, Lang.T("ConfirmStop"), AppCode, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) SendAction(0x12); };   // 停止
        ctrlCard.Controls.AddRange(new Control[] { _btnStart, _btnTare, _btnStop });
        // Start spans the full inner width (card width minus 44). Zero and Stop share a row below
        // it with a 10 px gap. For a 300 px card, w = 256: Start is 256 wide at x 22, Zero is
        // (256-10)/2 = 123 wide at x 22, and Stop is 256-123-10 = 123 wide at x 155. Stop takes
        // the remainder, so odd widths still fill the row.
        ctrlCard.Resize += (s, e) => { int w = ctrlCard.Width - 44; _btnStart.Size = new Size(w, 46); _btnStart.Location = new Point(22, 40); _btnTare.Size = new Size((w - 10) / 2, 40); _btnTare.Location = new Point(22, 98); _btnStop.Size = new Size(w - (w - 10) / 2 - 10, 40); _btnStop.Location = new Point(22 + (w - 10) / 2 + 10, 98); };

        setCard = NewCard();
        setCard.Controls.Add(new Caption(setCard, Lang.T("HeatMode") + " / " + Lang.T("StopMode")));
        _cmbHeat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font(Lang.UIFont, 9.5f), Size = new Size(118, 26), Location = new Point(22, 38) };
        _cmbHeat.Items.AddRange(Lang.HeatModes);
        // Both default selections are set before any SelectedIndexChanged handler is attached, so
        // building the page does not mark an edit or trigger AutoApply.
        _cmbHeat.SelectedIndex = 1;
        _cmbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font(Lang.UIFont, 9.5f), Size = new Size(118, 26), Location = new Point(152, 38) };
        _cmbStop.Items.AddRange(Lang.StopModes);
        _cmbStop.SelectedIndex = 1;
        // Any stop mode other than index 2 clears the pending loss-rate state (flag, index and
        // pick time), so a rate chosen earlier is not sent once the user leaves that mode.
        _cmbStop.SelectedIndexChanged += (s, e) => { MarkUserEdit(); if (_cmbStop.SelectedIndex != 2) { _ratePending = false; _ratePendingIdx = -1; _lastRatePick = DateTime.MinValue; } UpdateTimerLabel(); _lastUserPick = DateTime.Now; AutoApply(); };
        _cmbHeat.SelectedIndexChanged += (s, e) => { MarkUserEdit(); _lastUserPick = DateTime.Now; AutoApply(); };
        _lblTarget = new Label { Text = Lang.T("TargetTempL"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(22, 74), BackColor = Color.Transparent };
        // Target temperature runs from 0 to 270 in 0.5 steps with one decimal shown, starting at
        // 105.
        _numTarget = new NumericUpDown { Font = new Font(Lang.UIFont, 9.5f), Minimum = 0, Maximum = 270, DecimalPlaces = 1, Increment = 0.5M, Value = 105, Size = new Size(118, 26), Location = new Point(22, 94) };
        _lblTimer = new Label { Text = Lang.T("TimerMin"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(152, 74), BackColor = Color.Transparent };
        _numTimer = new NumericUpDown { Font = new Font(Lang.UIFont, 9.5f), Minimum = 1, Maximum = 546, Value = HistPageSize, Size = new Size(118, 26), Location = new Point(152, 94) };
        // The loss-rate label and combo sit at the same spot as the timer controls and start
        // hidden; they stand in for them in the stop mode that uses a rate.
        _lblRate = new Label { Text = Lang.T("LossRate"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(152, 74), BackColor = Color.Transparent, Visible = false };
        _cmbRate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font(Lang.UIFont, 9.5f), Size = new Size(118, 26), Location = new Point(152, 94), Visible = false };
        _cmbRate.Items.AddRange(new object[] { "10 s", "20 s", "40 s", "50 s", "60 s", "90 s", "120 s", "140 s", "160 s" });
        // Index 4 is "60 s" in the nine-entry list above.
        _cmbRate.SelectedIndex = 4;   // 默认 60 s
        // 水份损失速率 = 纯下发动作
        _cmbRate.SelectedIndexChanged += (s, e) => {
            GuardActive();
            // Changes made while remote values are being applied, or while applying is suppressed,
            // leave the pending state alone. This keeps values coming from the instrument from
            // being sent straight back as user edits.
            if (_applyingRemote || _suppressApply) return;
            MarkUserEdit();
            _lastRatePick = DateTime.Now; _lastUserPick = DateTime.Now;
            // The stored index is clamped to 0..8, the range of the nine rate entries, before
            // AutoApply picks it up.
            _ratePending = true; _ratePendingIdx = Math.Max(0, Math.Min(8, _cmbRate.SelectedIndex));
            AutoApply();
        };
        // 目标温度/限时在用户改动时刷新 _lastUserPick
        _numTarget.ValueChanged += (s, e) => { MarkUserEdit(); _lastUserPick = DateTime.Now; AutoApply(); };
        _numTimer.ValueChanged += (s, e) => { MarkUserEdit(); _lastUserPick = DateTime.Now; AutoApply(); };
        _lblAuto = new Label { Text = Lang.T("AutoHint"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = false, AutoEllipsis = true, Size = new Size(200, 20), Location = new Point(22, 128), BackColor = Color.Transparent };
        _lblStageBrief = new Label { Text = "", Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_PRIMARY_DK, AutoSize = false, AutoEllipsis = true, Size = new Size(248, 18), Location = new Point(22, 130), BackColor = Color.Transparent, Cursor = Cursors.Hand, Visible = false };
        _lblStageBrief.Click += (s, e) => OpenStageParams();   // 单击 → 阶段参数设置界面
        setCard.Controls.AddRange(new Control[] { _cmbHeat, _cmbStop, _lblTarget, _numTarget, _lblTimer, _numTimer, _lblRate, _cmbRate, _lblAuto, _lblStageBrief });
        // This handler reads _btnSaveMethReal.Width and checks _btnStage for null. The save button
        // is created below, before any resize of setCard can happen, while _btnStage may still be
        // null on an early call.
        setCard.Resize += (s, e) => {
            _lblAuto.Location = new Point(22, setCard.Height - 36);
            // The auto hint stops short of the save-method button so the two don't overlap, but is
            // never narrower than 60 px.
            _lblAuto.Size = new Size(Math.Max(60, setCard.Width - 22 - _btnSaveMethReal.Width - 34), 20);   // 为"保存方法"按钮留空
            // 阶段设置按钮与阶段简述随窗口伸展
            int bw = Math.Max(118, setCard.Width - 44);
            if (_btnStage != null) _btnStage.Size = new Size(bw, 30);
            if (_lblStageBrief != null) _lblStageBrief.Size = new Size(bw, 18);
        };
        _btnSaveMethReal = MakeBtn(Lang.T("MethSaveCurShort"), C_PRIMARY_BG, C_PRIMARY_DK, 140, 32);   // 把当前参数存成用户方法
        _btnSaveMethReal.Click += (s, e) => SaveRealtimeAsMethod();
        setCard.Controls.Add(_btnSaveMethReal);
        // A second Resize handler pins the save-method button to the card's bottom-right corner,
        // 16 px from the right and 12 px from the bottom.
        setCard.Resize += (s, e) => _btnSaveMethReal.Location = new Point(setCard.Width - _btnSaveMethReal.Width - 16, setCard.Height - _btnSaveMethReal.Height - 12);
        // 多级升温：设置界面入口
        _btnStage = MakeBtn("⚙ " + Lang.T("StageParamSet"), C_PRIMARY_BG, C_PRIMARY_DK, 248, 30);
        _btnStage.Location = new Point(22, 94);
        // The stage-settings button starts visible only when heat mode index 3 is selected. Later
        // changes are handled by ApplyHeatModeUi.
        _btnStage.Visible = _cmbHeat.SelectedIndex == 3;
        _btnStage.Click += (s, e) => OpenStageParams();
        setCard.Controls.Add(_btnStage);
        // This handler is attached after the edit handler above, so it runs after MarkUserEdit and
        // AutoApply on each heat-mode change. The direct call that follows syncs the controls to
        // the initial selection.
        _cmbHeat.SelectedIndexChanged += (s, e) => ApplyHeatModeUi();
        ApplyHeatModeUi();

        // ---- 信息块（四项：加热方式 / 停止方式 / 测量编号 / 阶段）----
        infoCard = NewCard();
        infoCard.Controls.Add(new Caption(infoCard, Lang.T("TestState")));
        _lblHeatModeVal = InfoVal(22, 38); _lblStopModeVal = InfoVal(152, 38); _lblSampleVal = InfoVal(22, 82); _lblStageVal = InfoVal(152, 82);
        infoCard.Controls.AddRange(new Control[] { _lblHeatModeVal, _lblStopModeVal, _lblSampleVal, _lblStageVal });
        _lblStageInfo = new Label { Text = "", Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_PRIMARY_DK, AutoSize = false, Size = new Size(256, 18), Location = new Point(22, 112), BackColor = Color.Transparent, Visible = false };
        _lblStageInfo2 = new Label { Text = "", Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED, AutoSize = false, Size = new Size(256, 18), Location = new Point(22, 132), BackColor = Color.Transparent, Visible = false };
        infoCard.Controls.AddRange(new Control[] { _lblStageInfo, _lblStageInfo2 });
        // Both stage info lines stretch with the card (width minus 44), with a lower bound so they
        // don't collapse on a narrow card.
        infoCard.Resize += (s, e) => { int tw = Math.Max(METHOD_HOLD_SEC, infoCard.Width - 44); if (_lblStageInfo != null) _lblStageInfo.Size = new Size(tw, 18); if (_lblStageInfo2 != null) _lblStageInfo2.Size = new Size(tw, 18); };
        // "保存数据"按钮：保存当前采样数据
        _btnSaveData = MakeBtn("💾 " + Lang.T("SaveData"), C_PRIMARY_BG, C_PRIMARY_DK, 140, 32);  // 保存数据
        // The save-data button starts hidden and is shown by other code once there is data to
        // save.
        _btnSaveData.Visible = false;
        _btnSaveData.Click += (s, e) => {
            // With no live points there is nothing to export, so the button hides itself and
            // returns without logging.
            if (_live.Count == 0)
            {
                HideSaveData();
                return;
            }
            // The log entry records how many live points are being saved before ExportLive writes
            // them.
            Logger.Log("操作", Actor, "保存数据（测定结束）", _live.Count.ToString() + " 点");
            ExportLive();
        };
        infoCard.Controls.Add(_btnSaveData);
        infoCard.Resize += (s, e) => LayoutSaveData();

        _pageReal.Controls.AddRange(new Control[] { heroWC, cardTemp, cardWeight, cardStart, cardEnd, cardRun, cardTarget, cardChart, ctrlCard, setCard, infoCard, topBar });
        _pageReal.Resize += (s, e) => LayoutRealtime();
        // The initial layout call places all cards before the page's first Resize fires.
        LayoutRealtime();
    }

    // 全屏切换
    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // The current window rectangle is saved before any change so leaving fullscreen can
            // restore it exactly.
            _restoreBounds = new Rectangle(Left, Top, Width, Height);
            // The border is removed before maximizing, so the maximized window covers the screen
            // with no frame or title bar.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            _fullscreen = true;
            Logger.Log("操作", Actor, "进入全屏", null);
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // The window returns to Normal before Bounds is set, so the saved rectangle applies to
            // the normal window rather than a maximized one.
            WindowState = FormWindowState.Normal;
            Bounds = _restoreBounds;
            _fullscreen = false;
            Logger.Log("操作", Actor, "退出全屏", null);
        }
        // The button text always shows the action the next click will take.
        _btnFull.Text = "⛶ " + (_fullscreen ? Lang.T("ExitFull") : Lang.T("Fullscreen"));
    }

    /// <summary>
    /// This resolves on each access to methods.json in a MoistureLinkNeo folder under the user's
    /// roaming application data directory.
    /// </summary>
    private string MethodsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo", "methods.json");
}
