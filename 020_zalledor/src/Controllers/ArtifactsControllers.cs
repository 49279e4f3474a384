/*
 * Serves three groups of JSON endpoints over the database session that DbSessionManager.Current()
 * returns for the request. PermissionsController reports whether the caller may read or write a
 * ShortcutKey by asking the authorization service for the Write policy, then the Read policy.
 * PortalController looks up SubInstance records by email, domain prefix or GUID and maps them to
 * OrganizationForPortal. It can also rerun license processing for chosen records.
 * ProjectAssigneeController checks a list of project shortcuts against a workspace, then changes
 * their assignee, records feed entries, analytics and e-mails, and finally reindexes the affected
 * nodes.
 */
using Microsoft.AspNetCore.Mvc;
using zalledor.Utils;
using ValdeRo.Model.NH;
using zalledor.Authentication;
using zalledor.Services;
using ValdeRo.Shared.Models;

namespace zalledor.Controllers
{

    /// <summary>
    /// Answers permission queries for a ShortcutKey; both public actions funnel into
    /// GetUserShortcutPermissionsImpl, which checks policies against HttpContext.User.
    /// </summary>
    public class PermissionsController : BaseController
    {
        /// <summary>
        /// Supplies the request's database session; Shortcuts uses it to load the user named by
        /// userId.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        /// <summary>
        /// Evaluates the named policies "ShortcutKey.Write" and "ShortcutKey.Read" with the
        /// ShortcutKey as the resource.
        /// </summary>
        private readonly Microsoft.AspNetCore.Authorization.IAuthorizationService _AuthorizationService;

        public PermissionsController(
            DbSessionManager dbSessionManager,
            Microsoft.AspNetCore.Authorization.IAuthorizationService authorizationService)
        {
            _DbSessionManager = dbSessionManager;
            _AuthorizationService = authorizationService;
        }

        [HttpGet]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        [Route("/permissions/GetUserShortcutPermissions/{shortcutKey}")]
        public async Task<ActionResult<ResponseObject<UserShortcutPermissionsJs>>> GetUserShortcutPermissions(ShortcutKey shortcutKey)
        {
            // A key that could not be bound arrives as null and is answered as a successful
            // response carrying the forbidden shape, so callers get the same payload type rather
            // than an error.
            if (shortcutKey == null)
            {
                return new ResponseObject<UserShortcutPermissionsJs>()
                {
                    success = true,
                    data = UserShortcutPermissionsJs.Forbidden()
                };
            }

            return await GetUserShortcutPermissionsImpl(shortcutKey);
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [Route("/permissions/shortcuts/{shortcutKey}")]
        public async Task<ActionResult<ResponseObject<UserShortcutPermissionsJs>>> Shortcuts(ShortcutKey shortcutKey, Guid? userId)
        {
            if (shortcutKey == null)
            {
                return new ResponseObject<UserShortcutPermissionsJs>()
                {
                    success = true,
                    data = UserShortcutPermissionsJs.Forbidden()
                };
            }

            var dbSession = _DbSessionManager.Current();

            // Without userId no user is loaded, and null is passed to the context helper.
            User user = userId.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userId.Value, dbSession) : null;
            // The disposable returned by the helper is held only while the permission check runs
            // and is disposed once the awaited result is returned.
            using (HttpContext.UseCurrentUserContext(user))
            {
                return await GetUserShortcutPermissionsImpl(shortcutKey);
            }
        }

        private async Task<ActionResult<ResponseObject<UserShortcutPermissionsJs>>> GetUserShortcutPermissionsImpl(
            ShortcutKey shortcutKey)
        {
            // Write is checked first; if it passes, Read is never evaluated and both flags are
            // true, with FailedRequirements left at the type's default.
            if ((await _AuthorizationService.AuthorizeAsync(HttpContext.User, shortcutKey, $"{nameof(ShortcutKey)}.Write"))
                .Succeeded)
            {
                return new ResponseObject<UserShortcutPermissionsJs>()
                {
                    success = true,
                    data = new UserShortcutPermissionsJs()
                    {
                        CanRead = true,
                        CanWrite = true
                    }
                };
            }

            // Build a response that always has a boolean CanRead property and optional
            // diagnostic info when CanRead is false. Use ResponseObject<T> so the
            // response shape matches other controllers.
            var authorizationResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, shortcutKey, $"{nameof(ShortcutKey)}.Read");
            // When Read succeeds, Failure is null and the ?? gives an empty array; when Read
            // fails, each failed requirement is listed by its class name, so a single failed
            // requirement gives a one-element array. CanWrite is false here because the Write
            // check has already failed.
            var response = new ResponseObject<UserShortcutPermissionsJs>()
            {
                success = true,
                data = new UserShortcutPermissionsJs()
                {
                    CanRead = authorizationResult.Succeeded,
                    CanWrite = false,
                    FailedRequirements = authorizationResult.Failure?.FailedRequirements
                        .Select(c => c.GetType().Name)
                        .ToArray() ?? Array.Empty<string>()
                }
            };

