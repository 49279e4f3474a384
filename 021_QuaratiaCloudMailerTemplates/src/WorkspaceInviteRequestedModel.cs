/*
 * Access-request texts: header and subject share one fixed string, and the description names the
 * sender, project and workspace. AllowUnsubscribeAll adds a List-Unsubscribe header. WorkspaceId,
 * SubInstanceId, Shortcut and WorkspaceName feed the signed action built by
 * LinkUtility.GetAcceptWorkspaceInviteLink.
 */
using Quaratia.Cloud.Mailer.Templates;
using System;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class WorkspaceInviteRequestedModel : EmailModel
    {
        public string WorkspaceName { get; set; }
        public Guid WorkspaceId { get; set; }
        public string WorkspaceUrl { get; set; }
        public Guid SubInstanceId { get; set; }
        public string Shortcut { get; set; }
        public string ProjectName { get; set; }
        public string ProjectUrl { get; set; }

        public override string GetEmailContentHeader()
        {
            return "Workspace access requested";
        }

        public override string GetEmailDescription()
        {
            return $"{SenderDisplayName} is requesting access to {ProjectName} in {WorkspaceName}";
        }

        public override string GetEmailSubject()
        {
            return "Workspace access requested";
        }
        public override bool AllowUnsubscribeAll => true;
    }
}
