/*
 * Builds the invitation email for a newly added account. The subject names the sender and the
 * place the account was added to. The description names the site. The header is left empty.
 */
using ValdeRo.Config;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class AddNewAccountModel : EmailModel
    {
        public string SetPasswordUrl { get; set; }
        public bool UseSso { get; set; }

        /// <summary>
        /// The header is deliberately blank, so the template shows no header text for this email.
        /// </summary>
        public override string GetEmailContentHeader()
        {
            return "";
        }

        public override string GetEmailDescription()
        {
            return $"Check out your new account at \"{Context.SiteName}\"";
        }

        public override string GetEmailSubject()
        {
            // Off-premises builds name the sub-instance by its domain prefix. On-premises builds
            // fall back to the site name.
            if (!AxConfig.ON_PREM)
            {
                return $"{SenderDisplayName} invited you to {Context.SubInstanceDomainPrefix} on Quaratia Cloud";
            }
            return $"{SenderDisplayName} invited you to {Context.SiteName}";
        }
    }
}
