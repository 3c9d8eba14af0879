/*
 * Handles the main window's test methods, settings page and licence and about labels. Saving
 * prompts for a name, builds a method from the current controls and puts it at the head of the
 * method list. Applying a method writes its values back into the controls while `_suppressApply`
 * is set, marks it as current, shows it on the status cards, and calls `SendSettings` only when
 * connected. Any later operator edit clears the current-method mark and ends the hold window that
 * applying started, unless the change comes from code or from `_applyingRemote`. The settings-page
 * cards save the configuration straight from their event handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;

namespace MoistureLinkNeo;

public partial class MainForm : Form
{
    /// <summary>软件标题。</summary>
    public static string AppTitle => "SELRELIN_MoistureLink · 维科美拓水分测定仪操作终端";

    // 更新地址：配置里有则用配置（去掉末尾斜杠），否则用默认地址
    string UpdateBase => !string.IsNullOrWhiteSpace(_cfgUpdate) ? _cfgUpdate!.TrimEnd('/') : DefaultUpdateUrl;

    // 弹出小对话框输入文本（"保存方法"等场景）
    string? PromptInput(string def, string? title = null)
    {
        // `using` disposes the dialog when the method returns, but the return expression reads
        // `txt.Text` before that, so the typed value is still available.
        using var dlg = new Form
        {
            Text = title ?? Lang.T("MethSaveCurShort"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(380, 150),
            MaximizeBox = false,
            MinimizeBox = false,
            Font = new Font(Lang.UIFont, 9.5f),
            BackColor = Color.White
        };
        var lbl = new Label { Text = Lang.T("MethName"), Location = new Point(20, 18), AutoSize = true, ForeColor = C_MUTED };
        // The default text is pre-filled, and `MaxLength` caps a method name at 30 characters.
        var txt = new TextBox { Location = new Point(20, 44), Size = new Size(340, 30), Text = def, MaxLength = 30, Font = new Font(Lang.UIFont, 10f), BorderStyle = BorderStyle.FixedSingle };
        var ok = new Button { Text = Lang.T("DialogOK"), Size = new Size(96, 34), Location = new Point(168, 98), BackColor = C_PRIMARY, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        ok.FlatAppearance.BorderSize = 0;
        ok.FlatAppearance.MouseOverBackColor = C_PRIMARY_DK;
        var cancel = new Button { Text = Lang.T("DialogCancel"), Size = new Size(96, 34), Location = new Point(274, 98), BackColor = Color.White, ForeColor = C_TEXT, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(213, 221, 216);
        cancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 243, 241);
        // Setting `DialogResult` on a modal form ends `ShowDialog` with that value, so the button
        // handlers decide the result.
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
        // Enter and Esc map to the two buttons. Closing from the title bar also yields a non-OK
        // result, so the prompt returns null.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // Focus and select-all run after the form is shown, so typing replaces the suggested
        // default instead of appending to it.
        dlg.Shown += (_, _) => { txt.Focus(); txt.SelectAll(); };
        // Text is trimmed only on OK. Input of only spaces therefore comes back as an empty
        // string, which callers treat the same as cancel.
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    /// <summary>
    /// Saves the current control settings as a new named method.
    /// </summary>
    void SaveRealtimeAsMethod()
    {
        // 名称必须由用户指定而不是固定"自定义控温方法"——否则连续保存会覆盖
        var name = PromptInput(Lang.T("MethNewDefault") + " " + DateTime.Now.ToString("HH:mm"));
        // A null name (cancelled) or an empty one (blank after trimming) abandons the save without
        // touching the list.
        if (string.IsNullOrEmpty(name)) return;
        var m = MethodFromControls(name);
        // Inserting at index 0 puts the newest method first. Names are not checked for duplicates
        // here, so saving the same name twice keeps both entries.
        _methods.Insert(0, m);
        // The list is persisted before the visible list is rebuilt, so the display matches what
        // was written.
        SaveMethods(); RefreshMethodList();
        Logger.Log("操作", Actor, Lang.T("MethSaved"), name + "：" + MethodSummary(m));
    }

    // 按方法加载到控件；已连接时立即下发到仪器
    void ApplyMethod(TestMethod m)
    {
        GuardEnter();
        // While this flag is set, change events raised by the assignments below reach
        // `MarkUserEdit` and return early, so loading a method does not clear its own
        // current-method mark. The `finally` block resets the flag even if an assignment throws.
        _suppressApply = true;
        try
        {
            // Stored indexes are clamped to the combo ranges: heat 0–3, stop 0–2, rate 0–8. A
            // saved `Heat` of 5 becomes index 3 instead of throwing from `SelectedIndex`.
            _cmbHeat.SelectedIndex = Math.Max(0, Math.Min(3, m.Heat));
            _cmbStop.SelectedIndex = Math.Max(0, Math.Min(2, m.Stop));
            // The target is stored in tenths of a degree, so 1055 becomes 105.5. It is then
            // clamped into the `NumericUpDown` range, because assigning outside
            // `Minimum`/`Maximum` throws.
            _numTarget.Value = Math.Min(_numTarget.Maximum, Math.Max(_numTarget.Minimum, (decimal)m.TargetX10 / 10m));
            _numTimer.Value = Math.Min(_numTimer.Maximum, Math.Max(_numTimer.Minimum, m.TimerMin));
            _cmbRate.SelectedIndex = Math.Max(0, Math.Min(8, m.RateIdx));
            // The rate is also recorded as pending, with the same clamped index as the combo.
            _ratePending = true;
            _ratePendingIdx = Math.Max(0, Math.Min(8, m.RateIdx));
            UpdateTimerLabel();
            ApplyHeatModeUi();                                // 方法载入后按模式灰化/恢复输入
        }
        finally { _suppressApply = false; }
        // These timestamps are set after the suppression block ends, so they mark the moment
        // loading finished.
        _lastUserPick = DateTime.Now;
        _lastApply = DateTime.Now;
        // `MarkUserEdit` resets this hold to `DateTime.MinValue`, ending the 120-second window
        // early when the operator changes anything.
        _methodHoldUntil = DateTime.Now.AddSeconds(120);      // 刚按方法加载：仪器未来得及回执，不判漂移
        SetCurrentMethod(m.Name);                             // 突出展示"当前控温方法"
        SyncMethodStatusUi(m);                                // 状态卡片 / 阶页 立刻回显方法参数
        Logger.Log("操作", Actor, Lang.T("MethApplied"), m.Name + "：" + MethodSummary(m));
        int[][]? stages = null;
        // Stage data is passed on only in heat mode 3 with exactly 10 stages. Any other method
        // calls `SendSettings` with null.
        if (m.Heat == 3 && m.Stages != null && m.Stages.Length == 10)
        {
            StageSetCache(m.Stages);                             // 立刻更新阶页显示，不必等仪器回读
            stages = m.Stages;
        }
        // When not connected, only the controls and status display change; nothing is sent.
        if (_connected) SendSettings(stages);
        SwitchTab(0);                                         // 回到首页
        // Null-conditional calls let this run before the cards or the title label have been built.
        setCard?.Refresh(); infoCard?.Refresh(); _lblCurMethod?.Parent?.Refresh();
    }

    // 操作员改动参数会打破"当前方法"↔实际参数的对应关系，高亮字及时清除
    void MarkUserEdit()
    {
        GuardActive();
        // 程序内部赋值或仪器回读时不算操作员改动
        if (_suppressApply || _applyingRemote) return;
        // `MinValue` puts the hold time in the past, so the hold window set by `ApplyMethod` ends
        // at once.
        _methodHoldUntil = DateTime.MinValue;
        // The label is refreshed only when a method was marked, which avoids rewriting it on every
        // keystroke.
        if (!string.IsNullOrEmpty(_appliedMethodName)) SetCurrentMethod("");
    }

    // 设定"当前控温方法"并刷新标题栏状态行上的显示
    void SetCurrentMethod(string? name)
    {
        // Null is normalised to an empty string, and empty is the single "no method" state that
        // `RefreshCurMethodLabel` tests for.
        _appliedMethodName = name ?? "";
        RefreshCurMethodLabel();
    }

    void RefreshCurMethodLabel()
    {
        // Nothing to update until the title bar label exists.
        if (_lblCurMethod == null) return;
        bool none = string.IsNullOrEmpty(_appliedMethodName);
        // With no method, the label shows the custom-settings text in the muted colour; otherwise
        // it shows the formatted method name in the dark primary colour.
        _lblCurMethod.Text = none
            ? "● " + Lang.T("CurMethodCustom")
            : "● " + Lang.F("CurMethodFmt", new object[] { _appliedMethodName! });
        _lblCurMethod.ForeColor = none ? C_MUTED : C_PRIMARY_DK;
        _lblCurMethod.Visible = true;
        // The tooltip is created once and reused. It carries the full method name, and an empty
        // string clears it when no method is set.
        _tipCurMethod ??= new ToolTip();
        _tipCurMethod.SetToolTip(_lblCurMethod, none ? "" : _appliedMethodName!);
        // 标题文字改变后宽度也会变，需把"当前方法"标签贴在新标题右侧（防止错位撞进标题文字）
        if (_lblPageTitle != null)
            _lblCurMethod.Left = _lblPageTitle.Left + _lblPageTitle.Width + 18;
    }

    /// <summary>
    /// Shows a method's modes, stage and target on the status cards, using the same clamping as
    /// `ApplyMethod`, so the display never depends on the instrument replying.
    /// </summary>
    void SyncMethodStatusUi(TestMethod m)
    {
        int h = Math.Max(0, Math.Min(3, m.Heat));
        int s = Math.Max(0, Math.Min(2, m.Stop));
        var heats = Lang.HeatModes; var stops = Lang.StopModes;
        // If the language's mode table is shorter than the index, the raw number is shown instead
        // of indexing past the end.
        if (_lblHeatModeVal != null) _lblHeatModeVal.Text = Lang.T("HeatMode") + "：" + (h < heats.Length ? heats[h] : h.ToString());
        if (_lblStopModeVal != null) _lblStopModeVal.Text = Lang.T("StopMode") + "：" + (s < stops.Length ? stops[s] : s.ToString());
        if (_lblStageVal != null) _lblStageVal.Text = Lang.T("Stage") + "：" + (h == 3 ? "1/" + HistPageSize : "-");

        // 目标温度卡片：分段控温时显示第 1 阶温度，否则显示方法目标温度
        if (cardTargetVal != null)
        {
            // Segmented display needs heat mode 3, ten stages, and a first stage with at least two
            // values. Element [1] is read as tenths of a degree, so 1200 shows as "120.0 ℃".
            bool seg = h == 3 && m.Stages != null && m.Stages.Length == 10 && m.Stages[0] != null && m.Stages[0].Length >= 2;
            SetCard(cardTargetVal, seg ? (m.Stages![0][1] / 10.0).ToString("0.0") + " ℃"
                                       : (m.TargetX10 / 10.0).ToString("0.0") + " ℃");
            if (cardTargetSub != null)
            {
                var st = Lang.T("StageTag") + " 1/" + HistPageSize;
                if (cardTargetSub.Text != st) cardTargetSub.Text = st;      // 已等于就不写，避免高频闪
                // The stage subtitle appears only in segmented mode and stays hidden otherwise.
                cardTargetSub.Visible = seg;
            }
        }
    }

    /// <summary>
    /// Creates the eight settings cards, wires their handlers, adds them to `_pageSet` and lays
    /// them out again whenever the page resizes.
    /// </summary>
    void BuildSettingsPage()
    {
        userCard = NewCard();
        userCard.Controls.Add(new Caption(userCard, Lang.T("CurrentUser")));
        _txtUser = new TextBox { Font = new Font(Lang.UIFont, 10), Size = new Size(220, 30), Location = new Point(22, 42), Text = _userName, MaxLength = 20 };
        // 改名即时保存并刷新显示
        _txtUser.TextChanged += (_, _) =>
        {
            // A blank box falls back to "Admin". The rename is logged only when the name actually
            // changes, but the config is saved on every text change.
            var nn = string.IsNullOrWhiteSpace(_txtUser.Text) ? "Admin" : _txtUser.Text.Trim();
            if (nn != _userName) { Logger.Log("操作", Actor, "修改操作员名称", _userName + " → " + nn); _userName = nn; }
            UpdateUserLabel(); SaveConfig();
        };
        userCard.Controls.Add(_txtUser);

        licCard = NewCard();
        licCard.Controls.Add(new Caption(licCard, Lang.T("LicCardTitle")));
        _lblLicStat = new Label { Text = "-", Font = new Font(Lang.UIFont, 11, FontStyle.Bold), ForeColor = C_PRIMARY, AutoSize = true, Location = new Point(22, 40), BackColor = Color.Transparent };
        _lblLicMcCap = new Label { Text = Lang.T("LicMachineShort") + "：", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(300, 44), BackColor = Color.Transparent };
        _lblLicMc = new Label { Text = "-", Font = new Font("Consolas", 12, FontStyle.Bold), ForeColor = C_TEXT, AutoSize = true, Location = new Point(376, 40), BackColor = Color.Transparent };
        _btnLic = MakeBtn(Lang.T("LicBtnOpen"), C_PRIMARY_BG, C_PRIMARY_DK, 230, 34);
        _btnLic.Location = new Point(22, 78);
        // The activation dialog is modal. After it closes, the licence labels and the title-bar
        // suffix are refreshed to show any new status.
        _btnLic.Click += (_, _) => { using var f = new ActivationForm(); f.ShowDialog(this); UpdateLicLabels(); ApplyTitleBadge(); };
        licCard.Controls.AddRange(new Control[] { _lblLicStat, _lblLicMcCap, _lblLicMc, _btnLic });

        langCard = NewCard();
        langCard.Controls.Add(new Caption(langCard, Lang.T("Language")));
        _cmbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font(Lang.UIFont, 10), Size = new Size(220, 30), Location = new Point(22, 44) };
        // The selection is set before the handler is attached, so filling the combo does not log
        // or re-apply the current language.
        _cmbLang.Items.AddRange(Lang.Names); _cmbLang.SelectedIndex = Lang.LangIndex;
        _cmbLang.SelectedIndexChanged += (_, _) =>
        {
            int i = _cmbLang.SelectedIndex;
            // A negative index or the already active language is ignored. Only a real change is
            // logged, saved and applied to the UI.
            if (i >= 0 && i != Lang.LangIndex) { Logger.Log("操作", Actor, "切换语言", Lang.Names[i]); Lang.LangIndex = i; SaveConfig(); ApplyLang(); }
        };
        langCard.Controls.Add(_cmbLang);

        dispCard = NewCard();
        dispCard.Controls.Add(new Caption(dispCard, Lang.T("Display")));
        _btnFull2 = MakeBtn("⛶ " + Lang.T("Fullscreen"), C_PRIMARY_BG, C_PRIMARY_DK, 160, 38);
        _btnFull2.Location = new Point(22, 44);
        _btnFull2.Click += (_, _) => ToggleFullscreen();
        _chkStartFull = new CheckBox { Text = Lang.T("StartFull"), Font = new Font(Lang.UIFont, 9.5f), ForeColor = C_TEXT, AutoSize = true, Location = new Point(22, 96), BackColor = Color.Transparent };
        // The handler is attached before `Checked` is assigned. When `_startFull` is true, that
        // assignment fires the handler, which writes the same value back and saves the config.
        _chkStartFull.CheckedChanged += (_, _) => { _startFull = _chkStartFull.Checked; SaveConfig(); };
        _chkStartFull.Checked = _startFull;
        dispCard.Controls.Add(_btnFull2); dispCard.Controls.Add(_chkStartFull);

        // 模拟演示（还没连接仪器就能看界面）
        demoCard = NewCard();
        demoCard.Controls.Add(new Caption(demoCard, Lang.T("DemoMode")));
        // `Checked` is set in the initializer before the handler is attached, so the initial value
        // raises no demo toggle.
        _chkDemo = new CheckBox { Text = Lang.T("DemoHint"), Font = new Font(Lang.UIFont, 9.5f), ForeColor = C_TEXT, AutoSize = true, Location = new Point(22, 44), BackColor = Color.Transparent, Checked = _demo };
        _chkDemo.CheckedChanged += DemoCheckChanged;
        _lblDemoHint = new Label { Text = Lang.T("DemoDesc"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(22, 74), BackColor = Color.Transparent };
        demoCard.Controls.Add(_chkDemo);
        demoCard.Controls.Add(_lblDemoHint);

        aboutCard = NewCard();
        aboutCard.Controls.Add(new Caption(aboutCard, Lang.T("About")));
        _lblAbout1 = InfoVal(22, 40); _lblAbout2 = InfoVal(22, 68); _lblAbout3 = InfoVal(22, 96);
        _lblAbout4 = InfoVal(370, 40); _lblAbout5 = InfoVal(370, 68);
        _btnLog = MakeBtn("📁 " + Lang.T("OpenLogFolder"), Color.White, C_TEXT, 170, 30);
        _btnLog.Location = new Point(370, 94);
        // `UseShellExecute` makes the shell open the log directory path with its default handler.
        _btnLog.Click += (_, _) => { Logger.Log("操作", Actor, "打开日志文件夹", null!); Process.Start(new ProcessStartInfo(Logger.LogDir) { UseShellExecute = true }); };
        _btnUpLog = MakeBtn("⬆ " + Lang.T("UploadLog"), C_PRIMARY_BG, C_PRIMARY_DK, 140, 30);
        _btnUpLog.Location = new Point(550, 94);
        _btnUpLog.Click += (_, _) => UploadLog();
        aboutCard.Controls.Add(_btnLog); aboutCard.Controls.Add(_btnUpLog);
        aboutCard.Controls.AddRange(new Control[] { _lblAbout1, _lblAbout2, _lblAbout3, _lblAbout4, _lblAbout5 });
        UpdateAboutLabels();

        updCard = NewCard();
        updCard.Controls.Add(new Caption(updCard, Lang.T("UpdTitle")));
        _btnUpd = MakeBtn(Lang.T("CheckUpdate"), C_PRIMARY_BG, C_PRIMARY_DK, 150, 34);
        _btnUpd.Location = new Point(22, 38);
        _btnUpd.Click += (_, _) => CheckUpdate(false);
        _lblUpd = new Label { Text = Lang.T("CurrentVer") + AppVersion, Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(190, 46), BackColor = Color.Transparent };
        updCard.Controls.Add(_btnUpd); updCard.Controls.Add(_lblUpd);

        // 设备：列表在左、操作在右
        devCard = NewCard();
        devCard.Controls.Add(new Caption(devCard, Lang.T("DevCardTitle")));
        _lstDev = new ListBox { Font = new Font(Lang.UIFont, 10), Size = new Size(320, 98), Location = new Point(22, 40), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        _lstDev.SelectedIndexChanged += (_, _) =>
        {
            int i = _lstDev.SelectedIndex;
            // The bounds check guards against the list and `_devices` getting out of step. The
            // alias is only copied into the text box.
            if (i >= 0 && i < _devices.Count && _txtDevAlias != null) _txtDevAlias.Text = _devices[i].Alias;   // 只填框、不动当前控制目标
        };
        var lblAl = new Label { Text = Lang.T("DevAlias"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent, Location = new Point(360, 40) };
        _txtDevAlias = new TextBox { Font = new Font(Lang.UIFont, 9.5f), Size = new Size(150, 28), Location = new Point(360, 62), MaxLength = 24 };
        _btnDevSwitch = MakeBtn("▶ " + Lang.T("DevSwitch"), C_PRIMARY_BG, C_PRIMARY_DK, 106, 30);
        _btnDevSwitch.Location = new Point(520, 40);
        // A selected device that is already connected is switched to; an unconnected one is
        // connected. With no selection, a message box is shown and nothing else happens.
        _btnDevSwitch.Click += (_, _) => { var d = SelectedDevice(); if (d == null) { MessageBox.Show(this, Lang.T("DevNoSel"), AppCode); return; } if (d.Connected) SwitchDevice(d); else ConnectDevice(d); };
        _btnDevRename = MakeBtn(Lang.T("DevRename"), Color.White, C_TEXT, 106, 30);
        _btnDevRename.Location = new Point(520, 74);
        _btnDevRename.Click += (_, _) =>
        {
            var d = SelectedDevice(); if (d == null) { MessageBox.Show(this, Lang.T("DevNoSel"), AppCode); return; }
            // An empty alias is accepted as is. The list is redrawn before the config is saved.
            d.Alias = (_txtDevAlias.Text ?? "").Trim(); RefreshDeviceList(); SaveConfig();
        };
        _btnDevDrop = MakeBtn(Lang.T("DevDrop"), Color.White, C_TEXT, 92, 30);
        _btnDevDrop.Location = new Point(360, 100);
        _btnDevDrop.Click += (_, _) => { var d = SelectedDevice(); if (d != null) Disconnect(d); };
        _btnDevRemove = MakeBtn(Lang.T("DevRemove"), Color.White, C_WARN, 92, 30);
        _btnDevRemove.Location = new Point(464, 100);
        _btnDevRemove.Click += (_, _) => { var d = SelectedDevice(); if (d != null) RemoveDevice(d); };
        _btnDevAdd = MakeBtn("➕ " + Lang.T("DevConnectAdd"), C_PRIMARY, Color.White, 124, 30);
        _btnDevAdd.Location = new Point(22, 146);
        _btnDevAdd.Click += (_, _) => ToggleConnect();
        _lblDevHint = new Label { Text = "", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent, Location = new Point(158, 152) };
        devCard.Controls.AddRange(new Control[] { _lstDev, lblAl, _txtDevAlias, _btnDevSwitch, _btnDevRename, _btnDevDrop, _btnDevRemove, _btnDevAdd, _lblDevHint });

        _pageSet.Controls.AddRange(new Control[] { userCard, licCard, langCard, dispCard, demoCard, updCard, aboutCard, devCard });
        // Card positions are not fixed here; `LayoutSettings` recomputes them on each resize of
        // the page.
        _pageSet.Resize += (_, _) => LayoutSettings();
        // The licence card is filled once, after all its labels exist.
        UpdateLicLabels();
    }

    /// <summary>标题栏后缀：试用期显示剩余天数，其它情况不显示。</summary>
    void ApplyTitleBadge()
    {
        // The title is rebuilt from the language text each time, so switching language or licence
        // state never stacks suffixes. In trial, days left are clamped at 0, so a negative count
        // shows as 0.
        string t = Lang.T("AppTitle");
        var info = License.Info;
        if (info.Status == LicStatus.Trial)
            t += " · " + Lang.F("TrialTitleFmt", new object[] { Math.Max(0, info.TrialDaysLeft) });
        Text = t;
    }

    void UpdateLicLabels()
    {
        // Returns early until the settings page has built the licence labels.
        if (_lblLicStat == null) return;
        var info = License.Info;
        _lblLicMc.Text = License.MachineCode;
        switch (info.Status)
        {
            case LicStatus.Licensed:
                _lblLicStat.Text = Lang.T("LicStatLicensed");
                _lblLicStat.ForeColor = C_PRIMARY;
                break;
            default:
                // For a trial, the text shows the days left clamped at 0. The warning colour is
                // used when the absolute value is 10 or less, so 7 days warns while 30 shows
                // normal text.
                int d = info.TrialDaysLeft;
                if (info.Status == LicStatus.Trial)
                {
                    _lblLicStat.Text = Lang.F("LicTrialShortFmt", new object[] { Math.Max(0, d) });
                    _lblLicStat.ForeColor = Math.Abs(d) <= 10 ? C_WARN : C_TEXT;
                }
                else
                {
                    // Any status other than licensed or trial is shown as expired in the danger
                    // colour.
                    _lblLicStat.Text = Lang.T("LicExpiredShort");
                    _lblLicStat.ForeColor = C_DANGER;
                }
                break;
        }
        // Static captions are re-read from the language table, so calling this after a language
        // switch updates them too.
        if (_btnLic != null) _btnLic.Text = Lang.T("LicBtnOpen");
        if (_lblLicMcCap != null) _lblLicMcCap.Text = Lang.T("LicMachineShort") + "：";
    }

    /// <summary>
    /// Fills the about-card lines. The sensor line appears only once `_sensorRange` is
    /// non-negative. The range is in tenths, so 1200 prints as "120.0", and the resolution text is
    /// looked up only for indexes 0–7; other values show "--".
    /// </summary>
    void UpdateAboutLabels()
    {
        _lblAbout1.Text = Lang.T("Product") + "：SELRELIN_MoistureLink · VM-E 卤素水分测定仪操作终端";
        _lblAbout2.Text = "Version：v" + AppVersion;
        _lblAbout3.Text = Lang.T("Protocol") + "：Z093B · 2411 · 19200bps 8N1";
        _lblAbout4.Text = Lang.T("Vendor") + "：ixnetix Welvito";
        // 传感器规格行：已读到量程才显示
        _lblAbout5.Text = _sensorRange >= 0
            ? Lang.F("SensorInfoFmt", new object[] { (_sensorRange / 10.0).ToString("0.0"), _sensorResol >= 0 && _sensorResol < 8 ? ResolTexts[_sensorResol] : "--" })
            : "";
    }
}
