/*
 * Applies a user's edits to one shortcut in two phases. First, validation collects error messages
 * and records in instance fields what should change. Only when no error was collected do the Try
 * steps write the rename, access code, user-only flag, uploaded file and description onto the
 * shortcut and its filesystem node. The modified stamp, visitor-subscription removal,
 * project-changed push and reindexing follow. SetOptions must run before Execute, and the error
 * list and flags are never reset, so an instance carries the state of a single Execute call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Shared.Models;
using Quaratia.Cloud.Shared.Utils;
using zalledor.Controllers;
using zalledor.Services.Interfaces;
using zalledor.Models;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;

namespace zalledor.Services
{
    public class ChangePrototypeInfoOperation(
        PrototypeUtil prototypeUtil,
        IIndexService indexService,
        FeedService feedService,
        DbDapper db,
        ShortcutKeyService shortcutKeyService,
        NotificationService notificationService,
        AnalyticsService analyticsService,
        DbSessionManager dbSessionManager,
        IPushNotificationsService pushNotificationsService,
        IHttpContextAccessor httpContextAccessor)
    {
        private readonly PrototypeUtil _PrototypeUtil = prototypeUtil;
        private readonly IIndexService _IndexService = indexService;
        private readonly FeedService _FeedService = feedService;
        private readonly DbDapper _Db = db;
        private readonly ShortcutKeyService _ShortcutKeyService = shortcutKeyService;
        private readonly NotificationService _NotificationService = notificationService;
        private readonly AnalyticsService _AnalyticsService = analyticsService;
        private readonly DbSessionManager _DbSessionManager = dbSessionManager;
        private readonly IPushNotificationsService _PushNotificationsService = pushNotificationsService;
        private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;

        /// <summary>
        /// Applies only to a non-empty code, because an empty code means the access code is being
        /// removed.
        /// </summary>
        private const int MIN_PASSWORD_LENGTH = 4;

        /// <summary>
        /// Throws when no HTTP request is active, so every path that needs request data fails
        /// loudly instead of working on null.
        /// </summary>
        private HttpContext HttpContext => _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is missing");

        #region Validation state

        /// <summary>
        /// Filled only by the validation methods, and any entry stops Execute before anything on
        /// the shortcut is changed.
        /// </summary>
        private readonly List<string> _Errors = [];

        private bool HasError => _Errors.Count > 0;

        #endregion

        #region Instance variables set by Validate()

        private ChangePrototypeInfoOperationOptions? _Options;
        /// <summary>
        /// Set only when the shortcut exists, is not deleted and has a filesystem entry.
        /// </summary>
        private FilesystemNode? _FsEntry;
        /// <summary>
        /// Stays null unless this request uploaded a file, and is read by the analytics payload and
        /// the desktop-client result.
        /// </summary>
        private Version? _FileVersion;
        /// <summary>
        /// Set to true by a non-empty new access code or by switching the shortcut to user-only,
        /// and nothing sets it back to false.
        /// </summary>
        private bool _ShouldRemoveVisitorSubscriptions;
        private bool _ShouldUpdateModified;
        private bool _ShouldUploadFile;
        /// <summary>
        /// Holds the trimmed requested name, which is null when the request carries no name.
        /// </summary>
        private string _NewName = null!;
        private bool _ShouldRename;
        private string? _NewPassword;
        private bool _ShouldChangePassword;

        #endregion

        #region Computed properties

        private ChangePrototypeInfoOperationOptions Options => _Options ?? throw new InvalidOperationException("SetOptions() must be called before accessing Options");

        /// <summary>
        /// After ValidateRequest returns without errors this is always set, so the apply steps can
        /// use it directly.
        /// </summary>
        private FilesystemNode FsEntry => _FsEntry ?? throw new InvalidOperationException("Filesystem node is not found");

        #endregion

        /// <summary>
        /// Returns the same instance so callers can chain SetOptions(...).Execute().
        /// </summary>
        public ChangePrototypeInfoOperation SetOptions(ChangePrototypeInfoOperationOptions options)
        {
            _Options = options;
            return this;
        }

        public async Task<ChangePrototypeInfoOperationResult> Execute()
        {
            // Runs before the session is read or any validation happens, comparing the request's
            // user id with the current user.
            await HttpContext.Request.CheckRequestUserIdIntegrity(Options.CurrentUser.Id);

            // This single session is passed to validation and to every apply step.
            var session = _DbSessionManager.Current();

            await ValidateRequest(session);

            // At this point the shortcut, node and session have not been changed by this
            // operation.
            if (HasError)
            {
                return GetErrorResult();
            }

            // Rename runs before the upload and clears AutoName, so an explicit new name stops
            // TryUploadFile from renaming the project after the uploaded file.
            await TryRenameShortcut(session);

            // Password runs before the user-only update; both can set the visitor-subscription
            // flag, and neither clears it.
            TryChangePassword();

            TryUpdateIsUserOnly();

            await TryUploadFile(session);

            TryUpdateDescription();

            // Set by validation of an upload, or by an applied rename or description.
            if (_ShouldUpdateModified)
            {
                Options.ShortcutKey.EnsureModified(Options.CurrentUser);
            }

            // tell the prototype if it should re-download the prototype as we changed some access for the viewers                
            if (_ShouldRemoveVisitorSubscriptions)
            {
                // update timestamp so prototype server can't revalidate their authorization. Invalidates prototypes that suddenly are set to user-only
                Notification.DeleteAllVisitorSubscriptionsForShortcuts([Options.ShortcutKey], session);
            }

            // alert LiveBlocks to 'refresh' current users in project (eg. when sharing a project outside allowed email domain)
            await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(Options.ShortcutKey, FsEntry, Options.CurrentUser));

            // Reindexes once, after every change has been written to the node and shortcut.
            await _IndexService.IndexModifiedNode(FsEntry, Options.CurrentUser);

            // The desktop client gets a tuple with the prototype URL instead of the shortcut
            // object.
            if (Options.FromQuaratiaRp)
            {
                return GetQuaratiaRpChangePrototypeInfoResult();
            }

            // The web caller receives the updated shortcut serialized for the client.
            var shortcut = FilesystemController.GetObjectForShortcut(HttpContext, FsEntry, Options.ShortcutKey, 
                false, null);
            return new ChangePrototypeInfoOperationResult
            {
                ResponseObject = new ResponseObject<ShortcutJs>
                {
                    success = true,
                    data = shortcut,
                }
            };
        }

        /// <summary>
        /// Errors are collected, not thrown. A missing or deleted shortcut, or one without its
        /// entry, is reported alone: the other checks need both.
        /// </summary>
        private async Task ValidateRequest(ISession session)
        {
            // The checks in this chain are exclusive, so at most one of these three errors is
            // recorded.
            if (Options.ShortcutKey == null)
            {
                _Errors.Add("Shortcut Key Not Found");
            }
            else if (Options.ShortcutKey.DeletedOn.HasValue)
            {
                _Errors.Add("Prototype has been deleted");
            }
            else
            {
                var fsEntry = FilesystemNode.GetFromTargetShortcut(Options.ShortcutKey, session);
                if (fsEntry == null)
                {
                    _Errors.Add("Entry for shortcut not found");
                }
                else
                {
                    _FsEntry = fsEntry;
                }
            }

            // The later validators dereference ShortcutKey and FsEntry, so they are skipped
            // whenever either is missing.
            if (HasError)
            {
                return;
            }

            // The three validators all run, so one response can report, for example, both a bad
            // name and a short access code.
            await ValidateFileToUpload();

            ValidateRenameShortcut(session);

            ValidateNewPassword();
        }

        /// <summary>
        /// Only .rp and .rplib extensions are accepted, compared case-insensitively, so "Design.RP"
        /// maps to Quaratia.
        /// </summary>
        private async Task ValidateFileToUpload()
        {
            // A shortcut tied to a repository never accepts an uploaded file.
            if (Options.FileToUpload != null && Options.ShortcutKey.Repository != null)
            {
                _Errors.Add("Cannot upload to team project ID");
                return;
            }

            if (Options.FileToUpload != null)
            {
                FileType? fileType;
                // Only the last extension counts, so "design.rp.zip" yields ".zip" and is
                // rejected.
                switch (Path.GetExtension(Options.FileToUpload.FileName))
                {
                    case var x when x.Equals(".rplib", StringComparison.OrdinalIgnoreCase):
                        fileType = FileType.Library;
                        break;
                    case var x when x.Equals(".rp", StringComparison.OrdinalIgnoreCase):
                        fileType = FileType.Prototype;
                        break;
                    default:
                        fileType = null;
                        break;
                }

                if (fileType == null)
                {
                    _Errors.Add("This is not an RP file");
                    return;
                }

                string? error = null;
                // CanConvert can supply its own message; otherwise a generic message names both
                // file types.
                if (!Options.ShortcutKey.CanConvert(fileType.Value, ref error))
                {
                    _Errors.Add(error ?? $"A {ShortcutFunctions.TypeText(Options.ShortcutKey.Type, true)} cannot be converted to a {ShortcutFunctions.TypeText(fileType.Value, true)}");
                    return;
                }

                var subInstanceId = HttpContext.GetSubInstanceGuid();

                // The file is checked against the filesystem owner as well as the current user.
                var error2 = await _PrototypeUtil.CheckFileToUploadForErrors(Options.CurrentUser, subInstanceId,
                    FsEntry.Filesystem.User, Options.FileToUpload, false, Options.FromQuaratiaRp);
                if (!string.IsNullOrEmpty(error2))
                {
                    _Errors.Add(error2);
                    return;
                }

                // An upload marks the shortcut as modified already during validation, while rename
                // and description set this flag only when applied.
                _ShouldUploadFile = true;
                _ShouldUpdateModified = true;
            }
        }

        private async Task TryUploadFile(ISession session)
        {
            // Guards against running without a file even if the flag were set.
            if (!_ShouldUploadFile || Options.FileToUpload == null)
            {
                return;
            }

            // Validation allowed only .rp and .rplib, so any file that is not .rplib is treated as
            // a prototype.
            Options.ShortcutKey.Type = string.Equals(Path.GetExtension(Options.FileToUpload.FileName), ".rplib", StringComparison.OrdinalIgnoreCase)
                ? FileType.Library
                : FileType.Prototype;
            var prototype = new Prototype
            {
                FromRp = Options.FromQuaratiaRp
            };

            var generateOptions = new GeneratePrototypeOptions
            {
                PrototypeToAdd = prototype,
                PrototypeFileName = Options.FileToUpload.FileName,
                FromQuaratiaRp = Options.FromQuaratiaRp,
                Session = session,
                PrototypeConfigPkgId = Options.Request.ConfigId,
            };
            // The generated version is kept for the analytics payload and the desktop result.
            _FileVersion = await _PrototypeUtil.GeneratePrototypeAsync(Options.ShortcutKey,
                Options.FileToUpload.OpenReadStream(), generateOptions);

            // rename project if it was automatically named
            if (Options.ShortcutKey.AutoName)
            {
                // GetNextFileName picks a name that is free in the parent folder, starting from
                // the sanitized file name without its extension.
                string fileName = Path.GetFileNameWithoutExtension(PrototypeUtil.SanitizeFileName(Options.FileToUpload.FileName));
                FsEntry.Name = Options.ShortcutKey.Name = FilesystemNode.GetNextFileName(FsEntry.Parent, fileName, session);
                Options.ShortcutKey.AutoName = false;
                // The node name changed, so it is reindexed as moved.
                await _IndexService.IndexMovedNode(FsEntry);
            }

            // The publish note and mentions come from the request, and the mentioned users' ids go
            // into the feed entry.
            var (publishNote, mentionedUsers) = await _ShortcutKeyService.CreatePublishNote(Options.CurrentUser, FsEntry, Options.Request.GetPublishNoteModel());
            var mentionedUserIds = mentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();
            await _FeedService.CreateEditDeleteShortcut(session, ShortcutItem.ShortcutAction.Edit, Options.ShortcutKey, Options.CurrentUser,
                 mentionedUserIds, publishNote);

            // TargetPrototype is read with ! here, after GeneratePrototypeAsync has run for this
            // shortcut.
            ShortcutNotificationOptions shortcutNotificationOptions = new()
            {
                Action = Quaratia.Cloud.Mailer.Templates.NotificationAction.Upload,
                ShortcutId = Options.ShortcutKey.Id,
                Creator = Options.CurrentUser,
                CreatorSso = Options.SsoResponse,
                TargetPrototypeId = Options.ShortcutKey.TargetPrototype!.Id,
                HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                Message = publishNote?.Description.GetCleanTextFromRichString(),
                PublishNoteId = publishNote?.Id,
                MentionedUsers = mentionedUsers,
            };

            _NotificationService.SendPublishInfoEmail(shortcutNotificationOptions);
            // Source is "desktop" for Quaratia RP requests and "web" for all others.
            await _AnalyticsService.UploadedRpPrototype(Options.CurrentUser, Options.ShortcutKey, new UploadedRpPrototypePayload()
            {
                Source = Options.FromQuaratiaRp ? "desktop" : "web",
                FileVersion = _FileVersion!
            });
        }

        private void ValidateRenameShortcut(ISession session)
        {
            // Trim keeps null as null, while a name of only spaces becomes "" and is rejected
            // below.
            _NewName = Options.Request.Name?.Trim()!;
            // An absent or identical name is a no-op with no error, and this comparison is
            // case-sensitive.
            if (_NewName == null || Options.ShortcutKey.Name == _NewName)
            {
                return;
            }

            if (string.IsNullOrEmpty(_NewName))
            {
                _Errors.Add("Please enter a name.");
            }
            else if (_NewName.Length > 248)
            {
                // Names longer than 248 characters are rejected after trimming.
                _Errors.Add("The name is too long.");
            }
            else if (_NewName.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
            {
                // Only the first invalid character found is reported.
                _Errors.Add("The name contains an invalid character: '" + _NewName[_NewName.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)] + "'");
            }
            else if (!string.Equals(_NewName, Options.ShortcutKey.Name, StringComparison.InvariantCultureIgnoreCase) && !FilesystemNode.VerifyNewNodeName(FsEntry.Parent, _NewName, session))
            {
                _Errors.Add($"A prototype with this name already exists in this folder.");
            }
            else
            {
                // A case-only change such as "Plan" to "plan" reaches here without the
                // duplicate-name check, because it names the same node.
                _ShouldRename = true;
            }
        }

        private async Task TryRenameShortcut(ISession session)
        {
            if (!_ShouldRename)
            {
                return;
            }

            var oldName = Options.ShortcutKey.Name;
            // The chained assignment renames the node and the shortcut together, and keeps the new
            // name for the feed entry.
            var newName = FsEntry.Name = Options.ShortcutKey.Name = _NewName;
            Options.ShortcutKey.AutoName = false;
            // A repository-bound shortcut keeps its repository name equal to the shortcut name.
            if (Options.ShortcutKey.Repository is not null)
            {
                Options.ShortcutKey.Repository.Name = _NewName;
            }
            // Expo shortcuts also carry the name on their Expo project record, when one exists.
            if (Options.ShortcutKey.Type == FileType.Expo)
            {
                var expo = await ExpoProject.GetByShortcut(_Db, Options.ShortcutKey.Id).ConfigureAwait(false);
                if (expo is not null)
                {
                    expo.Name = _NewName;
                    await ExpoUtil.UpdateExpoProjectAsync(_Db, expo).ConfigureAwait(false);
                }
            }
            await _IndexService.IndexMovedNode(FsEntry).ConfigureAwait(false);
            // The feed entry records both the old and the new name.
            await _FeedService.RenameShortcut(session, Options.ShortcutKey, Options.CurrentUser, oldName, newName, FsEntry).ConfigureAwait(false);
            _ShouldUpdateModified = true;
        }

        private void ValidateNewPassword()
        {
            // Null means the request does not touch the access code.
            _NewPassword = Options.Request.Password?.Trim();
            if (_NewPassword == null)
            {
                return;
            }

            // A blank or whitespace-only code is turned into null, which removes the access code.
            if (_NewPassword.Length == 0)
            {
                _NewPassword = null;
            }

            // For example, an existing null code and a request of "  " is treated as no change.
            if (Options.ShortcutKey.Password == _NewPassword)
            {
                return;
            }

            // For example, "abc" fails and "abcd" passes, while removal by an empty value skips
            // this check.
            if (!string.IsNullOrEmpty(_NewPassword) && _NewPassword.Length < MIN_PASSWORD_LENGTH)
            {
                _Errors.Add($"The access code must be at least {MIN_PASSWORD_LENGTH} characters.");
                return;
            }

            // Setting or changing a code drops visitor subscriptions, while removing a code does
            // not.
            _ShouldRemoveVisitorSubscriptions |= !string.IsNullOrEmpty(_NewPassword);
            _ShouldChangePassword = true;
        }

        private void TryChangePassword()
        {
            if (!_ShouldChangePassword)
            {
                return;
            }

            // May assign null, which removes the access code.
            Options.ShortcutKey.Password = _NewPassword;
        }

        private void TryUpdateDescription()
        {
            // Any non-null value, including an empty string, replaces the description and marks
            // the shortcut modified.
            if (Options.Request.Description != null)
            {
                Options.ShortcutKey.Description = Options.Request.Description;
                _ShouldUpdateModified = true;
            }
        }

        private void TryUpdateIsUserOnly()
        {
            // Null leaves the flag as it is, and only an actual change is applied.
            var isUserOnly = Options.Request.IsUserOnly;
            if (isUserOnly != null && Options.ShortcutKey.IsUserOnly != isUserOnly)
            {
                // Only a switch from public to user-only drops visitor subscriptions.
                _ShouldRemoveVisitorSubscriptions |= !Options.ShortcutKey.IsUserOnly && isUserOnly.Value;
                Options.ShortcutKey.IsUserOnly = isUserOnly.Value;
                // The salt is cleared only when neither the shortcut nor its filesystem is
                // user-view-only; otherwise a missing salt is generated.
                if (!Options.ShortcutKey.IsUserOnly && !FsEntry.Filesystem.UserViewOnly)
                {
                    // may need to clear salt, ony if the folder doesn't have a salt set
                    Options.ShortcutKey.UserAccessSalt = null;
                }
                else if (Options.ShortcutKey.UserAccessSalt == null)
                {
                    // An existing salt is kept, so only a missing one is generated.
                    Options.ShortcutKey.SetRandomUserAccessSalt();
                }
            }
        }

        private ChangePrototypeInfoOperationResult GetErrorResult()
        {
            // The messages are joined with spaces, for example "The name is too long. The access
            // code must be at least 4 characters."
            string error = string.Join(" ", _Errors);
            // Web callers get the text in message, and the desktop client gets a (false, error)
            // tuple in data.
            if (!Options.FromQuaratiaRp)
            {
                return new ChangePrototypeInfoOperationResult
                {
                    Errors = _Errors,
                    ResponseObject = new ResponseObject
                    {
                        success = false,
                        message = error,
                    },
                };
            }

            return new ChangePrototypeInfoOperationResult
            {
                Errors = _Errors,
                ResponseObject = new ResponseObject<Tuple<bool, string>> { success = false, data = Tuple.Create(false, error) },
            };
        }

        private ChangePrototypeInfoOperationResult GetQuaratiaRpChangePrototypeInfoResult()
        {
            string uri = string.Empty;
            // A user-view-only filesystem never adds an access code to the URL.
            bool userViewOnly = FsEntry.Filesystem.UserViewOnly;
            // _FileVersion is set only when this request uploaded a file.
            bool hasHashedAccessCode = !userViewOnly && Options.ShortcutKey.AccessCodeEnabled(_FileVersion!);

            // The URL takes one of four forms: an HTTPS subdomain, an on-premises HTTPS path, a
            // subdomain with the current scheme, or a path under the host.
            if (Options.ShortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode &&
                AxConfig.Current.AxSitesPrototypeDomain != "")
            {
                // The shortcut plus the configured domain suffix is lowercased as a whole.
                uri = "https://" + (Options.ShortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                if (HttpContext.IsUsingCustomPorts())
                {
                    // A custom HTTPS port is appended after the host.
                    uri = uri + ":" + HttpContext.GetCurrentHttpsPort().ToString();
                }
            }
            else if (Options.ShortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode &&
                     AxConfig.ON_PREM)
            {
                // On-premises HTTPS places the shortcut as a path under the secure host URL.
                uri = HttpContext.GetCurrentAxShareHostSecureUrl() + "/" + Options.ShortcutKey.Shortcut;
            }
            else if (AxConfig.Current.AxSitesPrototypeDomain != "")
            {
                uri = HttpContext.GetCurrentSchemePrefix() + (Options.ShortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                if (HttpContext.IsUsingCustomPorts())
                {
                    uri = uri + ":" + HttpContext.GetCurrentHttpPort().ToString();
                }
            }
            else
            {
                // This fallback is used when no prototype domain is configured and the HTTPS
                // branches do not apply.
                uri = HttpContext.GetCurrentAxShareHostUrl() + "/" + Options.ShortcutKey.Shortcut;
            }

            if (hasHashedAccessCode)
            {
                // password/access code which can be used to open the prototype without requiring an email address
                var uriBuilder = new UriBuilder(uri.TrimEnd('/'));
                // The trailing slash is trimmed first, and any existing query is parsed so the
                // code parameter is added to it rather than replacing it.
                var queryParams = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
                queryParams.Add("code", Options.ShortcutKey.GetHashedPasswordShort());
                uriBuilder.Query = queryParams.ToString();
                // The URL is rebuilt through Uri, so the query is encoded.
                uri = uriBuilder.Uri.ToString();
            }

            // The tuple holds success, the URL, whether a code was added, the shortcut name and
            // the filesystem display name.
            return new ChangePrototypeInfoOperationResult
            {
                ResponseObject = new ResponseObject<Tuple<bool, string, bool, string, string>>
                {
                    success = true,
                    data = Tuple.Create(
                    true,
                    uri,
                    hasHashedAccessCode,
                    Options.ShortcutKey.Name,
                    FsEntry.Filesystem?.DisplayName)
                }
            };
        }
    }
}
