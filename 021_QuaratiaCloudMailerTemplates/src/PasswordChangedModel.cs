/*
 * Fixed texts for the password-changed notice, used only where the caller left a field empty.
 * Description and subject are the same string.
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class PasswordChangedModel : EmailModel
    {
        public override string GetEmailContentHeader()
        {
            return "Your password has been changed";
        }

        public override string GetEmailDescription()
        {
            return "Quaratia account password change";
        }

        public override string GetEmailSubject()
        {
            return "Quaratia account password change";
        }
    }
}
