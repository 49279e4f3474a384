/*
 * Builds the email that tells members their workspaces were moved. It names the source and target
 * and the sender who moved them. MovedWorkspaceNames must be set before the header is requested.
 */
using System.Collections.Generic;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class MigrateWorkspacesMovedModel : EmailModel
    {
        public List<string> MovedWorkspaceNames { get; set; } = null!;
        public string MovedFrom { get; set; }
        public string MovedTo { get; set; }
        public string MovedToUrl { get; set; }

        public override string GetEmailContentHeader()
        {
            // Exactly one name gives the singular header. Zero names or several names give the
            // plural header.
            if (MovedWorkspaceNames.Count == 1)
                return "Workspace moved";

            return "Workspaces moved";
        }

        public override string GetEmailDescription()
        {
            return $"You can now access them at {MovedTo}";
        }

        public override string GetEmailSubject()
        {
            // SenderDisplayName comes from EmailModel, so SenderName or SenderEmail should be set
            // before the subject is built.
            return $"Workspaces moved from {MovedFrom} to {MovedTo} by {SenderDisplayName}";
        }
    }
}
