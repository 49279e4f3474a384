/*
 * Fixed reset-password texts, also used with no data set for the SAML variant. ResetPasswordUrl is
 * not read by any of these text methods.
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class ResetPasswordModel : EmailModel
    {
        public string ResetPasswordUrl { get; set; }

        public override string GetEmailContentHeader()
        {
            return "Forgot your password?";
        }

        public override string GetEmailDescription()
        {
            return "Reset Quaratia account password";
        }

        public override string GetEmailSubject()
        {
            return "Quaratia - Reset password";
        }
    }
}