            return response;
        }
    }

    /// <summary>
    /// Portal lookups and license refresh over SubInstance records; every lookup maps a record to
    /// OrganizationForPortal using the same four fields: DomainPrefix, Name, Id and Type.
    /// </summary>
    public class PortalController : BaseController
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly Services.Interfaces.IPortalService _PortalService;
        /// <summary>
        /// Runs the license check for one SubInstance during ReloadSubscriptionsInfo.
        /// </summary>
        private readonly ILicenseUtil _LicenseUtil;

        public PortalController(
            DbSessionManager dbSessionManager,
            Services.Interfaces.IPortalService portalService,
            ILicenseUtil licenseUtil)
        {
            _DbSessionManager = dbSessionManager;
            _PortalService = portalService;
            _LicenseUtil = licenseUtil;
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [OnPremDisabled]
        public ActionResult GetOrganizationsAndSubInstancesWhereUserIsAdmin(string userEmail)
        {
            // A null or empty email fails before the session is touched.
            if (String.IsNullOrEmpty(userEmail))
            {
                return Json(ResponseObject.FailWithMessage("Email is required"));
            }

            var dbSession = _DbSessionManager.Current();

            // The query decides which records count as admin matches; here results are only
            // projected, and an empty result still returns success with an empty list.
            var subInstances = SubInstance.GetOrganizationsAndSubInstancesWhereUserIsAdmin(userEmail, dbSession);
            var organizations = subInstances.Select(subInstance => new OrganizationForPortal()
            {
                Domain = subInstance.DomainPrefix,
                Name = subInstance.Name,
                Id = subInstance.Id,
                Type = subInstance.Type
            }).ToList();
            return Json(new ResponseObject<List<OrganizationForPortal>>()
            {
                success = true,
                data = organizations
            });
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [OnPremDisabled]
        public ActionResult GetSubInstanceByDomain(string domain)
        {
            if (String.IsNullOrEmpty(domain))
            {
                return Json(ResponseObject.FailWithMessage("domain is required"));
            }

            var dbSession = _DbSessionManager.Current();

            var subInstance = SubInstance.GetSubInstanceByDomainPrefix(domain, dbSession);
            // A domain prefix with no matching record yields a failure response rather than
            // success with null data.
            if (subInstance == null)
            {
                return Json(ResponseObject.FailWithMessage("Could not find sub-instance"));
            }

            OrganizationForPortal organization = new OrganizationForPortal()
            {
                Domain = subInstance.DomainPrefix,
                Name = subInstance.Name,
                Id = subInstance.Id,
                Type = subInstance.Type
            };
            return Json(new ResponseObject<OrganizationForPortal>()
            {
                success = true,
                data = organization
            });
        }

        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [OnPremDisabled]
        public ActionResult OrganizationsByIds([FromBody] string[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return Json(ResponseObject.FailWithMessage("Invalid ids"));
            }

            var dbSession = _DbSessionManager.Current();

            List<Guid> guids = [];
            try
            {
                // Each id goes through the Guid string constructor; one malformed id raises
                // FormatException and the whole request fails, so no partial list is returned.
                guids = ids.Select(id => new Guid(id)).ToList();
            }
            catch (FormatException)
            {
                return Json(ResponseObject.FailWithMessage("Could not parse id"));
            }

            // Records flagged IsSubInstance are dropped, so only top-level organizations come
            // back; ids that match nothing, or match only sub-instances, add nothing to the list.
            IEnumerable<SubInstance> subInstances = SubInstance.GetSubInstancesByGuid(guids, dbSession)
                .Where(subInstance => !subInstance.IsSubInstance);
            List<OrganizationForPortal> organizations = subInstances.Select(subInstance => new OrganizationForPortal()
            {
                Domain = subInstance.DomainPrefix,
                Name = subInstance.Name,
                Id = subInstance.Id,
                Type = subInstance.Type
            }).ToList();

            return Json(new ResponseObject<List<OrganizationForPortal>>()
            {
                success = true,
                data = organizations
            });
        }

        /// <summary>
        /// Takes a list of organization GUIDs or ACB domains. Loads and hydrates subscriptions info,
        /// and tells Stripe license checking to also do the same.
        /// </summary>
        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [ValidateSecurityToken]
        [OnPremDisabled]
        public async Task<ActionResult> ReloadSubscriptionsInfo([FromBody] string[] guidsOrDomains)
        {
            if (guidsOrDomains == null || guidsOrDomains.Length == 0)
            {
                return Json(ResponseObject.FailWithMessage("Organization ID or ACB Domain is required"));
            }

            List<SubInstance> subInstances = null;
            List<string> missingEntry = [];

            var dbSession = _DbSessionManager.Current();
            // Only the first entry decides the mode: if it parses as a GUID, every entry is
            // handled as a GUID, otherwise every entry is handled as a domain prefix.
            if (Guid.TryParse(guidsOrDomains[0], out _))
            {
                List<Guid> guids = guidsOrDomains.Select(Guid.Parse).ToList();
                subInstances = SubInstance.GetSubInstancesByGuid(guids, dbSession).ToList();
                // An id counts as missing when no loaded record has that Id; for example, ids A
                // and B with only A found give missingEntry [B].
                missingEntry = guids.Where(guid => !subInstances.Any(subInstance => subInstance.Id == guid)).Select(guid => guid.ToString()).ToList();
            }
            else
            {
                // Domains are looked up one at a time, so the list keeps one slot per input and
                // holds null where a domain had no match; the ?. in the next line steps over those
                // nulls.
                subInstances = guidsOrDomains.Select(domain => SubInstance.GetSubInstanceByDomainPrefix(domain, dbSession)).ToList();
                missingEntry = guidsOrDomains.Where(domain => !subInstances.Any(subInstance => subInstance?.DomainPrefix == domain)).ToList();
            }

            // Any missing entry fails the request before license work starts, so no record is
            // processed unless every input was found.
            if (missingEntry.Any())
            {
                return Json(ResponseObject.FailWithMessage("Could not find " + string.Join(",", missingEntry)));
            }

            // Records are processed one at a time, in order: the portal service is told the
            // license data changed, then the license check runs for the same record.
            foreach (var subInstance in subInstances)
            {
                await _PortalService.OnLicenseDataChanged(subInstance);
                await _LicenseUtil.LicenseCheck(subInstance);
            }

            // The success response carries no data.
            return Json(new ResponseObject<List<OrganizationForPortal>>()
            {
                success = true
            });
        }
    }

    /// <summary>
    /// Changes the assignee of a batch of projects in one workspace; validation runs over every
    /// shortcut before any entity is changed.
    /// </summary>
    public class ProjectAssigneeController : Controller
    {
        private readonly DbSessionManager _DbSessionManager;

        private readonly FeedService _FeedService;
        private readonly NotificationService _NotificationService;
        private readonly AnalyticsService _AnalyticsService;
        private readonly Services.Interfaces.IIndexService _IndexService;
        /// <summary>
        /// Resolves SSO details for the old and new assignees so their names and avatars can go
        /// into analytics and e-mail.
        /// </summary>
        private readonly ProxyAuthentication _ProxyAuthentication;

        public ProjectAssigneeController(DbSessionManager dbSessionManager, FeedService feedService, AnalyticsService analyticsService, NotificationService notificationService, Services.Interfaces.IIndexService indexService, ProxyAuthentication proxyAuthentication)
        {
            _DbSessionManager = dbSessionManager;

            _FeedService = feedService;
            _AnalyticsService = analyticsService;
            _NotificationService = notificationService;
            _IndexService = indexService;
            _ProxyAuthentication = proxyAuthentication;
        }

        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [Route("/project-assignee/update-bulk")]
        public async Task<ActionResult> SetAssignee(User currentUser, ValdeRo.Shared.Models.SsoResponse ssoResponse, string filesystemId, Filesystem filesystem, List<string> shortcuts, string assignee)
        {
            if (shortcuts == null || shortcuts.Count == 0)
            {
                return Json(new ResponseObject()
                {
                    success = false,
                    message = "No items were specified for assignee update."
                });
            }

            // A missing or deleted workspace fails with the generic failure response.
            if (filesystem == null || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.Fail);
            }

            List<string> badShortcuts = [];
            var session = this._DbSessionManager.Current();
            // One query loads the nodes for all requested shortcuts; the dictionary keyed by
            // shortcut string lets each request entry be matched to its node.
            var shortcutKeyNodes = FilesystemNode.GetFromTargetShortcut(shortcuts, session);
            var shortcutKeyToNodeDict = shortcutKeyNodes.ToDictionary(node => node.TargetShortcut.Shortcut);
            // Problems are collected instead of stopping at the first, so the failure message
            // lists each bad shortcut with its reason; the continue statements record only the
            // first matching reason per shortcut.
            foreach (var shortcut in shortcuts)
            {
                if (!shortcutKeyToNodeDict.TryGetValue(shortcut, out var node))
                {
                    badShortcuts.Add(shortcut + ": Project was not found");
                    continue;
                }
                if (node.Filesystem.Id != filesystem.Id)
                {
                    badShortcuts.Add(shortcut + ": Project does not exist in this workspace.");
                    continue;
                }
                if (node.TargetShortcut.DeletedOn.HasValue)
                {
                    badShortcuts.Add(shortcut + ": Project is deleted.");
                    continue;
                }
            }

            // A null or empty assignee means unassigning; otherwise the string is parsed as a
            // GUID.
            var newAssignee = string.IsNullOrEmpty(assignee) ? (Guid?)null : Guid.Parse(assignee);
            if (badShortcuts.Any())
            {
                // The header line goes first and the entries are joined with newlines, so two bad
                // shortcuts give a three-line message.
                badShortcuts.Insert(0, "There was a problem.");
                return Json(ResponseObject.FailWithMessage(string.Join(Environment.NewLine, badShortcuts)));
            }

            

            var feedTasks = new List<Task>();
            // The new assignee is loaded once and shared by all projects in the batch.
            var newAssigneeUser = newAssignee.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(newAssignee.Value, session) : null;
            // Iterates the loaded nodes rather than the request list; validation above has ensured
            // each node belongs to this workspace and is not deleted.
            foreach (var node in shortcutKeyNodes)
            {
                var shortcutKey = node.TargetShortcut;
                var oldAssigneeUser = shortcutKey.Assignee;
                // Projects already held by the new assignee are skipped, so they get no feed
                // entry, analytics event or e-mail.
                if (oldAssigneeUser == newAssigneeUser)
                {
                    continue;
                }
                shortcutKey.Assignee = newAssigneeUser;
                shortcutKey.AssigneeModifiedOn = DateTime.UtcNow;
                // Feed tasks are started here and awaited together after the loop, so feed writes
                // for all projects can overlap.
                feedTasks.Add(this._FeedService.ChangeShortcutAssignee(session, node, shortcutKey, currentUser, oldAssigneeUser, newAssigneeUser));

                // Get sso so that we can add the user names to e-mail

                var usersWithChangedRoles = new List<User>();
                // Only non-null users are sent for SSO lookup; an unassigned side is shown by name
                // as Unassigned and has no avatar.
                if (oldAssigneeUser != null) usersWithChangedRoles.Add(oldAssigneeUser);
                if (newAssigneeUser != null) usersWithChangedRoles.Add(newAssigneeUser);
                // getSso is set, so every user passed in has an entry. An SSO failure aborts the
                // request midway; projects already handled keep their changed entities and any
                // e-mails already queued.
                var ssos = await this._ProxyAuthentication.SyncUserEmailAndGetSso(usersWithChangedRoles, getSso: true);
                var oldAssigneeSso = oldAssigneeUser != null ? ssos[oldAssigneeUser.Id] : null;
                var newAssigneeSso = newAssigneeUser != null ? ssos[newAssigneeUser.Id] : null;


                string oldAssigneeName = oldAssigneeSso != null ? UserNameUtil.GetUsername(oldAssigneeSso) : "Unassigned";
                string newAssigneeName = newAssigneeSso != null ? UserNameUtil.GetUsername(newAssigneeSso) : "Unassigned";
                string oldAssigneeAvatar = oldAssigneeSso?.profileImageUrl;
                string newAssigneeAvatar = newAssigneeSso?.profileImageUrl;
                // Analytics receives display names rather than user ids.
                await this._AnalyticsService.SetAssignee(currentUser, shortcutKey, oldAssigneeName, newAssigneeName);

                // The e-mail is queued in the background and not awaited; Message is left empty.
                this._NotificationService.SendProjectAssigneeChangedEmailInBackground(new ProjectAssigneeChangedNotificationOptions()
                {
                    ShortcutId = shortcutKey.Id,
                    Shortcut = shortcutKey.Shortcut,
                    Creator = currentUser,
                    CreatorSso = ssoResponse,
                    HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    OldAssignee = oldAssigneeName,
                    NewAssignee = newAssigneeName,
                    NewAssigneeUser = newAssigneeUser,
                    OldAssigneeAvatar = oldAssigneeAvatar,
                    NewAssigneeAvatar = newAssigneeAvatar,
                    Message = string.Empty
                });
            }
            
            // All feed writes finish before indexing, and indexing covers every loaded node,
            // including those skipped because the assignee was unchanged.
            await Task.WhenAll(feedTasks);
            await this._IndexService.BatchIndexNodeTransitiveUpdate(shortcutKeyNodes, default);
            return Json(new ResponseObject(){ success = true });            
        }
    }
}
