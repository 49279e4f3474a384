/*
 * Builds protected invite payloads for workspace and organization invitations. Each method wraps
 * its invite data in a DataModel envelope with its DataActions value, a fresh ActionId, the UTC
 * creation time, the sub-instance and the user. It serializes the envelope to JSON with Newtonsoft
 * and passes the text to DataProtectionHelpers.Protect with the GetDataContentPurpose purpose and
 * a one-day TimeSpan. The string returned is whatever Protect produces.
 */
using ValdeRo.Config.Utils;
using Quaratia.DataProtection;
using Newtonsoft.Json;
using System;
using System.Text.Json;

namespace zalledor.Utils
{
    public class WorkspaceInviteLinkUtil
    {
        public static string GetNewUserWorkspaceInvitePayload(
            Guid userId,
            Guid subInstanceId,
            string userEmail,
            ValdeRo.Model.NH.Filesystem filesystem,
            IServiceProvider provider)
        {
            // ActionId is a new Guid on every call, so two invites for the same user and workspace
            // still differ. Only the workspace's Id and Name are copied from filesystem.
            var data = new DataModel<NewUserWorkspaceInviteLinkModel>()
            {
                Action = DataActions.NewUserWorkspaceInvite,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                SubInstanceId = subInstanceId,
                UserId = userId,
                Data = new NewUserWorkspaceInviteLinkModel()
                {
                    userEmail = userEmail,
                    workspaceId = filesystem.Id,
                    workspaceName = filesystem.Name
                },
            };

            var unprotectedContent = JsonConvert.SerializeObject(data);

            return DataProtectionHelpers.Protect(
                unprotectedContent,
                ValdeRo.Constants.AxConstants.GetDataContentPurpose,
                TimeSpan.FromDays(1),
                provider);
        }

        public static string GetNewUserOrganizationInvitationPayload(
            Guid userId,
            Guid httpContextSubInstanceId,
            Guid organizationId,
            string userEmail,
            IServiceProvider provider)
        {
            // Same envelope as the workspace invite, but the data holds only the email and
            // organization id. The sub-instance comes from the httpContextSubInstanceId argument.
            var data = new DataModel<NewUserOrganizationInvitationLinkModel>()
            {
                Action = DataActions.NewUserOrganizationInvitation,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                SubInstanceId = httpContextSubInstanceId,
                UserId = userId,
                Data = new NewUserOrganizationInvitationLinkModel()
                {
                    userEmail = userEmail,
                    organizationId = organizationId
                },
            };

            var unprotectedContent = JsonConvert.SerializeObject(data);

            return DataProtectionHelpers.Protect(
                 unprotectedContent,
                 ValdeRo.Constants.AxConstants.GetDataContentPurpose,
                 TimeSpan.FromDays(1),
                 provider);
        }
    }
}
