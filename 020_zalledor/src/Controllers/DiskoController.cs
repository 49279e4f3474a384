/*
 * Serves the HTTP endpoints for online projects of the Document, Whiteboard and Design types. It
 * creates them inside a filesystem folder, converts their type, reports whether the related
 * features are on, registers user mentions, marks projects modified, logs client events, redirects
 * old project URLs and indexes document page updates. NewSpecs, New and Create all go through the
 * private CreateNew. CreateNew checks the folder, the file type, a filesystem authorization policy
 * and the per-type feature switch chosen by GetAuthService, then creates a shortcut key and links
 * a new Prototype to it. Failures mostly come back as a ResponseObject body inside a normal HTTP
 * 200 result from Ok or Json, not as an error status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Search.Shared.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate;
using DiskoMentionType = ValdeRo.Shared.Models.DiskoMentionItem.DiskoMentionType;


namespace zalledor.Controllers
{
	/// <summary>
	/// Keeps its injected services in read-only fields, so actions hold no state between requests;
	/// every action reads what it needs from its parameters and the current database session.
	/// </summary>
	public class DiskoController : BaseController
	{
		/// <summary>
		/// Supplies the request's NHibernate session: Current() is used where entities are created
		/// or updated, and CurrentRead() is used for lookups in SetModified and
		/// IndexDocumentUpdate.
		/// </summary>
		private readonly DbSessionManager _DbSessionManager;
		private readonly ProxyAuthentication _ProxyAuthentication;
		private readonly FeedService _FeedService;
		private readonly NotificationService _NotificationService;
		private readonly IPushNotificationsService _PushNotificationsService;
		private readonly MentionsService _MentionsService;
		private readonly DiskoSubInstanceAuthService _DiskoSubInstanceAuthService;
		private readonly SimsSubInstanceAuthService _SimsSubInstanceAuthService;
		private readonly AnalyticsService _AnalyticsService;
		private readonly ShortcutKeyService _ShortcutKeyService;
		private readonly IIndexService _IndexService;
		private readonly ILogger<DiskoController> _Logger;
		private readonly IAuthorizationService _AuthorizationService;
		private readonly ShortcutKeyIconService _ShortcutKeyIconService;
		private readonly FilesystemService _FilesystemService;

		public DiskoController(
			DbSessionManager dbSessionManager,
			ProxyAuthentication proxyAuthentication,
			FeedService feedService,
			NotificationService notificationService,
			IPushNotificationsService pushNotificationsService,
			MentionsService mentionsService,
			DiskoSubInstanceAuthService diskoSubInstanceAuthService,
			SimsSubInstanceAuthService simsSubInstanceAuthService,
			AnalyticsService analyticsService,
			ShortcutKeyService shortcutKeyService,
			IIndexService indexService,
			ILogger<DiskoController> logger,
			IAuthorizationService authorizationService,
			ShortcutKeyIconService shortcutKeyIconService,
			FilesystemService filesystemService)
		{
			_DbSessionManager = dbSessionManager;
			_ProxyAuthentication = proxyAuthentication;
			_FeedService = feedService;
			_NotificationService = notificationService;
			_PushNotificationsService = pushNotificationsService;
			_MentionsService = mentionsService;
			_DiskoSubInstanceAuthService = diskoSubInstanceAuthService;
			_SimsSubInstanceAuthService = simsSubInstanceAuthService;
			_AnalyticsService = analyticsService;
			_ShortcutKeyService = shortcutKeyService;
			_IndexService = indexService;
			_Logger = logger;
			_AuthorizationService = authorizationService;
			_ShortcutKeyIconService = shortcutKeyIconService;
			_FilesystemService = filesystemService;
		}

		/// <summary>
		/// Creates a new prototype and navigates the browser to it.
		/// This method does not require JS to be executed first.
		/// </summary>
		[Route("/specs/new")]
		[HttpGet]
		[NodeLoad]
		[Authentication(AuthenticationRole.User)]
		public async Task<ActionResult> NewSpecs(User currentUser)
		{
			// Builds the new Document in the root folder of the user's default filesystem, the
			// same place New uses when no folder is given.
			ISession session = _DbSessionManager.Current();
			Filesystem userDefaultFilesystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);
			FilesystemNode rootFsFolder = FilesystemNode.GetRootFolderForFilesystem(userDefaultFilesystem, session);

			(ShortcutKey shortcutKey, _, _) = await CreateNew(currentUser, rootFsFolder, new CreateShortcutRequest
			{
				Type = FileType.Document,
			});
			// CreateNew signals failure only through a null key; its error object is dropped here,
			// so the browser simply lands on the site root with no message.
			if (shortcutKey == null)
			{
				return Redirect("~/");
			}

			// The /file/ URL is handled by RedirectToProjectUrl, which sends a permanent redirect
			// to /app/project/{shortcut}.
			return Redirect("~/file/" + shortcutKey.Shortcut);
		}

		[HttpPost]
		[Authentication(AuthenticationRole.User)]
		public async Task<ActionResult> New(User currentUser)
		{
			ISession session = _DbSessionManager.Current();
			Filesystem userDefaultFilesystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);

			// Passing a null folder together with the default filesystem makes Create fall back to
			// that filesystem's root folder.
			return
				await Create(currentUser, folderId: null, fsNode: null, userDefaultFilesystem.Id.ToString(), userDefaultFilesystem, new CreateShortcutRequest
				{
					Type = FileType.Document,
				});
		}

		[HttpPost]
		[NodeLoad]
		[FilesystemLoad]
		[Authentication(AuthenticationRole.User)]
		[LicenseCheck]
		public async Task<ActionResult> Create(User currentUser, string folderId, FilesystemNode fsNode,
			string filesystemId, Filesystem filesystem, CreateShortcutRequest request)
		{
			// An explicit folder takes precedence; a filesystem is used only to find its root
			// folder when no folder was resolved.
			if (filesystem != null && fsNode == null)
			{
				fsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, _DbSessionManager.Current());
			}

			// Reached when neither a folder nor a filesystem could be resolved.
			if (fsNode == null)
			{
				return Ok(ResponseObject.FailWithMessage("Parent folder is invalid."));
			}

			var (shortcutKey, newNode, failObj) = await CreateNew(currentUser, fsNode, request);
			// On failure the error from CreateNew is returned with status 200, so clients must
			// read the success flag in the body.
			if (shortcutKey == null)
			{
				return Ok(failObj ?? ResponseObject.Fail);
			}

			// The client object for the new node goes out together with a Vars map of the new
			// shortcut and its name.
			var shortcutJs = FilesystemController.GetObjectForShortcut(HttpContext, newNode, shortcutKey, false, null);
			return Json(new ResponseObject<ShortcutCreateJs>
			{
				success = true,
				data = new ShortcutCreateJs
				{
					Shortcut = shortcutJs,
					Vars = new Dictionary<string, string>
					{
						{ "shortcut", shortcutKey.Shortcut },
						{ "name", shortcutKey.Name },
					},
				}
			});
		}

		/// <summary>
		/// Runs the checks in a fixed order and stops at the first one that fails: the folder
		/// exists, the folder is not deleted, the type is online, the filesystem policy passes, and
		/// the feature is enabled. Only then does it create the key. On success it returns (key,
		/// node, null); every failure returns (null, null, error), so callers test the key for
		/// null.
		/// </summary>
		private async Task<(ShortcutKey shortcutKey, FilesystemNode newNode, object errorResponse)> CreateNew(User currentUser,
			FilesystemNode fsfolder, CreateShortcutRequest request)
		{
			if (fsfolder == null)
			{
				return (null, null, ResponseObject.FailWithMessage("Parent folder is invalid."));
			}

			if (fsfolder.DeletedOn.HasValue)
			{
				return (null, null, ResponseObject.FailWithMessage("Parent folder has been deleted."));
			}

			FileType fileType = request.Type;
			// Types that are not online are rejected before any database lookup or authorization
			// call.
			if (!fileType.Online())
			{
				return (null, null, ResponseObject.FailWithMessage($"{fileType} is not available"));
			}

			var session = _DbSessionManager.Current();
			// The organization is loaded before authorization so that a denial payload can name
			// it.
			SubInstance fsSubInstance = SubInstance.GetSubInstanceByGuid(fsfolder.Filesystem.SubInstanceId, session);

			// Authorizes against the folder's filesystem, not the folder itself. On denial, the
			// error type is derived from the result and sent together with a payload naming the
			// organization, filesystem and file type.
			var filesystemAuthResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User,
				fsfolder.Filesystem, "Filesystem.CreateCloudPlusProject");
			if (!filesystemAuthResult.Succeeded)
			{
				RpErrorTypes errorType = FilesystemAuthorizationUtils.GetErrorType(filesystemAuthResult);
				var payload = new CloudPlusCountChangeErrorPayload
				{
					OrganizationId = fsSubInstance.Id.ToString(),
					OrganizationName = fsSubInstance.DisplayName,
					FilesystemName = fsfolder.Filesystem.Name,
					FileType = fileType,
					RequestType = CloudPlusCountChangeRequestType.Create,
				};
				var result = AuthorizationResponseObject.Fail(errorType, payload);
				return (null, null, result);
			}

			// GetAuthService returns null for any type other than Document, Whiteboard and Design,
			// and the null falls through to false. So an online type outside those three still
			// gets "is not available".
			var fileTypeSubInstanceAuthService = GetAuthService(fileType);
			bool enabled = fileTypeSubInstanceAuthService?.Enabled(fsfolder) ?? false;
			if (!enabled)
			{
				return (null, null, ResponseObject.FailWithMessage($"{fileType} is not available"));
			}

			// A fresh prototype with an empty resource directory version and a UTC generation
			// time; it is handed to the shortcut key service in the options.
			ValdeRo.Model.NH.Prototype prototype = new()
			{
				BasicLinks = false,
				FromRp = false,
				ResourceDirVersion = "",
				GenerationTimestamp = DateTime.UtcNow
			};

			CreateShortcutKeyResult resp = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, fsfolder, fileType)
			{
				Name = request.Name,
				Password = request.Password,
				InsertLocation = request.InsertLocation,
				InsertAfter = request.InsertAfter,
				FeedbackEnabled = request.FeedbackEnabled,
				PublishNoteModel = request.GetPublishNoteModel(),
				Prototype = prototype
			});

			if (!resp.Success)
			{
				return (null, null, ResponseObject.FailWithMessage(resp.ErrorMessage));
			}

			// The prototype is linked to the key only after creation succeeds, so a failed
			// creation leaves it unattached.
			resp.ShortcutKey.SetTargetPrototype(prototype, session);

			return (resp.ShortcutKey, resp.FilesystemNode, null);
		}

		[HttpPost]
		[Authentication(AuthenticationRole.User)]
		[LicenseCheck]
		public async Task<ActionResult> CheckConvertPermissions(User currentUser, string shortcut, ShortcutKey shortcutKey = null)
		{
			// Lets the client check conversion rights ahead of time, using the same
			// ShortcutKey.Convert policy that guards Convert; an unresolved key is reported as not
			// found.
			if (shortcutKey == null)
			{
				return Json(ResponseObject.FailWithMessage("Specified shortcut was not found"));
			}

			ISession session = _DbSessionManager.Current();
			SubInstance fsSubInstance = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);

			var shortcutKeyAuthResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User,
				shortcutKey, "ShortcutKey.Convert");
			if (!shortcutKeyAuthResult.Succeeded)
			{
				// The filesystem is loaded only on denial, to fill the payload's filesystem name.
				Filesystem filesystem = Filesystem.GetByShortcut(shortcutKey, session);
				RpErrorTypes errorType = ShortcutKeyAuthorizationErrorUtils.GetErrorType(shortcutKeyAuthResult);
				var payload = new CloudPlusCountChangeErrorPayload()
				{
					OrganizationId = fsSubInstance.Id.ToString(),
					OrganizationName = fsSubInstance.DisplayName,
					FilesystemName = filesystem.Name,
					FileType = shortcutKey.Type,
					RequestType = CloudPlusCountChangeRequestType.Create,
				};
				var result = AuthorizationResponseObject.Fail(errorType, payload);
				return Json(result);
			}

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Converts an online shortcut into another online <see cref="FileType"/>.
		/// </summary>
		[HttpPost]
		[IsJson]
		[Authentication(AuthenticationRole.AuthenticateOnly)]
		[AuthorizeShortcutKey("ShortcutKey.Convert")]
		[ValidateSecurityToken]
		[LicenseCheck]
		public async Task<ActionResult> Convert(User currentUser, ShortcutKey shortcutKey, FileType? type)
		{
			// Rejects three cases in order: no target type, a current or target type that is not
			// online, and a target equal to the current type. For example, converting a Document
			// to Document returns "The project is already of type Document".
			if (type == null)
			{
				return Json(ResponseObject.FailWithMessage("No conversion type was supplied."));
			}

			if (!shortcutKey.Type.Online() || !type.Value.Online())
			{
				return Json(ResponseObject.FailWithMessage("The project cannot be converted."));
			}

			if (shortcutKey.Type == type)
			{
				return Json(ResponseObject.FailWithMessage($"The project is already of type {type}"));
			}

			var session = _DbSessionManager.Current();
			// The type is changed on the entity before the follow-up calls, so the push
			// notification, re-indexing and analytics all receive the shortcut with its new type;
			// the analytics label is the lower-cased type name, such as "whiteboard".
			shortcutKey.Type = type.Value;
			session.Update(shortcutKey);

			var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
			await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));
			await _IndexService.IndexDiskoConversion(node, currentUser);
			await _AnalyticsService.FileConverted(currentUser, shortcutKey, type.Value.ToString().ToLower());

			// Called after every successful conversion, with an email context taken from the
			// current request.
			_NotificationService.SendFreemiumLimitReachedEmail(currentUser, shortcutKey, HostUrlFunctions.GetEmailContext(HttpContext));

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Are Disko features enabled?
		/// </summary>
		/// <returns>ResponseObject containing whether Disko is enabled</returns>
		[HttpGet]
		[PrototypeLoad]
		[NodeLoad]
		[FilesystemLoad]
		[Authentication(AuthenticationRole.FilesystemViewer)]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public ActionResult Enabled(string shortcut, ShortcutKey shortcutKey,
			string folderId, FilesystemNode fsNode,
			string filesystemId, Filesystem filesystem)
		{
			// Chooses one source in order of precedence: shortcut key, then folder, then
			// filesystem. With none of them resolved, both flags stay false, yet the response
			// still reports success.
			bool diskoEnabled = false;
			bool simsEnabled = false;

			if (shortcutKey != null)
			{
				diskoEnabled = _DiskoSubInstanceAuthService.Enabled(shortcutKey);
				simsEnabled = _SimsSubInstanceAuthService.Enabled(shortcutKey);
			}
			else if (fsNode != null)
			{
				diskoEnabled = _DiskoSubInstanceAuthService.Enabled(fsNode);
				simsEnabled = _SimsSubInstanceAuthService.Enabled(fsNode);
			}
			else if (filesystem != null)
			{
				diskoEnabled = _DiskoSubInstanceAuthService.Enabled(filesystem);
				simsEnabled = _SimsSubInstanceAuthService.Enabled(filesystem);
			}

			var obj = new DiskoEnabledJs()
			{
				enabled = diskoEnabled,
				simsEnabled = simsEnabled
			};

			return Json(new ResponseObject<DiskoEnabledJs>
			{
				success = true,
				data = obj,
			});
		}

		/// <summary>
		/// Maps a file type to the service that decides whether that type's feature is on: Document
		/// and Whiteboard share one service, Design has its own, and any other type has none
		/// (null).
		/// </summary>
		private ISubInstanceFeatureAuthService GetAuthService(FileType fileType)
		{
			switch (fileType)
			{
				case FileType.Document:
				case FileType.Whiteboard:
					return _DiskoSubInstanceAuthService;
				case FileType.Design:
					return _SimsSubInstanceAuthService;
				default:
					return null;
			}
		}

		/// <summary>
		/// Are Disko features enabled for a given organization?
		/// </summary>
		/// <returns>ResponseObject containing whether Disko is enabled</returns>
		[HttpGet]
		[OrganizationLoad]
		[AllowReadOnlyMode]
		[Authentication(AuthenticationRole.User)]
		[LicenseCheck]
		public ActionResult EnabledForOrganization(string organizationId, SubInstance organization)
		{
			// An unresolved organization yields both flags false, with a success response.
			bool diskoEnabled = false;
			bool simsEnabled = false;

			if (organization != null)
			{
				diskoEnabled = _DiskoSubInstanceAuthService.Enabled(organization);
				simsEnabled = _SimsSubInstanceAuthService.Enabled(organization);
			}

			var obj = new DiskoEnabledJs()
			{
				enabled = diskoEnabled,
				simsEnabled = simsEnabled
			};

			return Json(new ResponseObject<DiskoEnabledJs>
			{
				success = true,
				data = obj
			});
		}

		[HttpPost]
		[IsJson]
		[Authentication(AuthenticationRole.AuthenticateOnly)]
		[AuthorizeShortcutKey("ShortcutKey.Read")]
		[ValidateSecurityToken]
		[LicenseCheck]
		public async Task<ActionResult> RegisterDiskoMentions(ShortcutKey shortcutKey,
			[FromBody] ValdeRo.Shared.Models.Disko.RegisterDocumentMentionsRequest data)
		{
			if (shortcutKey == null)
			{
				return Ok(ResponseObject.FailWithMessage("Shortcut is not valid."));
			}

			// An empty or missing mention list is treated as a successful no-op.
			if (data.SourceMentions == null || !data.SourceMentions.Any())
			{
				return Json(ResponseObject.Success);
			}

			var session = _DbSessionManager.Current();

			// Turns the request's source type into three related values: the stored mention type,
			// the feed item type and the mail template type. An unknown source type throws instead
			// of returning a failure.
			var (dbMentionSourceType, feedMentionType, notificationMentionType) = data.SourceType switch
			{
				ValdeRo.Shared.Models.Disko.DiskoMentionSourceType.Document => (MentionSourceType.DiskoAnnotation, DiskoMentionType.Document, Quaratia.Cloud.Mailer.Templates.DiskoMentionType.Annotation),
				ValdeRo.Shared.Models.Disko.DiskoMentionSourceType.DiagramObject => (MentionSourceType.DiskoComment, DiskoMentionType.DiagramObject, Quaratia.Cloud.Mailer.Templates.DiskoMentionType.Comment),
				_ => throw new NotImplementedException("Unknown DiskoMentionSourceType appeared during processing Disko mentions request")
			};

			// Gathers the distinct mentioners across all sources, so their users are loaded and
			// their SSO profiles synced once per request rather than once per source.
			var mentionerIds = data.SourceMentions.SelectMany(x => x.Mentions).Select(x => x.MentionerId).Distinct().ToList();
			var mentionersList = ValdeRo.Model.NH.User.GetUsersByGuid(mentionerIds, session);
			var idToSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(mentionersList);

			foreach (var src in data.SourceMentions)
			{
				// Within one source, mentions are grouped per mentioner. For example, mentions
				// (A→x), (A→y), (B→z) become A:[x,y] and B:[z], and each group is processed
				// separately.
				var groupedMentions = src.Mentions.GroupBy(x => x.MentionerId).Select(g => (mentionerId: g.Key, userIds: g.Select(m => m.UserId)));
				foreach (var (mentionerId, mentionedUserIDs) in groupedMentions)
				{
					var mentioner = mentionersList.FirstOrDefault(x => x.Id == mentionerId);
					// A mentioner missing from the database or from the SSO map is skipped
					// silently; the request still returns success.
					if (mentioner != null &&
						idToSso.TryGetValue(mentionerId, out var profile))
					{
						//Update the mentions on the source, and update the subscription with the new list of users that were mentioned
						var mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(shortcutKey,
							dbMentionSourceType,
							src.SourceId,
							mentioner,
							mentionedUserIDs,
							session);

						// This pattern also covers a null list. Feed entries, notifications and
						// the email are produced only when the mentions service reports at least
						// one mentioned user.
						if (mentionsResult.MentionedUsers is { Count: > 0 })
						{
							var mentionedUserIds = mentionsResult.MentionedUsers.Select(x => x.Id).ToList();
							await _FeedService.DiskoMention(session, shortcutKey, DiskoMentionItem.DiskoMentionAction.Add, feedMentionType,
								src.SourceId,
								src.Content,
								mentioner, mentioner.Nickname,
								mentionedUserIds);

							await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, shortcutKey, mentioner, profile, src.Content,
								dbMentionSourceType, src.SourceId.ToString());

							var diskoMention = new DiskoMentionNotificationOptions
							{
								Action = NotificationAction.Created,
								Shortcut = shortcutKey.Shortcut,
								Creator = mentioner,
								CreatorSso = profile,
								HostUrl = HostUrlFunctions.GetDiskoUrl(HttpContext),
								SourceId = src.SourceId,
								Message = src.Content,
								MentionsResult = mentionsResult,
								MentionType = notificationMentionType,
								MentionerName = profile.nickname,
							};

							// Sent in the background, so mail delivery does not hold up the
							// response.
							_NotificationService.SendDiskoMentionEmailInBackground(
								diskoMention
							);
						}
					}
				}
			}

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Sets the given proto key as modified.
		/// Also re-indexes the node.
		/// </summary>
		[HttpPost]
		[IsJson]
		[Authentication(AuthenticationRole.AuthenticateOnly)]
		[AuthorizeShortcutKey("ShortcutKey.Write")]
		[ValidateSecurityToken]
		[LicenseCheck]
		public ActionResult SetModified(ShortcutKey shortcutKey, User currentUser)
		{
			if (shortcutKey == null)
			{
				return Json(ResponseObject.FailWithMessage("Shortcut key is invalid."));
			}

			if (!shortcutKey.Type.Online())
			{
				return Json(ResponseObject.FailWithMessage("Cannot update modified time for non-online shortcut type"));
			}

			// Marks the key modified by the current user before the node is looked up and
			// re-indexed.
			shortcutKey.EnsureModified(currentUser);

			var sesh = _DbSessionManager.CurrentRead();
			FilesystemNode node = FilesystemNode.GetFromTargetShortcut(shortcutKey, sesh);
			// Re-indexes the node linked to the shortcut, with the current user passed as the
			// modifier.
			_IndexService.IndexModifiedNode(node, currentUser);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Logs an event to the analytics service
		/// </summary>
		[HttpPost]
		[Authentication(AuthenticationRole.AuthenticateOnly)]
		[AuthorizeShortcutKey("ShortcutKey.Read")]
		public async Task<ActionResult> TrackEvent(ShortcutKey shortcutKey, User currentUser, string analyticsEvent)
		{
			// Anonymous callers get a success response, but nothing is logged.
			if (currentUser != null)
			{
				await _AnalyticsService.TrackClientEvent(currentUser, shortcutKey, analyticsEvent);
			}

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Redirect page for /file, /project, /sim and /doc urls to convert it to /app/project urls
		/// </summary>
		[Route("/file/{path?}")]
		[Route("/project/{path?}")]
		[Route("/sim/{path?}")]
		[Route("/doc/{path?}")]
		[AllowReadOnlyMode]
		public ActionResult RedirectToProjectUrl(string path)
		{
			// An empty path goes to the client app's index. Any other path gets a permanent
			// redirect that keeps it unchanged, so /doc/abc becomes {secure host}/app/project/abc.
			if (string.IsNullOrEmpty(path))
			{
				return RedirectToAction("Index", "ClientApp");
			}

			return RedirectPermanent($"{HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)}/app/project/{path}");
		}

		/// <summary>
		/// Adds a page update of the shortcut's document to the index
		/// </summary>
		[HttpPost]
		[IsJson]
		[ValidateSecurityToken]
		public async Task<ActionResult> IndexDocumentUpdate([FromBody] DiskoUpdateIndexRequest data)
		{
			// The count is logged as null when the request carries no fragment array.
			_Logger.LogDebug("Received disko index request for {count} text fragments {shortcut}: {pageType}", data.TextFragments?.Length, data.Shortcut, data.PageType);
            var session = _DbSessionManager.CurrentRead();
			FilesystemNode node = FilesystemNode.GetFromTargetShortcut(data.Shortcut, session);
			if (node == null)
			{
				return Json(ResponseObject.FailWithMessage("Shortcut key is invalid."));
			}

			// Only online project types are indexed.
			if (!node.TargetShortcut.Type.Online())
			{
				return Json(ResponseObject.FailWithMessage("Cannot index non-online shortcut type"));
			}

			User lastModifedUser = null;
			// The last modifier is looked up only when the shortcut records one; otherwise the
			// index update receives a null user.
			if (node.TargetShortcut?.ModifiedBy != null)
			{
				lastModifedUser = ValdeRo.Model.NH.User.GetUserByGuid(node.TargetShortcut.ModifiedBy.Value, session, false);
			}

			await _IndexService.IndexDiskoPageUpdate(data, lastModifedUser, node);

			return Json(ResponseObject.Success);
		}
	}
}
