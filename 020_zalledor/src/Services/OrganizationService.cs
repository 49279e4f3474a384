/*
 * Manages users' membership in organizations (sub-instances): adding an invited user and emailing
 * them a link, listing or fetching the current user's organizations with role, subscription and
 * shortcut data, and removing users while handing their filesystems and shortcuts to another
 * owner. Database work goes through the NHibernate session from DbSessionManager or one passed in
 * by the caller. Subscription checks go to IPortalService, and URLs and the sub-instance host
 * check come from the current HTTP context. The three lookup methods all leave out the
 * AXSHARE_SUBINSTANCE_ID sub-instance. Removal reads first, then reassigns and deletes inside one
 * transaction, and only after the commit posts "left workspace" feed events.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Quaratia.Cloud.Mailer.Templates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Services
{
    /// <summary>
    /// URL building and the sub-instance host check read the accessor's HttpContext when a method
    /// runs, not when the service is constructed.
    /// </summary>
    public class OrganizationService
    {
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private readonly IEmailService _EmailService;
        /// <summary>
        /// Used only to build the encrypted payload for a new user's join link.
        /// </summary>
        private readonly IServiceProvider _Provider;
        private readonly DbSessionManager _DbSessionManager;
        private readonly FeedService _FeedService;
        private readonly IPortalService _PortalService;

        public OrganizationService(IHttpContextAccessor httpContextAccessor, DbSessionManager dbSessionManager, IEmailService emailService, IServiceProvider provider, FeedService feedService, IPortalService portalService)
        {
            _DbSessionManager = dbSessionManager;
            _HttpContextAccessor = httpContextAccessor;
            _EmailService = emailService;
            _Provider = provider;
            _FeedService = feedService;
            _PortalService = portalService;
        }

        /// <summary>
        /// Adds the user to the organization through the caller's session with the given access
        /// level, cloud role and seat, always with the QuaratiaRp role User, then emails an
        /// invitation. Mail failures are logged and swallowed, so a failed send never fails the
        /// invite.
        /// </summary>
        public async Task InviteUserToOrganization(User currentUser, SsoResponse currentUserSso, User user, SubInstance organization, User.UserType organizationRole, User.UserCloudRole cloudRole, User.CloudSeat cloudSeat, bool isNewUser, ISession session)
        {
            ArgumentNullException.ThrowIfNull(currentUser);
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(organization);

            user.AddToSubInstance(organization.Id, session, User.UserQuaratiaRpRole.User, organizationRole, cloudRole, cloudSeat);

            var httpContext = _HttpContextAccessor.HttpContext;
            var axShareClientUrlEndingWithSlash = 
                HostUrlFunctions.GetCurrentAxShareClientUrlEndingWithSlash(httpContext);

            // A new user gets the signed join link, which is empty if the user is not pending. An
            // existing CloudAdmin gets {base}fs/recents. Any other existing member gets
            // {base}fs/recents?organizationid={id}.
            var joinQuaratiaOrgUrl = isNewUser
                ? GetJoinQuaratiaOrganizationUrl(user, organization.Id)
                : organizationRole == User.UserType.CloudAdmin ? $"{axShareClientUrlEndingWithSlash}fs/recents" : $"{axShareClientUrlEndingWithSlash}fs/recents?organizationid={organization.Id}";

            // currentUserSso may be null, in which case SenderName is null.
            var model = new OrganizationInvitationModel
            {
                SenderEmail = currentUser.DisplayEmail,
                SenderName = currentUserSso?.nickname,
                RecipientEmail = user.Email,
                RecipientUserId = user.Id,
                OrganizationName = organization.DisplayName,
                JoinOrganizationUrl = joinQuaratiaOrgUrl
            };
            
            // Only the send is guarded; building the membership, link or model above can still
            // throw to the caller.
            try
            {
                // The address is lowercased so the domain test ignores case. Addresses containing
                // @qq.com, @163.com or @126.com get no email, though the user has still been added
                // to the organization above.
                var lowerCase = user.Email.ToLowerInvariant();
                if (!(lowerCase.Contains("@qq.com") || lowerCase.Contains("@163.com") || lowerCase.Contains("@126.com")))
                {
                    await _EmailService.OrganizationInvitation(user.Email, model, 
                        HostUrlFunctions.GetEmailContext(httpContext));
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to send organization invitation email.", e);
            }
        }

        /// <summary>
        /// Returns one entry per membership except AXSHARE, with roles taken from the membership
        /// record. HasCloudSubscriptions is true only when not on-prem and the portal reports a
        /// subscription with CloudAuthorUserCount above zero.
        /// </summary>
        public async Task<List<OrganizationSubscriptionsInfo>> GetUserOrganizationsSubscriptionsInfo(User currentUser)
        {
            var session = _DbSessionManager.Current();

            // Keyed by organization id; ToDictionary throws ArgumentException if the user has two
            // memberships for the same organization.
            var userToSubInstancesDict = currentUser.UserToSubInstances.ToDictionary<UserToSubInstance, Guid>(uts => uts.SubInstance.Id);

            var subInstances = SubInstance.GetSubInstancesByGuid(userToSubInstancesDict.Keys,
                session, false);

            // Each async lambda runs as Task.WhenAll enumerates the query, so the portal calls for
            // all organizations overlap instead of running in series. When ON_PREM is set, &&
            // short-circuits and no portal call is made.
            var organizationsTasks = subInstances.Where(subInstance => subInstance.Id != SubInstance.AXSHARE_SUBINSTANCE_ID).Select(async subInstance =>
            {
                return new OrganizationSubscriptionsInfo()
                {
                    Organization = new OrganizationJs()
                    {
                        Id = subInstance.Id,
                        Name = subInstance.DisplayName,
                        CurrentUserAccessLevel = userToSubInstancesDict[subInstance.Id].Type,
                        CurrentUserCloudRole = userToSubInstancesDict[subInstance.Id].CloudRole,
                        CurrentUserQuaratiaRpRole = userToSubInstancesDict[subInstance.Id].QuaratiaRpRole,
                        Type = subInstance.Type
                    },
                    HasCloudSubscriptions = !AxConfig.ON_PREM && (await _PortalService.GetOrganizationSubscriptionsAsync(subInstance))
                        .Where(subscription => subscription.CloudAuthorUserCount > 0).Any()
                };
            });

            // WhenAll keeps the results in sub-instance order; a failing portal call makes the
            // whole method throw.
            var organizations = (await Task.WhenAll(organizationsTasks)).ToList();

            return organizations;
        }

        /// <summary>
        /// Unlike GetUserOrganizationsSubscriptionsInfo, this filters AXSHARE before loading and
        /// awaits the portal checks one at a time. Each entry also carries seat, shortcut and icon
        /// data.
        /// </summary>
        public async Task<IReadOnlyList<OrganizationJs>> GetUserOrganizations(User currentUser, CancellationToken cancellationToken = default)
        {
            var session = _DbSessionManager.Current();

            var userToSubInstancesDict = currentUser.UserToSubInstances
                .Where(uts => uts.SubInstance.Id != SubInstance.AXSHARE_SUBINSTANCE_ID)
                .ToDictionary(uts => uts.SubInstance.Id);

            var subInstanceIds = userToSubInstancesDict.Keys;

            var subInstances = SubInstance.GetSubInstancesByGuid(subInstanceIds, session, false);

            // One shortcut lookup for all organizations. A null entry gives a null Shortcut and
            // IconData through the ?. below.
            var organizationToShortcut = ShortcutKey.GetOrganizationShortcut(subInstances, session);

            var result = new List<OrganizationJs>(subInstances.Count);

            foreach (var organization in subInstances)
            {
                var subInstanceId = organization.Id;

                // A loaded sub-instance that is not among the user's memberships is skipped.
                if (userToSubInstancesDict.TryGetValue(subInstanceId, out var userSubInstance))
                {
                    // With N organizations this makes N portal calls in series; the token is only
                    // handed to these calls.
                    var isSubscribed = await _PortalService.IsSubscribedAsync(organization, cancellationToken);

                    // CloudSeat 0 means no seat, so a membership with CloudSeat 0 gives
                    // CurrentUserHasCloudSeatAssigned false.
                    var organizationJs = new OrganizationJs
                    {
                        Id = organization.Id,
                        Name = organization.DisplayName,
                        Type = organization.Type,
                        IsSubscribed = isSubscribed,
                        CurrentUserAccessLevel = userSubInstance.Type,
                        CurrentUserCloudRole = userSubInstance.CloudRole,
                        CurrentUserQuaratiaRpRole = userSubInstance.QuaratiaRpRole,
                        CurrentUserHasCloudSeatAssigned = userToSubInstancesDict[subInstanceId].CloudSeat != 0,
                        Shortcut = organizationToShortcut[organization]?.Shortcut,
                        IconData = organizationToShortcut[organization]?.GetTypedIconData()
                    };

                    result.Add(organizationJs);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null rather than throwing when the id is AXSHARE, when the user has no
        /// membership there, or when the sub-instance cannot be loaded. Roles come from
        /// User.GetType, GetCloudRole and GetQuaratiaRpRole for the sub-instance, while the seat
        /// flag comes from the membership record.
        /// </summary>
        public async Task<OrganizationJs> GetUserOrganization(User currentUser, Guid organizationId, CancellationToken cancellationToken = default)
        {
            if (organizationId == SubInstance.AXSHARE_SUBINSTANCE_ID)
                return null;

            // SingleOrDefault throws InvalidOperationException if the user has more than one
            // membership with this id.
            var userSubInstance = currentUser.UserToSubInstances.SingleOrDefault(uts => uts.SubInstance.Id == organizationId);

            if (userSubInstance == null)
                return null;

            var session = _DbSessionManager.Current();

            var subInstance = SubInstance.GetSubInstanceByGuid(organizationId, session, false);

            if (subInstance == null)
                return null;

            var shortcut = ShortcutKey.GetOrganizationShortcut(subInstance, session);

            var organizationJs = new OrganizationJs
            {
                Id = subInstance.Id,
                Name = subInstance.DisplayName,
                Type = subInstance.Type,
                IsSubscribed = await _PortalService.IsSubscribedAsync(subInstance, cancellationToken),
                CurrentUserAccessLevel = currentUser.GetType(subInstance),
                CurrentUserCloudRole = currentUser.GetCloudRole(subInstance),
                CurrentUserQuaratiaRpRole = currentUser.GetQuaratiaRpRole(subInstance),
                CurrentUserHasCloudSeatAssigned = userSubInstance.CloudSeat != 0,
                Shortcut = shortcut?.Shortcut,
                IconData = shortcut?.GetTypedIconData()
            };

            return organizationJs;
        }

        /// <summary>
        /// Gives every organization filesystem and shortcut owned by a removed user to
        /// newFilesystemsAndProjectsOwner. It also deletes those users' shared-filesystem mappings
        /// and their legacy notifications that target the organization's filesystems or shortcuts,
        /// and drops their memberships. All reads happen before the single write transaction.
        /// </summary>
        public async Task RemoveUsersFromOrganization(List<User> usersToRemove,
            User newFilesystemsAndProjectsOwner, SubInstance organization, ISession session)
        {
            var organizationFilesystems =
                Filesystem.GetAllSubInstanceFilesystems(organization.Id, false, session).ToList();
            var organizationFilesystemsIdsList = organizationFilesystems.Select(fs => fs.Id).ToList();
            // Flattens the per-filesystem collections into one list of the organization's shortcut
            // keys, used below for ownership and notification lookups.
            var organizationShortcutsList = FilesystemNode
                .GetFilesForFilesystems(organizationFilesystemsIdsList, false, session)
                .SelectMany(f => f.Value).ToList();
            var organizationShortcutsIdList = organizationShortcutsList.Select(shortcut => shortcut.Id).ToList();

            var filesystemsToBeReassigned = new List<Filesystem>();
            var shortcutToBeReassigned = new List<ShortcutKey>();
            var mappingsToBeDeleted = new List<SharedFilesystemMapping>();
            var notificationsToBeDeleted = new List<Notification>();
            var mappingsForOrganizationFilesystems =
                SharedFilesystemMapping.GetMappingsForFilesystems(organizationFilesystems, session, false);

            // This loop only collects; nothing changes until the transaction. A user who owns
            // nothing in the organization adds no entries.
            foreach (var userToRemove in usersToRemove)
            {
                var filesystemsAssignedToUserToRemove = organizationFilesystems
                        .Where(fs => fs.User == userToRemove);
                foreach (var f in filesystemsAssignedToUserToRemove)
                {
                    filesystemsToBeReassigned.Add(f);
                }

                var shortcutsAssignedToUserToRemove = organizationShortcutsList
                    .Where(shortcut => shortcut.User == userToRemove);
                foreach (var shortcut in shortcutsAssignedToUserToRemove)
                {
                    shortcutToBeReassigned.Add(shortcut);
                }

                var mappingsOfUserToRemove = mappingsForOrganizationFilesystems
                    .Where(mapping => mapping.User == userToRemove);
                foreach (var mapping in mappingsOfUserToRemove)
                {
                    mappingsToBeDeleted.Add(mapping);
                }

                // Two queries per user, both limited to Legacy notifications: one for those
                // targeting the organization's filesystems and one for those targeting its
                // shortcuts.
                notificationsToBeDeleted.AddRange(
                    Notification.GetNotificationsByUserAndTargetIds(userToRemove.Id,
                        organizationFilesystemsIdsList, session, Notification.NotificationType.Legacy));
                notificationsToBeDeleted.AddRange(
                    Notification.GetNotificationsByUserAndTargetIds(userToRemove.Id, organizationShortcutsIdList,
                        session, Notification.NotificationType.Legacy));
            }

            using (var tx = session.BeginTransaction())
            {
                // Ownership is changed on the loaded entities; committing the transaction writes
                // these changes.
                foreach (var filesystem in filesystemsToBeReassigned)
                {
                    filesystem.User = newFilesystemsAndProjectsOwner;
                }

                foreach (var shortcut in shortcutToBeReassigned)
                {
                    shortcut.User = newFilesystemsAndProjectsOwner;
                }

                SharedFilesystemMapping.DeleteSharedFilesystemMappingsByGuids(mappingsToBeDeleted.Select(s => s.Id).ToList(), session);
                Notification.DeleteNotififactionsByGuids(notificationsToBeDeleted.Select(n => n.Id).ToList(), session);

                // Membership rows are deleted only when the request host is not a sub-instance. On
                // a sub-instance host the users keep their UserToSubInstance records but still
                // lose their files and mappings.
                if (!HostUrlFunctions.IsSubInstance(_HttpContextAccessor.HttpContext))
                {
                    UserToSubInstance.DeleteByUsersAndOrganizationId(usersToRemove.Select(u => u.Id).ToList(),
                        organization.Id, session);
                }

                // If anything above throws, the transaction is disposed without a commit and no
                // feed events are sent.
                tx.Commit();
            }

            var tasks = new List<Task>();

            // One Left workspace event per deleted mapping, using the filesystem and user still
            // held by the in-memory mapping; all are awaited together.
            foreach (var mapping in mappingsToBeDeleted)
            {
                tasks.Add(_FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Left, mapping.Filesystem, mapping.User));   
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Projects the organization's mappings, read through the current session, into client
        /// models.
        /// </summary>
        public IReadOnlyList<SharedFilesystemMappingJs> GetFilesystemMappingsForOrganization(Guid organizationId)
        {
            var mappings = SharedFilesystemMapping.GetSharedFilesystemMappingsForOrganization(organizationId,
                _DbSessionManager.Current());

            return mappings.Select(mapping => new SharedFilesystemMappingJs(mapping)).ToList();
        }

        #region Helpers

        /// <summary>
        /// Returns a signed join link only for pending users. A non-pending user gets an empty
        /// string, which InviteUserToOrganization puts into the email unchanged.
        /// </summary>
        private string GetJoinQuaratiaOrganizationUrl(User user, Guid organizationId)
        {
            if (!user.Pending)
                return "";

            var httpContext = _HttpContextAccessor.HttpContext;

            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
            var addQuaratiaOrgUrl = HostUrlFunctions.MakeJoinQuaratiaUrl(httpContext);

            // The payload combines the user id, the host's sub-instance, the target organization
            // and the email. It goes into query parameter p, and the action name goes into a.
            var cryptedPayloadQuaratiaOrg = WorkspaceInviteLinkUtil.GetNewUserOrganizationInvitationPayload(user.Id,
                subInstanceGuid, organizationId, user.Email, _Provider);

            addQuaratiaOrgUrl = QueryHelpers.AddQueryString(addQuaratiaOrgUrl, "a", DataActions.NewUserOrganizationInvitation.ToString());
            addQuaratiaOrgUrl = QueryHelpers.AddQueryString(addQuaratiaOrgUrl, "p", cryptedPayloadQuaratiaOrg);

            return addQuaratiaOrgUrl;
        }

        #endregion
    }
}
