/*
 * Builds the email listing accounts that still need activation after a workspace migration. The
 * subject count is derived from the user list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class MigrateWorkspacesAccountsNeedActivationModel : EmailModel
    {
        public int WorkspacesCount { get; set; }
        /// <summary>
        /// Count() re-enumerates UsersToActivate on every read, and UsersToActivate must be
        /// assigned before this is read, or it throws.
        /// </summary>
        public int UsersToActivateCount => UsersToActivate.Count();
        public IEnumerable<string> UsersToActivate { get; set; } = null!;
        public string AccountSettingsUrl { get; set; } = null!;

        public override string GetEmailContentHeader()
        {
            return "Workspace moved";
        }

        public override string GetEmailDescription()
        {
            // Context must already be set through SetContext, because SiteName is read from it
            // directly.
            return "Workspaces recently moved to " + Context.SiteName;
        }

        public override string GetEmailSubject()
        {
            return $"Activation required for {UsersToActivateCount} account(s)";
        }
    }
}
