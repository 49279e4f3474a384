/*
 * Supplies the fixed texts for the email sent when a business instance is created from the admin
 * panel, along with the password-setup link the template can show.
 */
namespace Quaratia.Cloud.Mailer.Templates
{
    public class AdminPanelCreateSubinstanceModel : EmailModel
    {
        /// <summary>
        /// Set by the sender before rendering. None of the text methods in this class read it.
        /// </summary>
        public string SetPasswordUrl { get; set; }

        public override string GetEmailContentHeader()
        {
            return $"Quaratia Cloud for Business instance created";
        }

        public override string GetEmailDescription()
        {
            return $"Quaratia Cloud for Business instance created";
        }

        public override string GetEmailSubject()
        {
            return $"Your Quaratia Cloud for Business instance has been created";
        }
    }
}
