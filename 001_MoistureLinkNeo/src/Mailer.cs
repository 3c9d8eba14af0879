/*
 * Sends a plain-text UTF-8 message from User to To over SMTP with SSL enabled, authenticating as
 * User. The static connection fields start with built-in defaults; EnsureConfig overrides them
 * from config.txt once, on the first SendAsync, and later sends reuse the result. Send errors are
 * not caught here, so callers decide whether to show or only log them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace MoistureLinkNeo;

/// <summary>
/// 轻量 SMTP 发信（零第三方依赖）。默认走 STARTTLS 587。
/// 可用 %AppData%\MoistureLinkNeo\config.txt 覆盖服务器/账号：
///   smtp_host / smtp_port / smtp_user / smtp_pass / mail_to
/// </summary>
public static class Mailer
{
    public static string Host = "smtp.qq.com";
    public static int Port = 587;
    public static string User = "sender@mail.example";      // 发件邮箱
    public static string Pass = "YOUR_SMTP_AUTH_CODE";      // 发件邮箱授权码
    public static string To = "requests@vendor.example";    // 客户申请邮件收件箱

    private static bool _loaded;

    public static void EnsureConfig()
    {
        if (_loaded) return;
        // Marked loaded before reading, so a missing or unreadable file is not retried in this
        // process; later edits to config.txt take effect only after a restart.
        _loaded = true;
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoistureLinkNeo", "config.txt");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                // Empty values keep the default, smtp_port must parse as an int, and a key
                // repeated later in the file overrides the earlier one.
                if (k == "smtp_host" && v.Length > 0) Host = v;
                else if (k == "smtp_port" && int.TryParse(v, out int p)) Port = p;
                else if (k == "smtp_user" && v.Length > 0) User = v;
                else if (k == "smtp_pass" && v.Length > 0) Pass = v;
                else if (k == "mail_to" && v.Length > 0) To = v;
            }
        }
        catch { }
    }

    /// <summary>发送邮件。replyTo 给客户填写的回信邮箱；attachPath 为附件文件全路径（可空）。</summary>
    public static async Task SendAsync(string subject, string body, string replyTo = null, string attachPath = null)
    {
        EnsureConfig();
        using var msg = new MailMessage(User, To)
        {
            Subject = subject,
            Body = body,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8,
            IsBodyHtml = false
        };
        if (!string.IsNullOrWhiteSpace(replyTo))
        {
            // An invalid reply-to address is dropped silently and the mail still goes out.
            try { msg.ReplyToList.Add(new MailAddress(replyTo.Trim())); } catch { }
        }
        // A missing attachment file is skipped rather than failing the send.
        if (!string.IsNullOrEmpty(attachPath) && File.Exists(attachPath))
        {
            msg.Attachments.Add(new Attachment(attachPath));
        }

        using var smtp = new SmtpClient(Host, Port)
        {
            EnableSsl = true,                       // STARTTLS（587）
            Credentials = new NetworkCredential(User, Pass),
            Timeout = 25000
        };
        await smtp.SendMailAsync(msg);
    }
}
