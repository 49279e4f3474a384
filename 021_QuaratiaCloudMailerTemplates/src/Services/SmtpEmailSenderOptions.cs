/*
 * Connection settings for one SMTP send: host, optional port, SSL flag, credentials, and a tracing
 * switch settable only inside this assembly.
 */
namespace Quaratia.Cloud.Mailer.Templates.Services
{
    public class SmtpEmailSenderOptions
    {
        public string SmtpHost { get; set; }
        public int? SmtpPort { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpSsl { get; set; }
        public bool TraceEnabled { get; internal set; }
    }
}
