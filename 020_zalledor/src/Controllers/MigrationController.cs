/*
 * Moves workspaces (filesystems) between the shared cloud instance
 * (SubInstance.AXSHARE_SUBINSTANCE_ID) and sub-instances, or from one organization to another.
 * Cross-host moves start with a handshake through ICachedResponseStore. GetMigrationId stores
 * "userId:subInstanceId" under a fresh tag. CreateUserToken, on the other host, consumes that
 * entry and saves a ten-minute JWT naming both users under the same tag. GetUserToken hands that
 * JWT back once. Each migrate endpoint then checks permissions and every requested filesystem.
 * ProcessUsersToAdd builds a map from each old user id to a new user plus a keep-share flag, and
 * MigrateFilesystemHelper uses that map to rewrite ownership and user references, committing once
 * per filesystem, before emails and feed events go out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Authentication;
using zalledor.Security;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Services;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using ValdeRo.Utility;
using NHibernate;
using System.Threading;
using NhUser = ValdeRo.Model.NH.User;

namespace zalledor.Controllers
{
    /// <summary>
    /// Endpoints run in handshake order: GetMigrationId, CreateUserToken, GetUserToken, then a
    /// migrate call that passes the returned token as migrateToken. GetEligibleOrganizations takes
    /// that token as well.
    /// </summary>
    public class MigrationController : BaseController
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly UserActions _UserActions;
        private readonly IEmailService _EmailService;
        private readonly FeedService _FeedService;
        private readonly OrganizationService _OrganizationService;
        private readonly ICachedResponseStore _CachedResponseStore;
        private readonly IAuthorizationService _AuthorizationService;
        /// <summary>
        /// Shared reply for any migrate token that is rejected or does not match the expected
        /// origin.
        /// </summary>
        private const string AuthFailedMessage = "Invalid auth, please start over.";
        /// <summary>
        /// Label for the cloud side in the from/to text of workspace-migrated feed entries.
        /// </summary>
        private const string CloudInstanceName = "Quaratia Cloud";

        public MigrationController(DbSessionManager dbSessionManager, ProxyAuthentication proxyAuthentication, 
                                   UserActions userActions, IEmailService emailService, FeedService feedService,
                                   OrganizationService organizationService, ICachedResponseStore cachedResponseStore,
                                   IAuthorizationService authorizationService) {
            _DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
            _UserActions = userActions;
            _EmailService = emailService;
            _FeedService = feedService;
            _OrganizationService = organizationService;
            _CachedResponseStore = cachedResponseStore;
            _AuthorizationService = authorizationService;
        }

        // PUBLIC
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult GetMigrationId(User currentUser) {
            // Every cross-host step except the migrate endpoints answers 404 when the server is
            // configured on-prem, so the handshake cannot start there.
            if (AxConfig.ON_PREM) {
                return NotFound();
            }
            // The sub-instance comes from the request host, not from a parameter. The same user
            // can therefore get different ids depending on which host they call.
            Guid currentSubInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            // A new random Guid string becomes the one-time tag. The caller receives it and passes
            // it to the other host as migrationId.
            string tag = Guid.NewGuid().ToString();
            // The payload uses the form "<userId>:<subInstanceId>". Guid strings in default format
            // contain hyphens but no colons, so CreateUserToken's Split(':') yields exactly two
            // parts.
            var cachedResponse = new CachedResponse {
                Tag = tag,
                ContentType = "text/plain",
                AuthToken = null, // If NULL then authentication is skipped.
                Response = currentUser.Id + ":" + currentSubInstanceId,
                CreatedOn = DateTime.UtcNow,
            };
            // Only the tag goes back to the client. The user and sub-instance ids stay server-side
            // until CreateUserToken reads them.
            _CachedResponseStore.Save(cachedResponse);

            return Json(new ResponseObject<string> { success = true, data = tag });
        }

        // ACB (public user viewing this page)
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SkipLicenseCheck]
        [DisableViewResultOverride]
        [AllowReadOnlyMode]
        public ActionResult CreateUserToken(User currentUser, Guid migrationId) {
            if (AxConfig.ON_PREM) {
                return NotFound();
            }
            
            // This host's sub-instance becomes the target side of the token built below.
            Guid currentSubInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            // A sub-instance user with no link to this sub-instance, or with Guest type there,
            // gets the GuestUserError view before the cached entry is touched. That leaves the
            // entry usable for another attempt.
            if (currentUser.IsSubInstanceUser) {
                // gets permission level for current suib instance user
                var currentUserType = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == currentSubInstanceId);
                if (currentUserType is null || currentUserType.Type == NhUser.UserType.Guest) {
                    return View("GuestUserError");
                }
            }

            // If the user goes back a page, then tries to sign in, by this point the migration id will have been cleared.
            if (migrationId == Guid.Empty) {
                return NotFound();
            }

            // A missing entry means the tag was already consumed or was never issued. The user is
            // sent to the StartOver view.
            var cachedResponse = _CachedResponseStore.GetByTag(migrationId.ToString());
            if (cachedResponse == null) {
                return View("StartOver");
            }
            // Once deleted, the original "userId:subInstanceId" payload for this tag can no longer
            // be read. The tag is reused below for the token.
            _CachedResponseStore.Delete(cachedResponse); // Delete as soon as possible.

            // Index 0 is the source user id and index 1 is the source sub-instance id, as written
            // by GetMigrationId on the other host.
            string[] responseParts = cachedResponse.Response.Split(':');
            var sourceSubInstanceId = Guid.Parse(responseParts[1]);
            // A source user that no longer exists also ends in StartOver, not an error.
            User sourceUser = NhUser.GetUserByGuid(Guid.Parse(responseParts[0]), _DbSessionManager.Current(), false);

            if (sourceUser == null) {
                return View("StartOver");
            }

            // The originating user and host become the source, and the user viewing this page and
            // this host become the target. The token expires ten minutes after creation.
            var migrateTokenInfo = new JwtUtil.MigrateTokenInfo(sourceUser, sourceSubInstanceId, currentUser, currentSubInstanceId);
            var token = JwtUtil.CreateTokenFromInfo(migrateTokenInfo, DateTime.UtcNow.AddMinutes(10));

            // The flush runs before the new entry is saved. This order keeps the token saved below
            // from being cleared with the older entries.
            _CachedResponseStore.Flush(); // Clear out all previous migration attempts to reduce garbage.

            // The token is stored under the same migrationId the originating host already holds.
            // That is how GetUserToken finds it without any further exchange.
            var returnCachedResponse = new CachedResponse {
                Tag = migrationId.ToString(),
                ContentType = "text/plain",
                AuthToken = null, // If NULL then authentication is skipped.
                Response = token,
                CreatedOn = DateTime.UtcNow,
            };

            _CachedResponseStore.Save(returnCachedResponse);

            return View();
        }

        // PUBLIC
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult GetUserToken(User currentUser, Guid migrationId) {
            if (AxConfig.ON_PREM) {
                return NotFound();
            }
            // An empty migrationId can never match a stored tag, so it is rejected before the
            // store lookup.
            if (migrationId == Guid.Empty) {
                return NotFound();
            }

            var cachedResponse = _CachedResponseStore.GetByTag(migrationId.ToString());
            JwtUtil.MigrateTokenInfo jwtInfo = null;

            if (cachedResponse != null) {
                // The token must validate for the calling user and this host's sub-instance. The
                // entry is deleted whether or not validation passed, so each token can be fetched
                // at most once.
                jwtInfo = JwtUtil.ValidateAndGetInfoFromToken(currentUser, HostUrlFunctions.GetSubInstanceGuid(HttpContext), cachedResponse.Response);
                _CachedResponseStore.Delete(cachedResponse);
            }

            if (jwtInfo != null) {
                // On success the raw JWT string is returned. The client passes it back as
                // migrateToken to the migrate endpoints.
                return Json(new ResponseObject<string> { success = true, data = cachedResponse.Response });
            }

            return Json(new ResponseObject { success = false, message = "Unable to sign in for workspace migration." });
        }

        // PUBLIC (calls CLOUD)
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        public async Task<ActionResult> GetEligibleOrganizations(User currentUser, string migrateToken, CancellationToken cancellationToken) {
            if (AxConfig.ON_PREM) {
                return NotFound();
            }
            Guid currentSubInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            // A null result means the token failed validation for this user and host sub-instance.
            JwtUtil.MigrateTokenInfo jwtInfo = JwtUtil.ValidateAndGetInfoFromToken(currentUser, currentSubInstanceId, migrateToken);
            if (jwtInfo == null) {
                return Json(ResponseObject.FailWithMessage(AuthFailedMessage));
            }
                        
            var session = _DbSessionManager.Current();
            User targetUser = NhUser.GetUserByGuid(jwtInfo.TargetUserId, session, false);
            // The target user's type is checked in the token's source sub-instance. A sub-instance
            // user who is a Guest there cannot import.
            if (targetUser.IsSubInstanceUser && targetUser.GetType(jwtInfo.SourceSubInstanceId) == NhUser.UserType.Guest) {
                return Json(ResponseObject.FailWithMessage("Your account does not have permission to import workspaces. Please contact your admin for Quaratia Cloud."));
            }

            // Organizations are fetched for the token's target user, not for currentUser.
            IReadOnlyList<OrganizationJs> organizations = await _OrganizationService.GetUserOrganizations(targetUser, cancellationToken);
            
            // Select organizations the public user has edit or administer access to
            var editableOrganizations = organizations
                .Where(organization => organization.CurrentUserAccessLevel != NhUser.UserType.Guest)
                .ToList();
            
            return Json(new ResponseObject<List<OrganizationJs>> {
                success = true,
                data    = editableOrganizations,
            });
        }

        
        // ACB (private user) -----------
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> MigrateFromCloudToAcb(User currentUser, List<Guid> filesystemIds, string migrateToken) {
            var session = _DbSessionManager.Current();
            // The token is validated against the cloud sub-instance id rather than the request
            // host. The existing check below then requires its source sub-instance to be
            // Guid.Empty.
            var jwtInfo = JwtUtil.ValidateAndGetInfoFromToken(currentUser, SubInstance.AXSHARE_SUBINSTANCE_ID, migrateToken);
            // null means invalid
            // must originate from Quaratia Cloud
            if (jwtInfo == null || jwtInfo.SourceSubInstanceId != Guid.Empty) {
                return Json(ResponseObject.FailWithMessage(AuthFailedMessage));
            }

            var targetSubInstanceId = jwtInfo.TargetSubInstanceId;
            var targetSubInstance = SubInstance.GetSubInstanceByGuid(targetSubInstanceId, session, false);
            // The token's target user must hold a non-guest link to the target sub-instance. A
            // missing link is refused the same way as a Guest link.
            var targetUser = NhUser.GetUserByGuid(jwtInfo.TargetUserId, session, false);

            var targetUserType = targetUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == targetSubInstanceId);
            if (targetUserType is null || NhUser.IsGuest(targetUserType.Type)) {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            // This check must precede the next statement, which reads the first id to find the
            // source organization.
            if (filesystemIds.Count == 0) {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }

            // Only the first filesystem decides the source organization shown in the emails. The
            // loop below does not require the others to share it.
            var sourceOrganization = SubInstance.GetSubInstanceByGuid(Filesystem.GetFilesystemByGuid(filesystemIds.FirstOrDefault(), session).SubInstanceId, session, false);
            var publicUser = NhUser.GetUserByGuid(jwtInfo.SourceUserId, session, false);

            var fsList = new List<Filesystem>();
            // Every filesystem must pass before anything changes. The token's source user must be
            // a non-guest in that filesystem's sub-instance and either an admin type there or the
            // owner. Default and deleted filesystems fail. One failure rejects the whole request.
            var filesystems = Filesystem.GetFilesystemsByGuids(filesystemIds, session);
            foreach (var fs in filesystems) {
                var userType = publicUser.UserToSubInstances.FirstOrDefault(x => x.SubInstance.Id == fs.SubInstanceId);
                var hasAccess = userType is not null && !NhUser.IsGuest(userType.Type) && (NhUser.IsAdminType(userType.Type) || fs.User == publicUser);
                if (!hasAccess || fs.IsDefault() || fs.DeletedOn.HasValue) {
                    return Json(ResponseObject.FailWithMessage("Invalid request, please try again."));
                }
                fsList.Add(fs);
            }

            // Maps each old user id to (new user, keep-share flag). The flag is true only when the
            // user held a share mapping, and MigrateFilesystemHelper keeps only those shares.
            // Users without an entry keep their old ids in issues, comments, revisions and publish
            // notes.
            var oldUserIdToNewUserToPreserve = new Dictionary<Guid, (User, bool)>();
            // Collects, per recipient, the names of workspaces they were shared on, which drives
            // the moved-workspaces emails.
            var userToMigratedFilesystemNames = new Dictionary<User, List<string>>();

            // Default password for created Quaratia accounts
            string password = PasswordGenerator.GetUniquePass(24, 1, 1, 1);
            // The callback receives a user id, the user when already loaded or null, whether the
            // call comes from a share mapping, and the filesystem. A user seen first as owner or
            // author gets flag false. A later share-mapping call for that user flips the flag to
            // true without looking the user up again.
            await ProcessUsersToAdd(fsList, async (userId, user, isFsMapping, fs) => {
                if (oldUserIdToNewUserToPreserve.TryGetValue(userId, out var mappedUser)) {
                    if (isFsMapping) {
                        if (!mappedUser.Item2) {
                            oldUserIdToNewUserToPreserve[userId] = (mappedUser.Item1, true);
                        }
                        if (userToMigratedFilesystemNames.TryGetValue(mappedUser.Item1, out var migratedFilesystemNames)) {
                            migratedFilesystemNames.Add(fs.Name);
                        } else {
                            userToMigratedFilesystemNames[mappedUser.Item1] = [fs.Name];
                        }
                    }
                    return;
                }
                // Issue, comment, revision and publish-note authors arrive as ids only, so the
                // user is loaded here.
                user ??= NhUser.GetUserByGuid(userId, session);

                // Reuses an existing account in the target sub-instance when one has the same
                // email.
                User userInSub = NhUser.GetUserByEmail(user.Email, targetSubInstanceId, session);
                if (userInSub != null) {
                    oldUserIdToNewUserToPreserve[userId] = (userInSub, isFsMapping);
                    if (isFsMapping) {
                        if (userToMigratedFilesystemNames.TryGetValue(userInSub, out var migratedFilesystemNames)) {
                            migratedFilesystemNames.Add(fs.Name);
                        } else {
                            userToMigratedFilesystemNames[userInSub] = [fs.Name];
                        }
                    }
                } else {
                    // Only non-share roles (owner or content author) get a new account. A
                    // share-mapped user with no matching target account is left unmapped, so their
                    // share is deleted during migration.
                    if (!isFsMapping) {
                        var createUserOptions = new CreateUserOptions {
                            UserEmail = user.Email,
                            Password = password,
                            IsClearTextPassword = true,
                            AllowToCreateForSubInstance = true,
                            UserType = NhUser.UserType.Guest,
                            QuaratiaRpRole = NhUser.UserQuaratiaRpRole.Member,
                            CloudRole = NhUser.UserCloudRole.Member,
                            DoNotSendWelcomeEmail = true,
                            SubInstanceId = targetSubInstanceId
                        };

                        (ResponseObject response, User mappedUserToPreserve) = await _UserActions.CreateUserAsync(createUserOptions);
                        // If account creation fails, the user stays unmapped and the migration
                        // continues with their old id.
                        if (!response.success) {
                            return;
                        }

                        // Do not send migration email notifications to the migrated public users. This is just user account creation.
                        mappedUserToPreserve.Pending = true;
                        // Hidden users are excluded when MigrateFilesystemHelper decides which
                        // share mappings to keep. They can still be set as content authors or as
                        // the old owner's mapping.
                        mappedUserToPreserve.IsHidden = true;
                        mappedUserToPreserve.IsRpEnterprise = true; 
                        mappedUserToPreserve.TrialStartDate = DateTime.Now;
                        mappedUserToPreserve.DeactivatedOn = DateTime.UtcNow;

                        // The flag stays false because this branch runs only for non-share roles.
                        oldUserIdToNewUserToPreserve[userId] = (mappedUserToPreserve, false);

                        // See other CreateUserAsync references. A session save is needed here since the user object is not passed into a session save for the user to subinstance mapping below.
                        // The user object only gets an Id after the session save operation.
                        session.Save(mappedUserToPreserve);
                    }
                }
            }, session);

            // The log entry is created before any filesystem is changed. CompletedOn is set only
            // after the migration and emails.
            var createLog = MigrationLog.CreateLogEntry(publicUser, SubInstance.AXSHARE_SUBINSTANCE_ID, targetUser, targetSubInstanceId, filesystemIds, [], session);

            // Migrate all filesystems and their components
            MigrateFilesystemHelper(fsList, targetUser, targetSubInstanceId, oldUserIdToNewUserToPreserve, session);
            
            // Host name and client URL of the target sub-instance, used in the email's moved-to
            // text and link.
            var subinstanceFullName = HostUrlFunctions.GetAxShareHostForSubInstance(HttpContext, targetSubInstance);
            var subinstanceClientUrl = HostUrlFunctions.GetAxShareClientUrlForSubInstance(HttpContext, targetSubInstance);
            try {
                string movedTo =  targetSubInstance.DisplayName + " (" + subinstanceFullName + ")";
                string movedFrom = sourceOrganization.DisplayName + " (" + AxConfig.Current.AxShareHost + ")";

                // Emails go out in parallel after the data has been committed. A send failure is
                // only logged, because by this point the migration cannot be rolled back.
                await Task.WhenAll(userToMigratedFilesystemNames.Select(kv => SendWorkspacesMovedEmail(currentUser, kv.Key, kv.Value, movedTo, subinstanceClientUrl, movedFrom)));
            } catch (Exception e) {
                Log.Error("Unable to send Workspaces Moved to Public after migration email", e);
            }
            createLog.CompletedOn = DateTime.UtcNow;

            // Feed tasks goes last to avoid unnecessary blocking between db commit and user feeds deletion.
            var feedTasks = fsList.Select(filesys => _FeedService.WorkspaceMigrated(session, filesys, targetUser, CloudInstanceName, subinstanceFullName)).ToList();
            await Task.WhenAll(feedTasks);

            return Json(ResponseObject.Success);
        }

        // ACB (public user)
        [HttpPost]
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [SubInstanceOnly]
        public async Task<ActionResult> MigrateFromAcbToCloud(User currentUser, List<Guid> filesystemIds, string migrateToken, string organizationId, SubInstance organization) {
            // The source is the sub-instance of the request host. The organization parameter is
            // the cloud-side destination.
            SubInstance subInstance = HostUrlFunctions.GetSubInstanceObject(HttpContext);

            if (organization == null || subInstance == null) {
                return Json(ResponseObject.FailWithMessage("Organization is invalid."));
            }

            if (filesystemIds.Count == 0) {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }

            var subInstanceId = subInstance.Id;
            var session = _DbSessionManager.Current();
            // The token must validate for currentUser on this host's sub-instance.
            var jwtInfo = JwtUtil.ValidateAndGetInfoFromToken(currentUser, subInstanceId, migrateToken);

            // null means invalid
            if (jwtInfo == null) {
                return Json(ResponseObject.FailWithMessage(AuthFailedMessage));
            }

            // The token's target user becomes the new owner on the cloud side and must be a
            // non-guest member of the destination organization.
            var publicUser = NhUser.GetUserByGuid(jwtInfo.TargetUserId, session, false);

            var targetUserType = publicUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
            if (targetUserType is null || NhUser.IsGuest(targetUserType.Type)) {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            // A null SSO result refuses the request before any filesystem is read.
            SsoResponse ssoResponse = currentUser != null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true) : null;
            if (ssoResponse == null) {
                return Json(ResponseObject.FailWithMessage("Invalid request, please try again."));
            }

            // Validate all authenticated user source filesystems are valid.
            var isSubInstanceAdmin = currentUser.IsSubInstanceAdmin(subInstanceId);
            var fsList = new List<Filesystem>();
            var filesystems = Filesystem.GetFilesystemsByGuids(filesystemIds, session);
            foreach (var fs in filesystems) {
                // && binds tighter than ||, so a filesystem fails for any of four reasons: it is
                // outside this sub-instance, a non-admin does not own it, it is the default, or it
                // is deleted. For example, an admin passes the ownership part for any filesystem
                // in the sub-instance.
                if (fs.SubInstanceId != subInstanceId || (!isSubInstanceAdmin && fs.User != currentUser || fs.IsDefault() || fs.DeletedOn.HasValue)) {
                    return Json(ResponseObject.FailWithMessage("Invalid request, please try again."));
                }
                fsList.Add(fs);
            }

            // Checks for cloud plus count limits, this is to check edge cases in migration that may exceed the allowed limit of projects. 
            var cloudPlusCountInfo = CloudPlusUtilities.GetCloudPlusProjectCount(fsList, session);
            var moveCloudPlusItemsOperation = new MoveCloudPlusItemsOperation {
                Organization = organization,
                DocumentCount = cloudPlusCountInfo.DocumentCount,
                WhiteboardCount = cloudPlusCountInfo.WhiteboardCount
            };
            var moveCloudPlusItemsResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, moveCloudPlusItemsOperation, "MoveFilesystemItemsOperation.Move");
            if (!moveCloudPlusItemsResult.Succeeded) {
                var organizationName = organization.DisplayName;
                return Json(ResponseObject.FailWithMessage($"{organizationName} is on the free plan. Moving these items would put {organizationName} over their free plan limits. Upgrade {organizationName} for unlimited whiteboards and documents."));
            }

            var oldUserIdToNewUserToPreserve = new Dictionary<Guid, (User, bool)>();
            var userToMigratedFilesystemNames = new Dictionary<User, List<string>>();

            // This follows the same first-seen and flag-upgrade rules as the other directions, but
            // accounts are looked up by email in the cloud sub-instance.
            await ProcessUsersToAdd(fsList, async (userId, acbUser, isFsMapping, fs) => {
                if (oldUserIdToNewUserToPreserve.TryGetValue(userId, out var mappedUser)) {
                    if (isFsMapping) {
                        if (!mappedUser.Item2) {
                            oldUserIdToNewUserToPreserve[userId] = (mappedUser.Item1, true);
                        }
                        if (userToMigratedFilesystemNames.TryGetValue(mappedUser.Item1, out var migratedFilesystemNames)) {
                            migratedFilesystemNames.Add(fs.Name);
                        } else {
                            userToMigratedFilesystemNames[mappedUser.Item1] = [fs.Name];
                        }
                    }
                    return;
                }
                acbUser ??= NhUser.GetUserByGuid(userId, session);

                // Tries to find the target user from their email address that they signed in with.
                User userInSub = NhUser.GetUserByEmail(acbUser.Email, SubInstance.AXSHARE_SUBINSTANCE_ID, session);
                if (userInSub != null) {
                    oldUserIdToNewUserToPreserve[userId] = (userInSub, isFsMapping);
                    if (isFsMapping) {
                        if (userToMigratedFilesystemNames.TryGetValue(userInSub, out var migratedFilesystemNames)) {
                            migratedFilesystemNames.Add(fs.Name);
                        } else {
                            userToMigratedFilesystemNames[userInSub] = [fs.Name];
                        }
                    }
                } else {
                    if (!isFsMapping) {
                        // Account lookup or creation runs inside the cloud context scope. The
                        // email is lower-cased first. A null response leaves the user unmapped.
                        using (HostUrlFunctions.UseCloudContext(HttpContext)) {
                            var getOrCreateQuaratiaUserResponse = await _UserActions.GetOrCreateQuaratiaUser(acbUser.Email.ToLowerInvariant(), false, true, SsoId.Quaratia, false, true);

                            userInSub = getOrCreateQuaratiaUserResponse != null ? NhUser.GetUserByGuid(getOrCreateQuaratiaUserResponse.userId, session) : null;
                            // We need to map the target user to the public user too, if the user changes their password, the migrate page will need to map CSV user id <-> ACB user id for the remap
                            if (userInSub != null) {
                                oldUserIdToNewUserToPreserve[userId] = (userInSub, false);
                            } 
                        }
                    }
                }
            }, session);

            // Source is currentUser on this sub-instance. Target is the public user in the
            // destination organization.
            var logEntry = MigrationLog.CreateLogEntry(currentUser, subInstanceId, publicUser, organization.Id, filesystemIds, null, session);

            // The public user becomes the owner, and the organization's id becomes each
            // filesystem's new sub-instance.
            MigrateFilesystemHelper(fsList, publicUser, organization.Id, oldUserIdToNewUserToPreserve, session);

            var sourceSubInstanceFullName = HostUrlFunctions.GetAxShareHostForSubInstance(HttpContext, subInstance);
            try {
                // The destination is described with the cloud host and the source with this
                // sub-instance's host. Links point to the cloud client URL.
                string movedTo =  organization.DisplayName + " (" + AxConfig.Current.AxShareHost + ")";
                string movedFrom = subInstance.DisplayName + " (" + sourceSubInstanceFullName + ")";

                await Task.WhenAll(userToMigratedFilesystemNames.Select(kv => SendWorkspacesMovedEmail(currentUser, kv.Key, kv.Value, movedTo, AxConfig.Current.AxShareClientUrl, movedFrom)));
            } catch (Exception e) {
                Log.Error("Unable to send Workspaces Moved to Public after migration email", e);
            }
            logEntry.CompletedOn = DateTime.UtcNow;

            // Feed tasks goes last to avoid unnecessary blocking between db commit and user feeds deletion.
            var feedTasks = fsList.Select(filesys => _FeedService.WorkspaceMigrated(session, filesys, currentUser, sourceSubInstanceFullName, CloudInstanceName)).ToList();
            await Task.WhenAll(feedTasks);

            return Json(ResponseObject.Success);
        }

        // PUBLIC
        [HttpPost]
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> MigrateToNewOrganization(User currentUser, List<Guid> filesystemIds, string organizationId, SubInstance organization) {
            if (organization == null) {
                return Json(ResponseObject.FailWithMessage("Organization is invalid."));
            }
            
            // currentUser must be a non-guest member of the destination organization. They are
            // also the new owner below.
            var targetUserType = currentUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
            if (targetUserType is null || NhUser.IsGuest(targetUserType.Type)) {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            var session = _DbSessionManager.Current();
            
            if (filesystemIds.Count == 0) {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            // Only the first filesystem decides the source organization used in the log, emails
            // and feed entries.
            var sourceOrganization = SubInstance.GetSubInstanceByGuid(Filesystem.GetFilesystemByGuid(filesystemIds.FirstOrDefault(), session).SubInstanceId, session, false);
            
            SsoResponse ssoResponse = await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true);
            if (ssoResponse == null) {
                return Json(ResponseObject.FailWithMessage("Invalid request, please try again."));
            }

            // Validate all authenticated user source filesystems are valid.
            var fsList = new List<Filesystem>();
            var filesystems = Filesystem.GetFilesystemsByGuids(filesystemIds, session);
            // Uses the same access rule as the cloud-to-sub-instance move, but checks
            // currentUser's own link to each filesystem's sub-instance.
            foreach (var fs in filesystems) {
                var userType = currentUser.UserToSubInstances.FirstOrDefault(x => x.SubInstance.Id == fs.SubInstanceId);
                var hasAccess = userType is not null && !NhUser.IsGuest(userType.Type) && (NhUser.IsAdminType(userType.Type) || fs.User == currentUser);
                if (!hasAccess || fs.IsDefault() || fs.DeletedOn.HasValue) {
                    return Json(ResponseObject.FailWithMessage("Invalid request, please try again."));
                }
                fsList.Add(fs);
            }

            // Plan limits are checked only when the destination is not a sub-instance. A failure
            // returns a structured CloudPlusRequired payload instead of a plain message.
            if (organization.IsSubInstance is false) {
                // Checks for cloud plus count limits, this is to check edge cases in migration that may exceed the allowed limit of projects. 
                var cloudPlusCountInfo = CloudPlusUtilities.GetCloudPlusProjectCount(fsList, session);
                var moveCloudPlusItemsOperation = new MoveCloudPlusItemsOperation {
                    Organization = organization,
                    DocumentCount = cloudPlusCountInfo.DocumentCount,
                    WhiteboardCount = cloudPlusCountInfo.WhiteboardCount
                };
                var moveCloudPlusItemsResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, moveCloudPlusItemsOperation, "MoveFilesystemItemsOperation.Move");
                if (!moveCloudPlusItemsResult.Succeeded) {
                    return Json(AuthorizationResponseObject.Fail(RpErrorTypes.CloudPlusRequired, new CloudPlusCountChangeErrorPayload {
                        OrganizationId = organization.Id.ToString(),
                        OrganizationName = organization.DisplayName,
                        FileType = FileType.Filesystem,
                        RequestType = CloudPlusCountChangeRequestType.Move
                    }));
                }
            }
            
            var oldUserIdToNewUserToPreserve = new Dictionary<Guid, (User, bool)>();
            var userToMigratedFilesystemNames = new Dictionary<User, List<string>>();

            // Accounts are shared across organizations here, so users map to themselves and
            // nothing is created. The callback is synchronous and returns completed tasks.
            await ProcessUsersToAdd(fsList, (userId, user, isFsMapping, fs) => {
                if (oldUserIdToNewUserToPreserve.TryGetValue(userId, out var mappedUser)) {
                    // Two possibilities here:
                    //      1. We are preserving new users for unauthorized users in the new organization. Need to update the target filesystem name mapping.
                    //      2. We are adding current organization users to the new organization. However, we have already preserved this user due to unauthorized new organization access.
                    if (isFsMapping) {
                        // A user first met as an author gets flag true on a later share only if
                        // they have joined the destination organization.
                        if (!mappedUser.Item2 && mappedUser.Item1.HasJoinedOrganization(organization)) {
                            oldUserIdToNewUserToPreserve[userId] = (mappedUser.Item1, true);
                        }
                        if (userToMigratedFilesystemNames.TryGetValue(mappedUser.Item1, out var migratedFilesystemNames)) {
                            migratedFilesystemNames.Add(fs.Name);
                        } else {
                            userToMigratedFilesystemNames[mappedUser.Item1] = [fs.Name];
                        }
                    }
                    return Task.CompletedTask;
                }
                user ??= NhUser.GetUserByGuid(userId, session);
                // An id with no user is skipped and left unmapped.
                if (user == null) {
                    return Task.CompletedTask;
                }
                bool joinedOrganization = user.HasJoinedOrganization(organization);
                // A share-mapped user keeps their share only if they have joined the destination.
                // They are still listed for the moved-workspaces email either way.
                if (isFsMapping) {
                    
                    if (joinedOrganization) {
                        oldUserIdToNewUserToPreserve[userId] = (user, isFsMapping);
                    }
                    if (userToMigratedFilesystemNames.TryGetValue(user, out var migratedFilesystemNames)) {
                        migratedFilesystemNames.Add(fs.Name);
                    } else {
                        userToMigratedFilesystemNames[user] = [fs.Name];
                    }
                } else {
                    //If target organization is cloud. Non-admin user moving the owned filesystem must be joined to the organization, otherwise don't create the user. 
                    var canMoveOwnedFilesystem = fs.IsOwner(user) && !fs.User.HasJoinedOrganization(organization);
                    if (canMoveOwnedFilesystem) {
                        return Task.CompletedTask; 
                    }
                    // Other non-share users map to themselves with flag false. Their authored
                    // content keeps the same id. A joined old owner who is not currentUser gets an
                    // accepted share on the moved filesystem.
                    oldUserIdToNewUserToPreserve[userId] = (user, isFsMapping);
                }

                return Task.CompletedTask;
            }, session);

            // currentUser is recorded as both source and target user. Only the organizations
            // differ.
            var logEntry = MigrationLog.CreateLogEntry(currentUser, sourceOrganization.Id, currentUser, organization.Id, filesystemIds, null, session);

            MigrateFilesystemHelper(fsList, currentUser, organization.Id, oldUserIdToNewUserToPreserve, session);

            try {
                await Task.WhenAll(userToMigratedFilesystemNames.Select(kv => SendWorkspacesMovedEmail(currentUser, kv.Key, kv.Value, organization.DisplayName, AxConfig.Current.AxShareClientUrl, sourceOrganization.DisplayName)));
            } catch (Exception e) {
                Log.Error("Unable to send Workspaces Moved to Public after migration email", e);
            }
            logEntry.CompletedOn = DateTime.UtcNow;

            // Feed entries use organization display names on both sides, not host names.
            var feedTasks = fsList.Select(filesys => _FeedService.WorkspaceMigrated(session, filesys, currentUser, sourceOrganization.DisplayName, organization.DisplayName)).ToList();
            await Task.WhenAll(feedTasks);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// For each filesystem, runs one transaction. It rewrites shares and sets the new owner. It
        /// also moves every file shortcut to newSubInstanceId and maps authors through the
        /// dictionary. Per-user data that cannot carry over is deleted. The caller must have
        /// already filled the dictionary with ProcessUsersToAdd.
        /// </summary>
        private static void MigrateFilesystemHelper(List<Filesystem> fsList, User newOwner, Guid newSubInstanceId, Dictionary<Guid, (User, bool)> oldUserIdToNewUserToPreserve, ISession session) {
            foreach (var fs in fsList) {
                // Commit to write out migrate log changes.
                // Session will close/dispose of this transaction on exception, so the next tries continues the for loop.
                var mappings = SharedFilesystemMapping.GetMappingsForFilesystem(fs, session);
                foreach (var mapping in mappings) {
                    // Delete mappings with a non-mapped user or users that have not been preserved.
                    if (!oldUserIdToNewUserToPreserve.TryGetValue(mapping.User.Id, out var newUserToPreserve) || !newUserToPreserve.Item2 || newUserToPreserve.Item1.IsHidden) {
                        session.Delete(mapping);
                        continue;
                    }
                    var mappedUser = newUserToPreserve.Item1;
                    // Avoid creating a self mapping here.
                    if (mappedUser == newOwner) {
                        session.Delete(mapping);
                    } else {
                        mapping.User = mappedUser;
                    }
                    // Since this is a migration, we will overwrite any existing senders to the new owner.
                    mapping.Sender = newOwner;
                }
                // Delete all fs notifications because they are not shared across subinstances currently.
                // Deleting all notifications for filesystems now does not log notifications and might be a FTUX problem.
                // However, leaving this filesystem's shortcut notifications aren't necessary, since some user's carried over, the other's should unread it. 
                // The user's migrated over will be able to see older notifications for this workspace and pages under it.
                // The migrated user needs to receive new notifications so a blank page should be acceptable.
                Notification.DeleteAllForTargetId(fs.Id, session);
                // Delete all property data for this file system.
                UserFilesystemProperty.DeleteAllPropertiesByFilesystem(fs.Id, session);

                // The old owner id must be captured before the next line overwrites fs.User,
                // because the lookup below needs it.
                var oldFsUserId = fs.User.Id;
                fs.User = newOwner;

                // This check looks only for a dictionary entry, not the flag. The old owner keeps
                // access through an accepted share unless they map to the new owner.
                if (oldUserIdToNewUserToPreserve.TryGetValue(oldFsUserId, out var fsOwner)) {
                    if (fsOwner.Item1.Id != newOwner.Id) {
                        var mapping = SharedFilesystemMapping.CreateMapping(fsOwner.Item1, fs, newOwner, string.Empty, false, session);
                        mapping.Accepted = true;
                        session.Save(mapping);
                    }
                }

                // The second argument is the same true value used in ProcessUsersToAdd, so both
                // methods walk the same set of files.
                var allFilesInFilesystem = FilesystemNode.GetFilesForFilesystem(fs, true, session);
                foreach (var file in allFilesInFilesystem) {
                    // Each file's shortcut is moved to the new owner and sub-instance and forced
                    // to HTTPS.
                    var shortcutKey = file.TargetShortcut;
                    shortcutKey.HttpsOnly = true;
                    shortcutKey.User = newOwner;
                    shortcutKey.SubInstanceId = newSubInstanceId;
                    shortcutKey.EnsureModified(newOwner);

                    var issueReadMarkers = UserIssueRead.GetAllForShortcut(shortcutKey.Id, session);

                    // Key:UserId->IssueId
                    var preservedUserIssueMarkers = new Dictionary<(Guid UserId, Guid IssueId), UserIssueRead>();
                    // Markers are re-keyed to the mapped user. When two old users map to one new
                    // user on the same issue, only one marker survives. For example, markers from
                    // 10:00 and 09:00 collapse to the 09:00 one, and the other is deleted.
                    foreach (var issueRead in issueReadMarkers) {
                        if (oldUserIdToNewUserToPreserve.TryGetValue(issueRead.UserId, out var mappedUser)) {
                            issueRead.UserId = mappedUser.Item1.Id;
                            if (preservedUserIssueMarkers.TryGetValue((mappedUser.Item1.Id, issueRead.IssueId), out var oldIssueRead)) {
                                // Only 1 user issue read per user, so we just pick the marker with an earlier mark.
                                var issueReadMarker = (issueRead.ModifiedOn ?? issueRead.CreatedOn) < (oldIssueRead.ModifiedOn ?? oldIssueRead.CreatedOn) ? issueRead : oldIssueRead;
                                var deleteIssueReadMarker = issueReadMarker == issueRead ? oldIssueRead : issueRead;
                                preservedUserIssueMarkers[(mappedUser.Item1.Id, issueRead.IssueId)] = issueReadMarker;

                                session.Delete(deleteIssueReadMarker);
                            } else {
                                preservedUserIssueMarkers.Add((mappedUser.Item1.Id, issueRead.IssueId), issueRead);
                            }
                        } else {
                            // Markers of unmapped users are deleted, not left behind with an old
                            // id.
                            session.Delete(issueRead);
                        }
                    }

                   // Delete notifications for this shortcutKey, target notifications will be recreated if a new issue comment is left after migration.
                    Notification.DeleteAllForTargetId(shortcutKey.Id, session);

                    // Delete all since shortcut constantly moving.
                    NotificationMuteItem.DeleteByShortcut(shortcutKey, session);
                    
                    // Delete to prevent notification mute duplication issue
                    Recent.DeleteByShortcut(shortcutKey, session);


                    // Delete mentions, mentions are tied to the source organization.
                    Mention.Delete(shortcutKey, session);

                    // A shared shortcut has any per-user salt removed. A user-only shortcut always
                    // gets a fresh random salt.
                    if (shortcutKey.IsUserOnly is false && shortcutKey.UserAccessSalt != null) {
                        shortcutKey.UserAccessSalt = null;
                    }

                    if (shortcutKey.IsUserOnly) {
                        shortcutKey.SetRandomUserAccessSalt();
                    }


                    // Migrate issue info.
                    var allIssues = Issue.GetIssuesByShortcut(shortcutKey, session, 0, 1000, Issue.SortByColumn.CreatedOn, false, true).ToList();
                    var goodBatch = allIssues.Count != 0;
                    var startingRecord = 1000;
                    
                    while (goodBatch) {
                        var allComments = IssueComment.GetIssueCommentsByIssues(allIssues, session);

                        foreach (var comment in allComments) {
                            // Comment and issue authors with no entry keep their old ids. Null
                            // authors are skipped.
                            if (comment.UserId is not null) {
                                if (oldUserIdToNewUserToPreserve.TryGetValue(comment.UserId.Value, out var mappedUser)) {
                                    comment.UserId = mappedUser.Item1.Id;
                                }
                            }
                        }
                        foreach (var issue in allIssues) {
                            if (issue.UserId is not null) {
                                if (oldUserIdToNewUserToPreserve.TryGetValue(issue.UserId.Value, out var mappedUser)) {
                                    issue.UserId = mappedUser.Item1.Id;
                                }
                            }
                        }
                        if (allIssues.Count == 1000) {
                            allIssues = Issue.GetIssuesByShortcut(shortcutKey, session, startingRecord, 1000, Issue.SortByColumn.CreatedOn, false, true).ToList();
                            startingRecord += 1000;
                            goodBatch = allIssues.Count != 0;
                        } else {
                            goodBatch = false;
                        }
                    }

                    // Migrate repository locks and revisions if present otherwise try process publish notes.
                    if (shortcutKey.Repository is not null) {
                        // RepoLocks are automatically unlocked on upload/save calls. Only optional unlocks available for 24 hour locks if timed out.
                        // Lock times are at most 6 minutes, otherwise files cannot be saved on both parties.
                        // Deleting to reduce the chances of complications later.
                        var repoLocks = RepoLock.GetAllLocksOfRepo(session, shortcutKey.Repository.Id);
                        foreach (var repoLock in repoLocks) {
                            session.Delete(repoLock);
                        }
                        
                        // Revisions from 1 through 1000000 are read in one call, not in pages.
                        var revisions = Revision.GetAllRevisionsSince(session, shortcutKey.Repository.Id, 1, 1000000);
                        foreach (var revision in revisions) {
                            if (oldUserIdToNewUserToPreserve.TryGetValue(revision.User.Id, out var newRevisionUser)) {
                                revision.User = newRevisionUser.Item1;
                            }
                        }
                    } else {
                        // Publish notes are paged by 100 with the same short-page stop rule as
                        // issues. goodBatch is reused from the issue loop.
                        var publishNotes = PublishNote.GetPaginatedPublishNotes(session, shortcutKey, 0, 100, PublishNote.SortByColumn.CreatedOn, false).ToList();
                        goodBatch = publishNotes.Count != 0;
                        var batch = 100;
                        while (goodBatch) {
                            foreach (var publishNote in publishNotes) {
                                if (oldUserIdToNewUserToPreserve.TryGetValue(publishNote.UserId, out var mappedUser)) {
                                    publishNote.UserId = mappedUser.Item1.Id;
                                }
                            }
                            if (publishNotes.Count == 100) {
                                publishNotes = PublishNote.GetPaginatedPublishNotes(session, shortcutKey, batch, 100, PublishNote.SortByColumn.CreatedOn, false).ToList();
                                batch += 100;
                                goodBatch = publishNotes.Count != 0;
                            } else {
                                goodBatch = false;
                            }
                        }
                    }
                }

                fs.HttpsOnly = true;
                fs.UserViewOnly = false;
                // Moving to the cloud sub-instance stores null in the column. Any other target
                // stores its id.
                fs.SubInstanceIdColumn = newSubInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID ? null : newSubInstanceId;
                // Sub-instance owners get organization-level default sharing. Other owners get
                // none.
                fs.DefaultMappingType = newOwner.IsSubInstanceUser ? FilesystemDefaultMappingType.Organization : FilesystemDefaultMappingType.None;

                // Each filesystem is committed on its own, and a new transaction starts so the
                // next filesystem and later writes in the request have one open. Filesystems
                // already committed stay migrated if a later one fails.
                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();
            }
        }

        // Preserve users so the filesystem migration does not need to persist every time to handle users.
        private static async Task ProcessUsersToAdd(List<Filesystem> fsList, Func<Guid, User, bool, Filesystem, Task> processUser, ISession session) {
            // Per filesystem, the order is owner, then share users, then for each file the comment
            // and issue authors and the revision or publish-note authors. Callbacks are awaited
            // one at a time because they share the dictionaries and the NHibernate session, which
            // is not thread-safe.
            foreach (var filesystem in fsList) {
                // The owner is passed as a non-share role, so it is the first entry made for that
                // user in this filesystem.
                await processUser(filesystem.User.Id, filesystem.User, false, filesystem);
                var mappings = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session);
                foreach (var mapping in mappings) {
                    var user = mapping.User;
                    // Share users are the only calls with isFsMapping true. The flag a user earns
                    // here is kept across all later filesystems in the same request.
                    await processUser(user.Id, user, true, filesystem);
                }

                var allFilesInFilesystem = FilesystemNode.GetFilesForFilesystem(filesystem, true, session);
                foreach (var file in allFilesInFilesystem) {
                    var shortcutKey = file.TargetShortcut;
                    var allIssues = Issue.GetIssuesByShortcut(shortcutKey, session, 0, 1000, Issue.SortByColumn.CreatedOn, false, true).ToList();
                    var goodBatch = allIssues.Count != 0;
                    var startingRecord = 1000;

                    while (goodBatch) {
                        var allComments = IssueComment.GetIssueCommentsByIssues(allIssues, session);

                        foreach (var comment in allComments) {
                            if (comment.UserId is not null) {
                                await processUser(comment.UserId.Value, null, false, filesystem);
                            }
                        }
                        foreach (var issue in allIssues) {
                            if (issue.UserId is not null) {
                                await processUser(issue.UserId.Value, null, false, filesystem);
                            }
                        }
                        // Uses the same 1000-row paging as MigrateFilesystemHelper, so both walks
                        // reach the same issues and authors.
                        if (allIssues.Count == 1000) {
                            allIssues = Issue.GetIssuesByShortcut(shortcutKey, session, startingRecord, 1000, Issue.SortByColumn.CreatedOn, false, true).ToList();
                            startingRecord += 1000;
                            goodBatch = allIssues.Count != 0;
                        } else {
                            goodBatch = false;
                        }
                    }

                    // Repository = Revision Users, GetUserIdsByShortcutId = PublishNote Users.
                    if (shortcutKey.Repository is not null) {
                        // Authors arrive as bare ids with a null user, so the callback must load
                        // them itself.
                        foreach (var userId in Revision.GetUserIdsByRepositoryId(session, shortcutKey.Repository.Id)) {
                            await processUser(userId, null, false, filesystem);
                        }
                    } else {
                        foreach (var userId in PublishNote.GetUserIdsByShortcutId(session, shortcutKey)) {
                            await processUser(userId, null, false, filesystem);
                        }
                    }
                }
            }
        }

        // Send migration e-mails
        private async Task SendWorkspacesMovedEmail(User senderUser, User recipientUser, List<string> movedWorkspaces, string movedTo, string movedToUrl, string movedFrom) {
            // Each recipient gets one email listing every workspace name recorded for them. The
            // sender's email and nickname appear in it.
            var workspacesMovedBeforeMigration = new MigrateWorkspacesMovedModel {
                SenderEmail = senderUser.Email,
                SenderName = senderUser.Nickname,
                MovedWorkspaceNames = movedWorkspaces,
                MovedTo = movedTo,
                MovedToUrl = movedToUrl,
                MovedFrom = movedFrom
            };
            // The email context is taken from the current request, so this method only works while
            // a request is in progress.
            await _EmailService.MigrateWorkspacesMoved(recipientUser.Email, workspacesMovedBeforeMigration, HostUrlFunctions.GetEmailContext(HttpContext));
        }

    }
}
