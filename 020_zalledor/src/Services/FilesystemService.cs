/*
 * Manages workspaces, which are Filesystem records holding a tree of FilesystemNode entries. It
 * creates them with their root folder, lists them for a user, handles sharing, invitations and
 * joining, moves nodes between folders and workspaces, and deletes workspaces or nodes. Every
 * method works on the NHibernate session from DbSessionManager, and none of them commits a
 * transaction. Creation and moves update the search index through IIndexService. Sharing, joining,
 * moving and deleting also produce FeedService events, push notifications or invitation emails.
 * Many methods read the sub-instance from the current HTTP context and throw
 * InvalidOperationException when no request is active.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Quaratia.Cloud.Mailer.Templates;
using Microsoft.AspNetCore.WebUtilities;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using zalledor.Utils;

namespace zalledor.Services;

/// <summary>
/// A primary-constructor service whose only state is the injected dependencies, copied into
/// readonly fields, plus one static readonly regex. All per-call data lives in the shared session
/// or in locals.
/// </summary>
public class FilesystemService(
	IHttpContextAccessor httpContextAccessor,
	Utils.DbSessionManager dbSessionManager,
	Utils.UserActions userActions,
	Authentication.ProxyAuthentication proxyAuthentication,
	IPushNotificationsService pushNotificationsService,
	IEmailService emailService,
	FeedService feedService,
	Infrastructure.Current current,
	System.IServiceProvider provider,
	Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment,
	Utils.ILicenseUtil licenseUtil,
	Interfaces.IIndexService indexService,
	Interfaces.IPortalService portalService)
{
	/// <summary>
	/// The fields mirror the constructor parameters one to one. Every method that reads
	/// _HttpContextAccessor throws InvalidOperationException when HttpContext is null.
	/// </summary>
	private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
	private readonly Utils.DbSessionManager _DbSessionManager = dbSessionManager;
	private readonly Utils.UserActions _UserActions = userActions;
	private readonly Authentication.ProxyAuthentication _ProxyAuthentication = proxyAuthentication;
	private readonly IPushNotificationsService _PushNotificationsService = pushNotificationsService;
	private readonly IEmailService _EmailService = emailService;
	private readonly FeedService _FeedService = feedService;
	private readonly Infrastructure.Current _Current = current;
	private readonly IServiceProvider _Provider = provider;
	private readonly Microsoft.Extensions.Hosting.IHostEnvironment _HostEnvironment = hostEnvironment;
	private readonly Utils.ILicenseUtil _LicenseUtil = licenseUtil;
	private readonly zalledor.Services.Interfaces.IIndexService _IndexService = indexService;
	private readonly zalledor.Services.Interfaces.IPortalService _PortalService = portalService;

	/// <summary>
	/// Creates an ordinary workspace and its root folder in the current session, then indexes the
	/// root folder as the creating user. Success is always set true on the returned result.
	/// </summary>
	public async Task<CreateFilesystemResult> CreateFilesystem(User currentUser, string name, Guid subInstanceId, CreateFilesystemOptions options)
	{
		var session = _DbSessionManager.Current();

		var filesystem = Filesystem.Create(currentUser, name, session, options.DefaultMappingType, subInstanceId);
		filesystem.HttpsOnly = true;
		// View-only is applied only when both the option asks for it and the user is a
		// sub-instance user, so the option is ignored for anyone else.
		filesystem.UserViewOnly = currentUser.IsSubInstanceUser && options.ViewerOnly;
		var fsFolder = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);

		// The root folder must exist before indexing because IndexNewNode receives that folder,
		// not the filesystem.
		await _IndexService.IndexNewNode(fsFolder, currentUser);

		return new CreateFilesystemResult(filesystem, fsFolder) { Success = true };
	}

	/// <summary>
	/// Returns the organization's template workspace, creating it on first use. It throws if the
	/// created result reports failure, so callers never get null.
	/// </summary>
	public async Task<Filesystem> GetOrCreateTemplateFilesystem(SubInstance organization)
	{
		var templateFilesystem = GetTemplateFilesystem(organization);
		if (templateFilesystem == null)
		{
			var result = await CreateTemplateFilesystem(organization);
			if (!result.Success)
			{
				throw new InvalidOperationException("Failed to create template filesystem.");
			}
			templateFilesystem = result.Filesystem;
		}
		return templateFilesystem;
	}

	public Filesystem GetTemplateFilesystem(SubInstance organization)
	{
		var session = _DbSessionManager.Current();
		// Only a lookup; returns null when the organization has no template workspace yet, which
		// is the case GetOrCreateTemplateFilesystem checks for.
		var filesystem = Filesystem.GetOrganizationTemplateFilesystem(organization, session);
		return filesystem;
	}

	public Filesystem GetLibraryFilesystem(SubInstance organization)
	{
		var session = _DbSessionManager.Current();
		var filesystem = Filesystem.GetOrganizationLibraryFilesystem(organization, session);
		return filesystem;
	}

	public async Task<CreateFilesystemResult> CreateTemplateFilesystem(SubInstance organization)
	{
		// Uses the write session because this path inserts rows. First() throws
		// InvalidOperationException when the organization has no super admin, and that user
		// becomes the owner and the indexing user.
		var session = _DbSessionManager.CurrentWrite();
		var user = organization.GetSuperAdminUsers(session).First();
		var filesystem = Filesystem.CreateTemplateFilesystem(organization, user, session);
		var fsFolder = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);

		await _IndexService.IndexNewNode(fsFolder, user);

		return new CreateFilesystemResult(filesystem, fsFolder) { Success = true };
	}

	public async Task<CreateFilesystemResult> CreateLibraryFilesystem(SubInstance organization)
	{
		// Same pattern as CreateTemplateFilesystem, but for the library workspace: a write
		// session, the first super admin as owner, then the root folder is created and indexed.
		var session = _DbSessionManager.CurrentWrite();
		var user = organization.GetSuperAdminUsers(session).First();
		var filesystem = Filesystem.CreateLibraryFilesystem(organization, user, session);
		var fsFolder = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);

		await _IndexService.IndexNewNode(fsFolder, user);

		return new CreateFilesystemResult(filesystem, fsFolder) { Success = true };
	}

	public async Task<Filesystem> GetOrCreateOrganizationFilesystem(SubInstance organization)
	{
		(var filesystem, _) = await GetOrCreateOrganizationFilesystemImpl(organization);
		return filesystem;
	}

	/// <summary>
	/// Returns the organization workspace together with a flag telling whether this call created
	/// it. RenameOrganizationFilesystem uses the flag to skip re-indexing a workspace that was just
	/// indexed under its current name.
	/// </summary>
	private async Task<(Filesystem filesystem, bool created)> GetOrCreateOrganizationFilesystemImpl(SubInstance organization)
	{
		var session = _DbSessionManager.Current();

		var created = false;

		var filesystem = Filesystem.GetOrganizationFilesystem(organization, session);
		if (filesystem == null)
		{
			// A missing organization workspace is created with the first super admin as owner;
			// First() throws if there is none.
			var user = organization.GetSuperAdminUsers(session).First();
			var result = await CreateOrganizationFilesystem(organization, user);
			if (!result.Success)
			{
				// On a failed creation the tuple carries a null filesystem and created = false,
				// and callers must check for null.
				return (null, created);
			}
			created = true;
			filesystem = result.Filesystem;
		}
		return (filesystem, created);
	}

	public async Task<CreateFilesystemResult> CreateOrganizationFilesystem(SubInstance organization, User user)
	{
		var session = _DbSessionManager.Current();
		var filesystem = Filesystem.CreateOrganizationFilesystem(organization, user, session);
		var fsFolder = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);

		// Organization workspaces use their own indexing call that also receives the organization,
		// unlike the IndexNewNode call used by the other create methods.
		await _IndexService.IndexNewOrganizationFilesystem(organization, fsFolder, user);

		return new CreateFilesystemResult(filesystem, fsFolder) { Success = true };
	}

	/// <summary>
	/// Ensures the organization workspace exists and, only when it already existed, re-indexes its
	/// root folder under the organization's current name. A workspace created here was already
	/// indexed with that name by CreateOrganizationFilesystem.
	/// </summary>
	public async Task RenameOrganizationFilesystem(SubInstance organization)
	{
		(var filesystem, var created) = await GetOrCreateOrganizationFilesystemImpl(organization);
		if (filesystem != null)
		{
			if (!created)
			{
				var session = _DbSessionManager.Current();
				var fsFolder = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
				await _IndexService.IndexRenamedOrganizationFilesystem(organization, fsFolder);
			}
		}
	}

	public async Task<CreateFilesystemResult> CreateUserDefaultFilesystem(User user, Guid subinstanceId)
	{
		var session = _DbSessionManager.Current();

		// Creates the user's default workspace with HttpsOnly forced on.
		// InitializeUserFsIfRequired treats the presence of this workspace as the sign that the
		// user is initialized.
		var filesystem = Filesystem.CreateUserDefaultFilesystem(user, session, subinstanceId);
		filesystem.HttpsOnly = true;
		var fsFolder = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);

		await _IndexService.IndexNewNode(fsFolder, user);

		return new CreateFilesystemResult(filesystem, fsFolder) { Success = true };
	}

	public async Task<CreateFilesystemResult> CreateNextFilesystem(
		User currentUser, Guid subInstanceId, CreateFilesystemOptions options)
	{
		// Picks the first free "Workspace N" name via GetNextFilesystemName, then runs the normal
		// CreateFilesystem path with it.
		var wsName = GetNextFilesystemName(currentUser);
		var result = await CreateFilesystem(currentUser, wsName, subInstanceId, options);
		return result;
	}

	/// <summary>
	/// Collects the lowercased names of owned and accepted shared workspaces, keeps those matching
	/// "workspace &lt;digits&gt;", and compares case-insensitively. Example: existing "workspace 1"
	/// and "workspace 2" give the candidates "Workspace 1", "Workspace 1" again (the post-increment
	/// moves the index to 2), "Workspace 2", then "Workspace 3", which is returned.
	/// </summary>
	public string GetNextFilesystemName(User currentUser)
	{
		var names = GetAllWorkspaceNames(currentUser)
			.Where(value => _nextWorkspaceNameRegex.IsMatch(value))
			.ToList();

		var nextIndex = 1;
		var nextName = $"Workspace {nextIndex}";
		// The loop ends at the first candidate not already taken, so gaps are reused. With only
		// "workspace 2" taken, the result is "Workspace 1".
		while (names.Contains(nextName, StringComparer.OrdinalIgnoreCase))
		{
			nextName = $"Workspace {nextIndex++}";
		}
		return nextName;
	}

	/// <summary>
	/// Anchored and case-insensitive, so names such as "My Workspace 3" or "Workspace 3 copy" are
	/// not counted as taken by the numbering.
	/// </summary>
	private static readonly Regex _nextWorkspaceNameRegex = new(@"^workspace (\d+)$",
		RegexOptions.IgnoreCase);

	/// <summary>
	/// Decides whether the user may invite others. Default workspaces never qualify. Inside a
	/// sub-instance request, platform admins, sub-instance admins and visitors always qualify.
	/// Otherwise the owner qualifies, and so does a user whose share mapping is not viewer-only.
	/// </summary>
	public bool CanShareFilesystem(User currentUser, Filesystem filesystem)
	{
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
		if (filesystem.IsDefault())
		{
			return false;
		}
		var isSubInstance = Utils.HostUrlFunctions.IsSubInstance(httpContext);
		if (isSubInstance)
		{
			var subInstanceId = Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext);
			var userType = currentUser.GetType(subInstanceId);
			// These user types are checked against the sub-instance of the request, not the
			// workspace's own sub-instance.
			if (userType == User.UserType.PlatformAdmin ||
				userType == User.UserType.SubInstanceAdmin ||
				userType == User.UserType.SubInstanceVisitor)
			{
				return true;
			}
		}
		if (filesystem.User == currentUser)
		{
			//owner
			return true;
		}
		var session = _DbSessionManager.Current();
		var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
		if (mapping != null)
		{
			// A mapping of any acceptance state counts here; only its Viewer flag is checked.
			return !mapping.Viewer;
		}
		return false;
	}

	/// <summary>
	/// Shares a workspace in two passes. The first resolves each email to an existing User
	/// (pendingInviteUsers) or to an identity that still needs a local account (ssoResponses). The
	/// second classifies existing users by their current share mapping. Any accumulated error
	/// aborts the call before mappings are written or emails are sent. After that, it creates or
	/// updates mappings, sends invitation emails, raises push notifications and records feed events
	/// for users who joined right away.
	/// </summary>
	public async Task<ShareFilesystemResult> ShareFilesystem(User currentUser, Filesystem filesystem, IEnumerable<string> userEmails, ShareFilesystemOptions options)
	{
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();

		// Only live, non-default workspaces of type Regular can be shared. The same rule is
		// repeated in JoinToFilesystem.
		if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn != null || filesystem.Type != FilesystemType.Regular)
		{
			return new ShareFilesystemResult { Success = false, ErrorMessage = "Filesystem is invalid." };
		}

		// The message limit counts .NET string characters, that is UTF-16 code units.
		var inviteMessageMaxCharLength = 2000;
		// An empty invite message falls back to the mention comment, so shares triggered by a
		// mention carry that comment as their message.
		var inviteMessage = string.IsNullOrEmpty(options.InviteMessage) ? options.MentionComment : options.InviteMessage;
		var viewerOnly = options.ViewerOnly;

		const int MaxShareWorkspaceUsers = 50;

		var emails = userEmails.ToList();

		if (!emails.Any())
		{
			return new ShareFilesystemResult { Success = false, ErrorMessage = "Please enter an email address." };
		}

		if (inviteMessage == null)
		{
			inviteMessage = "";
		}
		else if (inviteMessage.Length > inviteMessageMaxCharLength)
		{
			if (options.SharedByMention)
			{
				// For mention shares an over-long message is cut rather than rejected. A
				// 2,500-character comment becomes its first 2,000 characters, trailing whitespace
				// trimmed, plus "...", so at most 2,003 characters.
				inviteMessage = inviteMessage[..inviteMessageMaxCharLength].TrimEnd() + "...";
			}
			else
			{
				return new ShareFilesystemResult { Success = false, ErrorMessage = $"The message is too long ({inviteMessage.Length} characters). There is a {inviteMessageMaxCharLength} character limit." };
			}
		}
		// Checked after the message validation, so a request with both a long message and too many
		// addresses reports only the message error.
		if (emails.Count > MaxShareWorkspaceUsers)
		{
			return new ShareFilesystemResult { Success = false, ErrorMessage = $"Only {MaxShareWorkspaceUsers} people can be invited at a time" };
		}
		// Senders whose email or nickname contains this fixed substring are refused with a generic
		// retry message; nothing else in the share runs.
		if (currentUser.Email.Contains("旺旺") || (currentUser.Nickname?.Contains("旺旺") ?? false))
		{
			return new ShareFilesystemResult { Success = false, ErrorMessage = "Please try again later." };
		}

		var errorMessage = string.Empty;
		var pendingInviteUsers = new List<User>();
		var ssoResponses = new List<SsoResponse>();

		var session = _DbSessionManager.Current();
		var isSubInstance = Utils.HostUrlFunctions.IsSubInstance(httpContext);

		var subInstance = Utils.HostUrlFunctions.GetSubInstanceObject(httpContext);
		var subInstanceId = Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext);

		// Each address either adds an error, adds a User to pendingInviteUsers, or queues an
		// SsoResponse for an account to be created later. Null or empty entries are skipped
		// silently, and repeated addresses are not removed.
		foreach (var email in emails)
		{
			if (string.IsNullOrEmpty(email))
			{
				continue;
			}
			if (!User.IsAllowedEmail(email))
			{
				// In on-premises mode an address that fails IsAllowedEmail is still accepted if a
				// user with that email already exists in the sub-instance.
				if (ValdeRo.Config.AxConfig.ON_PREM && User.GetUserByEmail(email, subInstanceId, session, true) is not null)
				{
					//allow existing user that is not allowed
				}
				else
				{
					errorMessage += $"'{email}' is not a valid email address; ";
					continue;
				}
			}

			// Ignore sharing with workspace owner

			else if (string.Equals(filesystem.User.DisplayEmail, email, StringComparison.OrdinalIgnoreCase))
			{
				// With SkipOwner set, the owner's own address is dropped without an error, so a
				// list that includes the owner can still succeed.
				if (options.SkipOwner == false)
				{
					errorMessage += "You cannot share a workspace with its owner; ";
				}
				continue;
			}

			//
			// Find or create an AxShare user for the invitation.

			User sharedToUser;

			// In a sub-instance request an unknown address becomes a guest only if the sender may
			// create guests there; otherwise it is reported as not existing.
			if (isSubInstance)
			{
				var allowGuestCreation = currentUser.AllowGuestCreation(subInstance);
				sharedToUser = User.GetUserByEmail(email, subInstanceId, session, true);
				if (sharedToUser == null)
				{
					if (allowGuestCreation)
					{
						var guestUser = await _UserActions.GetOrCreate(email);
						// The new guest's role is None for viewer-only shares and Publisher
						// otherwise. The role rides on the queued SsoResponse until
						// SyncOrCreateAxShareUser runs later.
						var ssoResponse = new SsoResponse(guestUser, filesystem.SubInstanceId, new SsoResponseOptions(true, true, null))
						{ quaratiaRpRole = viewerOnly ? (int)User.UserQuaratiaRpRole.None : (int)User.UserQuaratiaRpRole.Publisher };
						ssoResponses.Add(ssoResponse);
					}
					else
					{
						errorMessage += $"'{email}' doesn't exist; ";
						continue;
					}
				}
			}
			else if (zalledor.Extensions.HostEnvironmentExtensions.IsTesting(_HostEnvironment))
			{
				// In the testing environment an unknown address always gets a queued identity with
				// Publisher role, without any guest-creation check.
				sharedToUser = User.GetUserByEmail(email, subInstanceId, session, true);
				if (sharedToUser == null)
				{
					var inv = await _UserActions.GetOrCreate(email);
					var ssoResponse = new SsoResponse(inv, filesystem.SubInstanceId, new SsoResponseOptions(true, false, null));
					ssoResponses.Add(ssoResponse);
					// Setting the role after Add still takes effect because the list holds a
					// reference to the same SsoResponse object.
					ssoResponse.quaratiaRpRole = (int)User.UserQuaratiaRpRole.Publisher;
				}
			}
			else
			{
				// Outside sub-instances and tests, the Quaratia identity is looked up or created
				// first; a local User exists only if that identity was seen before.
				var ssoResponse = await _UserActions.GetOrCreateQuaratiaUser(email, false, false, ValdeRo.Shared.Models.SsoId.Quaratia);
				// Unlike the other per-address problems, a missing identity aborts the whole share
				// with an exception instead of adding to errorMessage.
				if (ssoResponse == null)
				{
					throw new InvalidOperationException("Failed to share filesystem. Unable to find user.");
				}
				// The local user is found by the identity's id. When none exists the identity is
				// queued for account creation; otherwise the local email is updated from the
				// identity.
				sharedToUser = User.GetUserByGuid(ssoResponse.userId, session, true);
				if (sharedToUser == null)
				{
					ssoResponses.Add(ssoResponse);
				}
				else
				{
					sharedToUser.SetEmail(ssoResponse.userEmail);
				}
				ssoResponse.quaratiaRpRole = (int)User.UserQuaratiaRpRole.Publisher;
			}

			// Deactivated or hidden users add an error and are not invited, which makes the whole
			// call fail at the next check.
			if (sharedToUser != null)
			{
				if (sharedToUser.DeactivatedOn != null || sharedToUser.IsHidden)
				{
					errorMessage += $"'{email}' is a deactivated user; ";
				}
				else
				{
					pendingInviteUsers.Add(sharedToUser);
				}
				if (filesystem.User.DisplayEmail.ToLowerInvariant() == email.ToLowerInvariant())
				{
					errorMessage += $"The workspace is already shared with '{email}'; ";
				}
			}
			// sharedToUser is declared inside the loop, so this reset has no effect on the next
			// address.
			sharedToUser = null;
		}

		// Each message ends in "; ", and the range drops the final separator. "'a' doesn't exist;
		// 'b' doesn't exist; " becomes "'a' doesn't exist; 'b' doesn't exist".
		if (errorMessage.Length > 0)
		{
			//remove trailing "; "
			errorMessage = errorMessage[..^2];
			return new ShareFilesystemResult { Success = false, ErrorMessage = errorMessage };
		}

		var usersToInvite = new List<User>();
		var fsMappingsForInvitedUsers = new List<SharedFilesystemMapping>();
		var fsMappingsForUsersToInviteAgain = new List<SharedFilesystemMapping>();
		var scheduledToJoinUsers = new List<User>();
		var immediatelyJoinedUsers = new List<User>();
		var invitedGuests = new List<User>();

		// The second pass sorts existing users by their mapping. Accepted == null is pending, true
		// is already shared, and false goes to fsMappingsForUsersToInviteAgain. Users with no
		// mapping go to usersToInvite.
		foreach (var pendingInviteUser in pendingInviteUsers)
		{
			var fsMappingForPendingInviteUser =
				SharedFilesystemMapping.GetFromUserAndFilesystem(pendingInviteUser, filesystem, session);

			if (fsMappingForPendingInviteUser != null)
			{
				fsMappingsForInvitedUsers.Add(fsMappingForPendingInviteUser);
				// IgnorePending and IgnoreAccepted turn the pending and already-shared cases from
				// errors into a resend and a silent skip. Pending users are re-emailed in the
				// first send loop below.
				if (options.IgnorePending && fsMappingForPendingInviteUser.Accepted == null)
				{
					scheduledToJoinUsers.Add(pendingInviteUser);
					continue;
				}
				if (options.IgnoreAccepted && fsMappingForPendingInviteUser.Accepted == true)
				{
					continue;
				}
				if (fsMappingForPendingInviteUser.Accepted == null)
				{
					errorMessage += $"Invitation is still pending for '{pendingInviteUser.DisplayEmail}'; ";
				}
				else if (fsMappingForPendingInviteUser.Accepted == true)
				{
					errorMessage += $"Workspace is already shared with '{pendingInviteUser.DisplayEmail}'; ";
				}
				else
				{
					// A mapping with Accepted == false is reused and re-sent, instead of creating
					// a second mapping for the same user.
					fsMappingsForUsersToInviteAgain.Add(fsMappingForPendingInviteUser);
				}
				continue;
			}

			usersToInvite.Add(pendingInviteUser);

			// Outside a sub-instance request, a new invitee who is not yet a member of the
			// workspace's sub-instance is added to it with the Publisher role before any mapping
			// is created.
			if (!isSubInstance)
			{
				// If user is not part of subinstance, add them to the subinstance with default user type and role.
				var userToSubInstance = pendingInviteUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == filesystem.SubInstanceId);
				if (userToSubInstance == null)
				{
					pendingInviteUser.AddToSubInstance(filesystem.SubInstanceId, session, User.UserQuaratiaRpRole.Publisher);
				}
			}
		}

		// A second abort point. Pending or already-shared conflicts found by the second pass stop
		// the call before any email or mapping change.
		if (errorMessage.Length > 0)
		{
			//remove trailing "; "
			errorMessage = errorMessage[..^2];
			return new ShareFilesystemResult { Success = false, ErrorMessage = errorMessage };
		}

		// On-premises installs build links from the last used client and host URLs; otherwise the
		// links come from the current request.
		var linkUrl = ValdeRo.Config.AxConfig.ON_PREM ?
			Utils.HostUrlFunctions.GetLastUsedOnPremClientUrl() :
			Utils.HostUrlFunctions.GetCurrentAxShareClientUrlEndingWithSlash(httpContext);
		var hostUrl = ValdeRo.Config.AxConfig.ON_PREM ?
			Utils.HostUrlFunctions.GetLastUsedOnPremHostUrl() :
			(Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext));
		var signUpUrl = linkUrl + "signup";

		// The sender's identity supplies the display name and avatar. When it is null, the name is
		// empty and no avatar is set.
		var senderSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true);
		var senderName = senderSso?.nickname ?? string.Empty;

		// A single model object is reused and mutated for every recipient. Each send loop must
		// therefore set every per-recipient field itself, or it will carry the previous
		// recipient's value.
		var workspaceInvitationModel = new WorkspaceInvitationModel
		{
			SenderEmail = currentUser.DisplayEmail,
			SenderName = senderName,
			WorkspaceName = filesystem.Name,
			Message = inviteMessage,
			SignUpUrl = signUpUrl,
			ViewerOnly = viewerOnly,
			IsSubInstance = isSubInstance,
		};

		if (senderSso != null)
		{
			await workspaceInvitationModel.SetSenderAvatar(senderSso.profileImageUrl);
		}

		//
		// Send email
		//

		foreach (var pendingInviteUser in scheduledToJoinUsers)
		{
			// This loop sees only the users that IgnorePending added. Users appended to
			// scheduledToJoinUsers by the later loops are emailed inside those loops instead.
			var mapping = fsMappingsForInvitedUsers.FirstOrDefault(dm => dm.User == pendingInviteUser);
			// The invitation is view-only if this share asks for it or the existing mapping is
			// already view-only.
			workspaceInvitationModel.ViewerOnly = viewerOnly || (mapping != null && mapping.Viewer);
			workspaceInvitationModel.IsPublisher = pendingInviteUser.GetQuaratiaRpRole(filesystem.SubInstanceId) == User.UserQuaratiaRpRole.Publisher;
			workspaceInvitationModel.IsSubInstanceAdmin = pendingInviteUser.IsSubInstanceAdmin(filesystem.SubInstanceId);
			workspaceInvitationModel.NewUser = pendingInviteUser.Pending;
			// GetJoinQuaratiaWorkspaceUrl returns an empty string for users who are not Pending,
			// so only pending accounts get a set-password link.
			workspaceInvitationModel.SetPasswordUrl = GetJoinQuaratiaWorkspaceUrl(pendingInviteUser, filesystem);
			workspaceInvitationModel.WorkspaceUrl = LinkUtility.GetJoinWorkspaceLink(pendingInviteUser.Id, filesystem.Id, subInstanceId, hostUrl, _Provider);
			await SendSharedWorkspaceInvitationEmail(pendingInviteUser, workspaceInvitationModel, options);

			if (pendingInviteUser.IsSubInstanceGuest(filesystem.SubInstanceId))
			{
				invitedGuests.Add(pendingInviteUser);
			}
		}

		foreach (var mappingForUserToInviteAgain in fsMappingsForUsersToInviteAgain)
		{
			mappingForUserToInviteAgain.InviteMessage = inviteMessage;
			// The OR means a re-invite can turn an editor mapping into a viewer mapping but never
			// the reverse. A viewer mapping stays viewer even when viewerOnly is false.
			mappingForUserToInviteAgain.Viewer = viewerOnly || mappingForUserToInviteAgain.Viewer;

			// Resend invite email to user

			workspaceInvitationModel.ViewerOnly = mappingForUserToInviteAgain.Viewer;
			workspaceInvitationModel.IsPublisher = mappingForUserToInviteAgain.User.GetQuaratiaRpRole(filesystem.SubInstanceId) == User.UserQuaratiaRpRole.Publisher;
			workspaceInvitationModel.IsSubInstanceAdmin = mappingForUserToInviteAgain.User.IsSubInstanceAdmin(filesystem.SubInstanceId);
			workspaceInvitationModel.NewUser = mappingForUserToInviteAgain.User.Pending;
			workspaceInvitationModel.SetPasswordUrl = GetJoinQuaratiaWorkspaceUrl(mappingForUserToInviteAgain.User, filesystem);
			workspaceInvitationModel.WorkspaceUrl = LinkUtility.GetJoinWorkspaceLink(mappingForUserToInviteAgain.User.Id, filesystem.Id, subInstanceId, hostUrl, _Provider);

			// ShouldImmediatelyAcceptShare decides whether the re-invited user joins at once
			// (Accepted = true) or must accept again (Accepted = null).
			if (ShouldImmediatelyAcceptShare(currentUser, mappingForUserToInviteAgain.User, filesystem.SubInstanceId))
			{
				workspaceInvitationModel.AutoAccepted = true;
				mappingForUserToInviteAgain.Accepted = true;
				immediatelyJoinedUsers.Add(mappingForUserToInviteAgain.User);
			}
			else
			{
				workspaceInvitationModel.AutoAccepted = false;
				mappingForUserToInviteAgain.Accepted = null;
				scheduledToJoinUsers.Add(mappingForUserToInviteAgain.User);
			}
			await SendSharedWorkspaceInvitationEmail(mappingForUserToInviteAgain.User, workspaceInvitationModel, options);

			if (mappingForUserToInviteAgain.User.IsSubInstanceGuest(filesystem.SubInstanceId))
			{
				invitedGuests.Add(mappingForUserToInviteAgain.User);
			}
		}

		foreach (var userToInvite in usersToInvite)
		{
			workspaceInvitationModel.ViewerOnly = viewerOnly;
			workspaceInvitationModel.IsPublisher = userToInvite.GetQuaratiaRpRole(filesystem.SubInstanceId) == User.UserQuaratiaRpRole.Publisher;
			workspaceInvitationModel.IsSubInstanceAdmin = userToInvite.IsSubInstanceAdmin(filesystem.SubInstanceId);
			workspaceInvitationModel.NewUser = userToInvite.Pending;
			workspaceInvitationModel.SetPasswordUrl = GetJoinQuaratiaWorkspaceUrl(userToInvite, filesystem);
			workspaceInvitationModel.WorkspaceUrl = LinkUtility.GetJoinWorkspaceLink(userToInvite.Id, filesystem.Id, subInstanceId, hostUrl, _Provider);

			// A new mapping is created for every user without one, using this call's message and
			// viewer flag. Its Accepted value stays as CreateMapping set it unless the
			// immediate-accept check sets it to true.
			var shareMapping = SharedFilesystemMapping.CreateMapping(userToInvite, filesystem, currentUser, inviteMessage, viewerOnly, session);
			if (ShouldImmediatelyAcceptShare(currentUser, userToInvite, filesystem.SubInstanceId))
			{
				workspaceInvitationModel.AutoAccepted = true;
				shareMapping.Accepted = true;
				immediatelyJoinedUsers.Add(userToInvite);
			}
			else
			{
				workspaceInvitationModel.AutoAccepted = false;
				scheduledToJoinUsers.Add(userToInvite);
			}
			await SendSharedWorkspaceInvitationEmail(userToInvite, workspaceInvitationModel, options);

			if (userToInvite.IsSubInstanceGuest(filesystem.SubInstanceId))
			{
				invitedGuests.Add(userToInvite);
			}
		}

		// Seat counters for new accounts in a sub-instance. newRpTrialSeatsToJoinCount holds the
		// licensed publisher seat count, and currentRpTrialSeatCount counts seats handed out
		// during this call.
		var newRpTrialSeatsToJoinCount = 0;
		var currentRpTrialSeatCount = 0;
		var remainingRpPublisherSeatsCount = 0;
		if (isSubInstance && (subInstance is not null))
		{
			newRpTrialSeatsToJoinCount = await _LicenseUtil.GetRpPublisherSeatsCount(subInstance);
			// Example: 10 licensed seats with 8 already assigned leaves 2 seats for this call.
			// Outside a sub-instance all three counters stay 0.
			remainingRpPublisherSeatsCount = newRpTrialSeatsToJoinCount - subInstance.GetRpPublisherUsersWithSeatAssignedCount(session);
		}

		// Creates or syncs local accounts for the queued identities. Each one joins the
		// workspace's sub-instance as Publisher, gets a mapping, and is always counted as an
		// invited guest.
		foreach (var ssoResp in ssoResponses)
		{
			var newUser = await _UserActions.SyncOrCreateAxShareUser(ssoResp, false);
			newUser.AddToSubInstance(filesystem.SubInstanceId, session, User.UserQuaratiaRpRole.Publisher);
			invitedGuests.Add(newUser);

			var shareMapping = SharedFilesystemMapping.CreateMapping(newUser, filesystem, currentUser, inviteMessage, viewerOnly, session);
			if (ShouldImmediatelyAcceptShare(currentUser, newUser, filesystem.SubInstanceId))
			{
				workspaceInvitationModel.AutoAccepted = true;
				shareMapping.Accepted = true;
				immediatelyJoinedUsers.Add(newUser);
			}
			else
			{
				workspaceInvitationModel.AutoAccepted = false;
				scheduledToJoinUsers.Add(newUser);
			}
			if (isSubInstance)
			{
				// In a sub-instance, IsRpEnterprise is set to the final value of this flag. Only
				// publishers that pass the seat check below get false.
				var isNewRpTrialUser = true;
				if (newUser.GetQuaratiaRpRole(filesystem.SubInstanceId) == User.UserQuaratiaRpRole.Publisher)
				{
					if (currentUser.IsSubInstanceAdmin(filesystem.SubInstanceId) && options.AssignSeats)
					{
						// A negative licensed count lets every new publisher through. Otherwise,
						// with 2 remaining seats, the first two new publishers get IsRpEnterprise
						// = false and any later ones get true.
						if (newRpTrialSeatsToJoinCount < 0 ||
							currentRpTrialSeatCount < remainingRpPublisherSeatsCount)
						{
							isNewRpTrialUser = false;
							currentRpTrialSeatCount++;
						}
					}
					else
					{
						// When the sender is not a sub-instance admin or seat assignment was not
						// requested, the new publisher gets a trial start time and keeps
						// IsRpEnterprise = true.
						newUser.TrialStartDate = DateTime.UtcNow;
					}
				}
				newUser.IsRpEnterprise = isNewRpTrialUser;
			}
			// Accounts created from identities are always flagged as new users in the email,
			// whatever their Pending state.
			workspaceInvitationModel.NewUser = true;
			workspaceInvitationModel.SetPasswordUrl = GetJoinQuaratiaWorkspaceUrl(newUser, filesystem);
			workspaceInvitationModel.WorkspaceUrl = LinkUtility.GetJoinWorkspaceLink(newUser.Id, filesystem.Id, subInstanceId, hostUrl, _Provider);
			workspaceInvitationModel.IsPublisher = newUser.GetQuaratiaRpRole(filesystem.SubInstanceId) == User.UserQuaratiaRpRole.Publisher;
			workspaceInvitationModel.IsSubInstanceAdmin = newUser.IsSubInstanceAdmin(filesystem.SubInstanceId);

			await SendSharedWorkspaceInvitationEmail(newUser, workspaceInvitationModel, options);
		}


		//
		// Notifications and feed events
		//

		var workspaceInvitedArgs = new WorkspaceInvitedArgs(filesystem)
		{
			InvitedByMention = options.SharedByMention,
			MentionComment = options.MentionComment,
		};
		if (currentUser == null)
		{
			workspaceInvitedArgs.OwnerEmail = "Anonymous";
		}
		else
		{
			workspaceInvitedArgs.OwnerEmail = currentUser.Email;
			if (senderSso != null)
			{
				workspaceInvitedArgs.OwnerProfileImage = senderSso.profileImageUrl;
				workspaceInvitedArgs.OwnerName = senderSso.nickname;
			}
		}
		// Push notifications go only to first-time invitees and re-invited users; Union removes
		// duplicates. Users resent through IgnorePending and accounts created from identities get
		// no push notification here.
		await _PushNotificationsService.WorkspaceInvited(
			usersToInvite.Union(fsMappingsForUsersToInviteAgain.Select(dm => dm.User)), workspaceInvitedArgs);

		// The shortcut list is read once and reused for every user who joined immediately.
		var filesystemShortcuts = filesystem.GetAllShortcuts(session).ToList();

		// Immediate joiners get the same side effects as AcceptInvite: a Joined feed entry,
		// removal of visitor subscriptions, and all comments marked read.
		foreach (var immediatelyJoinedUser in immediatelyJoinedUsers)
		{
			await _FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Joined, filesystem, immediatelyJoinedUser);
			Notification.DeleteVisitorSubscriptionsForUserAndShortcuts(immediatelyJoinedUser, filesystemShortcuts, session);
			UserIssueRead.MarkAllShortcutsAsUserViewedAllComments(immediatelyJoinedUser.Id, filesystemShortcuts, DateTime.UtcNow, session);
		}

		// Collapses repeated users by identity. A user can be added more than once, for example
		// when the same address appears twice in userEmails.
		invitedGuests = invitedGuests.Distinct(IdObjectComparer<User>.Instance).ToList();

		return new ShareFilesystemResult
		{
			Success = true,
			PendingInviteUsers = scheduledToJoinUsers,
			ImmediatelyJoinedUsers = immediatelyJoinedUsers,
			InvitedGuests = invitedGuests,
		};
	}

	/// <summary>
	/// Builds the set-password and join link only for Pending users; everyone else gets an empty
	/// string. The link is the join URL with a=JoinWorkspace (from nameof) and p set to the encoded
	/// invite payload.
	/// </summary>
	private string GetJoinQuaratiaWorkspaceUrl(User user, Filesystem filesystem)
	{
		if (!user.Pending)
		{
			return "";
		}

		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
		var subInstanceId = Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext);
		var axShareUrl = Utils.HostUrlFunctions.MakeJoinQuaratiaUrl(httpContext);
		var wsInvitePayload = Utils.WorkspaceInviteLinkUtil.GetNewUserWorkspaceInvitePayload(user.Id, subInstanceId, user.Email, filesystem, _Provider);
		// QueryHelpers.AddQueryString URL-encodes the values and appends with "?" or "&" depending
		// on whether the URL already has a query.
		axShareUrl = QueryHelpers.AddQueryString(axShareUrl, "a", nameof(ValdeRo.Config.Utils.DataActions.JoinWorkspace));
		axShareUrl = QueryHelpers.AddQueryString(axShareUrl, "p", wsInvitePayload);
		return axShareUrl;
	}

	/// <summary>
	/// Failures, including a missing HTTP context, are logged as warnings and swallowed unless
	/// ThrowExceptionIfEmailFailed is set. A failed email therefore does not undo the mappings
	/// already made in the session.
	/// </summary>
	private async Task SendSharedWorkspaceInvitationEmail(User user, Quaratia.Cloud.Mailer.Templates.WorkspaceInvitationModel model, ShareFilesystemOptions options)
	{
		try
		{
			var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
			// Sending is skipped without error when the sender name contains the fixed substring
			// or the recipient address contains any of the three listed domain strings. The
			// invitation itself still stands.
			if (!model.SenderDisplayName.Contains("旺旺") &&
				!user.Email.ToLowerInvariant().Contains("@qq.com") &&
				!user.Email.ToLowerInvariant().Contains("@163.com") &&
				!user.Email.ToLowerInvariant().Contains("@126.com"))
			{
				await _EmailService.WorkspaceInvitation(user.DisplayEmail, model, Utils.HostUrlFunctions.GetEmailContext(httpContext));
			}
		}
		catch (Exception e)
		{
			if (options.ThrowExceptionIfEmailFailed)
			{
				throw;
			}
			ValdeRo.Utility.Log.Warn("Failed to send workspace invitation email.", e);
		}
	}

	//
	// Queries
	//

	public Filesystem GetUserDefaultWorkspace(User currentUser)
	{
		var session = _DbSessionManager.Current();
		// Returns null when the user has no default workspace yet; GetUserFilesystems creates one
		// on demand.
		var filesystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);
		return filesystem;
	}

	/// <summary>
	/// Loads the user's workspace state, then turns every filesystem in AllFilesystems into a
	/// FilesystemJs. A light path fills a few fields per workspace; the full path computes sharing
	/// and viewer state through the precalculated mappings. Root shortcut icons and per-user
	/// properties are optional extras.
	/// </summary>
	public async Task<(IReadOnlyList<FilesystemJs> filesystemJs, UserFilesystemsState filesystemsState)> GetUserWorkspaces(User currentUser,
		LoadWorkspacesOptions options)
	{
		var userFsState = await GetUserFilesystems(currentUser, options);

		// In read-only mode a user without a default workspace cannot be initialized, so an empty
		// list is returned together with the flag for the caller.
		if (userFsState.UnableToInitFsInReadOnlyMode)
		{
			return (new List<FilesystemJs>(), userFsState);
		}

		// After initialization the user object may come from another session without its
		// UserToSubInstances collection loaded, so it is reloaded from the current session before
		// that collection is used.
		if (userFsState.IsUserInitialized && !NHibernateUtil.IsInitialized(currentUser.UserToSubInstances))
		{
			currentUser = _DbSessionManager.Current().Load<User>(currentUser.Id);
		}

		var session = _DbSessionManager.Current();

		//calculate the number of fs nodes belonging to user
		if (options.CalculateEntryCount)
		{
			// The entry count covers the user's files in the request's sub-instance, not in every
			// sub-instance.
			var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
			userFsState.EntryCount = FilesystemNode.GetNumberOfFilesForUser(currentUser,
				Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext), false, false, session);
		}

		userFsState.ResetRootFolderId = true;

		var filesystemsJs = new List<FilesystemJs>();

		Dictionary<Filesystem, ShortcutKey> fsRootShortcuts = null;
		if (options.IncludeIcons)
		{
			fsRootShortcuts = ShortcutKey.GetFilesystemRootShortcut(userFsState.AllFilesystems, session);
		}

		// The light path skips identity syncing and mapping lookups. Ownership, viewer state, join
		// state and the organization name are computed per workspace from a few bulk queries.
		if (options.SkipCalculateFullFilesystemJs)
		{
			var subInstancesIds = userFsState.AllFilesystems.Select(fs => fs.SubInstanceId).Distinct();
			var subInstances = SubInstance.GetSubInstancesByGuid(subInstancesIds, session).ToDictionary(d => d.Id);
			var sharedToCurrentUser = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session);
			// A hash set makes the per-workspace membership test constant time.
			var fsToJoin = userFsState.FilesystemsToJoin.Select(fs => fs.Id).ToHashSet();

			foreach (var fs in userFsState.AllFilesystems)
			{
				var fsJs = FilesystemJsUtil.FromFilesystem(fs);
				fsJs.IsOwner = fs.User.Id == currentUser.Id;
				fsJs.ViewerFs = fs.IsViewerFs(currentUser, sharedToCurrentUser);
				fsJs.IsFilesystemToJoin = fsToJoin.Contains(fs.Id);
				// Default workspaces never show an organization name, and workspaces whose
				// sub-instance record is missing are left without one.
				if (!fs.IsDefault() && subInstances.TryGetValue(fs.SubInstanceId, out var organization))
				{
					fsJs.OrganizationName = organization.DisplayName;
				}
				if (fsRootShortcuts != null && fsRootShortcuts.TryGetValue(fs, out var sk))
				{
					fsJs.Shortcut = sk.Shortcut;
					fsJs.IconData = sk.GetTypedIconData();
				}
				filesystemsJs.Add(fsJs);
			}
		}
		else
		{
			// The full path syncs owner identities and builds each entry with
			// GetObjectForFilesystem. It already attaches root shortcuts, and the lookup below
			// overwrites them when icons were requested.
			var fsJs = await GetFilesystemJsForFilesystems(currentUser, userFsState.AllFilesystems, session);
			if (fsRootShortcuts != null)
			{
				// Keyed by filesystem id because FilesystemJs carries only FilesystemId, not the
				// Filesystem entity used as the original key.
				var rootFsShortcutDataLookup = fsRootShortcuts.ToDictionary(sk => sk.Key.Id, sk => sk.Value);
				foreach (var fs in fsJs)
				{
					if (fsRootShortcuts != null &&
						rootFsShortcutDataLookup.TryGetValue(fs.FilesystemId, out var sk))
					{
						fs.Shortcut = sk.Shortcut;
						fs.IconData = sk.GetTypedIconData();
					}
				}
			}
			filesystemsJs.AddRange(fsJs);
		}

		if (options.IncludeFilesystemsProperties)
		{
			// A single query loads properties for all the user's workspaces. Workspaces with no
			// stored properties keep their defaults.
			var fsProps = UserFilesystemProperty.GetUserAllFilesystemsProperties(currentUser.Id, session);
			foreach (var fs in filesystemsJs)
			{
				if (fsProps.TryGetValue(fs.FilesystemId, out var props))
				{
					fs.LoadFromUserProperties(props);
				}
			}
		}
		return (filesystemsJs, userFsState);
	}

	public async Task<(IReadOnlyList<FilesystemJs> filesystemJs, UserFilesystemsState filesystemsState)>
		GetUserOrganizationWorkspaces(User currentUser, Guid organizationId, LoadWorkspacesOptions options)
	{
		// Same output shape as GetUserWorkspaces, but limited to one organization, without user
		// initialization or the entry count, and always built on the light path.
		var userFsState = await GetUserOrganizationFilesystems(currentUser, organizationId, options);

		var session = _DbSessionManager.Current();

		var filesystemsJs = new List<FilesystemJs>();

		// A list is used here, so each membership test is a linear scan over the workspaces to
		// join.
		var fsToJoin = userFsState.FilesystemsToJoin.Select(fs => fs.Id).ToList();
		var sharedToCurrentUser = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session);

		Dictionary<Filesystem, ShortcutKey> rootShortcuts = null;
		if (options.IncludeIcons)
		{
			rootShortcuts = ShortcutKey.GetFilesystemRootShortcut(userFsState.AllFilesystems, session);
		}

		foreach (var fs in userFsState.AllFilesystems)
		{
			var fsJs = FilesystemJsUtil.FromFilesystem(fs);
			fsJs.IsOwner = fs.User.Id == currentUser.Id;
			fsJs.IsFilesystemToJoin = fsToJoin.Contains(fs.Id);
			fsJs.ViewerFs = fs.IsViewerFs(currentUser, sharedToCurrentUser);
			if (rootShortcuts != null && rootShortcuts.TryGetValue(fs, out var sk))
			{
				fsJs.Shortcut = sk.Shortcut;
				fsJs.IconData = sk.GetTypedIconData();
			}

			filesystemsJs.Add(fsJs);
		}
		if (options.IncludeFilesystemsProperties)
		{
			var fsProps = UserFilesystemProperty.GetUserAllFilesystemsProperties(currentUser.Id, session);
			foreach (var fs in filesystemsJs)
			{
				if (fsProps.TryGetValue(fs.FilesystemId, out var props))
				{
					fs.LoadFromUserProperties(props);
				}
			}
		}
		return (filesystemsJs, userFsState);
	}

	public async Task<IReadOnlyList<FilesystemNotificationStateJs>> GetUserWorkspacesNotificationState(User currentUser)
	{
		// Includes archived workspaces and ones still to join, and skips initialization, so the
		// notification state also covers workspaces the user has not opened.
		var loadOptions = new LoadWorkspacesOptions
		{
			IncludeFilesystemsToJoin = true,
			SkipInitializingUser = true,
			IncludeArchivedFilesystems = true,
		};
		var userFsState = await GetUserFilesystems(currentUser, loadOptions);
		var session = _DbSessionManager.Current();
		var userFilesystemIds = userFsState.AllFilesystems.Select(fs => fs.Id).ToList();
		// A single query for all workspace ids returns comment and mention state, counted from the
		// unread-comments start date that Infrastructure.Current supplies.
		var wsNotificationState = Filesystem.GetUserWorkspacesNotificationState(
			userFilesystemIds, currentUser, _Current.GetUnreadCommentsStartDate(), session);
		return wsNotificationState.Select(wsNotificationState => new FilesystemNotificationStateJs
		{
			FilesystemId = wsNotificationState.FilesystemId,
			HasNewComments = wsNotificationState.HasNewComments,
			UnreadMentionsCount = wsNotificationState.UnreadMentionsCount,
		}).ToList();
	}

	/// <summary>
	/// Creates the default workspace first when needed, unless SkipInitializingUser is set. It then
	/// checks the request against the user id and collects owned, joined and optional admin,
	/// to-join and shared-asset workspaces.
	/// </summary>
	public async Task<UserFilesystemsState> GetUserFilesystems(User currentUser, LoadWorkspacesOptions options)
	{
		var state = new UserFilesystemsState();
		if (!options.SkipInitializingUser)
		{
			(currentUser, state) = await InitializeUserFsIfRequired(currentUser);
			if (state.UnableToInitFsInReadOnlyMode)
			{
				// Returns the state flagged UnableToInitFsInReadOnlyMode with no workspace lists
				// filled.
				return state;
			}
		}

		//validate user
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
		// The integrity check runs after initialization, so a user reloaded during initialization
		// is the one checked.
		await httpContext.Request.CheckRequestUserIdIntegrity(currentUser.Id);

		//get user filesystems
		var session = _DbSessionManager.Current();

		// GetOwnedWorkspaces can hide an empty default workspace from external users, unlike the
		// raw owned query used for organizations.
		state.FilesystemsOwned = GetOwnedWorkspaces(currentUser, options.IncludeArchivedFilesystems, session);
		state.FilesystemsJoined = Filesystem.GetJoinedFilesystems(currentUser, session,
			new GetFilesystemOptions(false, options.IncludeArchivedFilesystems, null));

		if (options.IncludeFilesystemsWhereUserAdmin)
		{
			state.FilesystemsWhereUserAdmin = Filesystem.GetFilesystemsWhereUserAdmin(currentUser, session);
		}
		if (options.IncludeFilesystemsToJoin)
		{
			state.FilesystemsToJoin = Filesystem.GetFilesystemsToJoin(currentUser, session);
		}
		// Shared-asset workspaces are appended to FilesystemsJoined rather than kept in their own
		// list.
		if (options.IncludeSharedAssetFilesystems)
		{
			var sharedAssetFilesystems = Filesystem.GetSharedAssetFilesystems(currentUser, session);
			foreach (var sharedAssetFilesystem in sharedAssetFilesystems)
			{
				state.FilesystemsJoined.Add(sharedAssetFilesystem);
			}
		}

		return state;
	}

	/// <summary>
	/// Builds the same state for one organization, without user initialization. The to-join query
	/// passes false where the owned and joined queries pass IncludeArchivedFilesystems.
	/// </summary>
	public async Task<UserFilesystemsState> GetUserOrganizationFilesystems(
		User currentUser, Guid organizationId, LoadWorkspacesOptions options)
	{
		var state = new UserFilesystemsState();
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
		await httpContext.Request.CheckRequestUserIdIntegrity(currentUser.Id);

		var session = _DbSessionManager.Current();

		var getFsOptions = new GetFilesystemOptions(
			false, options.IncludeArchivedFilesystems, organizationId);
		state.FilesystemsOwned = Filesystem.GetUserOwnedFilesystems(currentUser, session, getFsOptions);
		state.FilesystemsJoined = Filesystem.GetJoinedFilesystems(currentUser, session, getFsOptions);

		if (options.IncludeFilesystemsToJoin)
		{
			state.FilesystemsToJoin = Filesystem.GetFilesystemsToJoin(currentUser, session,
				new GetFilesystemOptions(false, false, organizationId));
		}
		return state;
	}

	/// <summary>
	/// Checks for a default workspace on the read session and, only if none is found and the system
	/// is not in read-only mode, repeats the check on the write session with the user reloaded
	/// there. InitializeUser runs only if it is still missing, and IsUserInitialized then tells
	/// callers the user object was replaced.
	/// </summary>
	private async Task<(User currentUser, UserFilesystemsState state)> InitializeUserFsIfRequired(User currentUser)
	{
		var state = new UserFilesystemsState();
		NHibernate.ISession session = _DbSessionManager.Current();
		var userDefaultFs = Filesystem.GetUserDefaultFilesystem(currentUser, session);
		if (userDefaultFs == null)
		{
			//user filesystem has not been initialized.

			if (ValdeRo.Config.AxConfig.Current.ReadOnlyMode)
			{
				state.UnableToInitFsInReadOnlyMode = true;
				return (currentUser, state);
			}

			// The returned user comes from the write session; callers should use it instead of the
			// instance they passed in.
			session = _DbSessionManager.CurrentWrite();
			currentUser = User.GetUserByGuid(currentUser.Id, session);

			userDefaultFs = Filesystem.GetUserDefaultFilesystem(currentUser, session);
			if (userDefaultFs == null)
			{
				var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
				// The second argument is true when the user has no sub-instance memberships.
				await _UserActions.InitializeUser(currentUser, !currentUser.UserToSubInstances.Any(),
					session, Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext));
				state.IsUserInitialized = true;
			}
		}
		return (currentUser, state);
	}

	/// <summary>
	/// Lists the user's open invitations. With syncOwnersAndSendersProfile the owner and sender
	/// identities are synced in one batch and attached. filesystemShouldExist drops invitations
	/// whose workspace is null or deleted.
	/// </summary>
	public async Task<IReadOnlyList<InvitationJs>> GetUserOpenInvitations(User currentUser, NHibernate.ISession session,
		bool syncOwnersAndSendersProfile = false, bool filesystemShouldExist = false)
	{
		var openMappings = SharedFilesystemMapping.GetOpenUserSharedFilesystems(currentUser, session);
		if (filesystemShouldExist)
		{
			openMappings = openMappings.Where(m => m.Filesystem != null && m.Filesystem.DeletedOn == null).ToList();
		}
		// Owners and senders are combined into one sequence so a single sync call covers both
		// roles.
		var sharedUsers = openMappings.Select(x => x.Filesystem.User)
			.Concat(openMappings.Select(x => x.Sender));
		var sso = new Dictionary<Guid, SsoResponse>();
		if (syncOwnersAndSendersProfile)
		{
			sso = await _ProxyAuthentication.SyncUserEmailAndGetSso(sharedUsers, true);
		}
		var invitations = new List<InvitationJs>();
		foreach (var mp in openMappings)
		{
			var sh = new InvitationJs
			{
				FilesystemId = mp.Filesystem.Id,
				FilesystemName = mp.Filesystem.Name,
				Message = mp.InviteMessage,
				CreatedOn = mp.CreatedOn,
				SubInstanceId = mp.Filesystem.SubInstanceId,
				IsArchived = mp.Filesystem.IsArchived,
			};
			if (syncOwnersAndSendersProfile)
			{
				var ownerSso = sso.TryGetValue(mp.Filesystem.User.Id, out var ownerProfile) ? ownerProfile : null;
				// When the sender has no synced identity, the owner's identity is shown as the
				// sender.
				var senderSso = sso.TryGetValue(mp.Sender.Id, out var senderProfile) ? senderProfile : ownerSso;
				sh.Owner2 = ownerSso;
				sh.Sender = senderSso;
			}
			invitations.Add(sh);
		}
		return invitations;
	}

	/// <summary>
	/// For external users of the request's sub-instance, the default workspace is listed only if it
	/// holds at least one file. All other users get every owned workspace, archived ones included
	/// when asked.
	/// </summary>
	private IList<Filesystem> GetOwnedWorkspaces(User currentUser, bool includeArchived, NHibernate.ISession session)
	{
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();
		var subInstanceId = Utils.HostUrlFunctions.GetSubInstanceGuid(httpContext);
		var filesystems = Filesystem.GetUserOwnedFilesystems(currentUser, session,
			new GetFilesystemOptions(false, includeArchived, null)).ToList();
		var owned = new List<Filesystem>();

		if (currentUser.IsSubInstanceUser && currentUser.GetType(subInstanceId) == User.UserType.ExternalUser)
		{
			foreach (var fs in filesystems)
			{
				if (fs.IsDefault())
				{
					// Only show default workspace for external users if there is content.

					if (FilesystemNode.GetNumberOfFilesForFilesystem(fs, false, session) == 0)
					{
						continue;
					}
				}
				owned.Add(fs);
			}
		}
		else
		{
			owned = filesystems;
		}
		return owned;
	}

	public async Task<FilesystemJs> GetFilesystemJsForFilesystem(User currentUser, Filesystem filesystem)
	{
		var session = _DbSessionManager.Current();
		// Wraps the single workspace in a one-element list so it goes through the same batched
		// path as listings. Single() throws if that path returns anything other than one entry.
		var fs = (await GetFilesystemJsForFilesystems(currentUser, new(1) { filesystem }, session)).Single();
		if (fs == null)
		{
			throw new InvalidOperationException("Failed to get filesystem.");
		}
		if (!filesystem.IsDefault())
		{
			// Default workspaces carry no organization name. For other workspaces a missing
			// sub-instance record makes DisplayName throw.
			fs.OrganizationName = SubInstance.GetSubInstanceByGuid(filesystem.SubInstanceId, session).DisplayName;
		}
		var fsProps = UserFilesystemProperty.GetUserFilesystemProperties(currentUser.Id, filesystem.Id, session);
		fs.LoadFromUserProperties(fsProps);
		return fs;
	}

	/// <summary>
	/// Builds one client entry from precalculated sharing data without any database access. The
	/// lookups return empty sequences for workspaces or sub-instances that have no entries.
	/// </summary>
	public static FilesystemJs GetObjectForFilesystem(User currentUser, Filesystem filesystem,
		FilesystemsPreCalculatedState fsState, ShortcutKey shortcutKey)
	{
		var userId = currentUser.Id;
		var shared = fsState.Shared[filesystem.Id].ToList();
		// ToDictionary throws if a user appears twice for the same sub-instance.
		var userToSubInstances = fsState.UserToSubInstances[filesystem.SubInstanceId].ToDictionary(x => x.UserId);
		var sharedFilesystemsMappingJs = ToSharedFilesystemMappingJs(shared, userToSubInstances,
			fsState.UserIdToSso);

		var isOwner = filesystem.IsOwner(currentUser);

		var userType = currentUser.GetType(filesystem.SubInstanceId);
		var isAdmin = User.IsAdminType(userType);

		// Shared-asset members and admins are never viewers. Anyone else is a viewer if their
		// accepted mapping is view-only, or if they are not the owner and have no accepted mapping
		// whose user also has a sub-instance record.
		var viewerFs = (!filesystem.IsSharedAssetMember(currentUser) && !isAdmin) &&
			(shared.Any(mapping => mapping.User.Id == userId && mapping.Viewer) ||
			 (!isOwner && sharedFilesystemsMappingJs.All(shared => shared.user.userId != userId)));

		var workspace = FilesystemJsUtil.FromFilesystem(filesystem);
		workspace.IsOwner = isOwner;
		workspace.ViewerFs = viewerFs;
		workspace.CreatedOn = filesystem.CreatedOn;
		// SingleOrDefault throws if the user has more than one accepted mapping for the workspace.
		var fsMapping = shared.SingleOrDefault(mapping => mapping.User.Id == userId);
		workspace.IsFilesystemToJoin = filesystem.IsFilesystemToJoin(currentUser, fsMapping);

		if (shortcutKey != null)
		{
			workspace.Shortcut = shortcutKey.Shortcut;
			workspace.IconData = shortcutKey.GetTypedIconData();
		}
		return workspace;
	}

	private async Task<IReadOnlyList<FilesystemJs>> GetFilesystemJsForFilesystems(
		User currentUser, List<Filesystem> filesystems, NHibernate.ISession session)
	{

		//
		// Get user emails to pass down to client
		//


		await _ProxyAuthentication.SyncUserEmailAndGetSso(filesystems, x => x.User, false);

		var filesystemsObjects = new List<FilesystemJs>();
		// Mappings, sub-instance memberships and identities for all workspaces are loaded in a few
		// batched queries before the per-workspace loop, which then works in memory.
		var fsState = await GetFilesystemsPreCalculatedState(filesystems, session);
		var rootFsShortcuts = ShortcutKey.GetFilesystemRootShortcut(filesystems, session);
		foreach (var filesystem in filesystems)
		{
			var rootFsShortcut = rootFsShortcuts.TryGetValue(filesystem, out var fsRootShortcut) ? fsRootShortcut : null;
			var filesystemObject = GetObjectForFilesystem(currentUser, filesystem, fsState, rootFsShortcut);
			filesystemsObjects.Add(filesystemObject);
		}
		return filesystemsObjects;
	}

	private static List<SharedFilesystemMappingJs> ToSharedFilesystemMappingJs(
		IEnumerable<SharedFilesystemMapping> sharedFilesystemMappings,
		Dictionary<Guid, UserToSubInstance> sharedUserToSubInstances,
		Dictionary<Guid, SsoResponse> sso = null)
	{
		// Mappings whose user has no membership row in the given sub-instance are dropped instead
		// of making the dictionary lookup below throw.
		var filteredSharedFilesystemMappings =
			sharedFilesystemMappings.Where(x => sharedUserToSubInstances.ContainsKey(x.User.Id));
		return filteredSharedFilesystemMappings.Select(mapping =>
			new SharedFilesystemMappingJs(mapping, sharedUserToSubInstances[mapping.User.Id], sso)).ToList();
	}

	//
	// Node manipulation
	//

	private string VerifyMoveNode(FilesystemNode fsEntry, Filesystem fromFilesystem, FilesystemNode destinationFolder)
	{
		var session = _DbSessionManager.Current();

		// The node's current filesystem must still be the source the caller named, which catches a
		// node already moved by another request.
		if (fsEntry.Filesystem.Id != fromFilesystem.Id)
		{
			return "The item has already been moved. Please refresh the current view.";
		}
		// Rejects moving a folder into itself or one of its own descendants.
		if (FilesystemNode.WillCreateCycle(fsEntry, destinationFolder, session))
		{
			return "Cannot make an item a child of itself";
		}
		return null;
	}

	/// <summary>
	/// Moves nodes under a destination folder. It checks the destination owner's file limit when
	/// ownership changes, verifies every node before changing anything, and moves descendants in
	/// bulk across workspaces. It then detaches the nodes from their old parents, inserts them at
	/// the requested position, resets inherited properties, cleans up notifications for
	/// cross-workspace moves, and records feed events and index updates.
	/// </summary>
	public async Task<MoveFilesystemItemsResult> Move(User currentUser, IEnumerable<FilesystemNode> nodes, Filesystem fromFilesystem, FilesystemNode destination, FilesystemNode insertAfter = null, InsertLocation insertLocation = InsertLocation.End)
	{
		var destinationFilesystem = destination.Filesystem;
		var errors = new List<string>();

		// A different owner means the moved items count against the destination owner's file
		// limit.
		bool moveToOtherUser = fromFilesystem.User.Id != destinationFilesystem.User.Id;

		var fsNodeList = nodes.ToList();

		if (moveToOtherUser)
		{
			// Only the top-level node count is passed, so files inside moved folders are not
			// counted toward the limit.
			var moveToOtherUserError = CheckDestinationUserFileLimit(
				currentUser, destinationFilesystem.User, destinationFilesystem.SubInstanceId, fsNodeList.Count);

			if (moveToOtherUserError != null)
			{
				return new MoveFilesystemItemsResult
				{
					Success = false,
					ErrorMessage = moveToOtherUserError,
				};
			}
		}

		// Check we can move all nodes

		foreach (var fsEntry in fsNodeList)
		{
			// Every node is checked first, and all failures are reported together, one per line,
			// so nothing moves if any node fails.
			var verifyMoveNodeResult = VerifyMoveNode(fsEntry, fromFilesystem, destination);
			if (verifyMoveNodeResult != null)
			{
				errors.Add("'" + fsEntry.Name + "': " + verifyMoveNodeResult);
			}
		}

		if (errors.Any())
		{
			return new MoveFilesystemItemsResult
			{
				Success = false,
				ErrorMessage = string.Join(Environment.NewLine, errors)
			};
		}

		var session = _DbSessionManager.Current();

		var sameFilesystem = fromFilesystem.Id == destination.Filesystem.Id;

		if (!sameFilesystem)
		{
			// The hierarchy is built from the source workspace before any change, so descendants
			// are still found under their original filesystem.
			var hierarchy = FilesystemNodeHierarchy.Build(fromFilesystem, session);
			// On MySQL the filesystem id parameter is wrapped in Guid2Bin in the HQL; other
			// dialects bind it directly.
			var filesystemIdArgName = ValdeRo.Config.AxConfig.Current.DbDialect == ValdeRo.Config.DbDialect.MySql ?
				"Guid2Bin(:filesystemId)" : ":filesystemId";

			foreach (var rootNode in fsNodeList)
			{
				//loop to refresh parents of entries. This is needed because the node hierarchy does not subscribe to the OnLifeCycleEvent
				if (rootNode.Children.Count != 0)
				{
					var descendants = hierarchy.GetDescendants(rootNode).ToList();
					if (descendants.Count != 0)
					{
						//use hql to bulk update to new filesystem
						session.CreateQuery($"UPDATE FilesystemNode SET FilesystemId = {filesystemIdArgName}, Version = Version + 1 WHERE Identity IN (:descendantIds)")
							.SetParameter("filesystemId", destination.Filesystem.Id.ToString())
							.SetParameterList("descendantIds", descendants.Select(d => d.Identity))
							.ExecuteUpdate();

						//reload entries
						foreach (var descendant in descendants)
						{
							session.Refresh(descendant);
						}
					}
				}
			}
		}

		// Records each moved node's parent before the move. The feed loop below uses it as the
		// previous location, and its values give the old parent folders.
		var fs = fsNodeList.ToDictionary(f => f.Id, f => f.Parent);

		HashSet<FilesystemNode> fromFolders = new();
		HashSet<FilesystemNode> fromFoldersParents = new HashSet<FilesystemNode>();
		var identities = fs.Values.Select(node => node.Identity);
		// Groups the moved nodes by old parent so each parent loaded below removes only its own
		// moved children.
		var lookup = fsNodeList.ToLookup(n => n.Parent.Identity);
		var fromFileSystemNodes = FilesystemNode.GetNodesByIdentities(identities.ToList(), session);

		foreach (var fromFileSystemNode in fromFileSystemNodes)
		{
			fromFolders.Add(fromFileSystemNode);
			if (fromFileSystemNode.Parent != null)
			{
				fromFoldersParents.Add(fromFileSystemNode.Parent);
			}
			IEnumerable<FilesystemNode> nodesNodes = lookup[fromFileSystemNode.Identity];
			foreach (var fromNode in nodesNodes)
			{
				// A moved node that is also the insertAfter anchor is not removed from its old
				// parent's child list.
				if (insertAfter == null || fromNode.Id != insertAfter.Id)
				{
					fromFileSystemNode.Children.Remove(fromNode.Identity);
				}
			}
		}

		//insert the node

		if (insertAfter == null && insertLocation == InsertLocation.End)
		{
			// With no anchor and End requested, the destination's current last child becomes the
			// anchor.
			insertAfter = destination.GetChildAt(destination.Children.Count - 1, session);
		}

		// With an anchor, the nodes go right after it. With Start they go to index 0. Otherwise,
		// meaning no anchor and a non-End, non-Start location, they are appended.
		if (insertAfter != null)
		{
			destination.InsertRangeAfter(insertAfter, fsNodeList, session);
		}
		else if (insertLocation == InsertLocation.Start)
		{
			destination.InsertRange(0, fsNodeList, session);
		}
		else
		{
			destination.AddRange(fsNodeList, session);
		}

		//reset entries properties to object in new filesystem/folder
		var options = new SetPropertiesForEntriesOptions
		{
			SameFilesystem = sameFilesystem,
			HttpsOnly = destinationFilesystem.HttpsOnly,
			UserViewOnly = destinationFilesystem.UserViewOnly,
			SubInstanceId = destinationFilesystem.SubInstanceId,
		};
		// Resets inherited properties such as HttpsOnly, UserViewOnly and the sub-instance to
		// match the destination workspace.
		var nodesImpl = FilesystemNode.SetPropertiesForEntries(fsNodeList, options, session);

		if (!sameFilesystem)
		{
			// Only file nodes have target shortcuts; folders are left out of the notification and
			// read-state updates.
			var sks = nodesImpl.Where(n => n.IsFile).Select(n => n.TargetShortcut).ToList();
			var sksIds = sks.Select(s => s.Id).ToList();

			// Delete invalid notifications where new organization is not the same as when the notification was 
			// originally created.	
			DeleteInvalidShortcutNotifications(sksIds, destinationFilesystem);

			// Only active mappings are read. Their Accepted flags are filtered below when deciding
			// who gets shortcuts marked as read.
			var sourceFilesystemActiveMappings =
				SharedFilesystemMapping.GetMappingsForFilesystem(fromFilesystem, session, includeDeactivated: false);
			var destFilesystemActiveMappings =
				SharedFilesystemMapping.GetMappingsForFilesystem(destinationFilesystem, session, includeDeactivated: false);

			// In a view-only destination every visitor subscription on the moved shortcuts is
			// dropped. Otherwise only those of users mapped to the destination are dropped.
			if (destinationFilesystem.UserViewOnly)
			{
				Notification.DeleteAllVisitorSubscriptionsForShortcuts(sksIds, session);
			}
			else
			{
				var destinationFilesystemUsers = destFilesystemActiveMappings.Select(result => result.User).ToList();
				Notification.DeleteVisitorSubscriptionsForUsersAndShortcuts(destinationFilesystemUsers.Select(u => u.Id).ToList(), sksIds, session);
			}

			// Mark as read for new users in destination FSs
			var sourceFilesystemUsers = sourceFilesystemActiveMappings.Where(mapping => mapping.Accepted.GetValueOrDefault()).Select(result => result.User);
			var destinationFilesystemUsers2 = destFilesystemActiveMappings.Where(mapping => mapping.Accepted.GetValueOrDefault()).Select(result => result.User);
			// Users who are accepted members of the destination but not of the source get the
			// moved shortcuts marked as fully read, so old comments do not show as new.
			foreach (var user in destinationFilesystemUsers2.Except(sourceFilesystemUsers))
			{
				UserIssueRead.MarkAllShortcutsAsUserViewedAllComments(user.Id, sks, DateTime.UtcNow, session);
			}
		}

		//create the node event in the feeds
		var tasks = new List<Task>();
		// Nodes missing from the parent map get no feed entry. Every moved node is in that map, so
		// each file or folder gets a move event.
		foreach (var fsEntry in fsNodeList)
		{
			if (fs.TryGetValue(fsEntry.Id, out var prev))
			{
				if (fsEntry.IsFile)
				{
					tasks.Add(_FeedService.MoveShortcut(session, fsEntry.TargetShortcut, currentUser, prev, destination));
				}
				else if (fsEntry.IsFolder)
				{
					tasks.Add(_FeedService.MoveFolder(session, fsEntry, currentUser, prev, destination));
				}
			}
		}
		// The feed tasks share one session and are awaited together.
		await Task.WhenAll(tasks);

		await _IndexService.BatchIndexMovedNodes(nodes);

		return new MoveFilesystemItemsResult
		{
			Success = true,
			DestinationParent = destination.Parent,
			DestinationFilesystem = destination.Filesystem,
			FromFolders = fromFolders,
			FromFoldersParents = fromFoldersParents,
		};
	}

	/// <summary>
	/// Moves the node that targets a shortcut by delegating to the list overload, with the node
	/// appended at the end of the destination.
	/// </summary>
	public Task<MoveFilesystemItemsResult> Move(User currentUser, ShortcutKey shortcutKey, Filesystem fromFilesystem,
		FilesystemNode destination)
	{
		var session = _DbSessionManager.Current();
		var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
		return Move(currentUser, new[] { fsNode }, fromFilesystem, destination);
	}

	/// <summary>
	/// Deletes notifications on the moved shortcuts whose subscriber is neither the destination
	/// owner nor an accepted member of the destination workspace.
	/// </summary>
	private void DeleteInvalidShortcutNotifications(List<Guid> shortcutGuids, Filesystem destinationFilesystem)
	{
		var session = _DbSessionManager.Current();
		var notifications = Notification.GetNotificationsByTargetIds(shortcutGuids, session);
		var subscriberToNotifications = new Dictionary<Guid, List<Notification>>();
		foreach (var notification in notifications)
		{
			// Groups notifications per subscriber so each subscriber is checked against the
			// destination members once.
			var subscriberId = notification.SubscriberId;
			if (!subscriberToNotifications.TryGetValue(subscriberId, out var notifications2))
			{
				notifications2 = new List<Notification>();
				subscriberToNotifications[subscriberId] = notifications2;
			}
			notifications2.Add(notification);
		}

		var shareMappings = SharedFilesystemMapping.GetMappingsForFilesystem(destinationFilesystem, session, includeDeactivated: false);
		var subscriberIdsOfDestinationFilesystem = shareMappings
			.Where(mapping => mapping.Accepted.GetValueOrDefault())
			.Select(mapping => mapping.User.Id)
			.ToList();

		// The owner has no share mapping, so it is added to the allowed subscriber list by hand.
		subscriberIdsOfDestinationFilesystem.Add(destinationFilesystem.User.Id);

		foreach (var kv in subscriberToNotifications)
		{
			if (!subscriberIdsOfDestinationFilesystem.Contains(kv.Key))
			{
				foreach (var nt in kv.Value)
				{
					session.Delete(nt);
				}
			}
		}
	}

	/// <summary>
	/// Returns an error message when adding numberOfPrototypesMoving items would exceed the
	/// destination user's entry limit, or null when they fit. Example: with a limit of 100, a count
	/// of 100 gives the reached-limit message; a count of 95 moving 10 gives the would-exceed
	/// message; a count of 95 moving 5 returns null.
	/// </summary>
	public string CheckDestinationUserFileLimit(User currentUser, User destinationUser, Guid destinationSubInstanceId,
		int numberOfPrototypesMoving, bool isNewFsOwner = false)
	{
		var isSelf = currentUser == destinationUser;
		var session = _DbSessionManager.Current();
		var destinationUserPrototypeCount = FilesystemNode.GetNumberOfFilesForUser(destinationUser, destinationSubInstanceId, false, false, session);
		var destinationUserLimit = destinationUser.GetEntryLimit();

		// The wording depends on whether the destination user is the caller and whether this is an
		// ownership transfer.
		if (destinationUserPrototypeCount >= destinationUserLimit)
		{
			var errorMsg = isSelf ?
				"Cannot move items from another user's workspace because you have reached your account prototype limit." :
				isNewFsOwner ?
					"Cannot transfer ownership because the user has reached their account prototype limit." :
					"The owner of this workspace has reached the prototype limit for their account.";

			return errorMsg;
		}
		else if (destinationUserPrototypeCount + numberOfPrototypesMoving > destinationUserLimit)
		{
			var errorMsg = isSelf ?
				"This operation will cause you to exceed your prototype limit, please delete some of your items or move fewer items." :
				isNewFsOwner ?
					"Cannot transfer ownership because the specified user would exceed their account prototype limit." :
					"The owner of this workspace will exceed their account prototype limit with this operation.";
			return errorMsg;
		}
		return null;
	}

	/// <summary>
	/// Decides whether a share is accepted at once. Any exception is logged and treated as false,
	/// so a failure makes the invitation stay pending instead of aborting the share.
	/// </summary>
	private bool ShouldImmediatelyAcceptShare(User currentUser, User sharedToUser, Guid currentSubInstanceId)
	{
		try
		{
			//auto add into SubInstance if sharedwith user is in subinstance, or if emails are in the same domain
			if (currentUser.IsSubInstanceUser)
			{
				// A sub-instance sender auto-accepts for any recipient who is already a member of
				// that sub-instance.
				return sharedToUser.UserToSubInstances.Any(uts => uts.SubInstance.Id == currentSubInstanceId);
			}
			else
			{
				// An address without "@" makes the index throw, which the catch turns into false.
				var currentUserEmailDomain = currentUser.Email.Split("@")[1];
				var existingUserEmailDomain = sharedToUser.Email.Split("@")[1];

				if (string.Equals(currentUserEmailDomain, existingUserEmailDomain, StringComparison.OrdinalIgnoreCase))
				{
					// The same domain alone is not enough. Matches against the public-domain list
					// use StartsWith, so a domain like "gmail.com" matches an entry "gmail".
					var emailIsPublicEmailDomain = ValdeRo.Config.Constants.PublicEmailDomains.Any(publicEmailDomain => currentUserEmailDomain.StartsWith(publicEmailDomain));
					if (!emailIsPublicEmailDomain)
					{
						return true;
					}
				}

				//if the userType is PlatformAdmin, auto add
				//if the userType is SubInstanceAdmin, auto add
				//if the userType is SubInstanceNonAdmin, auto add
				//if the userType is ExternalUser, auto add only if the user owns a workspace or has accepted an invitation

				if (!sharedToUser.IsSubInstanceUser)
				{
					// Recipients who are not sub-instance users auto-accept when their type in the
					// sub-instance is PlatformAdmin, SubInstanceAdmin or SubInstanceNonAdmin.
					var existingUserType = sharedToUser.GetType(currentSubInstanceId);
					if ((existingUserType == User.UserType.PlatformAdmin
						|| existingUserType == User.UserType.SubInstanceAdmin
						|| existingUserType == User.UserType.SubInstanceNonAdmin))
					{
						return true;
					}
					else if (existingUserType == User.UserType.ExternalUser)
					{
						var session = _DbSessionManager.Current();
						// An external user auto-accepts only after owning a workspace or accepting
						// an invitation in that sub-instance.
						if (Filesystem.HasOwnFilesystemsOrAcceptedInvitation(sharedToUser, currentSubInstanceId, session))
						{
							return true;
						}
					}
				}
			}
		}
		catch (Exception e)
		{
			ValdeRo.Utility.Log.Error(e);
		}

		return false;
	}

	/// <summary>
	/// Returns lowercased names of accepted shared and owned workspaces, archived included. A null
	/// name, which marks the default workspace, counts as the default workspace name.
	/// </summary>
	private IEnumerable<string> GetAllWorkspaceNames(User currentUser)
	{
		var session = _DbSessionManager.Current();
		var sharedFilesystems = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session);

		var sharedFilesystemNames = sharedFilesystems.Select(sfm => sfm.Filesystem.Name.ToLowerInvariant());

		var ownedFilesystemNames = Filesystem.GetUserOwnedFilesystems(currentUser, session, new GetFilesystemOptions(false, true, null))
			.Select(fs => fs.Name == null ? Filesystem.DEFAULT_WORKSPACE_NAME.ToLowerInvariant() : fs.Name.ToLowerInvariant());
		return sharedFilesystemNames.Concat(ownedFilesystemNames);
	}

	/// <summary>
	/// Accepting goes through AcceptInvite. Declining deletes the mapping from the session, so the
	/// same user can be invited again from scratch.
	/// </summary>
	public async Task InviteRespond(User currentUser, Filesystem filesystem, SharedFilesystemMapping fsMapping, bool accept)
	{
		var session = _DbSessionManager.Current();

		if (accept)
		{
			await AcceptInvite(currentUser, filesystem, fsMapping, session);
		}
		else
		{
			session.Delete(fsMapping);
		}
	}

	/// <summary>
	/// Marks the mapping accepted, marks every shortcut's comments as read at the current time,
	/// drops the user's visitor subscriptions, and records a Joined feed entry. The caller supplies
	/// the session.
	/// </summary>
	public async Task AcceptInvite(User currentUser, Filesystem filesystem, SharedFilesystemMapping fsMapping, NHibernate.ISession session)
	{
		fsMapping.Accepted = true;
		fsMapping.Viewer = fsMapping.Viewer;
		var filesystemShortcuts = filesystem.GetAllShortcuts(session).ToList();
		UserIssueRead.MarkAllShortcutsAsUserViewedAllComments(currentUser.Id, filesystemShortcuts, DateTime.UtcNow, session);
		Notification.DeleteVisitorSubscriptionsForUserAndShortcuts(currentUser, filesystemShortcuts, session);
		await _FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Joined, filesystem, currentUser);
	}

	///<summary>
	///Join user to the provided filesystem.
	///</summary>
	public async Task<FilesystemActionResult> JoinToFilesystem(User currentUser, Filesystem filesystem)
	{
		// Lets a sub-instance member add a Regular workspace to their list without an invitation.
		// External users and non-members are refused. AdminOnly workspaces also refuse plain
		// non-admins.
		if (filesystem == null
		|| filesystem.IsDefault()
		|| filesystem.DeletedOn != null
		|| filesystem.Type != FilesystemType.Regular)
		{
			return FilesystemActionResult.FailWithMessage("Filesystem is invalid.");
		}

		//if the current user is the owner show error saying already owner
		if (filesystem.User == currentUser)
		{
			return FilesystemActionResult.FailWithMessage("You are already a member. Please refresh your current view.");
		}

		//user membership validation.
		var userToSubInstance = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == filesystem.SubInstanceId);
		// Membership is checked against the workspace's own sub-instance, not the one in the
		// request.
		if (userToSubInstance == null || userToSubInstance.Type == User.UserType.ExternalUser)
		{
			return FilesystemActionResult.FailWithMessage("You do not have sufficient permission for this action.");
		}

		if (filesystem.DefaultMappingType == FilesystemDefaultMappingType.AdminOnly)
		{
			if (currentUser.IsSubInstanceNonAdmin(filesystem.SubInstanceId))
			{
				return FilesystemActionResult.FailWithMessage("You do not have sufficient permission for this action.");
			}
		}

		var session = _DbSessionManager.Current();

		var sharedToCurrentUser = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
		// Joiners are editors only when the workspace's default mapping type is Editor; every
		// other type makes them viewers.
		var viewerFs = filesystem.DefaultMappingType != FilesystemDefaultMappingType.Editor;
		if (sharedToCurrentUser != null)
		{
			//shared
			if (sharedToCurrentUser.Accepted == true)
			{
				return FilesystemActionResult.FailWithMessage($"Workspace is already shared with {currentUser.DisplayEmail}");
			}
			else if (sharedToCurrentUser.Accepted == null)
			{
				return FilesystemActionResult.FailWithMessage($"Invitation is still pending for {currentUser.DisplayEmail}");
			}
			//accept invitation
			sharedToCurrentUser.Accepted = true;
			// Only a previously declined mapping (Accepted == false) gets here. It is reused and
			// its viewer flag is reset from the default mapping type.
			sharedToCurrentUser.Viewer = viewerFs;
		}
		else
		{
			//Share with self, basically adding filesystem in current user's workspace
			var sharedMapping = SharedFilesystemMapping.CreateMapping(
				currentUser, filesystem, currentUser, string.Empty, viewerFs, session);
			// Without a mapping, the user creates one with themselves as sender and an empty
			// message, accepted at once.
			sharedMapping.Accepted = true;
		}

		//delete notifs
		var filesystemShortcuts = filesystem.GetAllShortcuts(session).ToList();

		// The same join side effects as AcceptInvite: feed entry, visitor subscription removal,
		// and comments marked read.
		await _FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Joined, filesystem, currentUser);
		Notification.DeleteVisitorSubscriptionsForUserAndShortcuts(currentUser, filesystemShortcuts, session);
		UserIssueRead.MarkAllShortcutsAsUserViewedAllComments(currentUser.Id, filesystemShortcuts, DateTime.UtcNow, session);

		return FilesystemActionResult.SuccessResult;
	}

	//
	// Delete filesystem
	//

	private static string VerifyDeleteFilesystem(User currentUser, Filesystem filesystem, Guid subInstanceId)
	{
		// A null name marks the default workspace, which can never be deleted.
		if (filesystem.Name == null)
		{
			return "Cannot delete default filesystem.";
		}

		if (filesystem.User == currentUser)
		{
			return null;
		}
		else if (!currentUser.IsSubInstanceAdmin(subInstanceId))
		{
			return "You must be the owner of the workspace to delete it. Please leave the workspace instead.";
		}
		// Non-owners pass only as sub-instance admins of the given sub-instance.
		return null;
	}

	/// <summary>
	/// Soft-deletes a workspace. It removes all active share mappings and notifications targeting
	/// it, resets the root folder's properties, stamps DeletedOn, soft-deletes the root folder, and
	/// notifies the workspace and its former members.
	/// </summary>
	public async Task<FilesystemActionResult> Delete(User currentUser, Filesystem filesystem)
	{
		var session = _DbSessionManager.Current();
		var verifyDeleteResult = VerifyDeleteFilesystem(currentUser, filesystem, filesystem.SubInstanceId);
		if (verifyDeleteResult != null)
		{
			return FilesystemActionResult.FailWithMessage(verifyDeleteResult);
		}
		var isCurrentUserSubInstanceAdmin = currentUser.IsSubInstanceAdmin(filesystem.SubInstanceId);
		// After VerifyDeleteFilesystem passes, this only refuses callers who are neither owner nor
		// admin and also not sub-instance users.
		if (!(currentUser == filesystem.User || isCurrentUserSubInstanceAdmin) &&
			!currentUser.IsSubInstanceUser)
		{
			return FilesystemActionResult.FailWithMessage("You must be the owner of the workspace to delete it.");
		}

		// Deleting an already deleted workspace returns success and makes no further changes.
		if (filesystem.DeletedOn != null)
		{
			return new FilesystemActionResult { Success = true };
		}

		//Check for users to dismiss notifications for later
		var idObjects = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session, includeDeactivated: false);
		var unsharedUsers = new List<User>();
		// Users are collected before their mappings are deleted, so they can receive the
		// invitation-deleted notification at the end.
		foreach (var idObj in idObjects)
		{
			session.Delete(idObj);
			unsharedUsers.Add(idObj.User);
		}

		Notification.DeleteAllForTargetId(filesystem.Id, session);
		var fsFolder = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
		// A missing root folder fails the call, but the mapping and notification deletions above
		// remain in the session.
		if (fsFolder == null)
		{
			return FilesystemActionResult.FailWithMessage("Error: New root folder not found.");
		}
		// Resets the root folder's entries as if they left the workspace: HttpsOnly and
		// UserViewOnly are cleared.
		var options = new SetPropertiesForEntriesOptions
		{
			SameFilesystem = false,
			HttpsOnly = false,
			UserViewOnly = false,
		};
		fsFolder.SetPropertiesForEntries(options, session);

		filesystem.DeletedOn = DateTime.UtcNow;
		// Deleting the root folder goes through the node delete path, so its checks and feed
		// events apply. Its result is returned as this method's result.
		var result = await Delete(currentUser, fsFolder, filesystem);

		//notify all associated users with the filesystem that the filesystem was deleted.
		await _PushNotificationsService.WorkspaceDeleted(new WorkspaceDeletedArgs
		{
			FilesystemId = filesystem.Id,
		});

		// Former members are told that their mapping disappeared because the workspace was
		// deleted.
		await _PushNotificationsService.WorkspaceInvitationDeleted(unsharedUsers, new WorkspaceInvitationDeletedArgs
		{
			FilesystemId = filesystem.Id,
			FilesystemDelete = true
		});
		return result;
	}

	public Task<DeleteFilesystemItemsResult> Delete(User currentUser, FilesystemNode node, Filesystem filesystem)
	{
		return Delete(currentUser, new[] { node }, filesystem);
	}

	/// <summary>
	/// Soft-deletes nodes of one workspace. Every node is checked first, then all are marked
	/// deleted together. The index is updated, and a Deleted feed event is recorded for each
	/// deleted file.
	/// </summary>
	public async Task<DeleteFilesystemItemsResult> Delete(User currentUser, IEnumerable<FilesystemNode> nodes, Filesystem filesystem)
	{
		var nodesList = nodes.ToList();
		// An empty list succeeds at once, without checks or index calls.
		if (nodesList.Count == 0)
		{
			return new DeleteFilesystemItemsResult { Success = true };
		}
		var errors = new List<string>();
		foreach (var fsEntry in nodesList)
		{
			var verifyDeleteNodeResult = VerifyDeleteNode(fsEntry, filesystem);
			if (verifyDeleteNodeResult != null)
			{
				errors.Add("'" + fsEntry.Name + "' node: " + verifyDeleteNodeResult);
			}
		}

		if (errors.Count != 0)
		{
			return new DeleteFilesystemItemsResult
			{
				Success = false,
				ErrorMessage = string.Join(Environment.NewLine, errors)
			};
		}
		try
		{
			var session = _DbSessionManager.Current();
			// MarkDeleted reports which nodes it actually deleted. An empty result is treated as
			// failure.
			var result = FilesystemNode.MarkDeleted(nodesList, session);
			var deletedNodes = result.DeletedNodes.ToList();
			if (deletedNodes.Count == 0)
			{
				return new DeleteFilesystemItemsResult
				{
					Success = false,
					ErrorMessage = "Could not delete items. Please try again."
				};
			}

			// The index receives the nodes passed in, while feed events use the nodes MarkDeleted
			// returned.
			await _IndexService.BatchMarkNodesDeleted(nodes);

			foreach (var node in deletedNodes.Where(n => n.IsFile))
			{
				await _FeedService.CreateEditDeleteShortcut(session, ShortcutItem.ShortcutAction.Deleted, node, currentUser);
			}
			return new DeleteFilesystemItemsResult
			{
				Success = true,
				DeletedNodes = result.DeletedNodes,
				FromFolders = result.FromFolders,
				FromFoldersParents = result.FromFoldersParents
			};
		}
		catch
		{
			// Any exception is turned into a generic failure message without being logged, and
			// changes already made in the session are not undone here.
			return new DeleteFilesystemItemsResult
			{
				Success = false,
				ErrorMessage = "An unknown error has occurred."
			};
		}
	}

	private static string VerifyDeleteNode(FilesystemNode folder, Filesystem filesystem)
	{
		// Nodes already soft-deleted are reported instead of being deleted again.
		if (folder.DeletedOn != null)
		{
			return "The folder is already deleted.";
		}
		// Guards against a node that moved to another workspace after the caller loaded it.
		if (folder.Filesystem.Id != filesystem.Id)
		{
			return "The folder has been moved. Please refresh your current view.";
		}
		return null;
	}

	//
	// Utility
	//

	public Task<FilesystemsPreCalculatedState> GetFilesystemPreCalculatedState(Filesystem filesystem, NHibernate.ISession session, bool includeDeactivated = false) =>
		GetFilesystemsPreCalculatedState([filesystem], session, includeDeactivated);

	/// <summary>
	/// Loads sharing data for many workspaces in bulk. Mappings whose user was manually deleted, or
	/// whose invitation was declined (Accepted == false), are dropped. The rest split into Shared
	/// (accepted) and Invited (pending) lookups by filesystem id, alongside membership rows grouped
	/// by sub-instance and synced identities for all involved users.
	/// </summary>
	public async Task<FilesystemsPreCalculatedState> GetFilesystemsPreCalculatedState(IList<Filesystem> filesystems, NHibernate.ISession session, bool includeDeactivated = false)
	{
		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();

		// includeDeactivated is passed through to the mapping query, so by default deactivated
		// mappings are left out.
		var mappings = SharedFilesystemMapping.GetMappingsForFilesystems(filesystems, session, includeDeactivated)
			.Where(x => !x.User.IsManuallyDeleted() && x.Accepted != false)
			.ToList();

		// ILookup returns an empty sequence for a missing key, so callers can index workspaces
		// that have no mappings.
		var shared = mappings
			.Where(x => x.Accepted == true)
			.ToLookup(x => x.Filesystem.Id);

		var invited = mappings
			.Where(x => x.Accepted == null)
			.ToLookup(x => x.Filesystem.Id);

		// Membership rows are fetched for every pair of these sub-instances and mapped users in
		// one query.
		var subInstanceIds = filesystems.Select(fs => fs.SubInstanceId);
		var userIds = mappings.Select(x => x.User.Id);

		var userToSubInstancesList = UserToSubInstance.GetUserToSubInstancesByGuid(subInstanceIds, userIds, session);
		var userToSubInstances = userToSubInstancesList.ToLookup(x => x.SubInstance.Id);

		// Owners are included so their identities are available even when they have no mapping.
		var allUsers = mappings.Select(mapping => mapping.User).Concat(filesystems.Select(fs => fs.User)).Distinct();
		var userIdToSso = (await _ProxyAuthentication.SyncUserEmailAndGetSso(allUsers, true));

		// A null identity result is replaced by an empty dictionary, so readers never see null.
		var fsState = new FilesystemsPreCalculatedState
		{
			Invited = invited,
			Shared = shared,
			UserToSubInstances = userToSubInstances,
			UserIdToSso = userIdToSso ?? new Dictionary<Guid, SsoResponse>()
		};

		return fsState;
	}

	/// <summary>
	/// Builds the member list with per-member permissions, as seen by the given user, plus the
	/// organization settings that user may change. Pending and accepted members are listed, and the
	/// owner is added if no mapping covers them.
	/// </summary>
	public async Task<WorkspaceSecurityJs> GetUserWorkspaceSecurity(
		Filesystem filesystem, User user, NHibernate.ISession session)
	{
		var organization = SubInstance.GetSubInstanceByGuid(filesystem.SubInstanceId, session) ?? throw new Exception("invalid organization");
		var fsState = await GetFilesystemPreCalculatedState(filesystem, session);
		var currentUserSharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
		// Invited and shared come from the same filtered mappings, so declined invitations never
		// show up as members.
		var invitedUsers = fsState.Invited[filesystem.Id];
		var sharedUsers = fsState.Shared[filesystem.Id];
		var userToSubInstance = fsState.UserToSubInstances[filesystem.SubInstanceId].ToDictionary(u => u.UserId);
		var members = new List<WorkspaceUserPermissions>();
		var currentUserType = user.GetType(organization.Id);
		foreach (var shareAcceptedMapping in invitedUsers.Union(sharedUsers))
		{
			// A member with no membership row in the workspace's sub-instance gets type Unknown.
			var targetUserSubInstance = userToSubInstance.GetValueOrDefault(shareAcceptedMapping.User.Id);
			var targetUserType = targetUserSubInstance?.Type ?? User.UserType.Unknown; //external user
			// The dictionary indexer throws if a member has no synced identity. The userType set
			// next changes that shared identity object in place.
			var fsUserInfo = fsState.UserIdToSso[shareAcceptedMapping.User.Id];
			fsUserInfo.userType = (int)targetUserType;

			var permission = GetUserPermissions(filesystem, new GetUserPermissionsOptions
			{
				CurrentUser = user,
				TargetUser = shareAcceptedMapping.User,
				CurrentUserSharedFsMapping = currentUserSharedFsMapping,
				CurrentUserType = currentUserType,
				TargetUserSharedFsMapping = shareAcceptedMapping,
				TargetUserType = targetUserType,
			});
			permission.User = fsUserInfo;
			members.Add(permission);
		}

		// The owner normally has no mapping, so they are added once here, with no target mapping.
		var owner = members.Any(member => member.User.userId == filesystem.User.Id);
		if (!owner)
		{
			var fsUserInfo = fsState.UserIdToSso[filesystem.User.Id];
			var targetUserType = filesystem.User.GetType(filesystem.SubInstanceId);
			fsUserInfo.userType = (int)targetUserType;
			var permission = GetUserPermissions(filesystem, new GetUserPermissionsOptions
			{
				CurrentUser = user,
				TargetUser = filesystem.User,
				CurrentUserSharedFsMapping = currentUserSharedFsMapping,
				CurrentUserType = currentUserType,
				TargetUserSharedFsMapping = null,
				TargetUserType = targetUserType,
			});
			permission.User = fsUserInfo;
			members.Add(permission);
		}

		var isCurrentUserOwner = filesystem.User.Id == user.Id;

		var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException();

		var subInstanceFromContext = Utils.HostUrlFunctions.GetSubInstanceObject(httpContext);
		// The default mapping type can be changed by the owner or by admin types. Subscription
		// state comes from IPortalService, and guest creation is checked against the sub-instance
		// of the request.
		var organizationPermissions = new WorkspaceOrganizationPermissions
		{
			CanMappingTypeBeChanged = isCurrentUserOwner || User.IsAdminType(currentUserType),
			DefaultMappingType = filesystem.DefaultMappingType,
			Organization = new OrganizationJs
			{
				Id = organization.Id,
				Name = organization.DisplayName,
				Type = organization.Type,
				CurrentUserAccessLevel = currentUserType,
				CurrentUserQuaratiaRpRole = user.GetQuaratiaRpRole(organization),
				CurrentUserCloudRole = user.GetCloudRole(organization),
				IsSubscribed = await _PortalService.IsSubscribedAsync(organization)
			},
			AllowGuestCreation = user.AllowGuestCreation(subInstanceFromContext)
		};

		return new WorkspaceSecurityJs
		{
			Members = members,
			OrganizationPermissions = organizationPermissions,
		};
	}

	/// <summary>
	/// Computes what the current user may do to one target member, using the user types and share
	/// mappings passed in options. No database access happens here.
	/// </summary>
	public WorkspaceUserPermissions GetUserPermissions(Filesystem filesystem, GetUserPermissionsOptions options)
	{
		var currentUser = options.CurrentUser;
		var currentUserType = options.CurrentUserType;
		var targetUser = options.TargetUser;
		var targetUserType = options.TargetUserType;

		var isCurrentUserOwner = currentUser.Id == filesystem.User.Id;
		var isTargetUserOwner = targetUser.Id == filesystem.User.Id;

		// Only a non-viewer mapping counts as edit rights. Owners have no mapping, so ownership is
		// checked separately through isCurrentUserOwner.
		var currentUserCanEdit = options.CurrentUserSharedFsMapping != null && !options.CurrentUserSharedFsMapping.Viewer;

		// A target with no mapping, such as the owner, is never pending.
		bool IsInvitationPending()
		{
			if (options.TargetUserSharedFsMapping == null)
			{
				return false;
			}
			return options.TargetUserSharedFsMapping.Accepted == null;
		}

		// Owners and non-viewer mappings get CanEdit. Viewer mappings and targets without a
		// mapping get ViewOnly.
		WorkspacePermissionType Permission()
		{
			//owners always full access
			if (isTargetUserOwner)
			{
				return WorkspacePermissionType.CanEdit;
			}
			//shared filesystem editors have full access
			if (options.TargetUserSharedFsMapping != null && !options.TargetUserSharedFsMapping.Viewer)
			{
				return WorkspacePermissionType.CanEdit;
			}
			return WorkspacePermissionType.ViewOnly;
		}

		// Nobody can change their own permission or the owner's. The owner can change anyone
		// else's.
		bool CanChangePermission()
		{
			if (targetUser.Id == currentUser.Id)
			{
				return false;
			}
			if (isTargetUserOwner)
			{
				return false;
			}
			else
			{
				if (isCurrentUserOwner)
				{
					return true;
				}

				// Example: a SubInstanceAdmin may change a SubInstanceNonAdmin but not a
				// PlatformAdmin or SubInstanceVisitor. A SubInstanceVisitor may change anyone
				// except a PlatformAdmin. PlatformAdmin may change anyone.
				if (currentUserType == User.UserType.PlatformAdmin ||
					(currentUserType == User.UserType.SubInstanceAdmin &&
					 targetUserType != User.UserType.PlatformAdmin &&
					 targetUserType != User.UserType.SubInstanceVisitor) ||
					(currentUserType == User.UserType.SubInstanceVisitor &&
					 targetUserType != User.UserType.PlatformAdmin)
					)
				{
					// Non-admin and external users can change only other non-admin or external
					// users, and only while their own mapping grants edit rights.
					return true;
				}
				else if ((currentUserType == User.UserType.SubInstanceNonAdmin ||
						  currentUserType == User.UserType.ExternalUser) &&
						 (targetUserType == User.UserType.SubInstanceNonAdmin ||
						  targetUserType == User.UserType.ExternalUser) &&
						 currentUserCanEdit)
				{
					return true;
				}

				return false;
			}
		}

		// Same self and owner rules as CanChangePermission. Admin types can remove any other
		// member. Editors can remove members whose type is not an admin type.
		bool CanBeRemoved()
		{
			if (targetUser.Id == currentUser.Id)
			{
				return false;
			}
			if (isTargetUserOwner)
			{
				return false;
			}
			if (isCurrentUserOwner)
			{
				return true;
			}
			if (User.IsAdminType(currentUserType))
			{
				return true;
			}
			if (User.IsAdminType(targetUserType))
			{
				return false;
			}
			if (currentUserCanEdit)
			{
				return true;
			}
			return false;
		}

		// Every flag is computed for the target user; IsAdmin reflects the target's user type.
		return new WorkspaceUserPermissions
		{
			IsOwner = isTargetUserOwner,
			Permission = Permission(),
			IsInvitationPending = IsInvitationPending(),
			CanBeRemoved = CanBeRemoved(),
			CanChangePermission = CanChangePermission(),
			IsAdmin = User.IsAdminType(targetUserType),
		};
	}
}
