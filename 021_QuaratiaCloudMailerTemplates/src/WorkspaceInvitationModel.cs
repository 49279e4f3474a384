/*
 * Workspace invitation texts. The content header is empty, and the subject wording depends on
 * AutoAccepted.
 */
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class WorkspaceInvitationModel : EmailModel
    {
        public string WorkspaceName { get; set; }
        public string Message { get; set; }
        public string WorkspaceUrl { get; set; }
        public string SignUpUrl { get; set; }
        public string SetPasswordUrl { get; set; }
        public bool NewUser { get; set; }
        public bool ViewerOnly { get; set; }
        public bool AutoAccepted { get; set; }
        public bool IsPublisher { get; set; }
        public bool IsSubInstance { get; set; }
        public bool IsSubInstanceAdmin { get; set; }

        public override string GetEmailContentHeader()
        {
            return "";
        }

        /// <summary>
        /// An empty personal Message falls back to the subject, and the subject is always a
        /// non-empty concatenation, so the description is never blank.
        /// </summary>
        public override string GetEmailDescription()
        {
            if (string.IsNullOrEmpty(this.Message))
            {
                return GetEmailSubject();
            }
            return this.Message;
        }

        /// <summary>
        /// AutoAccepted false gives "&lt;sender&gt; invited you to &lt;workspace&gt; on Quaratia
        /// Cloud" and true gives "… added you to …". A null name concatenates as empty text.
        /// </summary>
        public override string GetEmailSubject()
        {
            if (!AutoAccepted)
            {
                return this.SenderDisplayName + " invited you to " + this.WorkspaceName + " on Quaratia Cloud";
            }
            else
            {
                return this.SenderDisplayName + " added you to " + this.WorkspaceName + " on Quaratia Cloud";
            }
        }
    }
}
