/*
 * Zips the last seven days of log files and mails them over SMTP, polls a manifest for newer
 * versions, positions cards and labels on the realtime and settings pages, builds the history
 * grid, and reads and writes a key=value config file. UploadLog and CheckUpdate are async void
 * handlers guarded by the busy flags _logUpBusy and _updBusy, which their finally blocks reset.
 * Layout runs in a set order. OnShown calls LayoutRealtime, then AdjustHeroBaseline records the
 * screen DPI and row-one baseline that AscPx, DescPx and HeroCenterY depend on. Both end in
 * LayoutRow1Text, which aligns the row-one values. LoadConfig fills fields that OnShown and other
 * code read, and SaveConfig rewrites the file from current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace MoistureLinkNeo;

public partial class MainForm : Form
{
    // ---------- 上传日志 ----------
    async void UploadLog()
    {
        // The flag is tested and set before the first await, so a second click while SendMailAsync
        // is pending returns at once instead of starting a parallel upload.
        if (_logUpBusy) return;
        if (MessageBox.Show(this, Lang.T("UploadConfirm"), AppCode,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // The button is disabled and relabelled before any file work, and the finally block is the
        // only place that restores it.
        _logUpBusy = true; _btnUpLog.Enabled = false; _btnUpLog.Text = "⬆ " + Lang.T("Uploading");
        string? zip = null;
        try
        {
            // Only *.log files written within the last seven days, counted back from this moment,
            // are kept, newest first; a file last written seven days and one hour ago is dropped.
            var files = Directory.GetFiles(Logger.LogDir, "*.log")
                .Where(f => File.GetLastWriteTime(f) >= DateTime.Now.AddDays(-7))
                .OrderByDescending(File.GetLastWriteTime).ToArray();
            // Throwing routes the empty case through the same catch as real failures, so the user
            // sees it via UploadFailFmt and the finally block still resets the button.
            if (files.Length == 0) throw new Exception(Lang.T("UploadNoLog"));
            // The temp file name carries the machine name and a timestamp to the second;
            // FileMode.Create overwrites a file of the same name.
            zip = Path.Combine(Path.GetTempPath(), "MLN_log_" + (Environment.MachineName ?? "PC") + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            // Both using blocks end before the attachment is built, because ZipArchive writes its
            // central directory on dispose; attaching earlier would read an incomplete archive.
            using (var fs = new FileStream(zip, FileMode.Create))
            using (var za = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                foreach (var f in files)
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(za, f, Path.GetFileName(f));

            // Logged after zipping, so this entry is not inside the archive being sent.
            Logger.Log("系统", Actor, "上传日志", files.Length + " 个日志文件 → " + MailTo);
            // Sender is SmtpUser and recipient MailTo, which LoadConfig sets from the smtp_user
            // and mail_to keys when the config file has them.
            using (var msg = new System.Net.Mail.MailMessage(SmtpUser, MailTo))
            {
                msg.Subject = "SELRELIN_MoistureLink 日志上传 v" + AppVersion + " - " + Environment.MachineName
                    + (string.IsNullOrEmpty(_userName) ? "" : " / " + _userName);
                msg.Body = "上位机日志自动上传\r\n\r\n版本: " + AppVersion + "\r\n电脑: " + Environment.MachineName
                    + "\r\n操作员: " + (_userName ?? "-") + "\r\n时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "\r\n日志文件数: " + files.Length + "（近 7 天）\r\n\r\n—— " + AppTitle + " 自动发送";
                // UTF-8 on both subject and body keeps the Chinese text intact.
                msg.BodyEncoding = System.Text.Encoding.UTF8; msg.SubjectEncoding = System.Text.Encoding.UTF8;
                msg.Attachments.Add(new System.Net.Mail.Attachment(zip, "application/zip"));
                using (var smtp = new System.Net.Mail.SmtpClient(SmtpHost, SmtpPort))
                {
                    // SSL is required on SmtpHost:SmtpPort, with SmtpUser/SmtpPass as login.
                    smtp.EnableSsl = true;
                    smtp.Credentials = new System.Net.NetworkCredential(SmtpUser, SmtpPass);
                    // The await yields to the message loop; the WinForms synchronization context
                    // resumes the rest on the UI thread, so the message box and button updates
                    // after it are thread-correct.
                    await smtp.SendMailAsync(msg);                // 异步发送，不冻结 UI
                }
            }
            Logger.Log("系统", Actor, "上传日志成功", MailTo);
            MessageBox.Show(this, Lang.T("UploadOK"), AppCode, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure lands here: no recent logs, zip I/O, authentication or SMTP errors.
            Logger.Log("系统", Actor, "上传日志失败", ex.Message);
            MessageBox.Show(this, Lang.F("UploadFailFmt", ex.Message), AppCode, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _logUpBusy = false; _btnUpLog.Text = "⬆ " + Lang.T("UploadLog");
            _btnUpLog.Enabled = true;
            // zip stays null when the failure happened before the path was built; delete errors
            // are swallowed so cleanup cannot mask the earlier result.
            try { if (zip != null) File.Delete(zip); } catch { }
        }
    }

    // ---------- 在线更新 ----------
    private void SetUpdLabel(string text, Color c)
    {
        // The label may not exist yet when a check runs early.
        if (_lblUpd == null) return;
        // Clears the marker that only the silent-failure path in CheckUpdate sets, which means the
        // label is showing a status again rather than the plain current version.
        _updShowingVer = false;
        _lblUpd.Text = text; _lblUpd.ForeColor = c;
    }

    /// <summary>正在采集/测定中（Running 或 Paused 均视为进行中）。</summary>
    private bool IsMeasuring()
    {
        // Reads _lastStatus once so the null test and both flag reads see the same object.
        var st = _lastStatus;
        return st != null && (st.Running || st.Paused);
    }

    /// <summary>检查更新。auto=true 为静默探测（只提示，不下载）；auto=false 为手动（弹框显示结果，可打开更新窗口）。</summary>
    private async void CheckUpdate(bool auto)
    {
        // Stops the timer tick and a manual click from running two checks at once.
        if (_updBusy) return;
        _updBusy = true;
        if (_btnUpd != null) _btnUpd.Enabled = false;
        SetUpdLabel(Lang.T("UpdChecking"), C_MUTED);
        Logger.Log("系统", Actor, auto ? "自动检查更新" : "检查更新", UpdateBase);
        try
        {
            // The tick count makes every URL unique so caches cannot return an old manifest.
            string url = UpdateBase + "/manifest.json?v=" + DateTime.UtcNow.Ticks;
            string json;
            // A fresh HttpClient with a 10 s timeout per check; a timeout throws into the catch
            // below.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                json = await http.GetStringAsync(url);
            var info = UpdateInfo.Parse(json);
            // Version compares numerically by component, so 1.10.0 is newer than 1.9.0; a
            // malformed version string throws and is handled as a failed check.
            var latest = new Version(info.Version);
            var current = new Version(AppVersion);
            // Equal or older versions clear _updInfo so no stale offer remains.
            if (latest <= current)
            {
                string msg = Lang.F("UpToDateFmt", info.Version);
                _updInfo = null;
                SetUpdLabel(msg, C_MUTED);
                if (!auto) MessageBox.Show(this, msg, AppCode, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _updInfo = info;
            SetUpdLabel(Lang.F("UpdAvailFmt", info.Version), C_PRIMARY);
            Logger.Log("系统", Actor, "发现新版本", "v" + info.Version + (auto ? "（静默探测，不下载）" : ""));
            // Silent checks end after updating the label and _updInfo; only a manual check opens
            // the dialog.
            if (auto) return;       // 静默只记状态/提示，绝不自动下载
            // UpdateForm gets the manifest info, IsMeasuring as a live query of the device state,
            // and a callback that logs and exits the application so an external updater can
            // replace the files.
            using (var dlg = new UpdateForm(info, IsMeasuring, stage =>
            {
                // 启动外部更新器后关主程序让它替换；外部更新器把新版拉起
                Logger.Log("系统", Actor, "在线更新", "启动 MLN-Updater：v" + AppVersion + " → v" + info.Version);
                Application.Exit();
            }))
                dlg.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Logger.Log("系统", Actor, "更新检查失败", ex.Message);
            // On a silent failure the label falls back to the current version with no dialog, so
            // offline start-ups and timer ticks do not interrupt the user; a manual failure shows
            // the error in red and in a message box.
            if (auto) { _updShowingVer = true; if (_lblUpd != null) { _lblUpd.Text = Lang.T("CurrentVer") + AppVersion; _lblUpd.ForeColor = C_MUTED; } }
            else { SetUpdLabel(Lang.T("UpdFailed") + ex.Message, C_DANGER); MessageBox.Show(this, Lang.T("UpdFailed") + "\n" + ex.Message, AppCode, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        finally
        {
            // Runs on every path, including the early return when already up to date.
            _updBusy = false;
            if (_btnUpd != null) _btnUpd.Enabled = true;
        }
    }

    // ---------- 布局：把 "%"+"WC" 作为单元水平排布 ----------
    private void LayoutHeroUnit()
    {
        // Any missing label means the controls are not built yet.
        if (heroWC == null || heroWCUnit == null || heroWCVal == null) return;
        // Usable width is the card minus 18 px on each side, never below 80.
        int inner = Math.Max(80, heroWC.Width - 36);
        int vw = heroWCVal.PreferredWidth, uw = heroWCUnit.PreferredWidth;
        int total = vw + 3 + uw;                    // 单元块总宽
        // Example: card 300 wide gives inner 264; value 120 + gap 3 + unit 40 = 163; left = 18 +
        // (264 − 163) / 2 = 18 + 50 = 68.
        int left = 18 + Math.Max(0, (inner - total) / 2);
        float bl = _heroBaselineY;
        // Top is baseline minus each font's own ascent, so the number and the smaller unit share
        // one baseline despite different sizes.
        heroWCVal.Location = new Point(left, (int)Math.Round(bl - AscPx(heroWCVal.Font)));
        heroWCUnit.Location = new Point(left + vw + 3, (int)Math.Round(bl - AscPx(heroWCUnit.Font)));
        // Keeps the unit drawn above the value if their bounds overlap.
        heroWCUnit.BringToFront();
    }
    /// <summary>
    /// Half of F_HERO's ascent above the baseline, i.e. the middle of the ascender band.
    /// </summary>
    private float HeroCenterY => _heroBaselineY - AscPx(F_HERO) / 2f;      // 字形垂直中心（偏上）
    /// <summary>
    /// Ascent ratio from font design units, times point size, times DPI/72 for pixels; e.g. ascent
    /// 1600 of em 2048 at 24 pt and 96 DPI gives 0.78125 × 24 × 96/72 = 25 px. Correct results need
    /// _dpiY from AdjustHeroBaseline.
    /// </summary>
    private float AscPx(Font f) { var ff = f.FontFamily; return ff.GetCellAscent(f.Style) / (float)ff.GetEmHeight(f.Style) * f.Size * _dpiY / 72f; }
    private float DescPx(Font f) { var ff = f.FontFamily; return ff.GetCellDescent(f.Style) / (float)ff.GetEmHeight(f.Style) * f.Size * _dpiY / 72f; }

    /// <summary>行1：HeroWC/温度/重量三块，且**数值 + %/℃单位合成一体后在块内整体居中**。</summary>
    private void LayoutRow1Text()
    {
        // The hero block goes first because the side cards are aligned to the same HeroCenterY.
        LayoutHeroUnit();                     // 数值+%/WC 整体块水平居中（数值与单位已垂直对齐）

        // 温度/重量：数值在块内水平居中；垂直按 HeroCenterY 对齐
        CenterVal(cardTemp, cardTempVal); CenterVal(cardWeight, cardWeightVal);
        // Sub-captions are centred only horizontally; their vertical place comes from their bottom
        // anchor.
        CenterSub(cardTemp, cardTempSub);
        CenterSub(cardWeight, cardWeightSub);
        LayoutDemoBadge();
    }

    /// <summary>令数值 Label 的**字形中线 = HeroCenterY**（按 Font.Size 实测，各字号自动正确对准）。</summary>
    private void CenterVal(RoundedPanel card, Label v)
    {
        // Also used by the TextChanged handler from MidVal, so it must tolerate being called
        // before the label is placed.
        if (card == null || v == null) return;
        // Left never drops below 12, even when the text is wider than the card.
        v.Left = Math.Max(12, (card.Width - v.PreferredWidth) / 2);                        // 水平居中
        // Places the middle of the label's ascent band on HeroCenterY; e.g. HeroCenterY 100 and
        // ascent 25 give top = round(87.5) = 88.
        v.Top = (int)Math.Round(HeroCenterY - AscPx(v.Font) / 2f);
    }

    /// <summary>AutoSize 标签在卡片内水平居中。</summary>
    private static void CenterSub(RoundedPanel card, Label l)
    {
        // Only AutoSize labels qualify, since only then does Width equal the text width.
        if (card == null || l == null || !l.AutoSize) return;
        l.Left = Math.Max(12, (card.Width - l.Width) / 2);
    }
    /// <summary>演示徽章贴在状态药丸紧左，顶边 y=20。</summary>
    private void LayoutDemoBadge()
    {
        if (_lblDemoBadge == null || pillState == null || heroWC == null) return;
        // Right edge of the badge sits 8 px left of the state pill, at a fixed y of 20.
        _lblDemoBadge.Location = new Point(pillState.Left - _lblDemoBadge.Width - 8, 20);
    }

    /// <summary>结果卡底部的「保存数据」按钮，横跨卡片内宽、固定于卡片底部。</summary>
    private void LayoutSaveData()
    {
        if (_btnSaveData == null || infoCard == null) return;
        // 22 px margin on both sides (width − 44), 44 px from the bottom with height 32, leaving
        // 12 px below the button.
        _btnSaveData.SetBounds(22, infoCard.Height - 44, Math.Max(METHOD_HOLD_SEC, infoCard.Width - 44), 32);
    }

    /// <summary>测定结束 → 在结果卡底部显示「保存数据」按钮，并隐藏方法输入框/标签
    /// （那两项是「开始测定」前的配置项，测完再显示没有意义）。</summary>
    private void ShowSaveData()
    {
        if (_btnSaveData == null) return;
        // Bounds are set before the button turns visible, so it never shows at a stale position.
        LayoutSaveData();                                            // 先定位，免得出现一帧位置错乱
        if (_lblStageInfo != null) _lblStageInfo.Visible = false;
        if (_lblStageInfo2 != null) _lblStageInfo2.Visible = false;
        // Logs only on the hidden→visible transition, so repeated calls do not fill the log.
        if (!_btnSaveData.Visible)
        {
            _btnSaveData.Visible = true;
            Logger.Log("操作", Actor, "测定结束 → 显示「保存数据」按钮", null);
        }
    }
    /// <summary>开始下一次测定时收起「保存数据」按钮（本次数据已被读出）。方法输入框/标签会在
    /// SyncControlsByMethod() 重新显示。</summary>
    private void HideSaveData()
    {
        if (_btnSaveData != null && _btnSaveData.Visible) _btnSaveData.Visible = false;
    }

    private void LayoutSettings()
    {
        // Below 300 px the previous bounds are kept; the column width is capped at 720. Cards
        // stack at fixed y offsets, so changing one height means shifting every y after it.
        int padX = 8, gw = _pageSet.ClientSize.Width - padX * 2; if (gw < 300) return;
        int col = Math.Min(720, gw);
        userCard.SetBounds(padX, 0, col, 110);
        licCard.SetBounds(padX, 116, col, 126);
        langCard.SetBounds(padX, 254, col, 114);
        dispCard.SetBounds(padX, 376, col, 140);
        demoCard.SetBounds(padX, 526, col, 102);
        updCard.SetBounds(padX, 638, col, 92);
        aboutCard.SetBounds(padX, 742, col, 140);
        devCard.SetBounds(padX, 894, col, 190);
    }

    // ---------- 配置持久化 ----------
    private string ConfigPath
    {
        get
        {
            // The getter creates the folder on each access, so both load and save can rely on it
            // existing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.txt");
        }
    }
    private void LoadConfig()
    {
        // Any exception ends the loop but keeps values already applied from earlier lines.
        try
        {
            // Without a file every field keeps its default.
            if (!File.Exists(ConfigPath)) return;
            foreach (string raw in File.ReadAllLines(ConfigPath))
            {
                // eq <= 0 skips lines with no '=' or an empty key; only the first '=' splits, so
                // "mail_to=a=b" gives value "a=b".
                int eq = raw.IndexOf('='); if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                // Later duplicate keys overwrite earlier ones and unknown keys are ignored. An
                // empty user value, or a smtp_port that is not an integer, leaves the field
                // unchanged. A key such as dev_alias_COM3 stores its value under "COM3" in
                // _cfgDevAlias.
                if (k == "lang") Lang.SetByCode(v);
                else if (k == "startfull") _startFull = v == "1";
                else if (k == "user" && v.Length > 0) _userName = v;
                else if (k == "demo") _cfgDemo = v == "1";
                else if (k == "chartvis") _cfgChartVis = v;
                else if (k == "update_url") _cfgUpdate = v;
                // 日志上传邮件配置
                else if (k == "smtp_host") SmtpHost = v;
                else if (k == "smtp_port" && int.TryParse(v, out int port)) SmtpPort = port;
                else if (k == "smtp_user") SmtpUser = v;
                else if (k == "smtp_pass") SmtpPass = v;
                else if (k == "mail_to") MailTo = v;
                // 设备：旧单设备名 dev_last/dev_alias_X 兼容；新版 dev_ports 列表
                else if (k == "dev_ports") _cfgDevPorts = v;
                else if (k == "dev_last") _cfgDevLast = v;
                else if (k.StartsWith("dev_alias_")) _cfgDevAlias[k.Substring("dev_alias_".Length)] = v;
            }
        }
        catch { }
    }
    private void SaveConfig()
    {
        try
        {
            // The file is rebuilt from current state each time, in this fixed key order.
            var lines = new List<string>
            {
                "lang=" + Lang.LangCode,
                "startfull=" + (_startFull ? "1" : "0"),
                "user=" + _userName,
                "demo=" + (_demo ? "1" : "0"),
                "chartvis=" + _cfgChartVis,
                "update_url=" + _cfgUpdate
            };
            // Ports are comma-joined, an alias line is added per device with a non-empty alias,
            // and dev_last only when a device is active.
            lines.Add("dev_ports=" + string.Join(",", _devices.ConvertAll(d => d.PortName)));
            foreach (var d in _devices)
                if (!string.IsNullOrEmpty(d.Alias)) lines.Add("dev_alias_" + d.PortName + "=" + d.Alias);
            if (_active != null) lines.Add("dev_last=" + _active.PortName);
            // WriteAllLines replaces the whole file; errors are swallowed.
            File.WriteAllLines(ConfigPath, lines);
        }
        catch { }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Licence checking comes first; on refusal the form closes before any layout, timer or
        // update check starts.
        if (!ActivationForm.EnsureUsable(this, m => Logger.Log("系统", Actor, m, null)))
        {
            Logger.Log("系统", Actor, "授权未通过，程序退出", null);
            MessageBox.Show(this, Lang.T("LicLockedTip"), AppCode, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }
        UpdateLicLabels();
        ApplyTitleBadge();
        // The trial flag is marked before the box is shown, so the notice appears once; negative
        // remaining days display as 0.
        if (License.Info.Status == LicStatus.Trial && !License.TrialNoticeShown)
        {
            License.MarkTrialNoticeShown();
            Logger.Log("授权", Actor, "首次运行试用提示", "剩余 " + License.Info.TrialDaysLeft + " 天 机器码=" + License.MachineCode);
            MessageBox.Show(this, Lang.F("TrialNoticeBody", Math.Max(0, License.Info.TrialDaysLeft), License.MachineCode),
                AppCode, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // The realtime layout runs before the baseline is corrected; AdjustHeroBaseline then lays
        // row one out again with the real DPI.
        LayoutRealtime();
        AdjustHeroBaseline();       // 以实际 DPI 校正行1 基线
        if (_startFull) ToggleFullscreen();
        // 6 × 60 × 60 × 1000 = 21,600,000 ms, well within int range; this WinForms timer ticks on
        // the UI thread.
        _updTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };   // 每 6 小时
        _updTimer.Tick += (s, ev) => CheckUpdate(true);   // 周期探测同样不自动下载
        _updTimer.Start();
        CheckUpdate(true);          // 启动静默检测一次，绝不自动下载/升级
    }

    /// <summary>按实际屏幕 DPI 计算行1 基线 bl = 138 - descent - 6×DPI/96（同时记录 DPI 因子供字形测量使用）。</summary>
    private void AdjustHeroBaseline()
    {
        // Runs only once and needs a window handle, because CreateGraphics requires one.
        if (_heroAdjDone || heroWCVal == null || !IsHandleCreated) return;
        _heroAdjDone = true;
        using var g = CreateGraphics();
        _dpiY = g.DpiY;
        // Example: at 96 DPI with an F_BIG descent of 10 px, 138 − 10 − 6 = 122; at 144 DPI the
        // last term becomes 9.
        _heroBaselineY = 138f - DescPx(F_BIG) - 6f * _dpiY / 96f;
        LayoutRow1Text();
    }

    // ---------- UI 工厂 ----------
    private Label MidVal(RoundedPanel card, Font font = null, bool bottomAligned = false)
    {
        Label lbl;
        // Bottom-aligned labels re-centre on every text change via CenterVal, both across the card
        // and onto HeroCenterY; other labels stay at (22, 44).
        if (bottomAligned)
        {
            lbl = new Label
            {
                Text = "--", Font = font ?? F_SMALL, ForeColor = C_TEXT,
                AutoSize = true, Location = new Point(22, 92), Anchor = AnchorStyles.Top | AnchorStyles.Left, BackColor = Color.Transparent
            };
            // 文本变化时按卡片重新居中（宽度随文本变化）
            lbl.TextChanged += (s2, e2) =>
            {
                if (lbl.Parent is RoundedPanel rp) CenterVal(rp, lbl);
            };
        }
        else lbl = new Label { Text = "--", Font = font ?? F_SMALL, ForeColor = C_TEXT, AutoSize = true, Location = new Point(22, 44), BackColor = Color.Transparent };
        // MidVal adds its label to the card, whereas SubVal and InfoVal leave adding to the
        // caller.
        card.Controls.Add(lbl);
        return lbl;
    }
    /// <summary>
    /// 32 px above the card bottom and anchored there, so it follows the bottom edge when the card
    /// resizes.
    /// </summary>
    private Label SubVal(RoundedPanel card) => new()
    {
        Text = "", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true,
        Location = new Point(22, card.Height - 32), BackColor = Color.Transparent,
        Anchor = AnchorStyles.Left | AnchorStyles.Bottom
    };
    private Label InfoVal(int x, int y) => new()
    {
        Font = new Font(Lang.UIFont, 9f), ForeColor = C_TEXT, AutoSize = true,
        Location = new Point(x, y), Text = "-", BackColor = Color.Transparent
    };
    private RoundedPanel NewCard() => new();
    /// <summary>
    /// First throws if the card holds no Caption.
    /// </summary>
    private Caption Cap(RoundedPanel card) => card.Controls.OfType<Caption>().First();

    // ---------- 布局：实时页 ----------
    private void LayoutRealtime()
    {
        const int PAD = 8, GAP = 12, RIGHTW = 300;
        int fullW = _pageReal.ClientSize.Width - PAD * 2;
        int availH = _pageReal.ClientSize.Height - 46;
        // Too small a client area keeps the last layout instead of producing negative sizes.
        if (fullW < 600 || availH < 300) return;

        int midW = fullW - RIGHTW - GAP;
        const int ROW1_H = 168, ROW2_H = 92;
        // 168 + 92 + 2 × 12 = 284 px from the top.
        int chartTop = ROW1_H + ROW2_H + GAP * 2;
        int chartH = Math.Max(METHOD_HOLD_SEC, availH - chartTop);
        // Example: fullW 1200 gives midW 888, heroW 319 and sideW (888 − 319 − 24) / 2 = 272.
        int heroW = (int)(midW * 0.36);
        int sideW = (midW - heroW - GAP * 2) / 2;
        int top = 0;   // 本页已紧贴导航栏，客户区上方无空白
        int y2 = ROW1_H + GAP;

        // 行1：HeroWC / 温度 / 重量
        heroWC.SetBounds(PAD, top, heroW, ROW1_H);
        pillState.Location = new Point(heroW - pillState.Width - 20, 16);
        cardTemp.SetBounds(PAD + heroW + GAP, top, sideW, ROW1_H);
        cardWeight.SetBounds(PAD + heroW + GAP * 2 + sideW, top, sideW, ROW1_H);

        // 行2：统计卡 4 列，最后一列吃掉余数
        int colW = (midW - GAP * 3) / 4;
        // With midW 888, colW = (888 − 36) / 4 = 213; for midW 890, the last card gets 890 − 675 =
        // 215, absorbing the remainder.
        cardStart.SetBounds(PAD, y2, colW, ROW2_H);
        cardEnd.SetBounds(PAD + (colW + GAP), y2, colW, ROW2_H);
        cardRun.SetBounds(PAD + (colW + GAP) * 2, y2, colW, ROW2_H);
        cardTarget.SetBounds(PAD + (colW + GAP) * 3, y2, midW - (colW + GAP) * 3, ROW2_H);

        cardChart.SetBounds(PAD, chartTop, midW, chartH);

        // 右列：控制 / 设置 / 信息
        int rx = PAD + midW + GAP;
        int ctrlH = 170, setH = 252;
        // The info card fills what remains below the other two, with METHOD_HOLD_SEC as its floor.
        int infoH = Math.Max(METHOD_HOLD_SEC, availH - (ctrlH + GAP + setH + GAP));
        // Overflow can only occur when that floor raised infoH.
        if (ctrlH + GAP + setH + GAP + infoH > availH)
        {
            // 高度不足：依次压缩设置卡、控制卡、信息卡，各有下限
            int over = ctrlH + GAP + setH + GAP + infoH - availH;
            // Cuts apply in order: settings down to 196, control to 150, info to its floor,
            // settings to 150, control to 140, each taking only what is still over.
            int cut = Math.Min(over, setH - 196); setH -= cut; over -= cut;
            cut = Math.Min(over, ctrlH - 150); ctrlH -= cut; over -= cut;
            cut = Math.Min(over, infoH - METHOD_HOLD_SEC); infoH -= cut; over -= cut;
            cut = Math.Min(over, setH - 150); setH -= cut; over -= cut;
            cut = Math.Min(over, ctrlH - 140); ctrlH -= cut;
            // infoH is then recomputed from the height left, with 60 as its lower limit.
            infoH = Math.Max(60, availH - (ctrlH + GAP + setH + GAP));
        }
        ctrlCard.SetBounds(rx, top, RIGHTW, ctrlH);
        setCard.SetBounds(rx, top + ctrlH + GAP, RIGHTW, setH);
        infoCard.SetBounds(rx, top + ctrlH + GAP + setH + GAP, RIGHTW, infoH);

        // Row-one text depends on the new card widths, so it must follow the bounds above.
        LayoutRow1Text();      // 行1 数值始终水平居中（换字号时尤其重要）
    }

    // ---------- 历史记录页 ----------
    private void BuildHistoryPage()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = C_BG };
        var l = new Label { Text = Lang.T("RecordIndex"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(4, 18), BackColor = Color.Transparent };
        _lblHistIdx = l;   // 标签在 UI 线程由 ApplyLang 重设文字
        _numHistIndex = new NumericUpDown { Font = new Font(Lang.UIFont, 9.5f), Minimum = 0, Maximum = 2000, Value = 0, Size = new Size(78, 28), Location = new Point(84, 12) };
        _btnHistRead = MakeBtn(Lang.T("GetPage"), C_PRIMARY, Color.White, 100, 34);
        _btnHistRead.Location = new Point(174, 10);
        _btnHistRead.Click += (s, e) => ReadHistoryPage();
        _btnHistLatest = MakeBtn("⏱ " + Lang.T("HistLatest"), C_PRIMARY_BG, C_PRIMARY_DK, 104, 34);
        _btnHistLatest.Location = new Point(284, 10);
        _btnHistLatest.Click += (s, e) => ReadLatestHistory();
        _btnPrev = MakeBtn("◀ " + Lang.T("PrevPage"), Color.White, C_TEXT, 90, 34);
        _btnPrev.Location = new Point(398, 10);
        // Steps are clamped to 0..2000 to match the NumericUpDown range, since setting Value
        // outside it throws; e.g. 5 steps back to 0.
        _btnPrev.Click += (s, e) => { _numHistIndex.Value = Math.Max(0, _numHistIndex.Value - 10); ReadHistoryPage(); };
        _btnNext = MakeBtn(Lang.T("NextPage") + " ▶", Color.White, C_TEXT, 90, 34);
        _btnNext.Location = new Point(498, 10);
        _btnNext.Click += (s, e) => { _numHistIndex.Value = Math.Min(2000, _numHistIndex.Value + 10); ReadHistoryPage(); };
        _btnExport = MakeBtn("⬇ " + Lang.T("Export"), C_PRIMARY_BG, C_PRIMARY_DK, 116, 34);
        _btnExport.Location = new Point(606, 10);
        _btnExport.Click += (s, e) => ExportHistory();
        _lblHistCount = new Label { Text = "", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(738, 18), BackColor = Color.Transparent };
        bar.Controls.AddRange(new Control[] { l, _numHistIndex, _btnHistRead, _btnHistLatest, _btnPrev, _btnNext, _btnExport, _lblHistCount });

        var card = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = new Font(Lang.UIFont, 9f),
            GridColor = Color.FromArgb(238, 242, 239), EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(0xF4, 0xF7, 0xF5), ForeColor = C_PRIMARY_DK,
                Font = new Font(Lang.UIFont, 9f, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(0xF4, 0xF7, 0xF5), SelectionForeColor = C_PRIMARY_DK
            },
            DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(Lang.UIFont, 9f), BackColor = Color.White, ForeColor = C_TEXT, SelectionBackColor = C_PRIMARY_BG, SelectionForeColor = C_PRIMARY_DK },
            ColumnHeadersHeight = 38, RowTemplate = { Height = 34 }
        };
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;   // 纯白底 + 浅灰横线分隔行
        card.Controls.Add(_grid);
        // The bar is added last, so it is docked first and takes the top, and the Fill card gets
        // the rest.
        _pageHist.Controls.Add(card);
        _pageHist.Controls.Add(bar);
        EnsureHistColumns();
    }
    private void EnsureHistColumns()
    {
        // Columns are built once, with headers in the language active at that moment.
        if (_grid.Columns.Count > 0) return;
        _grid.Columns.Add("c1", Lang.T("No")); _grid.Columns.Add("c2", Lang.T("SampleNo"));
        _grid.Columns.Add("c3", Lang.T("WC") + " %"); _grid.Columns.Add("c4", Lang.T("SC") + " %");
        _grid.Columns.Add("c5", Lang.T("StartW") + " g"); _grid.Columns.Add("c6", Lang.T("EndW") + " g");
        _grid.Columns.Add("c7", Lang.T("RunTime") + " s"); _grid.Columns.Add("c8", Lang.T("SetTemp") + " ℃");
        _grid.Columns.Add("c9", Lang.T("HeatMode")); _grid.Columns.Add("c10", Lang.T("TestTime"));
        _grid.Columns[0].FillWeight = 60f; _grid.Columns[1].FillWeight = 78f;
        // Index 7 is c8, the set-temperature column.
        var colT = _grid.Columns[7];                                      // 设定温度列：加宽并自动换行
        colT.FillWeight = 150f;
        colT.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        colT.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
    }

    private void UpdateTimerLabel()
    {
        if (_lblTimer == null || _cmbRate == null) return;
        // Stop index 0 shows the timer and 2 shows the rate; heat index 3 hides both.
        int stopIdx = _cmbStop.SelectedIndex;
        bool isHold = _cmbHeat != null && _cmbHeat.SelectedIndex == 3;
        bool showTimer = stopIdx == 0 && !isHold;
        bool showRate = stopIdx == 2 && !isHold;
        _numTimer.Visible = _lblTimer.Visible = showTimer;
        _cmbRate.Visible = _lblRate.Visible = showRate;
        // Texts are reset on every call so a language change shows here too.
        _lblTimer.Text = Lang.T("TimerMin");
        _lblRate.Text = Lang.T("LossRate");
    }
}
