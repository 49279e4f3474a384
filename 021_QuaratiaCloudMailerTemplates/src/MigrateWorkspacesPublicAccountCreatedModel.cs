/*
 * Builds the email for users who received a new public account when workspaces they belong to were
 * moved. It carries the moved names and a password-reset link for the template.
 */
using System.Collections.Generic;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class MigrateWorkspacesPublicAccountCreatedModel : EmailModel
    {
        public IEnumerable<string> MovedWorkspaceNames { get; set; } = null!;
        public string ResetPasswordUrl { get; set; }

        public override string GetEmailContentHeader()
        {
            return "Workspace moved";
        }

        public override string GetEmailDescription()
        {
            return "You can now access them at Quaratia Cloud";
        }

        public override string GetEmailSubject()
        {
            // The subject names only the sender; the workspace names are left for the template
            // body.
            return $"Workspaces you are a member of were moved by {SenderDisplayName}";
        }
    }
}
