/*
 * Fixed welcome texts. Because AllowUnsubscribeAll is true, GetEmailOptions adds a
 * List-Unsubscribe header to this email. IsSubInstance is not read by these methods.
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class WelcomeEmailModel : EmailModel
    {
        public bool IsSubInstance { get; set; }
        public override string GetEmailContentHeader()
        {
            return "Quaratia account created";
        }

        public override string GetEmailDescription()
        {
            return "Sign in to Quaratia RP & Quaratia Cloud to unlock the most powerful UX prototyping platform!";
        }

        public override string GetEmailSubject()
        {
            return "Your Quaratia account has been created!";
        }

        public override bool AllowUnsubscribeAll => true;

    }
}
