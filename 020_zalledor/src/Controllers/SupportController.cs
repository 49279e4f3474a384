/*
 * Runs an internal support and administration panel. Most actions first match the caller's email
 * against an address list stored in a settings row, then look up or change sub-instances, users,
 * shortcuts, prototypes, workspaces and stored S3 files. Reads and writes go through the injected
 * NHibernate session manager and a Dapper connection factory, and most edits only change
 * properties of entities loaded from the session, with no explicit save call. AllowSupportAccess
 * limits reach across instances: the default instance is open to any caller who passed the list
 * check, and other instances need the super-admin list. User deletion funnels into
 * DoDeleteUserImpl, and results return as JSON that is often marked text/plain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using NHibernate;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Utils;
using System.Data;
using ValdeRo.Config;
using Quaratia.Cloud.Mailer.Templates;
using System.Globalization;
using StackExchange.Redis;
using StackExchange.Redis.KeyspaceIsolation;
using zalledor.Infrastructure.Profiling;
using ValdeRo.Shared;

namespace zalledor.Controllers
{
    /// <summary>
    /// Every action applies its own gate inside the method body, because the class attributes below
    /// carry no per-user rule. The usual gate is one of the IsXxxUser wrappers. ScrambleUser checks
    /// a configured token instead. The profiling actions only need an authenticated user.
    /// </summary>
    [IgnoreCorsGate]
    [DisableViewResultOverride]
    [AccountService]
    public class SupportController : BaseController
    {
        /// <summary>
        /// Source of NHibernate sessions. Current, CurrentRead and CurrentWrite are all used below,
        /// and the write-heavy actions ask for CurrentWrite explicitly.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        private readonly UserActions _UserActions;
        private readonly ILicenseUtil _LicenseUtil;
        private readonly GeneratorLauncher _GeneratorLauncher;
        /// <summary>
        /// Dapper connection factory, used for the settings-table reads and writes and for the
        /// prototype version count.
        /// </summary>
        private readonly DbDapper _Dapper;
        private readonly IEmailService _EmailService;
        /// <summary>
        /// Holds the release-notes date. InstanceConfig reads it for the view, and
        /// UpdateReleaseNotesDate resets it after a successful database write.
        /// </summary>
        private readonly Current _Current;
        /// <summary>
        /// Redis access. GetShortcutInfo only takes a database from it when IsCacheAvailable is
        /// true, so the panel still works without the cache.
        /// </summary>
        private readonly RedisFactory _Redis;
        /// <summary>
        /// Used for account-service lookups (GetQuaratiaUsers) and for scrambling accounts through
        /// ScrambleUserForSupport. Only users of the default instance are looked up this way.
        /// </summary>
        private readonly ProxyAuthentication _ProxyAuthentication;

        /// <summary>
        /// Only stores the injected services; no work happens at construction.
        /// </summary>
        public SupportController(DbSessionManager dbSessionManager, DbDapper dapper, UserActions userActions, ILicenseUtil licenseUtil, 
            GeneratorLauncher generatorLauncher, IEmailService emailService, Current current, RedisFactory redis, 
            ProxyAuthentication proxyAuthentication)
        {
            _DbSessionManager = dbSessionManager;
            _UserActions = userActions;
            _LicenseUtil = licenseUtil;
            _GeneratorLauncher = generatorLauncher;
            _Dapper = dapper;
            _EmailService = emailService;
            _Current = current;
            _Redis = redis;
            _ProxyAuthentication = proxyAuthentication;
        }

        /// <summary>
        /// The flags choose which settings key holds the address list, with super-admin taking
        /// precedence over admin, and admin over instance panel. With no flag set, the key is
        /// SpecialUsers. For example, forAdminAccess and forSubinstance both true selects
        /// AdminUsers. A missing or empty setting, or a user with no DisplayEmail, gives false.
        /// Each call opens a read connection and queries again, so nothing is cached between
        /// checks. The method is internal static so callers elsewhere in the assembly can pass
        /// their own DbDapper.
        /// </summary>
        internal static bool IsSpecialUser(User user, DbDapper dapper, bool forSubinstance = false, bool forAdminAccess = false, bool forSuperAdminAccess = false)
        {
            using (IDbConnection conn = dapper.ConnectRead())
            {
                var specialUsersKey = "SpecialUsers";
                if (forSuperAdminAccess)
                {
                    specialUsersKey = "SuperAdminUsers";
                } 
                else if (forAdminAccess)
                {
                    specialUsersKey = "AdminUsers";
                }
                else if (forSubinstance)
                {
                    specialUsersKey = "InstancePanelUsers";
                }
                // The key is always one of the four fixed names chosen above. Dapper's
                // ExecuteScalar yields null when no row matches, and the emptiness test on the
                // next line handles that case.
                var specialUsersStr = conn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey='" + specialUsersKey + "'");
                var isSpecialUser = !string.IsNullOrEmpty(specialUsersStr) && !string.IsNullOrEmpty(user.DisplayEmail) && ContainsListEntry(specialUsersStr, user.DisplayEmail);
                // Logged at info level for both outcomes, so denied attempts also leave a trace.
                Log.Info($"IsSpecialUser {user.DisplayEmail} {isSpecialUser}");
                return isSpecialUser;
            }
        }

        private static bool ContainsListEntry(string list, string entry)
        {
            // Letters, digits and . _ % + - @ count as part of an address, so any other character,
            // such as a comma, semicolon or space, acts as a list separator.
            static bool IsEmailChar(char c) => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '%' || c == '+' || c == '-' || c == '@';

            var index = list.IndexOf(entry, StringComparison.Ordinal);
            while (index >= 0)
            {
                var end = index + entry.Length;
                if ((index == 0 || !IsEmailChar(list[index - 1])) && (end == list.Length || !IsEmailChar(list[end])))
                {
                    return true;
                }
                // The next search starts one past the rejected hit, so a later valid occurrence of
                // the same text is still found.
                index = list.IndexOf(entry, index + 1, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// The four wrappers each pick one settings list through the static check. Each call runs a
        /// fresh database query, including repeated calls within one request.
        /// </summary>
        private bool IsSuperAdminUser(User user)
        {
            return IsSpecialUser(user, _Dapper, forSuperAdminAccess: true);
        }

        private bool IsAdminUser(User user)
        {
            return IsSpecialUser(user, _Dapper, forAdminAccess: true);
        }

        private bool IsSpecialUser(User user)
        {
             return IsSpecialUser(user, _Dapper);
        }

        private bool IsInstancePanelUser(User user)
        {
            return IsSpecialUser(user, _Dapper, forSubinstance: true);
        }

        /// <summary>
        /// Page for the instance-panel list. Callers not on the list get the Show_NotFound view
        /// instead of an authorization error, so the page appears absent. The other actions here
        /// follow the same pattern.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public ActionResult InstanceConfig(User currentUser)
        {
            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }
            // The audit lines in this controller are written with Log.Error, which keeps them at a
            // level that is normally retained.
            Log.Error("Instance admin page ACCESSED by: " + currentUser.DisplayEmail);

            ViewBag.RealeseNotesDate = _Current.GetReleaseDate();

            return View();
        }

        /// <summary>
        /// Looks up a sub-instance by domain prefix. The prefix is passed as received, without the
        /// trim and lower-casing that CreateInstance applies. ReturnInstanceInfo turns a failed
        /// lookup into an "Instance not found" text/plain reply.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetInstanceInfo(User currentUser, string domainPrefix)
        {
            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Instance Info for '" + domainPrefix + "' retrieved by: " + currentUser.DisplayEmail);
            
            var session = _DbSessionManager.Current();

            var subinstance = SubInstance.GetSubInstanceByDomainPrefix(domainPrefix, session);

            return await ReturnInstanceInfo(subinstance, session);
        }

        /// <summary>
        /// Creates a sub-instance and its first admin in this order: normalise and verify the
        /// prefix, save and commit the sub-instance, create the admin user in a fresh transaction,
        /// mark that user pending, and email a set-password link. Only a failure in user creation
        /// removes the sub-instance again. A failure in the email send is logged and ignored.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> CreateInstance(User currentUser, string domainPrefix, string email, string password)
        {
            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Instance create initiated for '" + domainPrefix + "' by: " + currentUser.DisplayEmail);

            var session = _DbSessionManager.Current();

            // For example, "  Acme " becomes "acme" before verification, so stored prefixes stay
            // trimmed and lower case.
            domainPrefix = domainPrefix.Trim().ToLowerInvariant();
            var domainError = EnterpriseController.VerifyDomain(domainPrefix, session, true);
            if(domainError != null)
            {
                return PlainTextError(domainError);
            }

            var newSubinstance = new SubInstance { DomainPrefix = domainPrefix };
            // The commit stores the sub-instance on its own before the user is created under its
            // Id. The new transaction then carries the rest of the request's changes.
            session.Save(newSubinstance);
            session.GetCurrentTransaction().Commit();
            session.BeginTransaction();

            // The password arrives as clear text and is flagged that way. The user is created
            // directly inside the new sub-instance with the SubInstanceAdmin type.
            var createUserOptions = new CreateUserOptions
            {
                UserEmail = email,
                Password = password,
                IsClearTextPassword = true,
                AllowToCreateForSubInstance = true,
                SubInstanceId = newSubinstance.Id,
                UserType = ValdeRo.Model.NH.User.UserType.SubInstanceAdmin
            };
            
            var (responseObj, newUser) = await _UserActions.CreateUserAsync(createUserOptions);
            if(!responseObj.success)
            {
                // The sub-instance was already committed, so it is deleted within the second
                // transaction. The creation response is passed back as JSON with a text/plain
                // content type.
                session.Delete(newSubinstance);
                var plainTextError = Json(responseObj);
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            // Set after creation on the returned entity, with no explicit save. The emailed
            // reset-password link is the user's route to a password.
            newUser.Pending = true;

            // The email is sent before the response, while the request is still live. A failed
            // send is only logged; the instance is still created and returned.
            try
            {
                await SendEmailToNewUser(newUser, newSubinstance);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to send Create Instance email", ex);
            }

            return await ReturnInstanceInfo(newSubinstance, session);
        }

        /// <summary>
        /// Builds a reset-password URL that points at the new sub-instance's secure host and places
        /// it in the template model. The email is then sent inside the scope returned by
        /// UseSubInstanceContext, and GetEmailContext is read within that scope. The scope is
        /// disposed once the send has completed.
        /// </summary>
        private async Task SendEmailToNewUser(User newUser, SubInstance newSubinstance)
        {
            var url = HostUrlFunctions.MakeResetPasswordUrl(HttpContext, newUser, SsoId.Quaratia, 1440, true, 
                subinstanceHost: HostUrlFunctions.GetAxShareHostSecureUrlForSubInstance(HttpContext, newSubinstance));

            var model = new AdminPanelCreateSubinstanceModel
            {
                SetPasswordUrl = url
            };

            using (HostUrlFunctions.UseSubInstanceContext(HttpContext, newSubinstance))
            {
                await _EmailService.AdminPanelCreateSubinstance(newUser.Email, model, HostUrlFunctions.GetEmailContext(HttpContext));
            }
        }

        /// <summary>
        /// Edits an existing sub-instance given by Guid. Only the domain prefix is applied here,
        /// and only when it passes VerifyDomain.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> ChangeInstance(User currentUser, string instanceId, string domainPrefix, string expiration, string instanceType, string userLimit) 
        {
            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.Current();

            var logMsg = "Instance id: ";
            SubInstance subinstance = null;
            // When the Guid does not parse, subinstanceGuid stays Guid.Empty and subinstance stays
            // null, so the check below rejects the request.
            if (Guid.TryParse(instanceId, out var subinstanceGuid))
            {
                subinstance = SubInstance.GetSubInstanceByGuid(subinstanceGuid, session);
                logMsg += subinstanceGuid.ToString() + " modified by: " + currentUser.DisplayEmail + ", ";
            }

            // The default instance can never be edited through this panel, even though its Guid
            // parses and exists.
            if (subinstance == null || subinstanceGuid == SubInstance.AXSHARE_SUBINSTANCE_ID)
            {
                return PlainTextError("Invalid instance, please search for an instance.");
            }

            string domainError = null;
            // A null prefix means no change. An invalid prefix leaves the entity untouched and
            // returns the VerifyDomain message before anything is logged.
            if (domainPrefix != null)
            {
                domainPrefix = domainPrefix.Trim().ToLowerInvariant();
                domainError = EnterpriseController.VerifyDomain(domainPrefix, session, true);
                logMsg += "domain prefix changed to: " + domainPrefix;
                if (domainError == null)
                {
                    subinstance.DomainPrefix = domainPrefix;
                }
            }
            if (domainError != null)
            {
                return PlainTextError(domainError);
            }

            // Written only on success; the message ends after the prefix text, or after the
            // editor's email when no prefix was given.
            Log.Error(logMsg);
            return await ReturnInstanceInfo(subinstance, session);
        }

        /// <summary>
        /// Extends trials by moving each user's TrialStartDate to the chosen date minus 30 days,
        /// rather than storing an end date. Users are chosen from the sub-instance's trial users:
        /// all of them when allUsers is set, otherwise only those whose emails are listed. The
        /// reply JSON lists skipped, not-found and extended users in one message.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult ExtendTrialForUsers(User currentUser, string instanceId, string utcDate, string emails, bool allUsers)
        {

            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.Current();

            var logMsg = "Instance id: ";
            SubInstance subinstance = null;
            if (Guid.TryParse(instanceId, out var subinstanceGuid))
            {
                subinstance = SubInstance.GetSubInstanceByGuid(subinstanceGuid, session);
                logMsg += subinstanceGuid.ToString() + " modified by: " + currentUser.DisplayEmail + ", ";
            }

            // Same instance rule as ChangeInstance: a missing instance, an unparsed Guid and the
            // default instance are all refused.
            if (subinstance == null || subinstanceGuid == SubInstance.AXSHARE_SUBINSTANCE_ID)
            {
                return PlainTextError("Invalid instance, please search for an instance.");
            }

            if(string.IsNullOrEmpty(utcDate))
            {
                return PlainTextError("Couldn't parse date.");
            }

            // Only the exact MM/dd/yyyy form is accepted, under the invariant culture. The parsed
            // value has no time of day and no kind, and the check below compares it with the UTC
            // clock.
            if (!DateTime.TryParseExact(utcDate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return PlainTextError("The date is in an invalid format.");
            }

            // The date must be strictly in the future. A date equal to the current instant is
            // refused.
            if(date <= DateTime.UtcNow)
            {
                return PlainTextError("The date entered is in the past.");
            }

            // For example, a date 10 days ahead gives a start 20 days ago. A user who started 40
            // days ago has an earlier start than that, so they are extended and their start moves
            // to 20 days ago. A user who started 5 days ago is skipped.
            var trialStartUtcDate = date.AddDays(-30);
            var users = subinstance.GetTrialUsers(session).ToList();
            // Giving these users the new start would move their start date earlier, so they are
            // left alone and reported.
            var skippedUsers = users.Where(user => user.TrialStartDate >= trialStartUtcDate).ToList();
            var usersToExtendTrial = users.Where(user => user.TrialStartDate < trialStartUtcDate).ToList();

            var message = "";
            if(skippedUsers.Count>0)
            {
                // Every skipped trial user is reported, including users whose emails were not
                // requested.
                message += "Following users were skipped: " + string.Join(',', skippedUsers.Select(user => user.Email).ToList()) + ". ";
            }

            if(!allUsers)
            {
                if (string.IsNullOrEmpty(emails))
                {
                    return PlainTextError("Emails can't be empty");
                }

                // Emails are split on commas and trimmed, then matched case-insensitively against
                // the eligible users only. A requested user who was skipped above is therefore
                // also listed as not found.
                var emailsList = emails.Split(',').Select(email => email.Trim());
                var notFoundUsers = emailsList.Where(email => !usersToExtendTrial.Any(user => user.Email.Equals(email, StringComparison.InvariantCultureIgnoreCase)));
                if(notFoundUsers.Any())
                {
                    message += "Following users not found: " + string.Join(",", notFoundUsers) + ". ";
                }
                usersToExtendTrial = usersToExtendTrial.Where(user => emailsList.Any(email => email.Equals(user.Email, StringComparison.InvariantCultureIgnoreCase))).ToList();
            }

            // When nothing is left to extend, the accumulated message becomes the error. With no
            // trial users at all, that message is empty.
            if(usersToExtendTrial.Count==0)
            {
                return PlainTextError(message);
            }

            foreach (var user in usersToExtendTrial)
            {
                // Only the property on the loaded entity changes. The log line records the
                // requested date, not the computed start.
                user.TrialStartDate = trialStartUtcDate;
                logMsg += $" Setting {utcDate} as trial start date for {user.Email} ";
            }

            message += "Following users have trial extended: " + string.Join(",", usersToExtendTrial.Select(user => user.Email).ToList()) + ".";

            Log.Error(logMsg);

            return Json(new { success = true, message });
        }

        /// <summary>
        /// Re-runs the license check for one sub-instance and returns fresh instance info. An
        /// invalid instance is logged before the error reply, which carries the same text as the
        /// other instance actions.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> LicenseUpdate(User currentUser, string instanceId)
        {
            if (!IsInstancePanelUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.Current();

            var logMsg = "Instance id: ";
            SubInstance subinstance = null;
            if (Guid.TryParse(instanceId, out var subinstanceGuid))
            {
                subinstance = SubInstance.GetSubInstanceByGuid(subinstanceGuid, session);
                logMsg += subinstanceGuid.ToString() + " license update started by: " + currentUser.DisplayEmail + ", ";
            }

            if (subinstance == null || subinstanceGuid == SubInstance.AXSHARE_SUBINSTANCE_ID)
            {
                logMsg += "...failed, invalid instance";
                Log.Error(logMsg);

                var plainTextError = Json(new ResponseObject { success = false, message = "Invalid instance, please search for an instance." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            // Runs before ReturnInstanceInfo, so the rpSeats value in the reply reflects the check
            // just made.
            await _LicenseUtil.LicenseCheck(subinstance);

            logMsg += "license update complete";
            Log.Error(logMsg);

            return await ReturnInstanceInfo(subinstance, session);
        }

        /// <summary>
        /// Shared reply for the instance actions. A null instance gives a text/plain failure.
        /// Otherwise the reply combines the first super-admin's email, the count of RP publisher
        /// users with a seat, the RP seat count from the license service, and the creation time as
        /// a string.
        /// </summary>
        async Task<JsonResult> ReturnInstanceInfo(SubInstance subinstance, ISession session)
        {
            if (subinstance == null)
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Instance not found." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            var sysAdminAccount = subinstance.GetSuperAdminUsers(session).FirstOrDefault();

            var seatUsersCount = subinstance.GetRpPublisherUsersWithSeatAssignedCount(session);

            var subinstanceGuid = subinstance.Id;
            var domainPrefix = subinstance.DomainPrefix;
            var rpSeats = await _LicenseUtil.GetRpPublisherSeatsCount(subinstance);

            return Json(new {success = true, subinstanceGuid, domainPrefix, rpSeats, userCreated = subinstance.CreatedOn.ToString(), sysAdminAccount = sysAdminAccount.Email, seatUsersCount });
        }

        /// <summary>
        /// Shows the migration form to users on the general SpecialUsers list.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult MigrateFs(User currentUser)
        {
            if(!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }

            return View("MigrateFs");
        }

        /// <summary>
        /// Moves a workspace into a sub-instance. It drops all share mappings and notifications for
        /// the workspace and gives it to the sub-instance's first super-admin. For each file's
        /// shortcut it then moves ownership and the instance id, forces HTTPS, clears per-user
        /// notification, mute and recent records, and remaps authors by email. The session comes
        /// from CurrentWrite, and a missing or deleted workspace, or a missing sub-instance, stops
        /// the work before anything changes.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult MigrateFs(User currentUser, Guid filesystemId, Guid subInstanceId)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Migrate Filesystem for '" + filesystemId.ToString() + "' done by: " + currentUser.DisplayEmail);

            var session = _DbSessionManager.CurrentWrite();

            var filesystem = Filesystem.GetFilesystemByGuid(filesystemId, session);
            if (filesystem == null || filesystem.DeletedOn != null)
            {
                return Content("Invalid FS");
            }

            var subinstance = SubInstance.GetSubInstanceByGuid(subInstanceId, session);
            if (subinstance == null)
            {
                return Content("Invalid SubInst");
            }

            var admin = subinstance.GetSuperAdminUsers(session).FirstOrDefault();
            // Sub-instance users are keyed by lower-cased email, so remapping ignores case.
            // ToDictionary requires those keys to be distinct and throws otherwise.
            var subinUsers = subinstance.GetUsers(session, false).ToDictionary(user => user.Email.ToLowerInvariant(), user => user);

            // Remove SharedFilesystemMapping
            var sharings = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session);
            foreach (var sharing in sharings)
            {
                session.Delete(sharing);
            }
            // Notifications attached to the workspace id itself are removed, in addition to those
            // for each shortcut below.
            Notification.DeleteAllForTargetId(filesystem.Id, session);

            filesystem.User = admin;

            // Update shortcuts and versions with right user
            var fsNodes = FilesystemNode.GetFilesForFilesystem(filesystem, true, session);
            foreach (var node in fsNodes)
            {
                var shortcut = node.TargetShortcut;
                shortcut.HttpsOnly = true;
                shortcut.User = admin;
                shortcut.SubInstanceId = subInstanceId;
                Notification.DeleteAllForTargetId(shortcut.Id, session);

                var sctMutedItems = NotificationMuteItem.GetNotificationMuteItemsByShortcut(shortcut, session);
                foreach (var mutedItem in sctMutedItems)
                {
                    session.Delete(mutedItem);
                }

                var recentItems = Recent.GetAllForShortcut(shortcut, session);
                foreach (var recentItem in recentItems)
                {
                    session.Delete(recentItem);
                }
                // Only shortcuts that are not user-only lose their UserAccessSalt.
                if(!shortcut.IsUserOnly)
                {
                    if (shortcut.UserAccessSalt != null)
                    {
                        shortcut.UserAccessSalt = null;
                    }
                }
                // Issues are read in pages of 1000 sorted by CreatedOn. The first page is taken at
                // offset 0, and start holds the next offset. A full page triggers another fetch,
                // and a shorter page ends the loop. For example, 2500 issues are read as 1000,
                // 1000 and 500. Exactly 2000 ends with a third fetch that returns nothing.
                var issues = Issue.GetIssuesByShortcut(shortcut, session, 0, 1000, Issue.SortByColumn.CreatedOn, false).ToList();
                var issuesAny = issues.Any();
                var start = 1000;
                while (issuesAny) {
                    // get comments
                    var comments = IssueComment.GetIssueCommentsByIssues(issues, session);
                    foreach (var comment in comments)
                    {
                        // Each comment author is loaded by stored id and matched by lower-cased
                        // email to a sub-instance user. With no match, or no author, the id
                        // becomes null.
                        var user = comment.UserId is { } userId ? ValdeRo.Model.NH.User.GetUserByGuid(userId, session) : null;
                        if(user != null && subinUsers.ContainsKey(user.Email.ToLowerInvariant()))
                        {
                            comment.UserId = subinUsers[user.Email.ToLowerInvariant()].Id;
                        } 
                        else
                        {
                            comment.UserId = null;
                        }
                    }
                    foreach (var issue in issues)
                    {
                        var user = issue.UserId is { } userId ? ValdeRo.Model.NH.User.GetUserByGuid(userId, session) : null;
                        if(user != null && subinUsers.ContainsKey(user.Email.ToLowerInvariant()))
                        {
                            issue.UserId = subinUsers[user.Email.ToLowerInvariant()].Id;
                        } 
                        else
                        {
                            issue.UserId = null;
                        }
                    }
                    // Only a full page can have more after it, so start advances by the page size
                    // on each extra fetch.
                    if (issues.Count == 1000)
                    {
                        issues = Issue.GetIssuesByShortcut(shortcut, session, start, 1000, Issue.SortByColumn.CreatedOn, false).ToList();
                        start += 1000;
                        issuesAny = issues.Any();
                    } else
                    {
                        issuesAny = false;
                    }
                }

                // Only repository shortcuts carry locks and revisions. All locks on the repository
                // are deleted rather than moved.
                if (shortcut.Repository != null)
                {
                    // Remove locks
                    var repoLocks = RepoLock.GetAllLocksOfRepo(session, shortcut.Repository.Id);
                    foreach (var repoLock in repoLocks)
                    {
                        session.Delete(repoLock);
                    }

                    // update user of revisions
                    var revisions = Revision.GetAllRevisionsSince(session, shortcut.Repository.Id, 1, 1000000);
                    // Revision authors are matched by lower-cased email like issues. An unmatched
                    // revision goes to the sub-instance admin instead of null, because a revision
                    // keeps a User object rather than a nullable id.
                    foreach (var revision in revisions)
                    {
                        if (subinUsers.ContainsKey(revision.User.Email.ToLowerInvariant()))
                        {
                            revision.User = subinUsers[revision.User.Email.ToLowerInvariant()];
                        }
                        else
                        {
                            revision.User = admin;
                        }
                    }
                }
            }

            // Set after the per-file loop, so the workspace ends with HTTPS on and UserViewOnly
            // off regardless of its earlier values.
            filesystem.HttpsOnly = true;
            filesystem.UserViewOnly = false;

            return Content("Success!");
        }

        /// <summary>
        /// Abuse page for the admin list; each visit is logged with the visitor's email.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public ActionResult Abuse(User currentUser)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            Log.Error("Abuse page ACCESSED by: " + currentUser.DisplayEmail);
            return View();
        }

        /// <summary>
        /// Finds the owner of a prototype shortcut and lists that owner's prototypes. A shortcut in
        /// another sub-instance, when the caller is not a super-admin, gets the same "Shortcut not
        /// found." reply as a missing one. A shortcut with no workspace entry or no owner is
        /// refused. The workspace owner is passed along so the reply can show both owners.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserInfoFromShortcut(User currentUser, string shortcut)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("User Info for " + shortcut + " retrieved by: " + currentUser.DisplayEmail);

            // The raw text must parse as a ShortcutParameter before any database lookup is made.
            if(!ShortcutParameter.TryParse(shortcut, out var shortcutParam))
            {
                var plainTextError = Json(new ResponseObject { success = false, message = $"Invalid shortcut format" });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            var session = _DbSessionManager.Current();

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcutParam, session);

            if (shortcutKey == null || !AllowSupportAccess(shortcutKey.SubInstanceId, currentUser))
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Shortcut not found." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            var fileEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            if (fileEntry == null || shortcutKey.User == null)
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Could not get user." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }
            var fileSystemUser = fileEntry.Filesystem.User;

            return await GetUserPrototypesInfo(currentUser, shortcutKey.SubInstanceId, new List<User>() { shortcutKey.User }, fileSystemUser, session);
        }

        /// <summary>
        /// Looks users up by email within the sub-instance of the current request host, which can
        /// yield more than one user. No AllowSupportAccess check is made here, because the scope is
        /// already the caller's own host.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserInfoAndPrototypesByEmail(User currentUser, string userEmail)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
           
            var session = _DbSessionManager.Current();

            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            var user = ValdeRo.Model.NH.User.GetUsersByEmail(userEmail, subInstanceId, _DbSessionManager.Current());

            if(user is null || user.Count == 0)
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Could not get user." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            return await GetUserPrototypesInfo(currentUser, subInstanceId, user, null, session);
        }

        /// <summary>
        /// Builds the prototype listing for each target user. Super-admins always pass. Other
        /// callers who are themselves sub-instance users get a JSON failure, which is not marked
        /// text/plain. For each user it lists the user's shortcuts in the given sub-instance and
        /// describes each one from its latest mapping. The caller supplies the workspace owner, or
        /// null, which becomes an empty string.
        /// </summary>
        private async Task<ActionResult> GetUserPrototypesInfo(
            User currentUser, 
            Guid subInstanceId, 
            IList<User> targetUsers,
            User fileSystemUser,
            ISession session)
        {
            var isSuperAdmin = IsSuperAdminUser(currentUser);

            if (!isSuperAdmin && currentUser.IsSubInstanceUser)
            {
                return Json(new ResponseObject { success = false, message = $"Could not get users prototypes." });
            }

            var userInfos = new List<object>();
            foreach (var user in targetUsers)
            {
                var userShortcuts = new List<ShortcutKey>();
                userShortcuts.AddRange(ShortcutKey.GetShortcutsByUser(user, subInstanceId, true, true, session));

                // The account-service record is fetched only for the default instance, with one
                // call per user. Elsewhere userRowGuid falls back to Guid.Empty.
                var userQuaratiaUser = subInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID 
                                    ? await _ProxyAuthentication.GetQuaratiaUsers(user.Id) 
                                    : null;

                var prototypeList = new List<object>();
                foreach (var shortcut in userShortcuts)
                {
                    var shortcutMapping = ShortcutMapping.GetLatestForShortcut(shortcut, session);
                    prototypeList.Add(new
                    {
                        url = AxConfig.Current.AxSitesPrototypeDomain != "" ? ("https://" + (shortcut.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant()) : HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + "/" + shortcut.Shortcut,
                        suffix = shortcut.Shortcut,
                        guid = shortcut.Id,
                        genDate = shortcutMapping?.Prototype?.GenerationTimestamp?.ToString() ?? "",
                        isRpFile = shortcut.Repository != null,
                        rpFile = shortcutMapping?.Prototype?.FileName ?? "",
                        rpFileGuid = shortcutMapping?.Prototype?.Id ?? Guid.Empty,
                        isSecurePassword = !string.IsNullOrEmpty(shortcutMapping?.ShortcutKey?.Password)
                    });
                }

                userInfos.Add(new
                {
                    userEmail = user.DisplayEmail,
                    subInstanceId = subInstanceId,
                    userGuid = user.Id,
                    userRowGuid = userQuaratiaUser?.userId ?? Guid.Empty,
                    userCreated = user.CreatedOn.ToString(),
                    userTimeZone = user.LocalTimeZone,
                    prototypeList = prototypeList
                });
            }
            
            var fileSystemOwner = fileSystemUser != null ? fileSystemUser.DisplayEmail : "";
            // MachineName tells support which server produced the answer; the other lookups do the
            // same.
            return Json(new { success = true, userInfos = userInfos, fileSystemOwner = fileSystemOwner, currentServer = Environment.MachineName });
        }

        /// <summary>
        /// Optional Guids prefill the delete form. A default (empty) Guid is passed to the view as
        /// an empty string so the field stays blank.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult DeleteUser(User currentUser, Guid userGuid = default, Guid subinstanceGuid = default)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Delete User Page ACCESSED by: " + currentUser.DisplayEmail);

            ViewData["UserGuid"] = userGuid == default ? "" : userGuid.ToString();
            ViewData["SubinstanceGuid"] = subinstanceGuid == default ? "" : subinstanceGuid.ToString();
            return View();
        }

        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult DeleteUsers(User currentUser)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Bulk delete users page ACCESSED by: " + currentUser.DisplayEmail);

            return View();

        }

        /// <summary>
        /// Looks up many users by email within one sub-instance. A null or empty sub-instance id
        /// means the default instance. GetUserRecords adds one record per distinct email, found or
        /// not, so the "No users found" branch is only taken when the request carried no emails.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> BulkGetUserInfo(User currentUser, string targetSubinstanceId, IEnumerable<string> targetUserEmails)
        {

            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            // Default value for mivoliaev-dev admins
            if (targetSubinstanceId == null || targetSubinstanceId == "")
            {
                targetSubinstanceId = SubInstance.AXSHARE_SUBINSTANCE_ID.ToString();
            }

            if (!Guid.TryParse(targetSubinstanceId, out Guid targetSubinstanceGuid))
            {
                return Json(ResponseObject.FailWithMessage("Invalid subinstance"));
            }

            // Refused before any user lookup, so the denial does not reveal whether the emails
            // exist there.
            if (!AllowSupportAccess(targetSubinstanceGuid, currentUser))
            {
                return Json(ResponseObject.FailWithMessage("Your account cannot view or make changes to this subinstance"));
            }
            
            var userRecords = await GetUserRecords(targetUserEmails.ToList(), targetSubinstanceGuid);
            if (!userRecords.Any())
            {
                return Json(ResponseObject.FailWithMessage("No users found"));
            }

            return Json(new { success = true, users = userRecords });
        }

        /// <summary>
        /// Single-email form of the bulk lookup. One email always yields one record, so a miss
        /// returns that record with success false and its own "User not found" message.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserInfoByEmail(User currentUser, string targetSubinstanceId, string targetUserEmail)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            // Default value for mivoliaev-dev admins
            if (targetSubinstanceId == null || targetSubinstanceId == "")
            {
                targetSubinstanceId = SubInstance.AXSHARE_SUBINSTANCE_ID.ToString();
            }

            if (!Guid.TryParse(targetSubinstanceId, out var targetSubinstanceGuid))
            {
                return Json(ResponseObject.FailWithMessage("Invalid subinstance"));
            }

            if (!AllowSupportAccess(targetSubinstanceGuid, currentUser))
            {
                return Json(ResponseObject.FailWithMessage("Your account cannot view or make changes to this subinstance"));
            }

            var result = (await GetUserRecords(new List<string> { targetUserEmail }, targetSubinstanceGuid)).FirstOrDefault();
            return Json((object)result ?? ResponseObject.FailWithMessage("User not found"));
        }

        /// <summary>
        /// Lookup by user id. The sub-instance id is validated and access-checked before the user
        /// id is parsed, so an invalid sub-instance is reported first.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserInfoById(User currentUser, string targetUserId, string targetSubinstanceId)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            // Default value for mivoliaev-dev admins
            if (targetSubinstanceId == null || targetSubinstanceId == "")
            {
                targetSubinstanceId = SubInstance.AXSHARE_SUBINSTANCE_ID.ToString();
            }

            if (!Guid.TryParse(targetSubinstanceId, out var targetSubinstanceGuid))
            {
                return Json(ResponseObject.FailWithMessage("Invalid subinstance"));
            }

            if (!AllowSupportAccess(targetSubinstanceGuid, currentUser))
            {
                return Json(ResponseObject.FailWithMessage("Your account cannot view or make changes to this subinstance"));
            }

            if (!Guid.TryParse(targetUserId, out var targetUserGuid))
            {
                return Json(ResponseObject.FailWithMessage("Invalid user ID"));
            }

            var result = (await GetUserRecords(new List<Guid> { targetUserGuid }, targetSubinstanceGuid)).FirstOrDefault();
            return Json((object)result ?? ResponseObject.FailWithMessage("User not found"));
        }

        /// <summary>
        /// Removes duplicate ids, loads the users in one query keyed by Id, and returns one record
        /// per id in request order. targetSubinstanceGuid only decides whether account-service
        /// emails are fetched, in a single batched call made only for the default instance. Ids
        /// that are not found give a failure record that carries the id.
        /// </summary>
        private async Task<IEnumerable<UserRecord>> GetUserRecords(IList<Guid> targetUserIds, Guid targetSubinstanceGuid)
        {
            var session = _DbSessionManager.Current();

            targetUserIds = targetUserIds.Distinct().ToList();

            var quaratiaUsers = ValdeRo.Model.NH.User
                .GetUsersByGuid(targetUserIds, session)
                .ToDictionary(u => u.Id);

            var ssoUsers = targetSubinstanceGuid != SubInstance.AXSHARE_SUBINSTANCE_ID
                ? new Dictionary<Guid, SsoResponse>()
                : (await _ProxyAuthentication.GetQuaratiaUsers(targetUserIds)).ToDictionary(s => s.userId);

            var userRecords = new List<UserRecord>();
            foreach (var userId in targetUserIds)
            {
                if (quaratiaUsers.TryGetValue(userId, out var user))
                {
                    var userRecord = new UserRecord
                    {
                        success = true,
                        userEmail = user?.DisplayEmail,
                        isSubInstanceUser = user.IsSubInstanceUser,
                        userId = user.Id,
                        accountsEmail = ssoUsers.TryGetValue(user.Id, out var ssoResponse) ? ssoResponse.userEmail : "",
                        userCreated = user.CreatedOn.ToString(),
                        userTimeZone = user.LocalTimeZone,
                        currentServer = Environment.MachineName,
                    };
                    userRecords.Add(userRecord);
                }
                else
                {
                    userRecords.Add(new UserRecord
                    {
                        success = false,
                        userId = userId,
                        message = "User not found",
                    });
                }
            }
            return userRecords;
        }

        /// <summary>
        /// Email form of the lookup. The users are loaded within the target sub-instance and keyed
        /// by their stored Email, and each requested string is looked up as given. Distinct
        /// compares ordinally, so emails differing only in case stay as separate requests.
        /// Account-service emails are fetched only for the default instance, using the ids of the
        /// users found.
        /// </summary>
        private async Task<IEnumerable<UserRecord>> GetUserRecords(IList<string> targetUserEmails, Guid targetSubinstanceGuid)
        {
            var session = _DbSessionManager.Current();

            targetUserEmails = targetUserEmails.Distinct().ToList();

            var quaratiaUsers = ValdeRo.Model.NH.User
                .GetUsersByEmail(targetUserEmails, targetSubinstanceGuid, session)
                .ToDictionary(u => u.Email);
            var ssoUsers = targetSubinstanceGuid != SubInstance.AXSHARE_SUBINSTANCE_ID 
                ? new Dictionary<Guid, SsoResponse>() 
                : (await _ProxyAuthentication.GetQuaratiaUsers(quaratiaUsers.Values.Select(u => u.Id))).ToDictionary(s => s.userId);

            var userRecords = new List<UserRecord>();
            foreach (var email in targetUserEmails)
            {
                if (quaratiaUsers.TryGetValue(email, out var user))
                {
                    var userRecord = new UserRecord
                    {
                        success = true,
                        userEmail = user?.DisplayEmail,
                        isSubInstanceUser = user.IsSubInstanceUser,
                        userId = user.Id,
                        accountsEmail = ssoUsers.TryGetValue(user.Id, out var ssoResponse) ? ssoResponse.userEmail : "",
                        userCreated = user.CreatedOn.ToString(),
                        userTimeZone = user.LocalTimeZone,
                        currentServer = Environment.MachineName,
                    };
                    userRecords.Add(userRecord);
                }
                else
                {
                    userRecords.Add(new UserRecord
                    {
                        success = false,
                        userEmail = email,
                        message = "User not found",
                    });
                }
            }
            return userRecords;
        }
        /// <summary>
        /// Per-user entry of the lookup replies. A failed lookup fills only success, message and
        /// the identifier that was asked for.
        /// </summary>
        private record UserRecord
        {
            public bool success { get; set; }
            public string userEmail { get; set; }
            public bool isSubInstanceUser { get; set; }
            public Guid userId { get; set; }
            public string accountsEmail { get; set; }
            public string userCreated { get; set; }
            public string userTimeZone { get; set; }
            public string currentServer { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Sets a prototype shortcut's password to the given string, which may be empty.
        /// EnsureModified records the support user as the modifier. The shortcut text is resolved
        /// directly as a string, without the ShortcutParameter format check used by the lookups.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult ChangePrototypePassword(User currentUser, string shortcut, string password)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.CurrentWrite();

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
            if (shortcutKey == null || !AllowSupportAccess(shortcutKey.SubInstanceId, currentUser))
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Shortcut not found." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            shortcutKey.Password = password;
            shortcutKey.EnsureModified(currentUser);

            return Json(new { success = true, message = "Prototype password has been updated successfully." });
        }

        /// <summary>
        /// Deletes several users, one at a time. Each id gets its own record for an invalid Guid, a
        /// missing user, denied access, an exception or success. The loop always continues, and the
        /// overall success flag is always true, so callers must read each record.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> BulkDoDeleteUser(User currentUser, IEnumerable<string> targetUserGuids, bool identifiable)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var users = new List<DeletionRecord>();
            foreach (var userGuid in targetUserGuids)
            {
                try
                {
                // Verify that the target user is valid and the current user has permissions to update them
                if (!Guid.TryParse(userGuid, out Guid targetUserId))
                {
                    users.Add(new DeletionRecord { success = false, userId = userGuid, message = "Invalid user ID" });
                    continue;
                }

                // The existence check uses the read session. The deletion itself runs on
                // CurrentWrite inside DoDeleteUserImpl.
                var targetUser = ValdeRo.Model.NH.User.GetUserByGuid(targetUserId, _DbSessionManager.CurrentRead());
                if (targetUser == null)
                {
                    users.Add(new DeletionRecord { success = false, userId = userGuid, message = "User not found" });
                    continue;
                }

                // Only super-admins may delete users who belong to a sub-instance;
                // default-instance users are open to any admin.
                if (!AllowSupportAccess(targetUser.IsSubInstanceUser, currentUser))
                {
                    users.Add(new DeletionRecord { success = false, userId = userGuid, message = "Your account cannot view or make changes to subinstance users" });
                    continue;
                }

                    users.Add(await DoDeleteUserImpl(targetUser, identifiable));
                }
                catch (Exception e)
                {
                    Log.Error($"Error deleting user {userGuid}: {e.Message}\n\n{e.StackTrace}");
                    users.Add(new DeletionRecord { success = false, userId = userGuid, message = e.Message });
                }
            }
            return Json(new { success = true, users = users });
        }

        /// <summary>
        /// Deletes a single user with the same validation as the bulk form. An exception is
        /// returned as a failure JSON carrying the exception message and stack trace.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> DoDeleteUser(User currentUser, string targetUserGuid, bool identifiable)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }

            // Verify that the target user is valid and the current user has permissions to update them
            if (!Guid.TryParse(targetUserGuid, out Guid targetUserId))
            {
                return Json(ResponseObject.FailWithMessage("Invalid user ID"));
            }

            var targetUser = ValdeRo.Model.NH.User.GetUserByGuid(targetUserId, _DbSessionManager.CurrentRead());
            if (targetUser == null)
            {
                return Json(ResponseObject.FailWithMessage("User not found"));
            }

            if (!AllowSupportAccess(targetUser.IsSubInstanceUser, currentUser))
            {
                return Json(ResponseObject.FailWithMessage("Your account cannot view or make changes to subinstance users"));
            }

            try
            {
                return Json(await DoDeleteUserImpl(targetUser, identifiable));
            }
            catch (Exception e)
            {
                return Json(ResponseObject.FailWithMessage("There was an error while deleting:" + e.Message + "\n\n" + e.StackTrace));
            }
        }

        /// <summary>
        /// Runs the deletion steps in a fixed order. First it scrambles the account, then deletes
        /// the sub-instances this user administered, then reassigns or marks deleted the workspaces
        /// the user owned. Last it drops the user's shares and memberships. The memberships are
        /// read before they are deleted at the end, so the sub-instance step still sees them.
        /// </summary>
        private async Task<DeletionRecord> DoDeleteUserImpl(User targetUser, bool identifiable)
        {
            var session = _DbSessionManager.CurrentWrite();

            // Sub-instance users, and requests where the account service is not in use, are
            // scrambled locally. Other users are scrambled through the account service, and the
            // local record is then synced from its response, which replaces targetUser.
            if (targetUser.IsSubInstanceUser || !HttpContext.UseAccountService())
            {
                ScrambleUser(targetUser, identifiable);
            } 
            else
            {
                var ssoResponse = await _ProxyAuthentication.ScrambleUserForSupport(targetUser.Id, forGdpr: !identifiable);
                // We need to update name/email in our database after this change
                targetUser = await _UserActions.SyncOrCreateAxShareUser(ssoResponse, false);
            }

            // Get (Sub-instances to remove in the transaction, and subinstances to delete)
            var resolvedUserPermissions = UserToSubInstance.GetUserToSubInstancesByUserId(targetUser.Id, session);
            // Only memberships of type SubInstanceAdmin outside the default instance count, so the
            // default instance is never deleted here.
            var subinstancesToDelete = resolvedUserPermissions
                .Where(uts => uts.Type == ValdeRo.Model.NH.User.UserType.SubInstanceAdmin && uts.SubInstance.Id != SubInstance.AXSHARE_SUBINSTANCE_ID)
                .Select(uts => uts.SubInstance);
            foreach (var subinstance in subinstancesToDelete)
            {
                DeleteOrganizations(subinstance);
            }

            // We give some flow for people to transfer ownership of workspaces to users, to support offboarding users
            var userOwnedFilesystems = Filesystem.GetUserOwnedFilesystems(targetUser, session, new GetFilesystemOptions(false, true, null));

            // Convert personal workspaces to transferred workspaces
            foreach (var fs in userOwnedFilesystems)
            {
                // Workspaces that were already deleted, including those just marked by
                // DeleteOrganizations when the session returns the same objects, are left as they
                // are.
                if (fs.DeletedOn != null) continue;
                if (fs.SubInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID)
                {
                    // Mark system-owned fs and files as deleted, JIC references
                    fs.MarkDeleted(session);
                }
                else
                {
                    // We should never have a missing sub-inst, if one somehow appears fallback to mark-delete
                    var newUserInst = SubInstance.GetSubInstanceByGuid(fs.SubInstanceId, session);
                    // A missing sub-instance, or one with no SubInstanceAdmin, leaves no one to
                    // receive the workspace, so it is marked deleted instead.
                    var admin = newUserInst == null
                        ? null
                        : UserToSubInstance
                            .GetUserToSubInstancesBySubId(newUserInst.Id, session)
                            ?.FirstOrDefault(uts => uts.Type == ValdeRo.Model.NH.User.UserType.SubInstanceAdmin);
                    if (admin == null)
                    {
                        fs.MarkDeleted(session);
                        continue;
                    }
                    var user = ValdeRo.Model.NH.User.GetUserByGuid(admin.UserId, session);
                    // The new owner's own share mapping for this workspace is removed, so they do
                    // not end up both owning it and holding a share of it.
                    var userSharing = SharedFilesystemMapping.GetFromUserAndFilesystem(user, fs, session);
                    if(userSharing != null)
                    {
                        session.Delete(userSharing);
                    }

                    // Only the user's default workspace is renamed. Other workspaces keep their
                    // names under the new owner.
                    if (fs.IsDefault())
                    {
                        fs.Name = "Transferred workspace";
                    }
                    fs.User = user;
                }
            }

            // Both accepted and still-open shares held by the user are removed.
            var sharings = SharedFilesystemMapping
                .GetAcceptedUserSharedFilesystems(targetUser, session)
                .Concat(SharedFilesystemMapping.GetOpenUserSharedFilesystems(targetUser, session));
            foreach (var sharing in sharings)
            {
                session.Delete(sharing);
            }
            // Done last, after the memberships were read for the sub-instance step above.
            UserToSubInstance.DeleteByUserId(targetUser.Id, session);

            return new DeletionRecord { success = true, userId = targetUser.Id.ToString(), message = "Account deleted successfully" };
        }

        /// <summary>
        /// Marks every workspace of the sub-instance deleted and removes all of its membership
        /// rows. It then stamps DeletedOn with the current UTC time, so the sub-instance row itself
        /// is kept. It always returns true, and the caller ignores the result.
        /// </summary>
        private bool DeleteOrganizations(SubInstance organization)
        {
            var session = _DbSessionManager.CurrentWrite();
            var subinstanceFilesystems = Filesystem.GetAllSubInstanceFilesystems(organization.Id, false, session);
            foreach (var subinstanceFilesystem in subinstanceFilesystems)
            {
                subinstanceFilesystem.MarkDeleted(session);
            }

            // delete user to subinstance mappings
            UserToSubInstance.DeleteByOrganizationId(organization.Id, session);

            organization.DeletedOn = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// userId is a string so a failure record can echo input that did not parse as a Guid.
        /// </summary>
        private record DeletionRecord
        {
            public bool success { get; set; }
            public string userId { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Has no Authentication attribute. Access instead depends on securityToken matching the
        /// configured SecurityToken. A wrong token, an unparsed id and an unknown user all return
        /// the same not-found view. forGdpr is inverted into the identifiable flag. The reply is an
        /// SsoResponse built from the scrambled user and the request host's sub-instance.
        /// </summary>
        [HttpPost]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult ScrambleUser(string targetUserId, bool forGdpr, string securityToken)
        {
            if (securityToken != AxConfig.Current.SecurityToken)
            {
                return View("Show_NotFound");
            }

            if (!Guid.TryParse(targetUserId, out Guid targetUserIdGuid))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.CurrentWrite();

            var subinstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var targetUser = ValdeRo.Model.NH.User.GetUserByGuid(targetUserIdGuid, session);
            if (targetUser == null)
            {
                return View("Show_NotFound");
            }
            ScrambleUser(targetUser, !forGdpr);

            return Json(new SsoResponse(targetUser, subinstanceGuid, new SsoResponseOptions()) { success = true });;
        }

        /// <summary>
        /// Makes the account unusable in place. The email is replaced, the nickname becomes "(User
        /// Deleted)", and a random password is set. The identifiable form embeds the old display
        /// email between DELETED.ABUSE plus a new Guid and a DELETED suffix. The GDPR form keeps
        /// nothing of the old address. The fresh Guid makes each new email unique even when one
        /// user is scrambled twice.
        /// </summary>
        static void ScrambleUser(User targetUser, bool identifiable)
        {
            var newEmail = identifiable
                ? $"DELETED.ABUSE.{Guid.NewGuid()}.{targetUser.DisplayEmail}.DELETED"
                : $"DELETED.GDPR.{Guid.NewGuid()}@deleted-account.example.DELETED";
            targetUser.SetEmail(newEmail);
            targetUser.Nickname = "(User Deleted)";
            ValdeRo.Model.NH.User.SetRandomPassword(targetUser);
        }

        #region Restore Shortcut
        /// <summary>
        /// The page is gated by the general SpecialUsers list, while the lookup behind it,
        /// GetShortcutInfo, requires the admin list.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public ActionResult ShortcutInfo(User currentUser)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Shortcut Info Page ACCESSED by: " + currentUser.DisplayEmail);
            
            return View();
        }

        /// <summary>
        /// Gives a detailed report on one shortcut. Unlike GetUserInfoFromShortcut, a missing
        /// shortcut and a permission denial get different messages here. The workspace entry is
        /// optional and is described by placeholder text when absent. Mappings are listed newest
        /// prototype first. For each one, the report gives encryption, generation type and
        /// timestamps, plus a live generating flag for on-demand prototypes when Redis is
        /// available.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetShortcutInfo(User currentUser, string shortcut)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Shortcut Info for " + shortcut + " retrieved by: " + currentUser.DisplayEmail);

            if (!ShortcutParameter.TryParse(shortcut, out var shortcutParam))
            {
                var plainTextError = Json(new ResponseObject { success = false, message = $"Invalid shortcut format" });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            var session = _DbSessionManager.Current();

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcutParam, session);

            if (shortcutKey == null)
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "Shortcut not found." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            if (!AllowSupportAccess(shortcutKey.SubInstanceId, currentUser))
            {
                var plainTextError = Json(new ResponseObject { success = false, message = "You do not have permission to view this shortcut." });
                plainTextError.ContentType = "text/plain";
                return plainTextError;
            }

            var fileEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            var fileEntryOwner = "NONE - Custom domain or Custom login shortcut";
            if (fileEntry != null)
            {
                fileEntryOwner = fileEntry.Filesystem.User.DisplayEmail;
            }

            // Sorted by each mapping's prototype CreatedOn, descending, so the current prototype
            // usually comes first.
            var shortcutMappings = ShortcutMapping.GetAllForShortcut(shortcutKey, session, true).OrderByDescending(mapping => mapping.Prototype.CreatedOn);

            IDatabase redisDb =  null;
            if (_Redis.IsCacheAvailable)
            {
                redisDb = _Redis.GetDatabase();
            }

            var prototypeList = new List<object>();
            foreach (var shortcutMapping in shortcutMappings)
            {
                var fileEncrypted = false;
                // Only non-repository shortcuts of type Prototype are checked. Each mapping costs
                // one S3 GetObject request that is used only for its server-side encryption
                // header. All other shortcuts report isEncrypted as false.
                if (shortcutKey.Repository is null)
                {
                    switch (shortcutKey.Type)
                    {
                        case FileType.Prototype:

                            var s3GetObjectRequest = new GetObjectRequest
                            {
                                BucketName = AxConfig.Current.S3RpFileBucket,
                                Key = shortcutMapping.Prototype.S3FileKey
                            };
                            using (var s3Client = AwsHelpers.S3Client())
                            {
                                var s3Response = await s3Client.GetObjectAsync(s3GetObjectRequest);

                                // A null method and an explicit None both count as unencrypted.
                                fileEncrypted = s3Response.ServerSideEncryptionMethod is not null && s3Response.ServerSideEncryptionMethod != ServerSideEncryptionMethod.None;
                            }

                            break;
                    }
                }

                // Maps the three known generation types to display labels; any other value shows
                // "Unknown".
                var generationType = shortcutMapping.Prototype.GenType switch
                {
                    Prototype.GenerationType.Legacy => "Legacy",
                    Prototype.GenerationType.BundleGen => "Bundled",
                    Prototype.GenerationType.SinglePage => "On-Demand",                
                    _ => "Unknown"
                };

                var isSpecialGenerating = false;
                // Only single-page (on-demand) prototypes are checked, and only when a Redis
                // database was obtained above.
                if ( shortcutMapping.Prototype.GenType == Prototype.GenerationType.SinglePage && redisDb != null)
                {
                    isSpecialGenerating = await redisDb.IsPrototypeGenerating(shortcutMapping.Prototype);
                }
                prototypeList.Add(new
                {
                    protoId = shortcutMapping.Prototype.Id,
                    protoFile = shortcutMapping.Prototype.FileName,
                    isEncrypted = fileEncrypted,
                    resDir = shortcutMapping.Prototype.ResourceDirVersion,
                    basicLinks = shortcutMapping.Prototype.BasicLinks ? "Yes" : "No",
                    fromRp = !shortcutMapping.Prototype.FromRp.HasValue ? "UNKNOWN" : (shortcutMapping.Prototype.FromRp.Value ? "Yes" : "No"),
                    genTime = shortcutMapping.Prototype.GenerationTimestamp.ToString(),
                    failedGenTime = shortcutMapping.Prototype.GenerationFailedTimestamp.ToString(),
                    regenStartTime = shortcutMapping.Prototype.RegenStartTimestamp.ToString(),
                    timestamp = shortcutMapping.Prototype.CreatedOn.ToString(),
                    deletionReqTime = shortcutMapping.Prototype.DeletionRequestTimestamp.ToString(),
                    cleanupTime = shortcutMapping.Prototype.CleanupTimestamp.ToString(),
                    generationType,
                    isSpecialGenerating                
                });
            }

            // isSpecial is true when the shortcut is in the Ready state and its target prototype
            // has no cleanup timestamp. That includes a shortcut with no target prototype, since
            // the null-conditional access then yields null.
            return Json(new
            {
                success = true,
                shortcut = shortcut,
                shortcutUrl = AxConfig.Current.AxSitesPrototypeDomain != "" ? ("https://" + (shortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant()) : "",
                shortcutState = shortcutKey.GetState().ToString(),
                isSpecial = shortcutKey.TargetPrototype?.CleanupTimestamp == null && shortcutKey.GetState() == ShortcutKey.ShortcutState.Ready,
                protoOwner = shortcutKey.User.DisplayEmail,
                fileEntryOwner = fileEntryOwner,
                password = string.IsNullOrEmpty(shortcutKey.Password) ? "NO PASSWORD SET" : shortcutKey.Password, //Do not log any password values to prevent logging customer passwords to file system (we dont know which portion of the string is the actual password)
                isRpFile = shortcutKey.Repository != null,
                type = shortcutKey.Type.ToString(),
                name = shortcutKey.Name,
                fileEntryName = fileEntry != null ? fileEntry.Name : "NO FILE ENTRY FOR THIS SHORTCUT",
                httpsOnly = shortcutKey.HttpsOnly,
                isUserOnly = shortcutKey.IsUserOnly,
                hasUserAccessSalt = shortcutKey.UserAccessSalt != null,
                fromRp = !shortcutKey.FromRp.HasValue ? "UNKNOWN" : (shortcutKey.FromRp.Value ? "Yes" : "No"),
                createdOn = shortcutKey.CreatedOn.ToString(),
                modifiedOn = shortcutKey.ModifiedOn.ToString(),
                deletedOn = shortcutKey.DeletedOn.ToString(),
                discussionsId = shortcutKey.TargetPrototype?.Id.ToString() ?? "NO PROTOTYPE FOR THIS SHORTCUT (DISCUSSION ID)",
                prototypeList = prototypeList,
                currentServer = Environment.MachineName
            });
        }

        /// <summary>
        /// Restores a deleted shortcut into the root folder of a chosen user's default workspace.
        /// The user is found by email within the current host's sub-instance. The preconditions are
        /// checked in this order: the shortcut exists, has a target prototype, is not cleaned up,
        /// is deleted, the user exists, and a workspace entry exists. The first failure returns a
        /// plain text explanation.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public ActionResult RestoreShortcut(User currentUser, string restoreUser, string shortcut)
        {

            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Restore Shortcut for " + shortcut + " done by: " + currentUser.DisplayEmail);


            var session = _DbSessionManager.Current();

            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
            if (shortcutKey == null)
            {
                return Content("Shortcut not found");
            }

            // Users can't restore discussions-only shortcuts (no targetPrototype).
            if (shortcutKey.TargetPrototype == null)
            {
                return Content("Shortcut is discussions-only.");
            }

            if (shortcutKey.TargetPrototype.CleanupTimestamp != null)
            {
                return Content("Shortcut files already cleaned up, too late to restore.");
            }
            if (shortcutKey.DeletedOn == null)
            {
                return Content("Shortcut is not deleted.");
            }
            var user = ValdeRo.Model.NH.User.GetUserByEmail(restoreUser, subInstanceId, session);
            if (user == null)
            {
                return Content("Problem with given email, check and try again.");
            }
            var fileEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            if (fileEntry is null)
            {
                return Content("Shortcut cannot be restored because it doesn't exist in a filesystem, i.e. it's a custom login page.");
            }

            // Clearing the deletion request and undeleting the mapping for the target prototype
            // brings the prototype itself back along with the shortcut.
            shortcutKey.TargetPrototype.DeletionRequestTimestamp = null;
            var shortcutMapping = ShortcutMapping.GetForShortcutAndPrototype(shortcutKey, shortcutKey.TargetPrototype, session);

            // Restore shortcutmapping
            shortcutMapping.DeletedOn = null;
            var filesystem = Filesystem.GetUserDefaultFilesystem(user, session);
            var folder = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

            // Restore shortcutkey
            shortcutKey.Name += " (Restored)";
            // For example, a shortcut named Home becomes "Home (Restored)", and the workspace
            // entry takes the same name below. The salt is cleared unless the shortcut is
            // user-only, as MigrateFs does.
            if (!shortcutKey.IsUserOnly)
            {
                shortcutKey.UserAccessSalt = null;
            }
            // HTTPS and the sub-instance are taken from the restore user's default workspace, so
            // the shortcut follows its new location.
            shortcutKey.HttpsOnly = filesystem.HttpsOnly;
            shortcutKey.DeletedOn = null;
            shortcutKey.SubInstanceId = folder.Filesystem.SubInstanceId;

            // Restore FilesystemNode
            fileEntry.Name = shortcutKey.Name;
            fileEntry.DeletedOn = null;
            // The entry is removed from its old parent's children before it is added to the new
            // root, so it is not listed under both.
            fileEntry.Parent?.Children.Remove(fileEntry.Identity);
            folder.Add(fileEntry, session);


            return Content("Shortcut restored successfully.");
        }

        /// <summary>
        /// Starts a full regeneration of a shortcut's latest mapping with the given generator
        /// version. For repository shortcuts, the revision number comes from fileName by taking the
        /// text from index 12 and removing "@". For example, repo_AB12CD_42@ gives 42. Other
        /// shortcuts pass -1. The action has no HTTP verb attribute.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> DoFullRegen(User currentUser, string shortcut, string genVersion, string fileName)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }

            var session = _DbSessionManager.Current();

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
            if (shortcutKey == null)
            {
                return Content("Invalid shortcut id");
            }

            var revNumber = -1;
            if (shortcutKey.Repository != null)
            {
                revNumber = int.Parse(fileName.Substring(12).Replace("@", ""));
            }

            int genVersionInt;
            // Only this parse is guarded; a non-numeric version returns a message before anything
            // is modified.
            try
            {
                genVersionInt = int.Parse(genVersion);
            }
            catch
            {
                return Content("There was a problem with the generator version entered, please try again.");
            }

            var shortcutMapping = ShortcutMapping.GetLatestForShortcut(shortcutKey, session);

            // The shortcut is marked modified by the support user before the generator is
            // launched.
            shortcutKey.EnsureModified(currentUser);
            await _GeneratorLauncher.Launch(shortcutKey, shortcutMapping.Id, genVersionInt, false, false, true, revNumber);

            return Content("Successfully triggered full regen.");
        }

        /// <summary>
        /// Any caller who passed the action's own list check may act on the default instance. Other
        /// sub-instances need the super-admin list, which is a further database read on every call.
        /// </summary>
        private bool AllowSupportAccess(Guid subInstanceId, User supportUser)
        {
            return subInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID || IsSuperAdminUser(supportUser);
        }

        /// <summary>
        /// Form used for users: default-instance users are open, and sub-instance users need the
        /// super-admin list.
        /// </summary>
        private bool AllowSupportAccess(bool targetSubInstanceUser, User supportUser)
        {
            return !targetSubInstanceUser || IsSuperAdminUser(supportUser);
        }

        #endregion


        /// <summary>
        /// Redirects the browser to a file URL from AxStorage for the prototype's S3 key in the RP
        /// file bucket, with attachment disposition so it downloads. Access is checked against the
        /// prototype's shortcut's sub-instance after the prototype is found. Guid.Parse throws on
        /// an id that does not parse.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public ActionResult DownloadPrototypeFile(User currentUser, string prototypeGuid)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Prototype file with guid " + prototypeGuid + " DOWNLOADED by: " + currentUser.DisplayEmail);

            var session = _DbSessionManager.Current();

            var prototype = Prototype.GetPrototypeByGuid(Guid.Parse(prototypeGuid), session);
            if (prototype == null)
            {
                return NotFound();
            }

            var shortcut = ShortcutKey.GetFromId(prototype.ShortcutId, session);
            if (!AllowSupportAccess(shortcut.SubInstanceId, currentUser))
            {
                return View("Show_NotFound");
            }

            var fileUrl = AxStorage.GetFileUrl(AxConfig.Current.S3RpFileBucket, prototype.S3FileKey, 3600, ContentDisposition.Attachment);

            return new RedirectResult(fileUrl);
        }

        /// <summary>
        /// Returns a zipped .rp file for one revision of a repository shortcut. Prototypes named
        /// like repo_AB12CD_42@ carry their revision, and the six-character part must equal the
        /// requested shortcut, ignoring case. For other prototypes, the revision is found by time:
        /// exactly one revision must fall in the four seconds before the mapping's CreatedOn. The
        /// result is served as "&lt;shortcut&gt;-Rev &lt;n&gt;.rp".
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> DownloadRevisionFile(User currentUser, string shortcut, Guid prototypeGuid)
        {
            if (!IsAdminUser(currentUser))
            {
                return View("Show_NotFound");
            }
            Log.Error("Prototype revision file with guid " + prototypeGuid.ToString() + " DOWNLOADED by: " + currentUser.DisplayEmail);

            var session = _DbSessionManager.Current();

            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
            if (shortcutKey == null || shortcutKey.Repository == null)
            {
                return Content("Invalid shortcut id");
            }

            var prototype = Prototype.GetPrototypeByGuid(prototypeGuid, session);
            if (prototype == null)
            {
                return Content("Invalid prototype");
            }

            if (!AllowSupportAccess(shortcutKey.SubInstanceId, currentUser))
            {
                return View("Show_NotFound");
            }

            // The pattern is anchored only at the end, so it can match the tail of a longer name.
            // Value holds just the matched tail, which keeps the offsets below fixed: characters 5
            // to 10 are the shortcut and characters from index 12 are the number.
            var fileNameTest = Regex.Match(prototype.FileName, "repo_[A-Z0-9]{6}_[0-9]+@$");
            int revNumber;
            if (fileNameTest.Success)
            {
                var shortcut2 = fileNameTest.Value.Substring(5, 6);
                if (!shortcut.Equals(shortcut2, StringComparison.InvariantCultureIgnoreCase))
                {
                    return Content("Invalid prototype");
                }
                revNumber = int.Parse(fileNameTest.Value.Substring(12).Replace("@", ""));
            }
            else
            {
                var mapping = ShortcutMapping.GetForShortcutAndPrototype(shortcutKey, prototype, session);

                if (mapping == null)
                {
                    return Content("Invalid prototype");
                }

                // The search window runs from four seconds before the mapping's CreatedOn up to
                // that time, and returns at most 5 revisions. None, or more than one, is treated
                // as ambiguous.
                var revisionsFound = Revision.GetRevisionsBetweenTime(session, shortcutKey.Repository.Id, mapping.CreatedOn.AddSeconds(-4),
                    mapping.CreatedOn, 5);

                if (revisionsFound.Count() != 1)
                {
                    return Content("Problem retrieving revision, contact Alex.");
                }

                revNumber = revisionsFound.First().Number;
            }

            var file = await VersionsController.DownloadAndZipRevisionProto(revNumber, shortcutKey.Repository);

            return PhysicalFile(file, "application/octet-stream", shortcut + "-Rev " + revNumber.ToString() + ".rp");
        }

        /// <summary>
        /// Lists objects under the prototype's resource prefix in both the content bucket and the
        /// static bucket, keeping at most the first 20 of each. S3 ListObjects returns only its
        /// first page of keys, so only objects from that page can appear.
        /// </summary>
        private async Task<(IEnumerable<S3Object> contentFiles, IEnumerable<S3Object> staticFiles)> GetPrototypeFiles (Prototype prototype)
        {
            using var s3Client = AwsHelpers.S3Client();
            var contentFiles = (await s3Client.ListObjectsAsync(AxConfig.Current.S3ContentBucket, prototype.S3ResourcePrefix))?.S3Objects?.Take(20).ToList();
            var staticFiles = (await s3Client.ListObjectsAsync(AxConfig.Current.S3StaticBucket, prototype.S3ResourcePrefix))?.S3Objects?.Take(20).ToList();
            return (contentFiles, staticFiles);
        }

        /// <summary>
        /// Reports, for each listed resource file, its name relative to the prefix and whether S3
        /// reports server-side encryption. That takes one GetObject request per file, first for the
        /// content files and then for the static files. For example, with prefix p/abc/, the key
        /// p/abc/img/a.png is shown as img/a.png. A failed check returns ResponseObject.Fail as
        /// JSON rather than a view.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<JsonResult> GetPrototypeFiles(User currentUser, string prototypeId)
        {
            if (!IsSpecialUser(currentUser))
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            var prototype = Prototype.GetPrototypeByGuid(Guid.Parse(prototypeId), session);
            if (prototype == null)
            {
                return Json(ResponseObject.Fail);
            }

            var (contentFiles, staticFiles) = await GetPrototypeFiles(prototype);

            using var s3Client = AwsHelpers.S3Client();

            // The local function captures the shared S3 client and the prototype, so both lists
            // are read with the same client before it is disposed at the end of the action.
            async Task<List<object>> ProcessResource(IEnumerable<S3Object> s3Objects)
            {
                var json = new List<object>();

                foreach (var s3Object in s3Objects)
                {
                    var s3GetObjectRequest = new GetObjectRequest()
                    {
                        BucketName = s3Object.BucketName,
                        Key = s3Object.Key
                    };

                    var s3Response = await s3Client.GetObjectAsync(s3GetObjectRequest);

                    json.Add(new
                    {
                        name = s3Object.Key.Replace(prototype.S3ResourcePrefix, ""),
                        encrypted = s3Response.ServerSideEncryptionMethod is not null && s3Response.ServerSideEncryptionMethod != ServerSideEncryptionMethod.None
                    });
                }

                return json;
            }

            var contentFilesData = await ProcessResource(contentFiles);
            var staticFilesData = await ProcessResource(staticFiles);

            return Json(new { contentFilesData, staticFilesData });
        }

        /// <summary>
        /// Turns on AES256 server-side encryption for the same listed files by copying each object
        /// onto its own key with the encryption set. Only the up to 20 objects per bucket that
        /// GetPrototypeFiles returns are rewritten, and they are processed one at a time.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<JsonResult> EncryptPrototypeFiles(User currentUser, string prototypeId)
        {
            if (!IsSpecialUser(currentUser))
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            var prototype = Prototype.GetPrototypeByGuid(Guid.Parse(prototypeId), session);
            if (prototype == null)
            {
                return Json(ResponseObject.Fail);
            }

            var (contentFiles, staticFiles) = await GetPrototypeFiles(prototype);

            using var s3Client = AwsHelpers.S3Client();

            async Task ProcessResource(IEnumerable<S3Object> s3Objects)
            {
                foreach (var s3Object in s3Objects)
                {
                    await s3Client.CopyObjectAsync(new CopyObjectRequest()
                    {
                        SourceBucket = s3Object.BucketName,
                        SourceKey = s3Object.Key,
                        DestinationBucket = s3Object.BucketName,
                        DestinationKey = s3Object.Key,
                        ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256
                    });
                }
            }

            await ProcessResource(contentFiles);
            await ProcessResource(staticFiles);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Page for the prototype version count, shown to the SpecialUsers list.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public ActionResult VersionCount(User currentUser)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            return View();
        }

        /// <summary>
        /// Counts prototypes for a generator version. A hoursBack of 0 means no time limit. Any
        /// other value counts from now minus that many hours, so 24 gives a cutoff one day back,
        /// and a negative value puts the cutoff in the future. The count is returned as a string
        /// under "protoCount" in a VarsJs payload.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetVersionCount(User currentUser, string version, int hoursBack)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            var protoCount = (hoursBack != 0)
                ? await Prototype.GetCountForVersion(version, _Dapper, DateTime.UtcNow.AddHours(-1 * hoursBack))
                : await Prototype.GetCountForVersion(version, _Dapper);

            var extraVars = new VarsJs();
            extraVars.Vars.Add("protoCount", protoCount.ToString());

            return Json(new ResponseObject<VarsJs> { success = true, data = extraVars });
        }

        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> UpdateReleaseNotesDate(User currentUser, string releaseNotesDate)
        {
            if (!IsSpecialUser(currentUser))
            {
                return View("Show_NotFound");
            }
            // To make sure that the string is formattable in the instance support panel we parse it
            if(!DateTime.TryParse(releaseNotesDate, out var _))
            {
                return Json(ResponseObject.FailWithMessage($"{releaseNotesDate} invalid"));
            }
            using var conn = _Dapper.ConnectWrite();
            var result = await conn.ExecuteAsync("update valdero_Settings set SValue = @releaseNotesDate where SKey='ReleaseNotesDate'", new { releaseNotesDate });
            // Exactly one updated row means the ReleaseNotesDate setting exists, and only then is
            // the cached value reset. Otherwise the reply still has success set and reports "fail"
            // in its message.
            if (result == 1)
            {
                _Current.ResetReleaseDate(releaseNotesDate);
            }
            return Json(ResponseObject.SuccessWithMessage($"{releaseNotesDate} {(result == 1 ? "ok" : "fail")}"));
        }

        /// <summary>
        /// Failure JSON marked as text/plain, the same shape that several actions build inline.
        /// </summary>
        private ActionResult PlainTextError(string message) 
        {
            var plainTextError = Json(new ResponseObject { success = false, message = message });
            plainTextError.ContentType = "text/plain";
            return plainTextError;
        }

        /// <summary>
        /// Gated only by authentication, with no list check. It sets a profiling ticket for the
        /// caller on the current HTTP context.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        public ActionResult ProfilingEnable(User currentUser)
        {
            ProfilingTicket.Set(currentUser, HttpContext);
            return Json(ResponseObject.SuccessWithMessage("Profiling Enabled"));
        }

        /// <summary>
        /// Clears the profiling ticket from the current HTTP context, undoing ProfilingEnable.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        public ActionResult ProfilingDisable(User currentUser)
        {
            ProfilingTicket.Clear(HttpContext);
            return Json(ResponseObject.SuccessWithMessage("Profiling Disabled"));
        }
    }
}
