/*
 * Serves the JSON endpoints that read and change a prototype shortcut's information, on top of the
 * ShortcutKey that the action filters bind for the request. The read actions build response
 * objects such as ShortcutJs from the key, its filesystem node and its notification state. The
 * write actions hand their work to ChangePrototypeInfoOperation, the shortcut, feed and
 * notification services, or CloneShortcutHelper. Database lookups in an action share the one
 * session returned by _DbSessionManager.Current().
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Models;
using zalledor.Services;
using zalledor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Utility;
using NHibernate;
using zalledor.Infrastructure;
using zalledor.Security;
using zalledor.Middleware;
using Quaratia.Cloud.Shared.Utils;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        /// <summary>
        /// Returns only the shortcut string and its type for a key that may be missing.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [LicenseCheck]
        public ActionResult GetShortcutType(string shortcut, ShortcutKey shortcutKey = null)
        {
            // A missing key gets a JSON failure with a message, not an HTTP error status.
            if (shortcutKey == null)
            {
                return Json(new ResponseObject { success = false, message = "Shortcut key is invalid." });
            }

            var obj = new ShortcutTypeJs
            {
                Shortcut = shortcutKey.Shortcut,
                ShortcutType = shortcutKey.Type,
            };

            return Json(new ResponseObject<ShortcutTypeJs> { success = true, data = obj });
        }

        /// <summary>
        /// Builds the full ShortcutJs from FilesystemController.GetObjectForShortcut. It then fills
        /// in the template publish details, the names of the last modifier and publisher, the
        /// failed page count, the generation type and the on-demand flag.
        /// </summary>
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetPrototypeInfo(User currentUser, ShortcutKey shortcutKey)
        {
            // A deleted shortcut fails here with a generic failure before any filesystem
            // lookup.
            if (shortcutKey.GetState() == ShortcutKey.ShortcutState.Deleted)
            {
                return Json(ResponseObject.Fail);
            }

            // The same session is passed to every later lookup in this action, including the
            // username and page lookups.
            var session = _DbSessionManager.Current();
            var fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            if (fsEntry == null)
            {
                // A shortcut with no filesystem node gets the same bare failure as a deleted one.
                return Json(ResponseObject.Fail);
            }

            // A null user, an anonymous caller, is treated as inside a viewer folder without
            // asking the filesystem.
            bool inFsViewerFolder = currentUser == null || fsEntry.Filesystem.IsViewerFs(currentUser, session);

            // Notification state is fetched only for a signed-in user and is passed as null
            // otherwise.
            var notificationState = currentUser == null
                ? null
                : await shortcutKey.GetFullNotificationState(currentUser, _Current.GetUnreadCommentsStartDate(), session);

            var shortcutObj = FilesystemController.GetObjectForShortcut(this.HttpContext, fsEntry, shortcutKey, inFsViewerFolder, notificationState);

            // Both collections go to the username lookup; templates stays empty unless a published
            // template is found below.
            var shortcuts = new List<ShortcutKey> { shortcutKey };
            var templates = new Template[] { };

            bool inSharedAssetFolder = fsEntry.Filesystem.IsSharedAssetFilesystem();
            if (inSharedAssetFolder)
            {
                // Inside a shared asset filesystem, Template is made non-null even when no
                // template matches, so the publish user lookup below still runs for it.
                shortcutObj.Template ??= new TemplateJs();
                var shortcutTemplate = Template.GetFromShortcut(shortcutKey, session);
                if (shortcutTemplate != null)
                {
                    templates = new[] { shortcutTemplate };
                    shortcutObj.Template.Published = shortcutTemplate.HasPublishDate();
                    shortcutObj.Template.PublishDate = shortcutTemplate.PublishDate;
                    shortcutObj.Template.FilesystemType = fsEntry.Filesystem.Type;
                }
            }

            // Resolves usernames for the shortcuts and templates in one call and returns two
            // lookups keyed by the shortcut string.
            var (shortcutModifierModifiedIds, templatePublisherModifiedIds) = await UserNameUtil.GetShortcutsAndTemplateToModifiedUsernames(_ProxyAuthentication, shortcuts, templates, session);

            // Both lookups are keyed by the shortcut string, so they are skipped when it is null.
            if (shortcutKey.Shortcut != null)
            {
                if (shortcutModifierModifiedIds.TryGetValue(shortcutKey.Shortcut, out var modifiedBy))
                {
                    shortcutObj.ModifiedBy = modifiedBy;
                }

                // A publish user is set only when Template exists, either from
                // GetObjectForShortcut or from the shared asset branch above.
                if (shortcutObj.Template != null && templatePublisherModifiedIds.TryGetValue(shortcutKey.Shortcut, out var publishUser))
                {
                    shortcutObj.Template.PublishUser = publishUser;
                }
            }

            if (shortcutKey.TargetPrototype != null)
            {
                var ppis = await GetPpisForProto(shortcutKey, shortcutKey.TargetPrototype, session);
                // Counts pages whose generation failed, for example 5 pages with 2 failure
                // timestamps gives 2.
                shortcutObj.FailedPagesCount = ppis.Where(x => x.GenerationFailedTimestamp.HasValue).Count();
                shortcutObj.GenType = (int)shortcutKey.TargetPrototype.GenType;
            }

            // The flag is only ever set to true here; otherwise it keeps the value
            // GetObjectForShortcut gave it.
            if (OnDemandStatusProvider.SubInstanceAllowsOnDemand(shortcutKey.SubInstanceId))
            {
                shortcutObj.OnDemandEnabled = true;
            }

            var response = new ResponseObject<ShortcutJs> { success = true, data = shortcutObj };

            return Json(response);
        }

        /// <summary>
        /// A lighter form of prototype info, read with no Authentication filter, that includes the
        /// access-code state.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public ActionResult GetShortPrototypeInfo(string shortcut, ShortcutKey shortcutKey = null)
        {
            if (shortcutKey == null)
            {
                // Unlike GetShortcutType, a missing key here returns a null result instead of a
                // JSON failure.
                return null;
            }

            var session = _DbSessionManager.Current();
            var filesystem = Filesystem.GetByShortcut(shortcutKey, session);
            bool usesPasswordAuth = false;
            // A missing filesystem counts as not view-only.
            bool isUserViewOnly = filesystem != null && filesystem.UserViewOnly;
            // The viewer's access code is checked only when the key has one enabled and the
            // filesystem is not view-only. HasPassword is true only when that check is valid, and
            // the short hashed code is sent only then.
            if (shortcutKey.AccessCodeEnabled() && !isUserViewOnly)
            {
                var check = new ViewerAuthentication(this.HttpContext, shortcutKey);
                usesPasswordAuth = check.Valid;
            }

            // fsNode may be null when the shortcut has no target node, so the initializer below
            // guards its reads of fsNode.
            var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

            // The URL is built from the current request's context as well as the key.
            string url = HostUrlFunctions.BuildPrototypeUrl(this.HttpContext, shortcutKey);
            // HasChildren is false when either the node or its Children is null, because null > 0
            // is false. FilesystemId falls back to its type's default when there is no node.
            var obj = new ShortcutJs
            {
                PrototypeUrl = url,
                CustomDomain = false,
                Shortcut = shortcutKey.Shortcut,
                Name = shortcutKey.Name,
                AutoName = shortcutKey.AutoName,
                IsTeamProject = shortcutKey.Repository != null,
                IsExpoProject = shortcutKey.Type == FileType.Expo,
                ShortcutType = shortcutKey.Type,
                ShortcutState = Enum.GetName(typeof(ShortcutKey.ShortcutState), shortcutKey.GetState()),
                HasPassword = usesPasswordAuth,
                AccessCode = usesPasswordAuth ? shortcutKey.GetHashedPasswordShort() : null,
                HasChildren = fsNode?.Children?.Count > 0,
                Status = shortcutKey.Status,
                Assignee = shortcutKey.Assignee?.Id,
                IconData = shortcutKey.GetTypedIconData(),
                LinkAccess = shortcutKey.LinkAccessToDisplay,
                SubInstanceId = shortcutKey.SubInstanceId,
                FilesystemId = fsNode != null ? fsNode.Filesystem.Id : default,
            };

            // Not setting on above creation because it can throw an exception if the target prototype can't be loaded
            try
            {
                obj.ResourceDirVersion = shortcutKey.TargetPrototype?.RevisionDirNumber;
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed. The response still succeeds with
                // ResourceDirVersion left unset.
                Log.Warn($"Failed to load target prototype for shortcut '{shortcutKey.Shortcut}'", ex);
            }

            var response = new ResponseObject<ShortcutJs> { success = true, data = obj };

            return Json(response);
        }

        /// <summary>
        /// Passes only the first uploaded file, if any, to the shared change operation along with
        /// the request model, and returns the operation's ResponseObject.
        /// </summary>
        [HttpPost]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseAudit(false)]
        [SubInstanceLicenseAudit(false)]
        [LicenseCheck]
        public async Task<ActionResult> UploadPrototypeFile([FromServices] ChangePrototypeInfoOperation operation, User currentUser, SsoResponse ssoResponse, string token, string shortcut, IFormCollection form, UpdateShortcutRequest request, ShortcutKey shortcutKey = null)
        {
            // Any files after the first are not passed on; with no files the operation gets null.
            var uploadedFile = form.Files.Count > 0 ? form.Files[0] : null;

            var result = await operation.SetOptions(new ChangePrototypeInfoOperationOptions
            {
                CurrentUser = currentUser,
                Request = request,
                ShortcutKey = shortcutKey,
                SsoResponse = ssoResponse,
                FileToUpload = uploadedFile,
            }).Execute();

            return Json(result.ResponseObject);
        }

        /// <summary>
        /// Changes who can open the shortcut by link and pushes a project-changed notification.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Write")]
        public async Task<ActionResult> UpdateLinkAccess(User currentUser, ShortcutKey shortcutKey, ShortcutLinkAccess linkAccess)
        {
            // The request is compared with the displayed value, not the stored LinkAccess, and a
            // match returns success without a change or a notification.
            if (shortcutKey.LinkAccessToDisplay == linkAccess)
            {
                return Json(ResponseObject.Success);
            }

            shortcutKey.LinkAccess = linkAccess;

            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, _DbSessionManager.Current());
            // The node passed in the notification may be null when the shortcut has no target
            // node.
            await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Has the same body as UploadPrototypeFile but a different filter set: a version check
        /// middleware and the CORS gate skipped, with no license audit attributes.
        /// </summary>
        [HttpPost]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.User)]
        [MiddlewareFilter<RpVersionCheckPipeline>]
        [IgnoreCorsGate]
        [LicenseCheck]
        public async Task<ActionResult> ChangePrototypeInfo([FromServices] ChangePrototypeInfoOperation operation, User currentUser, SsoResponse ssoResponse, string token, string shortcut, IFormCollection form, UpdateShortcutRequest request, ShortcutKey shortcutKey = null)
        {
            var uploadedFile = form.Files.Count > 0 ? form.Files[0] : null;

            var result = await operation.SetOptions(new ChangePrototypeInfoOperationOptions
            {
                CurrentUser = currentUser,
                Request = request,
                ShortcutKey = shortcutKey,
                SsoResponse = ssoResponse,
                FileToUpload = uploadedFile,
            }).Execute();

            return Json(result.ResponseObject);
        }

        /// <summary>
        /// Tells a viewer where to open comments: the issue code and, for offline types, which page
        /// to show.
        /// </summary>
        [HttpGet]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetPrototypeRedirectCommentInfo(User currentUser, string shortcut, ShortcutKey shortcutKey = null)
        {
            // Unlike the JSON actions, a missing key yields an HTTP 404.
            if (shortcutKey == null)
            {
                return NotFound();
            }

            ProjectPage page = null;
            string issueCode = null;
            // Comment position is only resolved for ready shortcuts. Any other state gets
            // issue code "new" with no page.
            if (shortcutKey.GetState() == ShortcutKey.ShortcutState.Ready)
            {
                var session = _DbSessionManager.Current();
                var unreadMentions = await Mention.GetUnreadCount(currentUser, shortcutKey, session);
                var notificationState = await shortcutKey.GetFullNotificationState(currentUser, _Current.GetUnreadCommentsStartDate(), session);

                // Online types take the issue code directly. Other types first look for the page
                // whose OriginalId matches the current comment page.
                if (ShortcutFunctions.Online(shortcutKey.Type))
                {
                    issueCode = notificationState.CurrentIssueCode;
                }
                else
                {
                    var pages = await _PrototypeService.GetPages(shortcutKey);
                    page = pages.FirstOrDefault(p => p.OriginalId == notificationState.CurrentCommentPageId);
                    // The issue code is used only when its page was found. Otherwise the first
                    // page is shown and the issue code stays null, which becomes "new".
                    if (page != null)
                    {
                        issueCode = notificationState.CurrentIssueCode;
                    }
                    else
                    {
                        // With no pages at all, page stays null and both page ids in the response
                        // are null.
                        page = pages.FirstOrDefault();
                    }
                }
            }

            // An empty or null issue code is sent as "new", for example for any shortcut that is
            // not ready.
            var comments = new ShortcutRedirectCommentInfoJs
            {
                ShortcutType = shortcutKey.Type,
                IssueCode = !string.IsNullOrEmpty(issueCode) ? issueCode : "new",
                PageId = page?.OriginalId,
                ShortPageId = page?.Id,
            };

            var response = new ResponseObject<ShortcutRedirectCommentInfoJs> { success = true, data = comments };
            return Json(response);
        }

        /// <summary>
        /// Creates a publish note from the form, records an edit item in the feed with the
        /// mentioned users, and sends the publish email.
        /// </summary>
        [HttpPost]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.User)]
        [IgnoreCorsGate]
        [LicenseCheck]
        public async Task<ActionResult> CreatePublishNote(string token, User currentUser, SsoResponse ssoResponse, string shortcut, IFormCollection form, ShortcutKey shortcutKey = null)
        {
            var session = _DbSessionManager.Current();

            // A key with a deletion date is rejected here, before any note is created.
            if (shortcutKey == null || shortcutKey.DeletedOn.HasValue)
            {
                return Json(new ResponseObject { success = false, message = "Shortcut key is invalid." });
            }

            try
            {
                (PublishNote publishNote, IList<User> mentionedUsers) = await _ShortcutKeyService.CreatePublishNote(currentUser, shortcutKey, form.GetPublishNoteModel());
                // Only the ids of the mentioned users go to the feed, while the email options get
                // the full user objects.
                var mentionedUserIds = mentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();

                await _FeedService.CreateEditDeleteShortcut(
                    session,
                    ShortcutItem.ShortcutAction.Edit,
                    shortcutKey,
                    currentUser,
                    mentionedUserIds,
                    publishNote: publishNote);

                // Message is the note's rich description turned into plain text, and it is null
                // when there is no note.
                var publishInfoEmailOptions = new ShortcutNotificationOptions
                {
                    Action = Quaratia.Cloud.Mailer.Templates.NotificationAction.Publish,
                    ShortcutId = shortcutKey.Id,
                    Creator = currentUser,
                    CreatorSso = ssoResponse,
                    TargetPrototypeId = shortcutKey.TargetPrototype.Id,
                    Message = publishNote?.Description.GetCleanTextFromRichString(),
                    PublishNoteId = publishNote?.Id,
                    MentionedUsers = mentionedUsers,
                    HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext)
                };

                _NotificationService.SendPublishInfoEmail(publishInfoEmailOptions);
            }
            catch (Exception ex)
            {
                // Any exception in the create, feed or email steps is logged and turned into a
                // generic failure message.
                Log.Error(ex);
                return Json(new ResponseObject { success = false, message = "Failed to create publish note." });
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Copies an online shortcut into the root folder of its sub-instance's template
        /// filesystem, creating that filesystem if needed.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Write")]
        [LicenseAudit(false)]
        [SubInstancePublisher]
        [SubInstanceLicenseAudit(false)]
        [LicenseCheck]
        public async Task<ActionResult> CloneShortcutToTemplates(User currentUser, SsoResponse ssoResponse, ShortcutKey shortcutKey)
        {
            // Non-online types are refused, and the message names the type using
            // ShortcutFunctions.TypeText.
            if (!ShortcutFunctions.Online(shortcutKey.Type))
            {
                return Json(new ResponseObject { success = false, message = $"Can't create template for {ShortcutFunctions.TypeText(shortcutKey.Type, false)} project" });
            }

            var session = _DbSessionManager.Current();

            var subInstance = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);

            // A null result means the template filesystem could neither be found nor created.
            var filesystem = await _FilesystemService.GetOrCreateTemplateFilesystem(subInstance);
            if (filesystem == null)
            {
                return Json(new ResponseObject { success = false, message = "Filesystem Not Found" });
            }

            var targetFsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
            var result = await this.CloneShortcutHelper(currentUser, ssoResponse, shortcutKey, targetFsNode);

            // The template-created event is recorded after the clone without looking at the
            // clone's result, which is then returned unchanged.
            await _AnalyticsService.TemplateCreated(currentUser, shortcutKey, FilesystemType.Template);

            return result;
        }

        /// <summary>
        /// Clones through CloneShortcutHelper with no target node, behind a security-token check.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Write")]
        [ValidateSecurityToken]
        [Obsolete("Clone request is performed to the Disko server from the client")]
        public async Task<ActionResult> CloneDiskoShortcut(User currentUser, SsoResponse ssoResponse, ShortcutKey shortcutKey)
        {
            return await this.CloneShortcutHelper(currentUser, ssoResponse, shortcutKey, null);
        }

        /// <summary>
        /// Has the same call as CloneDiskoShortcut but is guarded by reCAPTCHA, the sub-instance
        /// publisher check and the license attributes instead of a security token.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Write")]
        [GoogleReCaptcha]
        [LicenseAudit(false)]
        [SubInstancePublisher]
        [SubInstanceLicenseAudit(false)]
        [LicenseCheck]
        public async Task<ActionResult> CloneShortcut(User currentUser, SsoResponse ssoResponse, ShortcutKey shortcutKey)
        {
            return await this.CloneShortcutHelper(currentUser, ssoResponse, shortcutKey, null);
        }

    }
}
