/*
 * Test email model whose SMTP fields EmailService.SendTestEmail copies into
 * SmtpEmailSenderOptions, so the mail goes out through these settings rather than through the
 * configured sender. The texts are fixed, and the header and subject are identical.
 */
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class SettingsTestEmailModel : EmailModel
    {
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpSsl { get; set; }
        public bool TraceEnabled { get; set; }
        public override string GetEmailContentHeader()
        {
            return "Quaratia Cloud Enterprise Test Email";
        }

        public override string GetEmailDescription()
        {
            return "Test Email from Email Settings";
        }

        public override string GetEmailSubject()
        {
            return "Quaratia Cloud Enterprise Test Email";
        }
    }
}
