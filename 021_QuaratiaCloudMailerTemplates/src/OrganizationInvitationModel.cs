/*
 * Organization invitation texts built from the sender's display name and the organization name.
 * The content header is empty, and the subject extends the description, as in "X added you to Y on
 * Quaratia Cloud".
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class OrganizationInvitationModel : EmailModel
    {
        public string JoinOrganizationUrl { get; set; }
        public string OrganizationName { get; set; }

        public override string GetEmailContentHeader()
        {
            return "";
        }

        public override string GetEmailDescription()
        {
            return this.SenderDisplayName + " added you to " + OrganizationName;
        }

        public override string GetEmailSubject()
        {
            return this.SenderDisplayName + " added you to " + OrganizationName + " on Quaratia Cloud";
        }

    }
}
