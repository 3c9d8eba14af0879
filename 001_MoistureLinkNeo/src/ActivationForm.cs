/*
 * Shows this machine's license state and machine code, and takes an activation code, as a dialog
 * that the startup sequence uses to decide whether the program may start. EnsureUsable calls
 * License.Init and returns at once for a licensed machine or a trial with more than 10 days left;
 * otherwise it shows the form modally and then rechecks License.Info.Usable. Inside the form,
 * RefreshState copies License.Info into the header and detail labels and the close button.
 * DoActivate hands the pasted text to License.Activate; on success it logs, refreshes, sends an
 * activation record and closes the form 900 ms later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MoistureLinkNeo
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// MakeBtn compares the back color it is given against C_PRIMARY and Color.White to pick
        /// font weight, border and hover color, so buttons must be built from these exact fields to
        /// get that styling.
        /// </summary>
        static readonly Color C_BG = Color.FromArgb(238, 241, 239);
        static readonly Color C_PRIMARY = Color.FromArgb(25, 127, 59);
        static readonly Color C_PRIMARY_DK = Color.FromArgb(20, 107, 49);
        static readonly Color C_TEXT = Color.FromArgb(31, 41, 55);
        static readonly Color C_MUTED = Color.FromArgb(138, 148, 143);
        static readonly Color C_DANGER = Color.FromArgb(214, 69, 65);
        static readonly Color C_WARN = Color.FromArgb(230, 162, 60);

        Label _lblStatus, _lblDetail, _lblMsg;
        TextBox _txtCode;
        Button _btnAct, _btnClose, _btnCopy, _btnReq;
        /// <summary>
        /// Set only by a successful DoActivate; the close button reads it to return OK instead of
        /// Cancel.
        /// </summary>
        bool _activated;

        public ActivationForm()
        {
            Text = Lang.T("LicTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoScaleMode = AutoScaleMode.Dpi;
#pragma warning disable CA1416
            StartPosition = FormStartPosition.CenterParent;
#pragma warning restore CA1416
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(660, 498);
            BackColor = Color.White;
            Font = new Font(Lang.UIFont, 9.5f);
            KeyPreview = true;

            // 顶部绿色标题条
            var head = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = C_PRIMARY };
            var title = new Label { Text = Lang.T("LicHead"), Font = new Font(Lang.UIFont, 15f, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = true, Location = new Point(24, 14), BackColor = Color.Transparent };
            var brandL = new Label { Text = "SELRELIN_MoistureLink · VM-E", Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(207, 233, 215), AutoSize = true, Location = new Point(26, 46), BackColor = Color.Transparent };
            // A fixed 330-wide box starting at x=310 ends at 640, 20 px inside the 660-wide client
            // area, so status text of any length stays flush with the header's right edge.
            _lblStatus = new Label { Font = new Font(Lang.UIFont, 10.5f, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
                Size = new Size(330, 26), Location = new Point(310, 26), BackColor = Color.Transparent };
            head.Controls.AddRange(new Control[] { title, brandL, _lblStatus });

            var mcT = new Label { Text = Lang.T("LicMachineCode"), Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED, AutoSize = true, Location = new Point(26, 94), BackColor = Color.Transparent };
            var mcPanel = new Panel { Location = new Point(24, 114), Size = new Size(468, 56), BackColor = C_BG };
            var mcVal = new Label { Text = License.MachineCode, Font = new Font("Consolas", 21f, FontStyle.Bold),
                ForeColor = C_TEXT, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill,
                BackColor = Color.Transparent, Name = "mcval" };
            mcPanel.Controls.Add(mcVal);
            _btnCopy = MakeBtn(Lang.T("LicCopy"), Color.White, C_TEXT, 138, 56);
            _btnCopy.Location = new Point(502, 114);
            // If copying to the clipboard or logging throws, the empty catch leaves the message
            // label unchanged.
            _btnCopy.Click += (s, e) => { try { Clipboard.SetText(License.MachineCode); Logger.Log("授权", "用户", "复制机器码", License.MachineCode); _lblMsg.ForeColor = C_PRIMARY; _lblMsg.Text = Lang.T("LicCopied"); } catch { } };
            var hint1 = new Label { Text = Lang.T("LicHint"), Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED,
                AutoSize = false, Size = new Size(614, 36), Location = new Point(26, 178), BackColor = Color.Transparent };
            _lblDetail = new Label { Text = "", Font = new Font(Lang.UIFont, 9f), ForeColor = C_TEXT, AutoSize = false, Size = new Size(614, 22), Location = new Point(26, 216), BackColor = Color.Transparent };

            var codeT = new Label { Text = Lang.T("LicCode"), Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED, AutoSize = true, Location = new Point(26, 248), BackColor = Color.Transparent };
            _txtCode = new TextBox { Location = new Point(24, 268), Size = new Size(616, 84),
                Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.FixedSingle, MaxLength = 4000 };
            // Any edit to the code box clears the previous success or error message.
            _txtCode.TextChanged += (s, e) => _lblMsg.Text = "";
            _lblMsg = new Label { Text = "", Font = new Font(Lang.UIFont, 9f), ForeColor = C_DANGER, AutoSize = false, Size = new Size(614, 40), Location = new Point(26, 360), BackColor = Color.Transparent };

            _btnAct = MakeBtn(Lang.T("LicActivate"), C_PRIMARY, Color.White, 150, 40);
            _btnAct.Location = new Point(340, 428);
            _btnAct.Click += (s, e) => DoActivate();
            _btnReq = MakeBtn("📧  " + Lang.T("ReqBtn"), C_BG, C_PRIMARY_DK, 296, 40);
            _btnReq.Location = new Point(24, 428); _btnReq.Font = new Font(Lang.UIFont, 9f);
            // The confirmation text and log entry read the static LastMail and LastCompany values,
            // only after the request dialog has returned OK.
            _btnReq.Click += (s, e) => { using (var f = new LicenseRequestForm()) if (f.ShowDialog(this) == DialogResult.OK) { _lblMsg.ForeColor = C_PRIMARY; _lblMsg.Text = Lang.F("ReqSentFmt", LicenseRequestForm.LastMail); Logger.Log("授权", "用户", "已提交邮件激活码申请", "公司=" + LicenseRequestForm.LastCompany); } };
            _btnClose = MakeBtn(Lang.T("LicContinue"), Color.White, C_TEXT, 132, 40);
            _btnClose.Location = new Point(508, 428);
            _btnClose.Click += (s, e) => { DialogResult = _activated ? DialogResult.OK : DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { head, mcT, mcPanel, _btnCopy, hint1, _lblDetail, codeT, _txtCode, _lblMsg, _btnAct, _btnReq, _btnClose });
            // With AcceptsReturn left at its default, Enter in the multiline code box presses the
            // activate button instead of inserting a new line.
            AcceptButton = _btnAct;
            // Runs once the controls exist, so the labels show the current license state as soon
            // as the form opens.
            RefreshState();
        }

        /// <summary>
        /// Only a C_PRIMARY button gets bold text and a darker green hover. Only a white button
        /// gets a 1 px border. Every other button gets the light hover color.
        /// </summary>
        Button MakeBtn(string text, Color back, Color fore, int w, int h)
        {
            var b = new Button { Text = text, Size = new Size(w, h), BackColor = back, ForeColor = fore };
            b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
            b.Font = new Font(Lang.UIFont, 9.5f, back == C_PRIMARY ? FontStyle.Bold : FontStyle.Regular);
            b.FlatAppearance.BorderSize = back == Color.White ? 1 : 0;
            b.FlatAppearance.BorderColor = Color.FromArgb(213, 221, 216);
            b.FlatAppearance.MouseOverBackColor = back == C_PRIMARY ? C_PRIMARY_DK : Color.FromArgb(240, 243, 241);
            return b;
        }

        void RefreshState()
        {
            var li = License.Info;
            switch (li.Status)
            {
                case LicStatus.Licensed:
                    _lblStatus.Text = Lang.T("LicStatLicensed");
                    // A license with an Expiry value shows it as yyyy-MM-dd. A null Expiry shows
                    // the perpetual-license text instead.
                    _lblDetail.Text = Lang.F("LicCustFmt", li.Customer) + "   ·   " + (li.Expiry.HasValue ? Lang.F("LicExpFmt", li.Expiry.Value.ToString("yyyy-MM-dd")) : Lang.T("LicPerpetual"));
                    _btnClose.Text = Lang.T("LicClose");
                    break;
                case LicStatus.Trial:
                    // A negative TrialDaysLeft is clamped, so a trial at -3 days displays 0.
                    _lblStatus.Text = Lang.F("LicStatTrialFmt", Math.Max(0, li.TrialDaysLeft));
                    _lblDetail.Text = Lang.F("LicTrialLeftFmt", Math.Max(0, li.TrialDaysLeft));
                    _btnClose.Text = Lang.T("LicContinue");
                    break;
                // Expired, Broken and any other status land here. The close button becomes a red
                // exit button, and the detail line asks for a code.
                default:
                    _lblStatus.Text = li.Status == LicStatus.Broken ? Lang.T("LicStatBroken") : Lang.T("LicStatExpired");
                    _lblDetail.Text = Lang.T("LicExpiredHint");
                    _btnClose.Text = Lang.T("LicExit");
                    _btnClose.ForeColor = C_DANGER;
                    break;
            }
            // Focus moves to the code box only when the license is not usable, so the user can
            // paste a code straight away.
            if (!li.Usable) _txtCode.Focus();
        }

        void DoActivate()
        {
            string code = _txtCode.Text;
            // Empty or whitespace-only input is rejected here and never reaches License.Activate.
            if (string.IsNullOrWhiteSpace(code))
            {
                _lblMsg.ForeColor = C_DANGER; _lblMsg.Text = Lang.T("LicNeedCode"); return;
            }
            // Disabled while the call runs so a second click cannot start another activation. The
            // failure path and the catch enable it again.
            _btnAct.Enabled = false;
            try
            {
                if (License.Activate(code, out string failCode))
                {
                    _activated = true;
                    Logger.Log("授权", "用户", "激活成功", "客户=" + License.Info.Customer + " 到期=" + (License.Info.Expiry?.ToString("yyyy-MM-dd") ?? "永久") + " 机器码=" + License.MachineCode);
                    _lblMsg.ForeColor = C_PRIMARY; _lblMsg.Text = Lang.T("LicActOk");
                    RefreshState();
                    // RefreshState does not touch this button, so it stays disabled after success.
                    _btnAct.Enabled = false;  // 激活成功即锁定，防止重复操作
                    LicenseRequestForm.SendActivationRecord(License.Info.Customer, License.Info.Expiry);
                    // EnsureUsable ignores this result and rechecks License.Info.Usable. Callers
                    // that use ShowDialog directly receive OK.
                    DialogResult = DialogResult.OK;
                    var t = new Timer { Interval = 900 };
                    // The timer stops and disposes itself in its first tick, so it fires once and
                    // the success message stays visible for 900 ms before Close.
                    t.Tick += (s2, e2) => { t.Stop(); t.Dispose(); Close(); };
                    t.Start();
                    return;
                }
                Logger.Log("授权", "用户", "激活失败", failCode + " 机器码=" + License.MachineCode);
                _lblMsg.ForeColor = C_DANGER;
                // The failure code picks the localized message key by prefix: a failCode of X
                // reads the key "LicErr_X".
                _lblMsg.Text = Lang.T("LicErr_" + failCode);
                _btnAct.Enabled = true;
            }
            catch (Exception ex) { _lblMsg.ForeColor = C_DANGER; _lblMsg.Text = ex.Message; _btnAct.Enabled = true; }
        }

        /// <summary>启动序列调用：返回 true 才允许进入系统。</summary>
        public static bool EnsureUsable(IWin32Window owner, Action<string> log = null)
        {
            // Init re-evaluates the license; the log callback is optional and receives the
            // Describe text.
            var li = License.Init();
            log?.Invoke("授权状态：" + Describe(li));
            if (li.IsLicensed) return true;
            // A trial with 11 days left passes without a dialog, while one with 10 days left opens
            // the activation form.
            if (li.Status == LicStatus.Trial && li.TrialDaysLeft > 10) return true;
            // 试用临期(≤10天)/已到期/校验失败 —— 弹出激活窗口后再判断
            using (var f = new ActivationForm()) { f.ShowDialog(owner); return License.Info.Usable; }
        }

        /// <summary>
        /// Builds the Chinese status line used in startup logs. Broken and any status not named in
        /// the switch fall to the default text, which always ends with the machine code.
        /// </summary>
        public static string Describe(LicInfo li)
        {
            switch (li.Status)
            {
                case LicStatus.Licensed: return "已授权 客户=" + li.Customer + " 到期=" + (li.Expiry?.ToString("yyyy-MM-dd") ?? "永久");
                case LicStatus.Trial:    return "试用中 剩余 " + li.TrialDaysLeft + " 天 机器码=" + li.MachineCode;
                case LicStatus.Expired:  return "试用已到期 机器码=" + li.MachineCode;
                default:                 return "授权记录异常（时钟回拨或文件被篡改） 机器码=" + li.MachineCode;
            }
        }
    }
}
