/*
 * Serves JSON endpoints that create, rename and delete organizations, invite, remove and promote
 * members, set cloud roles and cloud author seats, and read or change subscriptions held by an
 * external portal. Attributes on each action control access and supply arguments: the signed-in
 * user and the loaded organization arrive as parameters, and many actions check membership again
 * through the user's UserToSubInstances rows. Database work uses the request's session from
 * DbSessionManager, and loaded entities are changed in place. Filesystems, shortcuts,
 * notifications, analytics, licensing and subscriptions are handed to injected services. The seat
 * actions compare the licensed cloud author seat total with the assigned count before assigning,
 * and call LicenseCheck after assigning.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Extensions;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Controllers
{
	/// <summary>
	/// Actions answer with ResponseObject JSON and report expected problems as failure messages
	/// rather than exceptions. Most actions that take an organization argument check it for null
	/// before using it, and the organizationId parameter that comes with it is not read in the
	/// method bodies.
	/// </summary>
	public class OrganizationController : BaseController
	{
		/// <summary>
		/// Read only by InviteUsersToOrganization, where IsTesting() selects a local user lookup
		/// instead of the account service path.
		/// </summary>
		private readonly IWebHostEnvironment _HostingEnvironment;
		/// <summary>
		/// Current() returns the session that the actions pass to model queries; entities changed
		/// in this controller, such as names, membership types and seats, are not saved explicitly
		/// here.
		/// </summary>
		private readonly DbSessionManager _DbSessionManager;
		/// <summary>
		/// Syncs emails and fetches SSO data, both for the inviting user and for every row of the
		/// account list.
		/// </summary>
		private readonly ProxyAuthentication _ProxyAuthentication;
		private readonly UserActions _UserActions;
		private readonly OrganizationService _OrganizationService;
		/// <summary>
		/// Notified after renames, member departures and removals, deletions and cloud role
		/// changes, always after the entity changes above it.
		/// </summary>
		private readonly IPushNotificationsService _PushNotificationsService;
		private readonly FilesystemService _FilesystemService;
		private readonly IPortalService _PortalService;
		/// <summary>
		/// Provides licensed seat totals for cloud authors and publishers, and runs LicenseCheck
		/// after seats are assigned.
		/// </summary>
		private readonly ILicenseUtil _LicenseUtil;
		private readonly ShortcutKeyService _ShortcutKeyService;
		private readonly ShortcutKeyIconService _ShortcutKeyIconService;
		/// <summary>
		/// Used only by GetOrganizationCloudPlusStatus, which reports the whitelist state and its
		/// expiration.
		/// </summary>
		private readonly FreemiumWhitelistService _FreemiumWhitelistService;
		private readonly AnalyticsService _AnalyticsService;
        public OrganizationController(
			IWebHostEnvironment hostingEnvironment,
            DbSessionManager dbSessionManager,
            ProxyAuthentication proxyAuthentication,
            UserActions userActions,
            OrganizationService organizationService,
            IPushNotificationsService pushNotificationsService,
            FilesystemService filesystemService,
            IPortalService portalService,
            ILicenseUtil licenseUtil,
            ShortcutKeyService shortcutKeyService,
            ShortcutKeyIconService shortcutKeyIconService,
            FreemiumWhitelistService freemiumWhitelistService,
			AnalyticsService analyticsService
			)
		{
			_HostingEnvironment = hostingEnvironment;
			_DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
			_UserActions = userActions;
			_OrganizationService = organizationService;
            _PushNotificationsService = pushNotificationsService;
            _FilesystemService = filesystemService;
			_PortalService = portalService;
			_LicenseUtil = licenseUtil;
			_ShortcutKeyService = shortcutKeyService;
			_ShortcutKeyIconService = shortcutKeyIconService;
			_FreemiumWhitelistService = freemiumWhitelistService;
			_AnalyticsService = analyticsService;
        }

		#region Create, Rename and Delete SubInstance
		// Create organization
		[HttpPost]
		[IsJson]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
		public async Task<ActionResult> CreateOrganization(User? currentUser, CreateOrganizationRequest request)
		{
			if (string.IsNullOrEmpty(request.Name))
				return Json(ResponseObject.FailWithMessage("Organization name could not be empty."));

			// Length is measured on the trimmed name, and the trimmed name is stored, so
			// surrounding spaces do not count: 70 characters with two spaces on each side passes
			// as 70.
			var organizationName = request.Name.Trim();
			var organizationNameLengthLimit = 70;

			if (organizationName.Length > organizationNameLengthLimit)
				return Json(ResponseObject.FailWithMessage($"Your organization name must be {organizationNameLengthLimit} characters or less."));

			var session = _DbSessionManager.Current();
			// The organization is created with the current user in the current session before any
			// filesystem, because every later step needs its Id.
			var organization = SubInstance.CreateOrganization(organizationName, currentUser, session);
			
			// First workspace of the new organization, with an admin-only default mapping; its Id
			// is returned to the client as FilesystemId.
			var firstFsResult = await _FilesystemService.CreateFilesystem(currentUser, Filesystem.FIRST_WORKSPACE_NAME, organization.Id,
				new CreateFilesystemOptions(
					viewerOnly: false,
					defaultMappingType: FilesystemDefaultMappingType.AdminOnly
				));

			// The organization's own filesystem; its folder anchors the Organization-type shortcut
			// created next.
			var organizationFsResult = await _FilesystemService.CreateOrganizationFilesystem(organization, currentUser);

			var createShortcutResult = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(
				user: currentUser,
				folder: organizationFsResult.FilesystemFolder,
				shortcutType: FileType.Organization
				));

			// Returning here skips both the template filesystem and the icon, so those are only
			// made when the shortcut exists.
			if (!createShortcutResult.Success)
				return Json(ResponseObject.FailWithMessage(createShortcutResult.ErrorMessage));

			//Create template filesystem after shortcutKey successfully created to prevent orphaning the folder
			await _FilesystemService.CreateTemplateFilesystem(organization);

			// The creator's access level and roles are read back from the new organization, and
			// IsSubscribed starts false. The response is built before the icon step so IconData is
			// attached only when an icon was applied.
			var organizationResponse = new CreateOrganizationResponse
			{
				Organization = new OrganizationJs
				{
					Id                  = organization.Id,
					Name                = organization.Name,
					Type                = organization.Type,
					CurrentUserAccessLevel = currentUser.GetType(organization),
					CurrentUserQuaratiaRpRole = currentUser.GetQuaratiaRpRole(organization),
					CurrentUserCloudRole   = currentUser.GetCloudRole(organization),
					Shortcut            = createShortcutResult.ShortcutKey.Shortcut,
					IsSubscribed        = false
				},
				FilesystemId = firstFsResult.Filesystem.Id
			};

			// The icon is optional. When no icon file comes with it, ContentType is null and
			// ChangeIcon receives a null stream, so only the icon descriptor fields are used.
			if (request.Icon != null)
			{
				var requestIcon = request.Icon;
				var iconData = new IconData
				{
					Type         = requestIcon.IconType,
					IconId       = requestIcon.IconId,
					IconColor    = requestIcon.IconColor,
					BgColor      = requestIcon.BgColor,
					Native       = requestIcon.Native,
					ContentType  = request.IconFile?.ContentType
				};
				var changeIconResult = await _ShortcutKeyIconService.ChangeIcon(createShortcutResult.ShortcutKey, iconData, request.IconFile?.OpenReadStream());
				// An icon failure returns a failure response even though the organization, its
				// filesystems and its shortcut already exist at this point.
				if (!changeIconResult.Success)
					return Json(ResponseObject.FailWithMessage(changeIconResult.ErrorMessage));
				organizationResponse.Organization.IconData = iconData;
			}

			return Json(new ResponseObject<CreateOrganizationResponse>
			{
				success = true,
				data = organizationResponse
			});
		}

		[HttpPost]
		[IsJson]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.TechnicalAdmin)]
		[OrganizationLoad]
		[LicenseCheck]
		public async Task<ActionResult> RenameOrganization(string organizationId, SubInstance? organization, string name)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is not found!"));

			if (string.IsNullOrEmpty(name))
				return Json(ResponseObject.FailWithMessage("Organization name could not be empty."));

			// Creation uses the same trim and the same 70-character limit, so a name that can be
			// created can also be renamed to.
			name = name.Trim();
			var organizationNameLengthLimit = 70;

			if (name.Length > organizationNameLengthLimit)
			{
				return Json(ResponseObject.FailWithMessage($"Your organization name must be {organizationNameLengthLimit} characters or less."));
			}

			// The name is set on the entity before the filesystem rename and the notification, and
			// both receive the organization object, so both see the new name.
			organization.Name = name;
			await _FilesystemService.RenameOrganizationFilesystem(organization);

            await _PushNotificationsService.RenameOrganization(new RenameOrganizationArgs(organization));

			return Json(new ResponseObject {
				success = true,
			});
		}
		#endregion

		#region Invite, Leave and Remove Users
		//Invite user
		[HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
		[GoogleReCaptcha]
		[LicenseCheck]
		public async Task<ActionResult> InviteUsersToOrganization(User? currentUser, string organizationId, SubInstance? organization, string? userEmails,
			ValdeRo.Model.NH.User.UserType organizationRole = ValdeRo.Model.NH.User.UserType.Author, ValdeRo.Model.NH.User.UserCloudRole cloudRole = ValdeRo.Model.NH.User.UserCloudRole.Viewer)
		{
			if (string.IsNullOrEmpty(userEmails))
				return Json(ResponseObject.FailWithMessage("Please enter an email address."));

			// Only an organization that is not a sub instance can receive invitations through this
			// action.
			if (organization == null || organization.IsSubInstance)
				return Json(ResponseObject.FailWithMessage("Organization is invalid."));

			// No caller can grant Super Admin by invitation, so the per-role rules below never
			// need to handle that case.
			if (organizationRole == ValdeRo.Model.NH.User.UserType.SuperAdmin)
				return Json(ResponseObject.FailWithMessage("Cannot add Super Admin."));

			var subInstanceId = organization.Id;
			// The caller's type in this organization drives the role rules that follow.
			var currentUserType = currentUser.GetType(subInstanceId);

			// On the main host, an Author caller may invite only non-admin roles such as Author or
			// Guest. In every other case, including any caller on a sub instance host,
			// PermissionsUtil decides from the caller's type and the requested type.
			if (!HostUrlFunctions.IsSubInstance(HttpContext) && currentUserType == ValdeRo.Model.NH.User.UserType.Author)
			{
				if (organizationRole == ValdeRo.Model.NH.User.UserType.SuperAdmin || organizationRole == ValdeRo.Model.NH.User.UserType.Admin || organizationRole == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
					return Json(ResponseObject.FailWithMessage("Member cannot add " + organizationRole.GetDescription()));
			}
			else
			{
				if (!PermissionsUtil.CanAddUserWithType(currentUserType, organizationRole))
					return Json(ResponseObject.FailWithMessage("You cannot add " + organizationRole.GetDescription()));
			}

			// The Editor cloud role needs a sub instance admin caller, whatever organization role
			// is requested.
			if (cloudRole == ValdeRo.Model.NH.User.UserCloudRole.Editor && !currentUser.IsSubInstanceAdmin(subInstanceId))
				return Json(ResponseObject.FailWithMessage("You cannot add Author"));

			if (currentUser.Email.Contains("旺旺") || (currentUser.Nickname?.Contains("旺旺") ?? false))
			{
				return Json(ResponseObject.FailWithMessage("Please try again later."));
			}

			// The list is split on commas and semicolons and each part is trimmed: "A; B,," gives
			// "A", "B" and two empty entries, and the loop skips the empty ones.
			var validEmails = userEmails.Split([',', ';']).Select(email => email.Trim()).ToList();

			// existingUsers holds local users that are ready to be added. notExistingAccounts
			// holds SSO responses that have no local user yet; these become users only after every
			// entry has passed validation.
			var existingUsers = new List<User>();
			var notExistingAccounts = new List<SsoResponse>();
			var session = _DbSessionManager.Current();
			// Each problem adds a fragment ending in "; ", so one response lists every bad entry,
			// not just the first.
			var errorMsg = "";
			foreach (var email in validEmails)
			{
				if (string.IsNullOrEmpty(email)) 
					continue;

				if (!ValdeRo.Model.NH.User.IsAllowedEmail(email, true))
				{
					errorMsg += $"'{email}' is not a valid email address; ";
					continue;
				}

				// Compared with the caller's DisplayEmail, ignoring case.
				if (currentUser.DisplayEmail.Equals(email, StringComparison.OrdinalIgnoreCase))
				{
					errorMsg += "You cannot invite yourself; ";
					continue;
				}

				SsoResponse? newAccount = null;

				User? inviteUser;

				// Testing path: the user is looked up locally by email under a fixed sub instance
				// id. A missing user is created with GetOrCreate and queued as a new account, and
				// inviteUser stays null, so that user skips the deactivation and membership checks
				// below.
				if (_HostingEnvironment.IsTesting())
				{
					inviteUser = ValdeRo.Model.NH.User.GetUserByEmail(email, SubInstance.AXSHARE_SUBINSTANCE_ID, session, true);
					if (inviteUser == null)
					{
						var user = await _UserActions.GetOrCreate(email, true, false, false);
                        newAccount = new SsoResponse(user, new SsoResponseOptions(true, true));
						notExistingAccounts.Add(newAccount);
                    }
					else
					{
                        newAccount = new SsoResponse(inviteUser, new SsoResponseOptions(true, true));
                    }
				}
				else
				{
					// Normal path: UserActions fetches or creates the account, and a local user is
					// then matched by its userId. With no local match the account is queued as
					// new; with a match, the local email is overwritten with the account's email.
					newAccount = await _UserActions.GetOrCreateQuaratiaUser(email);
					inviteUser = newAccount != null ? ValdeRo.Model.NH.User.GetUserByGuid(newAccount!.userId, session, true) : null;
					if (inviteUser == null)
					{
						notExistingAccounts.Add(newAccount!);
                    }
                    else
                    {
						inviteUser.SetEmail(newAccount!.userEmail);
					}
				}

                if (inviteUser != null)
				{
					// Deactivated or hidden users are reported and are not added to either list.
					if (inviteUser.DeactivatedOn != null || inviteUser.IsHidden)
					{
						errorMsg += $"'{email}' is a deactivated user; ";
						continue;
					}

					// The membership check applies only to users found locally; queued new
					// accounts are not checked here.
					var existingUser = inviteUser.UserToSubInstances.Any(x => x.SubInstance.Id == organization.Id);
					if (existingUser)
					{
						errorMsg += $"'{email}' is an existing user in the organization.; ";
						continue;
					}

					existingUsers.Add(inviteUser);
				}
			}

			// Any collected error ends the request before any invitation is made or any seat is
			// given, although the account lookups above may already have created accounts.
			if (errorMsg.Length > 0)
			{
				// Drops the trailing "; " of the last fragment, so "'x' is a deactivated user; "
				// becomes "'x' is a deactivated user".
				errorMsg = errorMsg[..^2];
				return Json(ResponseObject.FailWithMessage(errorMsg));
			}

			// Unless the Editor role is requested, both counts stay 0 and cloudSeat stays None;
			// the loops then see assigned equal to total and keep it None.
			var cloudAuthorSeatsTotal = 0;
			var cloudAuthorSeatsAssigned = 0;
			var cloudSeat = ValdeRo.Model.NH.User.CloudSeat.None;
			if (cloudRole == ValdeRo.Model.NH.User.UserCloudRole.Editor)
			{
				cloudAuthorSeatsTotal = await _LicenseUtil.GetCloudAuthorSeatsCount(organization);
				cloudAuthorSeatsAssigned = organization.GetAssignedCloudAuthorSeatsCount(session);
				// A seat is offered only while the assigned count is below the total. At or over
				// the total, every invitee starts and stays without a seat.
				if (cloudAuthorSeatsAssigned < cloudAuthorSeatsTotal)
				{
					cloudSeat = ValdeRo.Model.NH.User.CloudSeat.CloudAuthor;
				}
			}

            // SSO data for the inviting user is fetched once and passed to every invitation below.
            var currentUserSso = currentUser != null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true) : null;

            /* Existing Accounts */
			foreach (var user in existingUsers)
			{
				// Worked example: total 5, assigned 3, three Editor invitees. The first two get
				// CloudAuthor and raise assigned to 4 and then 5. For the third, assigned equals
				// total, so cloudSeat drops to None and stays None for everyone after, new
				// accounts included.
				if (cloudAuthorSeatsAssigned == cloudAuthorSeatsTotal)
				{
					cloudSeat = ValdeRo.Model.NH.User.CloudSeat.None;
				}
				// The false argument marks an account that already existed; the loop below passes
				// true for accounts that had no local user.
				await _OrganizationService.InviteUserToOrganization(currentUser, currentUserSso, user, organization, organizationRole, cloudRole, cloudSeat, false, session);
				if (cloudSeat == ValdeRo.Model.NH.User.CloudSeat.CloudAuthor)
				{
					cloudAuthorSeatsAssigned++;
				}

			}

			/* Not Existing Accounts */
			foreach (var ssoObject in notExistingAccounts)
			{
				// New accounts are synced or created as local users only here, after existing
				// users have been invited, so they draw only from the seats left over.
				var user = await _UserActions.SyncOrCreateAxShareUser(ssoObject, false);
				if (cloudAuthorSeatsAssigned == cloudAuthorSeatsTotal)
				{
					cloudSeat = ValdeRo.Model.NH.User.CloudSeat.None;
				}
				await _OrganizationService.InviteUserToOrganization(currentUser, currentUserSso, user, organization, organizationRole, cloudRole, cloudSeat, true, session);
				if (cloudSeat == ValdeRo.Model.NH.User.CloudSeat.CloudAuthor)
				{
					cloudAuthorSeatsAssigned++;
				}
			}
			return Json(ResponseObject.Success);
		}

		[HttpGet]
		[IsJson]
		[IgnoreCorsGate]
		[Authentication(AuthenticationRole.User)]
		[AllowReadOnlyMode]
		public async Task<ActionResult> GetUserOrganizations(User? currentUser, CancellationToken cancellationToken)
		{
			// The service result is materialized into a List for the typed response.
			var organizations = await _OrganizationService.GetUserOrganizations(currentUser, cancellationToken);

			var organizationsResult = organizations.ToList();

			return Json(new ResponseObject<List<OrganizationJs>>
			{
				success = true,
				data    = organizationsResult
			});
		}

		[HttpGet]
		[IsJson]
		[Authentication(AuthenticationRole.User)]
		[AllowReadOnlyMode]
		public async Task<ActionResult> GetUserOrganization(User? currentUser, Guid organizationId, CancellationToken cancellationToken)
		{
			var organization = await _OrganizationService.GetUserOrganization(currentUser, organizationId, cancellationToken);

			// A null from the service gives a plain failure with no message.
			if (organization == null)
				return Json(ResponseObject.Fail);

			return Json(new ResponseObject<OrganizationJs>
			{
				success = true,
				data    = organization
			});
		}

		[HttpGet]
		[IsJson]
		[Authentication(AuthenticationRole.User)]
		[AllowReadOnlyMode]
		public async Task<ActionResult> GetUserOrganizationsSubscriptionsInfo(User? currentUser)
		{
			var subscriptions = await _OrganizationService.GetUserOrganizationsSubscriptionsInfo(currentUser);

			return Json(new ResponseObject<List<OrganizationSubscriptionsInfo>>
			{
				success = true,
				data    = subscriptions
			});
		}

		// AccountSettings
		[HttpGet]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.Admin, SubInstanceAuthRole.Author, SubInstanceAuthRole.TechnicalAdmin)]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public async Task<ActionResult> GetAccounts(User? currentUser, string organizationId, SubInstance? organization)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			// On a sub instance host, only that host's own organization can be listed.
			if (HostUrlFunctions.IsSubInstance(HttpContext) && HostUrlFunctions.GetSubInstanceGuid(HttpContext) != organization.Id)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			// The caller needs a membership row in this organization, whatever the SubInstanceAuth
			// attribute allowed.
			var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			if (currentUserToSubInstance == null)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			var subInstanceId = organization.Id;

			var isSubInstanceAdmin = currentUser.IsSubInstanceAdmin(subInstanceId);

			// The admin flag is passed to GetUsers, and users whose email UserNameUtil recognizes
			// as a deleted-user email are dropped before rows are built.
			var users = organization.GetUsers(session, isSubInstanceAdmin).Where(user => !UserNameUtil.IsDeletedUserEmail(user.Email)).ToList();

			// IsSaml is true when the user has an identity provider. IsDeactivated and
			// IsRpSeatExpired are true whenever their dates are set. Seat flags are computed
			// against this organization.
			var accountRows = users.Select(user => new AccountRowJs {
				Id = user.Id,
				Email = user.DisplayEmail,
				Nickname = user.Nickname,
				CreatedOn = user.CreatedOn,
				JoinedOn = user.GetOrganizationJoinedDate(subInstanceId),
				Level = user.GetType(subInstanceId),
				IsSaml = user.IdentityProviderId != null,
				IsDeactivated = user.DeactivatedOn != null,
				IsRpEnterprise = user.IsRpEnterprise,
				TrialDaysLeft = user.GetTrialDays(subInstanceId),
				IsValidatedRpEnterprise = user.IsWhitelisted,
				QuaratiaRpRole = user.GetQuaratiaRpRole(subInstanceId),
				CloudRole = user.GetCloudRole(subInstanceId),
				IsCloudAuthorSeatAssigned = user.IsCloudAuthorSeatAssigned(organization!),
				SubInstanceId = subInstanceId,
				IsRpSeatExpired = user.RpAutoExpireDate != null,
				IsCloudAuthorSeatExpired = user.IsCloudAuthorSeatExpired(organization)
			}).ToList();

			// SSO data for all listed users comes in one call. Rows with an entry get
			// ProfileImageUrl and take the SSO nickname in place of the local one; rows without an
			// entry keep the local nickname and have no image.
			var ssoResponseList = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);
			// ToDictionary throws if two entries share a key.
			var idToSsoResponse = ssoResponseList.ToDictionary(x => x.Key, x =>x.Value);

			foreach (var accountRow in accountRows)
			{
				if (idToSsoResponse.TryGetValue(accountRow.Id, out var ssoResponse))
				{
					accountRow.ProfileImageUrl = ssoResponse.profileImageUrl;
					accountRow.Nickname = ssoResponse.nickname;
				}
			}

			return Json(new ResponseObject<ListJs<AccountRowJs>>
			{
				success = true,
				data = new ListJs<AccountRowJs>
				{
					Items = accountRows
				}
			});
		}

		[HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
		[LicenseCheck]
		public async Task<ActionResult> LeaveOrganization(User? currentUser, string organizationId, SubInstance? organization, Guid? newOwner = null)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			// The caller must have a membership row here; its Type decides whether ownership must
			// be handed over first.
			var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			if (currentUserToSubInstance == null)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			var currentUserType = currentUserToSubInstance.Type;

			var isCurrentUserSuperAdmin = currentUserType == ValdeRo.Model.NH.User.UserType.SuperAdmin;
			// This becomes the superAdmin argument of the removal call: the first super admin
			// found, replaced below when the caller is the super admin who is leaving.
			var superAdmin = organization.GetSuperAdminUsers(session).FirstOrDefault();

			if (isCurrentUserSuperAdmin)
			{
				var users = organization.GetUsers(session, false);
				// Each user is compared with the caller using !=. A super admin who is the only
				// user is refused before any new-owner check.
				var hasOtherUsers = users.Any(user => user != currentUser);
				if (!hasOtherUsers)
				{
					return Json(ResponseObject.FailWithMessage("You cannot leave the organization because you are the only user."));
				}
				// Both null and Guid.Empty count as no new owner chosen.
				if (newOwner == null || newOwner == Guid.Empty)
				{
					return Json(ResponseObject.FailWithMessage("Please select a new Super Admin before leaving."));
				}

				var newSuperAdmin = ValdeRo.Model.NH.User.GetUserByGuid((Guid)newOwner, session);
				if (newSuperAdmin == null)
				{
					return Json(ResponseObject.FailWithMessage("The selected user does not exist."));
				}

				// The new owner must be a member of this organization and must not already be a
				// super admin.
				var newSuperAdminToSubInstance = newSuperAdmin.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
				if (newSuperAdminToSubInstance == null)
				{
					return Json(ResponseObject.FailWithMessage("The selected user is not a member of the organization."));
				}

				if (newSuperAdminToSubInstance.Type == ValdeRo.Model.NH.User.UserType.SuperAdmin)
				{
					return Json(ResponseObject.FailWithMessage("You cannot select a super admin as the new owner of the organization."));
				}

				// Takes the new owner's accepted and open shared mappings inside this
				// organization. Mappings to filesystems owned by the leaving user are deleted, and
				// every other one is marked accepted.
				var newSuperAdminFsMappings = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(newSuperAdmin, session)
					.Concat(SharedFilesystemMapping.GetOpenUserSharedFilesystems(newSuperAdmin, session))
					.Where(fsMapping => fsMapping.Filesystem.SubInstanceId == organization.Id);

				foreach (var fsMapping in newSuperAdminFsMappings)
				{
					if (fsMapping.Filesystem.User == currentUser)
					{
						session.Delete(fsMapping);
					}
					else
					{
						fsMapping.Accepted = true;
					}
				}

				// The membership row is promoted before the caller is removed, so the removal call
				// receives the new owner as the super admin.
				superAdmin = newSuperAdmin;
				newSuperAdminToSubInstance.Type = ValdeRo.Model.NH.User.UserType.SuperAdmin;
			}

			// Only the caller is removed, through the same service call that
			// RemoveUsersFromOrganization uses.
			await _OrganizationService.RemoveUsersFromOrganization(
			   new List<User> { currentUser },
			   superAdmin,
			   organization,
			   session);

			// newOwner is passed exactly as received: null by default for non-super-admin callers,
			// or whatever the request supplied.
			await _PushNotificationsService.LeaveOrDeleteUsersFromOrganization(new LeaveOrDeleteUsersFromOrganizationArgs(new List<Guid> { currentUser.Id }, organization, newOwner));

			return Json(ResponseObject.Success);
		}

		[HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
		[LicenseCheck]
		public async Task<ActionResult> RemoveUsersFromOrganization(User? currentUser, string organizationId, SubInstance? organization, string usersToRemoveIds)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			if (string.IsNullOrEmpty(usersToRemoveIds))
				return Json(ResponseObject.FailWithMessage("You have not selected a user to remove."));

			var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			// Guests can never remove users. Because && binds tighter than ||, Authors are refused
			// only when the caller IsSubInstanceUser; other Authors pass and are limited by the
			// per-target rules below.
			if (currentUserToSubInstance == null || currentUserToSubInstance.Type == ValdeRo.Model.NH.User.UserType.Guest || currentUser.IsSubInstanceUser && currentUserToSubInstance.Type == ValdeRo.Model.NH.User.UserType.Author)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			// Blank entries are dropped. Guid.Parse throws FormatException for any other entry
			// that is not a GUID.
			var usersToRemoveIdsList = usersToRemoveIds.Split([',', ';'])
				.Where(x => !string.IsNullOrEmpty(x.Trim()))
				.Select(ids => Guid.Parse(ids.Trim()))
				.ToList();

			var usersToRemove = ValdeRo.Model.NH.User.GetUsersByGuid(usersToRemoveIdsList, session, true).ToList();

			var currentUserType = currentUserToSubInstance.Type;
			// Every target is checked before anyone is removed, so one target that may not be
			// removed fails the whole request.
			foreach (var user in usersToRemove)
			{
				var userToRemoveSubInstance = user.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
				if (userToRemoveSubInstance == null)
				{
					return Json(ResponseObject.FailWithMessage($"{user.Email} is not a member of the organization."));
				}

				var userTypeToRemove = userToRemoveSubInstance.Type;
				// A super admin can never be removed here; ownership changes only through
				// LeaveOrganization.
				if (userTypeToRemove == ValdeRo.Model.NH.User.UserType.SuperAdmin)
				{
					return Json(ResponseObject.FailWithMessage("Cannot remove a super admin."));
				}

				// Technical admins can be removed only by a super admin or a technical admin.
				if (currentUserType is not (ValdeRo.Model.NH.User.UserType.SuperAdmin or ValdeRo.Model.NH.User.UserType.TechnicalAdmin) &&
					userTypeToRemove == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
				{
					return Json(ResponseObject.FailWithMessage("You cannot remove a technical admin."));
				}

				// Admins can be removed by super admins, technical admins and admins; an Author
				// caller, for example, is refused.
				if (currentUserType is not (ValdeRo.Model.NH.User.UserType.SuperAdmin or ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
					&& currentUserType != ValdeRo.Model.NH.User.UserType.Admin
					&& userTypeToRemove == ValdeRo.Model.NH.User.UserType.Admin
					)
				{
					return Json(ResponseObject.FailWithMessage("You cannot remove an admin."));
				}
			}

			// The first super admin found is passed to the removal service together with all
			// validated targets.
			var superAdmin = organization.GetSuperAdminUsers(session).FirstOrDefault();
			await _OrganizationService.RemoveUsersFromOrganization(usersToRemove, superAdmin, organization, session);

			await _PushNotificationsService.LeaveOrDeleteUsersFromOrganization(new LeaveOrDeleteUsersFromOrganizationArgs(usersToRemove.Select(u => u.Id).ToList(), organization));
			return Json(ResponseObject.Success);
		}

		[HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
		[LicenseCheck]
		public async Task<ActionResult> DeleteOrganization(User? currentUser, string organizationId, SubInstance? organization)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			// Only the organization's super admin may delete it.
			if (currentUserToSubInstance == null || currentUserToSubInstance.Type != ValdeRo.Model.NH.User.UserType.SuperAdmin)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			// All of the organization's filesystems are loaded, with true passed as is, and
			// deleted one by one.
			var filesystems = Filesystem.GetAllSubInstanceFilesystems(organization.Id, true, session);
			try
			{
				// The first failed result or exception stops the loop. Filesystems already deleted
				// stay deleted, while the memberships and the organization itself are left as they
				// were.
				foreach (var filesystem in filesystems)
				{
					var deleteResult = await _FilesystemService.Delete(currentUser, filesystem);

					if (!deleteResult.Success)
					{
						return Json(ResponseObject.FailWithMessage("Unable to delete some organization workspaces. Please review your workspaces."));
					}
				}
			}
			catch
			{
				return Json(ResponseObject.FailWithMessage("Unable to delete some organization workspaces. Please review your workspaces."));
			}
			

			// Reached only after every filesystem was deleted. Memberships are removed and the
			// organization is marked with a UTC DeletedOn stamp; it is not removed from the
			// session.
			UserToSubInstance.DeleteByOrganizationId(organization.Id, session);
			organization.DeletedOn = DateTime.UtcNow;

            await _PushNotificationsService.DeleteOrganization(new DeleteOrganizationArgs(organization));

			return Json(ResponseObject.Success);
		}
		#endregion

		#region Shared filesystemMapping
		[HttpGet]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public ActionResult GetFilesystemMappingsForOrganization(User? currentUser, string organizationId, SubInstance? organization)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			// Permission is checked here, not by attribute: only sub instance admins may list the
			// shared mappings.
			if (!currentUser.IsSubInstanceAdmin(organization.Id))
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var sharedFilesystemMappingJsList = _OrganizationService.GetFilesystemMappingsForOrganization(organization.Id).ToList();

			return Json(new ResponseObject<List<SharedFilesystemMappingJs>>
			{
				success = true,
				data = sharedFilesystemMappingJsList
			});
		}
		#endregion


		[HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
		[LicenseCheck]
		public async Task<ActionResult> SetCloudRole(User? currentUser, string organizationId, SubInstance? organization, string userIds, User.UserCloudRole cloudRole)
		{
			// On-premises deployments refuse cloud role changes.
			if (AxConfig.ON_PREM)
				return Json(ResponseObject.FailWithMessage("Access Denied"));

			var session = _DbSessionManager.Current();

			if (!currentUser.IsSubInstanceAdmin(organization.Id))
				return Json(ResponseObject.FailWithMessage("You do not have permissions to change the role."));

			// Blank entries are dropped. Guid.Parse throws for any other entry that is not a GUID.
			var userIdsGuid = userIds.Split([',', ';'])
				.Where(x => !string.IsNullOrEmpty(x.Trim()))
				.Select(ids => Guid.Parse(ids.Trim()))
				.ToList();

			var usersToEdit = ValdeRo.Model.NH.User.GetUsersByGuid(userIdsGuid, session, true).ToList();

			// Totals are read once; cloudAuthorSeatsAssigned is then kept locally as each user
			// gains or loses a seat.
			var cloudAuthorSeatsTotal = await _LicenseUtil.GetCloudAuthorSeatsCount(organization);
			var cloudAuthorSeatsAssigned = organization.GetAssignedCloudAuthorSeatsCount(session);
			var seatAssignmentsModified = false;

			foreach (var user in usersToEdit)
			{
				var currentCloudRole = user.GetCloudRole(organization);
				var currentCloudAuthorSeat = user.GetCloudSeat(organization);
				// Worked example: total 2, assigned 1, three Viewers promoted to Editor. The first
				// finds a free seat, gets CloudAuthor, and assigned becomes 2. The other two
				// become Editors with CloudSeat.None.
				var hasAvailableCloudAuthorSeat = cloudAuthorSeatsAssigned < cloudAuthorSeatsTotal;

				// Set new user's organization cloud role
				if (cloudRole == ValdeRo.Model.NH.User.UserCloudRole.Editor && currentCloudRole == ValdeRo.Model.NH.User.UserCloudRole.Viewer)
				{
					if (hasAvailableCloudAuthorSeat)
					{
						user.SetOrganizationRoles(organization, userCloudRole: cloudRole, cloudSeat: ValdeRo.Model.NH.User.CloudSeat.CloudAuthor);
						cloudAuthorSeatsAssigned++;
						seatAssignmentsModified = true;
					}
					else
					{
						user.SetOrganizationRoles(organization, userCloudRole: cloudRole, cloudSeat: ValdeRo.Model.NH.User.CloudSeat.None);
					}
				}
				else if (cloudRole == ValdeRo.Model.NH.User.UserCloudRole.Viewer && currentCloudRole == ValdeRo.Model.NH.User.UserCloudRole.Editor)
				{
					// A demotion from Editor frees a seat only if the user held one. It always
					// sets the seat to None and marks the assignments as changed.
					cloudAuthorSeatsAssigned -= user.IsCloudAuthorSeatAssigned(organization) ? 1 : 0;
					user.SetOrganizationRoles(organization, userCloudRole: cloudRole, cloudSeat: ValdeRo.Model.NH.User.CloudSeat.None);
					seatAssignmentsModified = true;
				}
				else
				{
					// Any other transition, Editor to Editor for example, sets the role without
					// passing a cloudSeat argument.
					user.SetOrganizationRoles(organization, userCloudRole: cloudRole);
				}

				// An expired seat marker is cleared for every edited user, whatever the role
				// change.
				if (user.IsCloudAuthorSeatExpired(organization))
				{
					user.ClearOrganizationCloudUserSeatExpired(organization);
				}

				// Analytics
				var newCloudAuthorSeat = user.GetCloudSeat(organization);
				// The seat is read again after the change; analytics are sent only when it differs
				// from the seat before.
				if (currentCloudAuthorSeat != newCloudAuthorSeat)
				{
					await _AnalyticsService.CloudAuthorSeatChanged(currentUser, organization, user, newCloudAuthorSeat == ValdeRo.Model.NH.User.CloudSeat.CloudAuthor);
				}

				// Every edited user triggers an access-change notification, even when nothing
				// changed.
				await _PushNotificationsService.UserOrganizationAccessChanged(new UserOrganizationAccessChangedArgs(organization, user));
			}

			// LicenseCheck runs once, after the loop, only if some user gained a seat or any
			// Editor was demoted.
			if (seatAssignmentsModified)
			{
				await _LicenseUtil.LicenseCheck(organization);
			}

			return Json(ResponseObject.Success);
		}

		// Seats
		[HttpGet]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[AllowReadOnlyMode]
		[OnPremDisabled]
		[SubInstanceAuth(
			SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.Admin, SubInstanceAuthRole.Author, SubInstanceAuthRole.TechnicalAdmin)]
		[LicenseCheck]
		public async Task<ActionResult> GetSubscriptions(User? currentUser, string organizationId, SubInstance? organization)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage($"Organization is invalid"));

			// GetTypeOrDefault gives null when the caller has no type in this organization.
			var currentUserType = currentUser.GetTypeOrDefault(organization);
			if (currentUserType == null)
				return Json(ResponseObject.FailWithMessage($"Organization is invalid"));

			var subscriptions = new List<CloudSubscription>();
			try
			{
				// Any portal exception becomes a failure message instead of surfacing.
				subscriptions = await _PortalService.GetOrganizationSubscriptionsAsync(organization);
			}
			catch
			{
				return Json(ResponseObject.FailWithMessage("Unable to get organization subscriptions"));
			}

			var currentDate = DateTime.UtcNow.Date;

			// IsExpired is the inverse of IsActive(). IsOwner compares the caller's email with the
			// owner email, ignoring case.
			var subscriptionInfoList = subscriptions
				.Select(subscription => new CloudSubscriptionInfo
				{
					Subscription = subscription,
					IsExpired = !subscription.IsActive(),
					IsOwner = string.Equals(currentUser.Email, subscription.OwnerEmail, StringComparison.OrdinalIgnoreCase)
				})
				.ToList();

			return Json(new ResponseObject<List<CloudSubscriptionInfo>>
			{
				success = true,
				data = subscriptionInfoList
			});
		}

		[HttpGet]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.Admin, SubInstanceAuthRole.Author, SubInstanceAuthRole.TechnicalAdmin)]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public async Task<ActionResult> GetSeatsAndLicensesInfo(User? currentUser, string organizationId, SubInstance? organization)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);
			if (isSubInstance && HostUrlFunctions.GetSubInstanceGuid(HttpContext) != organization.Id)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			if (currentUserToSubInstance == null)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			// Publisher seat totals are read only on a sub instance host, and cloud author totals
			// are 0 on premises; the matching user counts below follow the same conditions.
			var rpPublisherSeatsTotal = isSubInstance ? await _LicenseUtil.GetRpPublisherSeatsCount(organization) : 0;
			var cloudAuthorSeatsTotal = AxConfig.ON_PREM ? 0 : await _LicenseUtil.GetCloudAuthorSeatsCount(organization);

			var users = organization.GetUsers(session, false).ToList();

			// Editors are split by seat: CloudAuthor counts as with a seat and None as without.
			// Users with other roles fall in neither count.
			var cloudAuthorUsersWithSeatCount = AxConfig.ON_PREM ? 0 : users.Count(user =>
				user.GetCloudRole(organization) == ValdeRo.Model.NH.User.UserCloudRole.Editor && user.GetCloudSeat(organization) == ValdeRo.Model.NH.User.CloudSeat.CloudAuthor);
			var cloudAuthorUsersWithoutSeatCount = AxConfig.ON_PREM ? 0 : users.Count(user =>
				user.GetCloudRole(organization) == ValdeRo.Model.NH.User.UserCloudRole.Editor && user.GetCloudSeat(organization) == ValdeRo.Model.NH.User.CloudSeat.None);
			// Publishers who are not IsRpEnterprise count as having a seat. Enterprise publishers
			// who are not whitelisted count as having neither. Whitelisted enterprise publishers
			// are in neither count.
			var rpPublisherUsersWithSeatCount = isSubInstance ? users.Count(user =>
				user.GetQuaratiaRpRole(organization) == ValdeRo.Model.NH.User.UserQuaratiaRpRole.Publisher && !user.IsRpEnterprise) : 0;
			var rpPublisherUsersWithoutSeatOrLicenseCount = isSubInstance ? users.Count(user =>
				user.GetQuaratiaRpRole(organization) == ValdeRo.Model.NH.User.UserQuaratiaRpRole.Publisher && user.IsRpEnterprise && !user.IsWhitelisted) : 0;

			var seatsAndLicensesInfo = new SeatsAndLicensesInfo
			{
				CloudAuthorSeatsTotal = cloudAuthorSeatsTotal,
				CloudAuthorUsersWithSeatCount = cloudAuthorUsersWithSeatCount,
				RpPublisherSeatsTotal = rpPublisherSeatsTotal,
				CloudAuthorUsersWithoutSeatCount = cloudAuthorUsersWithoutSeatCount,
				RpPublisherUsersWithSeatCount = rpPublisherUsersWithSeatCount,
				RpPublisherUsersWithoutSeatOrLicenseCount = rpPublisherUsersWithoutSeatOrLicenseCount
			};

			return Json(new ResponseObject<SeatsAndLicensesInfo>
			{
				success = true,
				data = seatsAndLicensesInfo
			});
		}

		/// <summary>
		/// Decides whether the caller may change one of this organization's subscriptions. The
		/// caller must be a member, and the subscription must be one the portal returns for the
		/// organization. The owner, matched by email ignoring case, always passes. Anyone else
		/// passes only when allowOnlyForSubscriptionOwner is false, the subscription is admin
		/// managed, and the caller's membership type is an admin type. A portal exception yields
		/// false.
		/// </summary>
		private async Task<bool> CanChangeSubscription(User? currentUser, SubInstance? organization, string subscriptionId, bool allowOnlyForSubscriptionOwner)
		{
            var currentUserToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
            if (currentUserToSubInstance == null)
                return false;

            var subscriptions = new List<CloudSubscription>();
            try
            {
                subscriptions = await _PortalService.GetOrganizationSubscriptionsAsync(organization);
            }
            catch
            {
				return false;
            }

            // Guid.Parse runs inside the predicate. An invalid subscriptionId throws only when at
            // least one subscription exists, and the callers' catch blocks turn that into a
            // failure; with no subscriptions the method just returns false.
            var subscription = subscriptions.FirstOrDefault(sub => sub.SubscriptionId.Equals(Guid.Parse(subscriptionId)));
            if (subscription == null)
                return false;

			if (subscription.OwnerEmail.Equals(currentUser.Email, StringComparison.InvariantCultureIgnoreCase))
				return true;

			if (allowOnlyForSubscriptionOwner)
				return false;

			return subscription.IsAdminManaged && ValdeRo.Model.NH.User.IsAdminType(currentUserToSubInstance.Type);
        }

        [HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremDisabled]
        [LicenseCheck]
		public async Task<ActionResult> SetCloudAuthorSeatsBulk(User? currentUser, string organizationId, SubInstance? organization, string userIds, bool assignSeats)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Subinstance not found."));

			var session = _DbSessionManager.Current();

			var userIdsGuid = new List<Guid>();
			try
			{
                // Any entry that is not a GUID ends the request with "Invalid user ID." before any
                // lookup.
                userIdsGuid = userIds.Split([',', ';'])
                            .Where(x => !string.IsNullOrEmpty(x.Trim()))
                            .Select(ids => Guid.Parse(ids.Trim()))
                            .ToList();
            } catch {
                return Json(ResponseObject.FailWithMessage("Invalid user ID."));
			}

			var userToSubinstancesToUpdate = new List<(User User, UserToSubInstance UserToSubInstance)>();
            // Every user is validated before any seat changes. An unknown, deactivated, Viewer,
            // non-member or not-assignable user ends the request with nothing updated.
            foreach (var id in userIdsGuid)
            {
                var user = ValdeRo.Model.NH.User.GetUserByGuid(id, session, true);
                if (user == null)
                    return Json(ResponseObject.FailWithMessage("Invalid user. Please refresh page and retry."));
				if (user.DeactivatedOn != null)
					return Json(ResponseObject.FailWithMessage("Cannot change cloud author seat status for deactivated users."));
				if (user.GetCloudRole(organization.Id) == ValdeRo.Model.NH.User.UserCloudRole.Viewer)
					return Json(ResponseObject.FailWithMessage("Cannot change cloud author seat status for Viewers."));

                // SingleOrDefault throws if a user has more than one membership row for this
                // organization.
                var userToChangeUts = user.UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == organization.Id);
                if (userToChangeUts == null)
                    return Json(ResponseObject.FailWithMessage(user.Email + " is not a member of the organization."));

                var currentUserType = currentUser.GetType(organization.Id);
                var userToChangeUserType = userToChangeUts.Type;

                if (!PermissionsUtil.CanAssignCloudAuthorSeat(currentUserType, userToChangeUserType))
                    return Json(ResponseObject.FailWithMessage("You do not have permission to assign a cloud author seat for user " + user.Email + "."));

                userToSubinstancesToUpdate.Add((user, userToChangeUts));
            }


			// Capacity is checked only when assigning, and only users without a seat are counted.
			// With 10 seats, 8 assigned and 3 selected of whom 2 have None, 8 + 2 = 10 is allowed;
			// if all 3 had None, 11 > 10 is refused.
			if (assignSeats)
			{
                var cloudAuthorSeatsCount = await _LicenseUtil.GetCloudAuthorSeatsCount(organization);
                var assignedSeatsCount = organization.GetAssignedCloudAuthorSeatsCount(session);
                var changeRpRoleCount = userToSubinstancesToUpdate.Count(uts => uts.UserToSubInstance.CloudSeat == ValdeRo.Model.NH.User.CloudSeat.None);

                if (assignedSeatsCount + changeRpRoleCount > cloudAuthorSeatsCount)
                    return Json(ResponseObject.FailWithMessage("Not enough seats are available. Please upgrade to add more seats."));
            }

			foreach (var (user, userToChangeUts) in userToSubinstancesToUpdate)
			{
                // Assigning or removing a seat also clears CloudAutoExpireDate. Analytics are sent
                // for every selected user, even one whose seat did not change.
                userToChangeUts.CloudSeat = assignSeats ? ValdeRo.Model.NH.User.CloudSeat.CloudAuthor : ValdeRo.Model.NH.User.CloudSeat.None;
                userToChangeUts.CloudAutoExpireDate = null;

                await _AnalyticsService.CloudAuthorSeatChanged(currentUser, userToChangeUts.SubInstance, user, assignSeats);
            }

            // LicenseCheck runs only after assigning, not after removing.
            if (assignSeats)
			{
                await _LicenseUtil.LicenseCheck(organization);
            }

            return Json(ResponseObject.Success);
		}


        [HttpPost]
        [IsJson]
        [OrganizationLoad]
        [SkipLicenseForEnterprise]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremDisabled]
        [LicenseCheck]
        public async Task<ActionResult> SetCloudAuthorSeat(User? currentUser, string organizationId, SubInstance? organization, string userToChangeId, bool assignSeat)
        {
            if (organization == null)
                return Json(ResponseObject.FailWithMessage("Subinstance not found."));

            var session = _DbSessionManager.Current();

            if (string.IsNullOrEmpty(userToChangeId))
                return Json(ResponseObject.FailWithMessage("Invalid user ID."));

            // Guid.Parse throws for a non-empty id that is not a GUID.
            var userToChangeIdGuid = Guid.Parse(userToChangeId);
            var userToChange = ValdeRo.Model.NH.User.GetUserByGuid(userToChangeIdGuid, session, true);
            if (userToChange == null)
                return Json(ResponseObject.FailWithMessage("Invalid user. Please refresh page and retry."));
            if (userToChange.DeactivatedOn != null)
                return Json(ResponseObject.FailWithMessage("Cannot change cloud author seat status for deactivated users."));
            if (userToChange.GetCloudRole(organization.Id) == ValdeRo.Model.NH.User.UserCloudRole.Viewer)
                return Json(ResponseObject.FailWithMessage("Cannot change cloud author seat status for Viewers."));

            var userToChangeUts = userToChange.UserToSubInstances.SingleOrDefault(u => u.SubInstance.Id == organization.Id);
            if (userToChangeUts == null)
                return Json(ResponseObject.FailWithMessage(userToChange.Email + " is not a member of the organization."));

            var currentUserType = currentUser.GetType(organization.Id);
            var userToChangeUserType = userToChangeUts.Type;

            if (!PermissionsUtil.CanAssignCloudAuthorSeat(currentUserType, userToChangeUserType))
                return Json(ResponseObject.FailWithMessage("You do not have permission to assign a cloud author seat for user " + userToChange.Email + "."));


            var cloudAuthorSeatsCount = await _LicenseUtil.GetCloudAuthorSeatsCount(organization);
            var assignedSeatsCount = organization.GetAssignedCloudAuthorSeatsCount(session);
            // A new seat is refused only when the assigned count equals the total. Removals, and
            // users who already hold a seat, always pass.
            if (assignSeat && userToChangeUts.CloudSeat == ValdeRo.Model.NH.User.CloudSeat.None && assignedSeatsCount == cloudAuthorSeatsCount)
                return Json(ResponseObject.FailWithMessage("You have reached or will exceed your available Cloud author seats. To assign more Cloud authors, the subscription owner can add seats on the Billing page."));

            // CloudAutoExpireDate is cleared whether the seat is assigned or removed.
            userToChangeUts.CloudSeat = assignSeat ? ValdeRo.Model.NH.User.CloudSeat.CloudAuthor : ValdeRo.Model.NH.User.CloudSeat.None;
            userToChangeUts.CloudAutoExpireDate = null;

            await _AnalyticsService.CloudAuthorSeatChanged(currentUser, userToChangeUts.SubInstance, userToChange, assignSeat);

            if (assignSeat)
            {
                await _LicenseUtil.LicenseCheck(organization);
            }

            return Json(ResponseObject.Success);
        }



        [HttpPost]
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremDisabled]
		[LicenseCheck]
        public async Task<ActionResult> AssignSubscription(User? currentUser, string organizationId, SubInstance? organization, string subscriptionCode)
        {
            if (organization == null)
                return Json(ResponseObject.FailWithMessage("Organization is invalid"));

            if (string.IsNullOrEmpty(subscriptionCode))
                return Json(ResponseObject.FailWithMessage("Subscription code is required"));

            if (!currentUser.IsSubInstanceAdmin(organization.Id))
                return Json(ResponseObject.FailWithMessage("You do not have permissions to perform this action"));

            try
            {
                // The portal's success flag is passed through. On failure the message comes from
                // GetMessageForCode, and any exception gives a fixed message.
                var response = await _PortalService.AssignSubscriptionToOrganization(organization, subscriptionCode);

                var message = string.Empty;
                if (!response.success)
                {
                    message = GetMessageForCode(response.errorCode);
                }

                return Json(new ResponseObject
                {
                    success = response.success,
                    message = message
				});
            }
            catch
            {
                return Json(ResponseObject.FailWithMessage("Unable to assign subscription"));
            }
		}

        /// <summary>
        /// Turns a portal error code into the text shown to the user; null or any code not listed
        /// gets the generic fallback.
        /// </summary>
        private string GetMessageForCode(AssignSubscriptionError? errorCode)
        {
            return errorCode switch
            {
                AssignSubscriptionError.SubscriptionInvalid => "This subscription code is invalid. Please check for typos and try again.",
                AssignSubscriptionError.SubscriptionInUse => "This subscription code is already assigned to another organization. Please contact the subscription owner for assistance.",
                AssignSubscriptionError.SubscriptionExpired => "This subscription code has expired and cannot be assigned. Please use a valid code.",
                AssignSubscriptionError.SubscriptionNoOp => "This subscription code is already assigned to your organization. No further action is needed.",
                _ => "Something went wrong while assigning the subscription. Please try again or contact support@quaratia.example if the issue persists."
            };
        }

		// Guests
        [HttpPost]
		[IsJson]
		[OrganizationLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceAuth(SubInstanceAuthRole.Author)]
        [LicenseCheck]
        public ActionResult ChangeGuestsToMembers(User? currentUser, string organizationId, SubInstance? organization, ChangeGuestsToMembersRequest request)
		{
			if (organization == null)
				return Json(ResponseObject.FailWithMessage("Organization is invalid"));

			if (!request.UserEmails.Any())
				return Json(ResponseObject.FailWithMessage("Please specify at least one email address."));

			// With no user, or a caller who is a Guest here, the action is refused.
			var currentUserToSubInstance = currentUser?.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
			if (currentUserToSubInstance == null || currentUserToSubInstance.Type == ValdeRo.Model.NH.User.UserType.Guest)
				return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));

			var session = _DbSessionManager.Current();

			// Users are looked up by the given emails within this organization; emails with no
			// match are ignored without error.
			var guests = ValdeRo.Model.NH.User.GetUsersByEmail(request.UserEmails, organization.Id, session);

			var guestIds = guests.Select(x => x.Id);
			var uts = UserToSubInstance.GetUserToSubInstancesByGuid(organization.Id, guestIds, session);

			// Only Guest memberships become Author; rows that already have another type are left
			// unchanged.
			foreach (var userToSubInstance in uts)
			{
				if (userToSubInstance.Type == ValdeRo.Model.NH.User.UserType.Guest)
				{
					userToSubInstance.Type = ValdeRo.Model.NH.User.UserType.Author;
				}
			}

			return Json(ResponseObject.Success);
		}

        // Admin Subscription Management
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [OrganizationLoad]
        [OnPremDisabled]
        public async Task<ActionResult> SetSubscriptionAdminManagement(SubInstance? organization, string organizationId, User? currentUser, string subscriptionId, bool adminManaged)
        {
            try
            {
				// True restricts this to the subscription owner; admins of an admin-managed
				// subscription are not enough here.
				var canChangeSubscription = await CanChangeSubscription(currentUser, organization, subscriptionId, true);
				if (!canChangeSubscription)
					return Json(ResponseObject.FailWithMessage("Insufficient permissions to complete this action"));

                var response = await _PortalService.SetSubscriptionManagement(organization, subscriptionId, currentUser.Email, adminManaged);
                if (!response.success)
                {
                    // A missing payment method gets its own message; every other error code shares
                    // the generic one.
                    var errorMsg = response.errorCode == SetAdminManagementError.NoPaymentMethod
                        ? "You must have payment information saved in the Quaratia Portal to enable admin subscription management"
                        : "Failed to enable admin subscription management";
                    return Json(ResponseObject.FailWithMessage(errorMsg));
                }

                return Json(ResponseObject.Success);
            }
            catch
            {
				return Json(ResponseObject.FailWithMessage("Failed to enable admin subscription management"));
            }
        }

		// Cancel Subscription Seats
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [OrganizationLoad]
		[OnPremDisabled]
        public async Task<ActionResult> CancelSubscriptionSeats(SubInstance? organization, string organizationId, User? currentUser, string subscriptionId, int rpPublisherCanceled, int cloudAuthorCanceled)
        {
            try
            {
                // False lets the owner, or an admin of an admin-managed subscription, cancel
                // seats; both counts go to the portal as given.
                var canChangeSubscription = await CanChangeSubscription(currentUser, organization, subscriptionId, false);
                if (!canChangeSubscription)
                    return Json(ResponseObject.FailWithMessage("Insufficient permissions to complete this action"));

                var response = await _PortalService.ModifyCloudSubscriptionSeats(organization, subscriptionId, rpPublisherCanceled, cloudAuthorCanceled);
                if (!response.success)
                {
                    return Json(ResponseObject.FailWithMessage("Failed to modify subscription seats"));
                }

                return Json(ResponseObject.Success);
            }
            catch
            {
                return Json(ResponseObject.FailWithMessage("Failed to modify subscription seats"));
            }
        }

		// Purchase Seats
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [OnPremDisabled]
        public async Task<ActionResult> GetSubscriptionPurchaseInfo(string organizationId, SubInstance? organization, User? currentUser, string subscriptionId)
        {
            try
            {
                // Uses the same permission rule as cancelling seats.
                var canChangeSubscription = await CanChangeSubscription(currentUser, organization, subscriptionId, false);
                if (!canChangeSubscription)
                    return Json(ResponseObject.FailWithMessage("Insufficient permissions to complete this action"));

                var purchaseInfo = await _PortalService.GetSubscriptionPurchaseInfo(subscriptionId);
                // With no stored card stub, the purchase info is not returned.
                if (purchaseInfo.CreditCardStub == null)
                {
                    return Json(ResponseObject.FailWithMessage("You must have payment information saved in the Quaratia Portal to add seats to this subscription"));
                }

                return Json(new ResponseObject<SubscriptionPurchaseInfo>
                {
                    success = true,
                    data = purchaseInfo
                });
            }
            catch
            {
                return Json(ResponseObject.FailWithMessage("Unable to retrieve subscription purchase info"));
            }
        }

        [HttpPost]
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [OnPremDisabled]
        public async Task<ActionResult> AddSeatsToSubscription(SubInstance? organization, string organizationId, User? currentUser, string subscriptionId, List<CloudProduct> products)
        {
            try
            {
                var canChangeSubscription = await CanChangeSubscription(currentUser, organization, subscriptionId, false);
                if (!canChangeSubscription)
                    return Json(ResponseObject.FailWithMessage("Insufficient permissions to complete this action"));

                var response = await _PortalService.AddSeatsToSubscription(organization, subscriptionId, currentUser.Email, products);
                if (!response.success)
                {
                    return Json(ResponseObject.FailWithMessage("Failed to add seats to subscription"));
                }

				// The result holds the portal's PurchaseId and echoes the products from the
				// request.
				var result = new AddSeatsToSubscriptionResult
				{
					PurchaseId = response.PurchaseId,
					Products = products
				};

                return Json(new ResponseObject<AddSeatsToSubscriptionResult>
				{
					success = true,
					data = result
				});
            }
            catch
            {
                return Json(ResponseObject.FailWithMessage("Unable to add seats to subscription"));
            }
        }
		#region Freemium limit indicator
        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
		[Authentication(AuthenticationRole.User)]
		public ActionResult GetStatuses()
		{
			// Projects the fixed system statuses into JS objects; the result does not depend on
			// the user or an organization.
			var shortcutStatusJsList = ShortcutStatus.SystemStatuses()
				.Select(s => new ShortcutStatusJs
				{
					Id = s.Id,
					Name = s.Name,
					SortOrder = s.SortOrder,
					BackgroundColor = s.BackgroundColor,
					TextColor = s.TextColor
				}).ToList();

			return Json(new ResponseObject<List<ShortcutStatusJs>>
			{
				success = true,
				data = shortcutStatusJsList
			});
		}

        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(
			SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.Admin, SubInstanceAuthRole.Author, SubInstanceAuthRole.TechnicalAdmin
			)]
		[OrganizationLoad]
        public async Task<ActionResult> GetOrganizationCloudPlusStatus(SubInstance? organization, string organizationId)
        {
            if (organization == null)
                return Json(ResponseObject.FailWithMessage("Organization is invalid"));

            var session = _DbSessionManager.Current();
            // The subscription state is returned to the client but is not part of the freemium
            // decision.
            var isSubscribed = await _PortalService.IsSubscribedAsync(organization);

            var documentsCount = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Document);
            var whiteboardsCount = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Whiteboard);
            var templatesCount = FilesystemNode.GetNumberOfPublishedTemplatesForSubInstance(organization, session);
            var librariesCount = FilesystemNode.GetNumberOfLibrariesForSubInstance(organization, session, true);

            // A limit is exceeded only when a count is strictly above it: 10 documents is within,
            // 11 exceeds. The same numbers are sent as the Limit fields below, so they must change
            // together. The reported flag is also off for sub instances and when
            // isAllUsersWorkspace holds.
            var isFreemiumExceeded = documentsCount > 10 || whiteboardsCount > 3 || templatesCount > 1 || librariesCount > 1;
            var isAllUsersWorkspace = organization.Id == Guid.Empty;

			// The whitelist state and its expiration are reported next to the freemium flag and
			// are not combined with it.
			var isWhitelisted = _FreemiumWhitelistService.IsWhitelisted(organization.Id);

            return Json(new ResponseObject<SubInstanceCloudPlusStatus>
            {
                success = true,
                data = new SubInstanceCloudPlusStatus
                {
                    SubInstanceId = organization.Id,
                    IsSubscribed = isSubscribed,
                    IsFreemiumExceeded = (isFreemiumExceeded && !organization.IsSubInstance && !isAllUsersWorkspace),
                    DocumentsCount = documentsCount,
                    WhiteboardsCount = whiteboardsCount,
                    TemplatesCount = templatesCount,
                    LibrariesCount = librariesCount,
                    DocumentsLimit = 10,
                    WhiteboardsLimit = 3,
                    TemplatesLimit = 1,
					LibrariesLimit = 1,
					IsWhitelisted = isWhitelisted,
                    WhitelistExpiration = _FreemiumWhitelistService.WhitelistExpiration
                }
            });
        }
        #endregion
    }
}
