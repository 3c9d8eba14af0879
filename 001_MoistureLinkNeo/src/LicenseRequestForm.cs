/*
 * Collects an applicant's contact details next to this machine's code and either mails them as an
 * activation-code request or copies the same text to the clipboard. The constructor builds the
 * layout and calls FillFields, which loads the contact file into the static Last* fields and then
 * into the text boxes. Send and copy both pass Validate first, and SaveContact writes the boxes
 * back to the statics and the file. SendActivationRecord later reuses those statics, without a
 * form instance, to mail a record after activation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MoistureLinkNeo;

/// <summary>
/// 激活码申请信息填写 + 一键 SMTP 发送。
/// 申请人信息保存在 %AppData%\MoistureLinkNeo\lic_contact.txt，下次打开自动填入。
/// </summary>
public class LicenseRequestForm : Form
{
    /// <summary>
    /// Shared palette: MakeBtn checks for C_PRIMARY to choose bold text and hover colour, and Tip
    /// switches between C_DANGER and C_PRIMARY.
    /// </summary>
    private static readonly Color C_BG = Color.FromArgb(238, 241, 239);
    private static readonly Color C_PRIMARY = Color.FromArgb(25, 127, 59);
    private static readonly Color C_PRIMARY_DK = Color.FromArgb(20, 107, 49);
    private static readonly Color C_TEXT = Color.FromArgb(31, 41, 55);
    private static readonly Color C_MUTED = Color.FromArgb(138, 148, 143);
    private static readonly Color C_DANGER = Color.FromArgb(214, 69, 65);

    /// <summary>
    /// Creates the folder on every read, so LoadContact and SaveContact can open the file without
    /// checking that the directory exists.
    /// </summary>
    public static string ContactPath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "lic_contact.txt");
        }
    }

    // 会话内记忆上次申请人信息（跨多次申请复用）
    public static string LastName = "";
    public static string LastCompany = "";
    public static string LastPhone = "";
    public static string LastMail = "";
    public static string LastModel = "";
    public static string LastNote = "";

    /// <summary>
    /// Read by Validate, BuildBody and SaveContact; Input caps the single-line boxes at 60
    /// characters, the note box at 300.
    /// </summary>
    private readonly TextBox _txtName, _txtCompany, _txtPhone, _txtMail, _txtModel, _txtNote;
    private readonly Label _lblMsg;
    private readonly Button _btnSend, _btnCopy, _btnCancel;
    /// <summary>
    /// Set while a send is in flight so a second click or Enter press returns from DoSend
    /// immediately instead of mailing twice.
    /// </summary>
    private bool _busy;

    public LicenseRequestForm()
    {
        Text = Lang.T("ReqTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(660, 556);
        BackColor = Color.White;
        Font = new Font(Lang.UIFont, 9.5f);

        var head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = C_PRIMARY };
        head.Controls.Add(new Label { Text = Lang.T("ReqHead"), Font = new Font(Lang.UIFont, 14.5f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(24, 12), BackColor = Color.Transparent });
        head.Controls.Add(new Label { Text = Lang.T("ReqHeadSub"), Font = new Font(Lang.UIFont, 8.5f), ForeColor = Color.FromArgb(207, 233, 215), AutoSize = true, Location = new Point(26, 44), BackColor = Color.Transparent });

        AddCap(Lang.T("LicMachineCode"), 26, 82);
        var mcPanel = new Panel { Location = new Point(24, 102), Size = new Size(400, 44), BackColor = C_BG };
        mcPanel.Controls.Add(new Label { Text = License.MachineCode, Font = new Font("Consolas", 16f, FontStyle.Bold), ForeColor = C_TEXT, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent });
        var btnCopy = MakeBtn(Lang.T("LicCopy"), Color.White, C_TEXT, 120, 44);
        btnCopy.Location = new Point(432, 102);
        // Clipboard errors are swallowed, so a failure shows no message; success shows a non-error
        // confirmation.
        btnCopy.Click += (_, _) => { try { Clipboard.SetText(License.MachineCode); Tip(Lang.T("LicCopied"), false); } catch { } };

        AddCap(Lang.T("ReqName"), 26, 158);
        _txtName = Input(24, 178, 280);
        AddCap(Lang.T("ReqCompany"), 330, 158);
        _txtCompany = Input(328, 178, 312);
        AddCap(Lang.T("ReqPhone"), 26, 222);
        _txtPhone = Input(24, 242, 280);
        AddCap(Lang.T("ReqMail"), 330, 222);
        _txtMail = Input(328, 242, 312);
        AddCap(Lang.T("ReqModel"), 26, 286);
        _txtModel = Input(24, 306, 616);
        AddCap(Lang.T("ReqNote"), 26, 350);
        _txtNote = new TextBox { Location = new Point(24, 370), Size = new Size(616, 62), Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Lang.UIFont, 9.5f), MaxLength = 300 };

        FillFields();

        _lblMsg = new Label { Text = "", Location = new Point(26, 442), Size = new Size(614, 44), ForeColor = C_DANGER };

        _btnSend = MakeBtn("📧  " + Lang.T("ReqSend"), C_PRIMARY, Color.White, 170, 40);
        _btnSend.Location = new Point(266, 496);
        _btnSend.Click += async (_, _) => await DoSend();
        _btnCopy = MakeBtn(Lang.T("ReqCopyBody"), Color.White, C_TEXT, 170, 40);
        _btnCopy.Location = new Point(24, 496);
        _btnCopy.Click += (_, _) => CopyBody();
        _btnCancel = MakeBtn(Lang.T("DialogCancel"), Color.White, C_TEXT, 110, 40);
        _btnCancel.Location = new Point(530, 496);
        _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[] { head, mcPanel, btnCopy, _txtName, _txtCompany, _txtPhone, _txtMail, _txtModel, _txtNote, _lblMsg, _btnSend, _btnCopy, _btnCancel });
        AcceptButton = _btnSend;
    }

    private void AddCap(string text, int x, int y)
    {
        Controls.Add(new Label { Text = text, Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED, AutoSize = true, Location = new Point(x, y), BackColor = Color.Transparent });
    }

    private TextBox Input(int x, int y, int w)
    {
        return new TextBox { Location = new Point(x, y), Size = new Size(w, 28), BorderStyle = BorderStyle.FixedSingle, Font = new Font(Lang.UIFont, 10f), MaxLength = 60 };
    }

    private Button MakeBtn(string text, Color back, Color fore, int w, int h)
    {
        // Styling follows the back colour: C_PRIMARY gives bold text and a darker hover, white
        // gives a 1-pixel grey border; any other colour gets no border.
        var b = new Button { Text = text, Size = new Size(w, h), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(Lang.UIFont, 9.5f, back == C_PRIMARY ? FontStyle.Bold : FontStyle.Regular) };
        b.FlatAppearance.BorderSize = back == Color.White ? 1 : 0;
        b.FlatAppearance.BorderColor = Color.FromArgb(213, 221, 216);
        b.FlatAppearance.MouseOverBackColor = back == C_PRIMARY ? C_PRIMARY_DK : Color.FromArgb(240, 243, 241);
        return b;
    }

    private void Tip(string msg, bool error)
    {
        // error=true shows C_DANGER text, false shows C_PRIMARY.
        _lblMsg.ForeColor = error ? C_DANGER : C_PRIMARY;
        _lblMsg.Text = msg;
    }

    private void FillFields()
    {
        // LoadContact runs first so values in the contact file overwrite the session statics
        // before they are copied into the boxes.
        LoadContact();
        _txtName.Text = LastName;
        _txtCompany.Text = LastCompany;
        _txtPhone.Text = LastPhone;
        _txtMail.Text = LastMail;
        // An empty model falls back to "VM-E"; every other field is shown as stored, empty
        // included.
        _txtModel.Text = string.IsNullOrEmpty(LastModel) ? "VM-E" : LastModel;
        _txtNote.Text = LastNote;
    }

    private void LoadContact()
    {
        try
        {
            if (!File.Exists(ContactPath)) return;
            foreach (var line in File.ReadAllLines(ContactPath, Encoding.UTF8))
            {
                // Splits on the first '=', so a value may contain '=': "note=a=b" gives key "note"
                // and value "a=b". Lines without '=' or starting with it (i <= 0) are skipped.
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                // Unknown keys are ignored, a key absent from the file leaves its static
                // unchanged, and read errors are swallowed.
                if (k == "name") LastName = v;
                else if (k == "company") LastCompany = v;
                else if (k == "phone") LastPhone = v;
                else if (k == "mail") LastMail = v;
                else if (k == "model") LastModel = v;
                else if (k == "note") LastNote = v;
            }
        }
        catch { }
    }

    private void SaveContact()
    {
        // The statics are updated before the file write, so SendActivationRecord sees the new
        // values even when writing the file fails; the file uses the key=value lines LoadContact
        // parses.
        LastName = _txtName.Text.Trim();
        LastCompany = _txtCompany.Text.Trim();
        LastPhone = _txtPhone.Text.Trim();
        LastMail = _txtMail.Text.Trim();
        LastModel = _txtModel.Text.Trim();
        LastNote = _txtNote.Text.Trim();
        try
        {
            File.WriteAllLines(ContactPath, new[]
            {
                "name=" + LastName, "company=" + LastCompany, "phone=" + LastPhone,
                "mail=" + LastMail, "model=" + LastModel, "note=" + LastNote
            }, Encoding.UTF8);
        }
        catch { }
    }

    // 返回 true 表示校验通过；否则 errKey 给出错误词条 key。
    private bool Validate(out string errKey)
    {
        errKey = "";
        if (_txtName.Text.Trim().Length == 0) { errKey = "ReqNeedName"; return false; }
        if (_txtCompany.Text.Trim().Length == 0) { errKey = "ReqNeedCompany"; return false; }
        int digits = 0;
        // Counts digits anywhere in the raw text, ignoring separators: "+86 138-12" has 7 digits
        // and passes, "12345" has 5 and fails.
        foreach (char c in _txtPhone.Text) if (char.IsDigit(c)) digits++;
        if (digits < 6) { errKey = "ReqNeedPhone"; return false; }
        // 轻量邮箱校验
        if (!System.Text.RegularExpressions.Regex.IsMatch(_txtMail.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$")) { errKey = "ReqNeedMail"; return false; }
        return true;
    }

    private string BuildSubject() => "[" + Lang.T("ReqMailTag") + "] " + _txtCompany.Text.Trim() + " - " + License.MachineCode;

    private string BuildBody()
    {
        // Built from the live text boxes, not the Last* statics, plus the activation status from
        // ActivationForm.Describe, the computer name and the local time; DoSend and CopyBody both
        // use it.
        var sb = new StringBuilder();
        sb.AppendLine("【" + Lang.T("ReqMailTag") + "】" + "SELRELIN_MoistureLink");
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine("机器码 MachineCode : " + License.MachineCode);
        sb.AppendLine("联系人 Contact     : " + _txtName.Text.Trim());
        sb.AppendLine("公司名称 Company   : " + _txtCompany.Text.Trim());
        sb.AppendLine("手机/电话 Phone    : " + _txtPhone.Text.Trim());
        sb.AppendLine("回信邮箱 Email     : " + _txtMail.Text.Trim());
        sb.AppendLine("仪器型号/编号 Model: " + _txtModel.Text.Trim());
        sb.AppendLine("备注 Note          : " + _txtNote.Text.Trim());
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine("软件版本 Version   : v3.12.2");
        sb.AppendLine("授权状态 Status    : " + ActivationForm.Describe(License.Info));
        sb.AppendLine("电脑名称 PC        : " + Environment.MachineName);
        sb.AppendLine("申请时间 Applied   : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();
        sb.AppendLine("请按机器码签发激活码后【直接回复本邮件】，客户可在收件邮箱收到激活码。");
        return sb.ToString();
    }

    private async System.Threading.Tasks.Task DoSend()
    {
        // Validation runs before the button is disabled, so an invalid form only shows the error.
        if (_busy) return;
        if (!Validate(out string errKey)) { Tip(Lang.T(errKey), true); return; }
        _busy = true;
        _btnSend.Enabled = false;
        _btnSend.Text = "⏳  " + Lang.T("ReqSending");
        Tip(Lang.T("ReqSending"), false);
        // Saved before sending so LastMail is the reply-to address and the log below uses the
        // saved values; the contact stays on disk even if the send then fails.
        SaveContact();
        try
        {
            await Mailer.SendAsync(BuildSubject(), BuildBody(), LastMail);
            Logger.Log("授权", "用户", "邮件申请激活码", "公司=" + LastCompany + " 联系人=" + LastName + " 邮箱=" + LastMail + " 机器码=" + License.MachineCode + " → " + Mailer.To);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Logger.Log("授权", "用户", "邮件申请失败", ex.Message + " 机器码=" + License.MachineCode);
            // Failure keeps the dialog open with the exception text in red, so the user can retry
            // or copy the body instead.
            Tip(Lang.F("ReqFailFmt", ex.Message), true);
        }
        finally
        {
            _busy = false;
            _btnSend.Enabled = true;
            _btnSend.Text = "📧  " + Lang.T("ReqSend");
        }
    }

    private void CopyBody()
    {
        // Same validation as DoSend; the clipboard gets the subject, a blank line, then the body.
        if (!Validate(out string errKey)) { Tip(Lang.T(errKey), true); return; }
        try
        {
            Clipboard.SetText(BuildSubject() + Environment.NewLine + Environment.NewLine + BuildBody());
            // Saved only after the clipboard accepted the text; a clipboard exception skips both
            // the save and the confirmation without any message.
            SaveContact();
            Tip(Lang.T("ReqCopied"), false);
        }
        catch { }
    }

    /// <summary>激活成功后发送授权备案邮件；失败只记日志，不影响激活。</summary>
    public static async void SendActivationRecord(string custFromLicense, DateTime? expiry)
    {
        try
        {
            // Static, so it works without an open form, but the Last* fields are filled only once
            // FillFields or SaveContact has run in this session.
            string name = LastName;
            string company = string.IsNullOrWhiteSpace(custFromLicense) ? LastCompany : custFromLicense;
            // A non-blank customer name from the license wins over LastCompany; with neither a
            // company nor a contact name nothing is sent.
            if (string.IsNullOrWhiteSpace(company) && string.IsNullOrWhiteSpace(name)) return;
            var sb = new StringBuilder();
            sb.AppendLine("【授权备案】SELRELIN_MoistureLink 已在本机激活成功");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("客户名称 Customer : " + company);
            sb.AppendLine("联系人 Contact    : " + (name.Length > 0 ? name + " / " + LastPhone : "-"));
            sb.AppendLine("回信邮箱 Email    : " + (LastMail.Length > 0 ? LastMail : "-"));
            sb.AppendLine("机器码 MachineCode: " + License.MachineCode);
            sb.AppendLine("有效期 Expiry     : " + (expiry?.ToString("yyyy-MM-dd") ?? "永久 Perpetual"));
            sb.AppendLine("仪器型号 Model    : " + (LastModel.Length > 0 ? LastModel : "-"));
            sb.AppendLine("激活时间 Activated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("软件版本 Version  : v3.12.2");
            sb.AppendLine("电脑名称 PC       : " + Environment.MachineName);
            // The subject uses the company, or the contact name when the company is empty; with no
            // stored email the reply-to is null and Mailer adds none.
            await Mailer.SendAsync("[授权备案] " + (company.Length > 0 ? company : name) + " - " + License.MachineCode, sb.ToString(), LastMail.Length > 0 ? LastMail : null);
            Logger.Log("授权", "系统", "授权备案邮件已发送", company + " 机器码=" + License.MachineCode);
        }
        catch (Exception ex)
        {
            // Callers cannot await this async void method, so every exception is caught here and
            // only logged.
            Logger.Log("授权", "系统", "授权备案邮件失败（不影响激活）", ex.Message);
        }
    }
}
