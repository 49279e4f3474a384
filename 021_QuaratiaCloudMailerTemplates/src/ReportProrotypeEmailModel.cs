/*
 * Phishing report texts: the header is the reported shortcut, the description is the reported
 * link, and the subject is fixed. Each is used only when the caller left that field empty.
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class ReportProrotypeEmailModel : EmailModel
    {
        public string Shortcut { get; set; }
        public string Link { get; set; }

        public override string GetEmailContentHeader()
        {
            return Shortcut;
        }

        public override string GetEmailDescription()
        {
            return Link;
        }

        public override string GetEmailSubject()
        {
            return "Phishing Report";
        }
    }
}
