/*
 * Serves the signed-in user's notification subscriptions, mute items and notification settings as
 * JSON actions, and completes Slack sign-up through a browser redirect. Email and Microsoft Teams
 * subscriptions are written directly once the target permission and duplicate checks pass. Slack
 * subscriptions take two requests: GetSlackAddRedir or GetSlackEditRedir encrypts a dot-separated
 * state token and returns Slack's authorize URL; SlackRegisterUser later decrypts that state,
 * exchanges the code for a webhook, and creates or updates the Notification. Database reads and
 * writes use the session from _DbSessionManager.Current(), and the list actions join notifications
 * with the user's filesystem nodes to fill in names and prototype URLs. Errors in the browser flow
 * send the user back to the client's notifications settings page with an ErrorType number in
 * errorCode.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace zalledor.Controllers {
    public class NotificationController : BaseController {
        /// <summary>
        /// Source of the request's database session; every action calls Current() on it. Entities
        /// loaded through that session and then changed (the Slack edit branch, EditSubscription,
        /// an existing setting in SaveNotificationSettings) are not saved explicitly in this class.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        /// <summary>
        /// Used only by GetNotificationMuteItems, to load the user's filesystems including archived
        /// ones.
        /// </summary>
        private readonly FilesystemService _FilesystemService;
        /// <summary>
        /// Creates the HttpClient that posts the OAuth code exchange to Slack in SlackRegisterUser.
        /// </summary>
        private readonly IHttpClientFactory _HttpClientFactory;

        public NotificationController(DbSessionManager dbSessionManager, FilesystemService filesystemService, IHttpClientFactory httpClientFactory) {
            _DbSessionManager = dbSessionManager;
            _FilesystemService = filesystemService;
            _HttpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Numeric codes that the Slack callback appends as errorCode to the client settings URL
        /// through an int cast, so the numbers themselves are what the client receives; renumbering
        /// a member changes the meaning of existing links.
        /// </summary>
        private enum ErrorType : int {
            InvalidData = 0,
            InvalidDataTeams = 1,
            ExpiredToken = 2,
            ExpiredTokenTeams = 3, //unused
            SlackIssue = 4,
            SlackAlredyExist = 5,
        }

        /// <summary>
        /// Starts Slack re-authorisation for an existing notification so that its channel can be
        /// changed; only the subscriber may continue. The JSON result carries Slack's authorize URL
        /// in redirecturl, and the notification itself is updated later by the edit branch of
        /// SlackRegisterUser.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        public ActionResult ChangeSlackChannel(User currentUser, string notificationId) {
            Notification notification = null;
            try {
                // Guid.Parse throws on malformed input; the empty catch turns that into the same
                // "does not exist" reply as an unknown id or another user's id.
                notification = Notification.GetNotificationByGuid(Guid.Parse(notificationId), _DbSessionManager.Current());
            } catch { }

            if (notification == null || notification.SubscriberId != currentUser.Id) {
                return Json(new ResponseObject() { success = false, message = "Notification does not exist." });
            }

            return GetSlackEditRedir(currentUser, notification.Id);
        }

        //user shortcut subscription auth redirect after login
        public async Task<ActionResult> SlackRegisterUser(string code, string state, string subInstanceId) {
            // OAuth redirect target that Slack calls with code and state. subInstanceId is present
            // when GetRedirectUrlFromSlack added it to the redirect URI. An id that is given but
            // cannot be resolved, either because it is not a Guid or because no sub-instance
            // matches, sends the user back with InvalidData before anything else runs.
            SubInstance subInstance = null;
            if (!string.IsNullOrEmpty(subInstanceId)) {
                if (Guid.TryParse(subInstanceId, out var subInstanceGuid)) {
                    // The request's own instance is taken from the context: that copy carries the host
                    // (the stored on-prem instance has none, which gave "http://:port/..." URLs).
                    subInstance = subInstanceGuid == HostUrlFunctions.GetSubInstanceGuid(HttpContext)
                        ? HostUrlFunctions.GetSubInstanceObject(HttpContext)
                        : SubInstance.GetSubInstanceByGuid(subInstanceGuid, _DbSessionManager.Current(), false);
                }

                if (subInstance == null) {
                    string url = UrlUtil.Combine(HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext), "/settings/notifications");
                    url += "?errorCode=" + (int)ErrorType.InvalidData;
                    return Redirect(url);
                }
            }

            // The return page is built for the resolved sub-instance, or for none when no id came
            // in. Later errors append their code to this URL, and success returns to it unchanged.
            string redirUrl = UrlUtil.Combine(HostUrlFunctions.GetAxShareClientUrlForSubInstance(HttpContext, subInstance), "/settings/notifications");
            // Under OAuth 2.0 a refused authorisation comes back without a code, so the user is
            // simply returned to the settings page with no error code.
            if (string.IsNullOrEmpty(code)) {
                return Redirect(redirUrl);
            }

            // A default of one day ago: if the state parses as far as the user Guid but the ticks
            // part fails, this value survives, and now plus 300 seconds is already in the past, so
            // the expiry check reports ExpiredToken.
            DateTime now = DateTime.UtcNow.AddDays(-1);
            Notification notification = null;
            string action = "";
            User user = null;
            Guid? targetId = null;
            int targetType = 0;
            int subRate = 0;

            // The state has the form userGuid.ticks.add.targetGuid.targetType.subRate or
            // userGuid.ticks.edit.notificationGuid, as built by GetSlackAddRedir and
            // GetSlackEditRedir. ToString on a Guid uses hyphens and no dots, so splitting on '.'
            // yields clean parts; index 2 is "add" or "edit".
            var currentUserStateAndTicks = SessionEncryption.SessionDecrypt(HttpContext, state);
            if (currentUserStateAndTicks != null && currentUserStateAndTicks.Contains('.')) {
                var currentUserState = Guid.Empty;
                var notificationGuid = Guid.Empty;
                // A parse failure stops filling the remaining fields. They keep their defaults
                // (empty user Guid, action "", targetType 0, subRate 0) and are then judged by the
                // user, expiry and ownership checks below.
                try {
                    currentUserState = Guid.Parse(currentUserStateAndTicks.Split('.')[0]);
                    var ticks = Convert.ToInt64(currentUserStateAndTicks.Split('.')[1]);
                    now = new DateTime(ticks, DateTimeKind.Utc);
                    action = currentUserStateAndTicks.Split('.')[2];
                    if (action == "add") {
                        targetId = Guid.Parse(currentUserStateAndTicks.Split('.')[3]);
                        // Guid.Empty in the state means "no target": GetSlackAddRedir writes
                        // GetValueOrDefault() of a null target, which happens for EntryType.All,
                        // so it is mapped back to null here.
                        if (targetId == Guid.Empty) targetId = null;
                        targetType = int.Parse(currentUserStateAndTicks.Split('.')[4]);
                        subRate = int.Parse(currentUserStateAndTicks.Split('.')[5]);
                    }
                    else if (action == "edit") {
                        notificationGuid = Guid.Parse(currentUserStateAndTicks.Split('.')[3]);
                    }
                }
                catch { }

                // This action has no Authentication attribute, so the user is taken from the
                // decrypted state instead. An empty or unknown Guid ends in InvalidData.
                user = ValdeRo.Model.NH.User.GetUserByGuid(currentUserState, _DbSessionManager.Current(), false);
                if (user == null) {
                    redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.InvalidData;
                    return Redirect(redirUrl);
                }
                // The state lives for 300 seconds from the tick it was created with; a token
                // created at time T is rejected once the current UTC time passes T plus five
                // minutes.
                if (DateTime.UtcNow > now.AddSeconds(300)) {
                    redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.ExpiredToken;
                    return Redirect(redirUrl);
                }

                // For edits, the notification must still exist and belong to the user named in the
                // state, repeating the ownership rule from ChangeSlackChannel.
                if (action == "edit") {
                    notification = Notification.GetNotificationByGuid(notificationGuid, _DbSessionManager.Current());
                    if (notification == null || notification.SubscriberId != currentUserState) {
                        redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.InvalidData;
                        return Redirect(redirUrl);
                    }
                }
            }

            Dictionary<string, object> slackData;
            try {
                // OAuth 2.0 code exchange. redirect_uri must equal the value sent to Slack's
                // authorize page, so it is rebuilt with GetRedirectUrlFromSlack from the
                // sub-instance whose id came back in the callback URL.
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                        {"client_id", ValdeRo.Config.AxConfig.Current.SlackClientId},
                        {"client_secret", ValdeRo.Config.AxConfig.Current.SlackClientSecret},
                        {"code", code },
                        {"redirect_uri", GetRedirectUrlFromSlack(subInstance)}
                });

                var httpClient = _HttpClientFactory.CreateClient();
                var res = await httpClient.PostAsync("https://slack.com/api/oauth.v2.access", content);
                // Non-success status codes, network errors and unreadable JSON all end in the
                // catch below, which redirects with SlackIssue.
                res.EnsureSuccessStatusCode();
                slackData = await res.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            }
            catch {
                redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.SlackIssue;
                return Redirect(redirUrl);
            }

            // Slack can answer with a success status and "ok": false, so the body flag is checked
            // separately. Values read into Dictionary<string, object> are JsonElement instances,
            // which is why the pattern match is needed.
            if (slackData.TryGetValue("ok", out var okSlackData) && okSlackData is JsonElement okSlackElement) {
                if (!okSlackElement.GetBoolean()) {
                    redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.SlackIssue;
                    return Redirect(redirUrl);
                }
            }

            // The values are JsonElement at runtime, so dynamic dispatch lets GetString and
            // GetProperty be called without casts.
            string accessToken = ((dynamic)slackData["access_token"]).GetString();
            dynamic hook = slackData["incoming_webhook"];
            string channel = hook.GetProperty("channel").GetString();
            // Normalises the channel name: "general" becomes "#general", while "#general" or
            // "@someone" stays unchanged.
            if (!channel.StartsWith("@") && !channel.StartsWith("#")) channel = "#" + channel;
            string manageUrl = hook.GetProperty("configuration_url").GetString();
            string webhookUrl = hook.GetProperty("url").GetString();

            var session = _DbSessionManager.Current();
            // The duplicate test uses the user, target, type, rate and normalised channel decoded
            // above. Because a match stops here, the private AddSubscription does not repeat the
            // check for Slack.
            if (Notification.IsSlackSubscriptionPresent(user.Id, targetId, (Notification.EntryType)targetType, channel, (Notification.SubscriptionRate)subRate, session)) {
                string message = null;
                // Building the readable message is best effort: any lookup failure leaves message
                // null, and then only the errorCode is sent. Uri.EscapeDataString keeps spaces and
                // '#' from breaking the query string, so "#general" becomes "%23general".
                try {
                    string targetName = "";
                    switch ((Notification.EntryType)targetType) {
                        case Notification.EntryType.Filesystem:
                            var wp = Filesystem.GetFilesystemByGuid(targetId.GetValueOrDefault(), session);
                            targetName = wp.Name ?? Filesystem.DEFAULT_WORKSPACE_NAME;
                            break;
                        case Notification.EntryType.Shortcut:
                            var file = ShortcutKey.GetFromId(targetId.GetValueOrDefault(), session);
                            targetName = file.Name;
                            break;
                        case Notification.EntryType.All:
                            targetName = "All Projects";
                            break;
                    }
                    string msg = $"A slack notification to send activity from {targetName} to {channel} already exists";
                    message = Uri.EscapeDataString(msg);
                }
                catch { }

                // The errorCode is added first with '?', so the optional errorMessage follows with
                // '&'.
                redirUrl = redirUrl + "?errorCode=" + (int)ErrorType.SlackAlredyExist;
                if (!string.IsNullOrEmpty(message)) redirUrl = redirUrl + "&errorMessage=" + message;
                return Redirect(redirUrl);
            }

            if (action == "add") {
                // The JSON result returned by the helper is discarded, because the browser is
                // redirected instead.
                AddSubscription(user, targetId, (Notification.EntryType)targetType, (Notification.SubscriptionRate)subRate, accessToken, webhookUrl, manageUrl, channel, null);
            }
            else if (action == "edit") {
                // The notification was loaded through the current session and is changed in place;
                // no explicit save is made here.
                notification.SlackAccessToken = accessToken;
                notification.SlackWebhookUrl = webhookUrl;
                notification.SlackManageUrl = manageUrl;
                notification.SlackChannel = channel;
            }
            return Redirect(redirUrl);
        }

        /// <summary>
        /// Builds the absolute callback URL that Slack must redirect to. Without a sub-instance it
        /// is the current secure host plus the action path. With one, the sub-instance's secure
        /// host is used and the id is passed as a route value, so the callback receives it as
        /// subInstanceId and can resolve the same sub-instance.
        /// </summary>
        private string GetRedirectUrlFromSlack(SubInstance subInstance) {
            if (subInstance == null) {
                return HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + Url.Action("SlackRegisterUser", "Notification");
            }

            var hostSubInstanceUrl = HostUrlFunctions.GetAxShareHostSecureUrlForSubInstance(HttpContext);
            var path = Url.Action("SlackRegisterUser", "Notification", new { subInstanceId = subInstance.Id });
            return hostSubInstanceUrl + path;
        }

        /// <summary>
        /// State for a new Slack subscription. The creation ticks drive the 300-second expiry, and
        /// the target, type and rate travel as text because the subscription is only created after
        /// Slack returns.
        /// </summary>
        private ActionResult GetSlackAddRedir(User currentUser, Guid targetId, int targetType, int subRate) {
            string stateToken = currentUser.Id.ToString() + "." + DateTime.UtcNow.Ticks.ToString() + ".add." + targetId.ToString() + "." + targetType.ToString()
                + "." + subRate.ToString();
            return GetSlackRedir(stateToken);
        }

        /// <summary>
        /// Edit state carries only the notification Guid; SlackRegisterUser reloads that
        /// notification and checks its owner again.
        /// </summary>
        private ActionResult GetSlackEditRedir(User currentUser, Guid notificationGuid) {
            string stateToken = currentUser.Id.ToString() + "." + DateTime.UtcNow.Ticks.ToString() + ".edit." + notificationGuid.ToString();
            return GetSlackRedir(stateToken);
        }

        /// <summary>
        /// Builds Slack's authorize URL with the incoming-webhook scope, so that the later exchange
        /// returns a webhook URL and channel. The state is encrypted with SessionEncryption, and
        /// both it and redirect_uri are URL-encoded so their reserved characters survive as query
        /// values. The URL is returned as JSON in redirecturl rather than as a redirect.
        /// </summary>
        private ActionResult GetSlackRedir(string stateToken) {
            string redirUri = "https://slack.com/oauth/v2/authorize?scope=incoming-webhook&client_id=" + ValdeRo.Config.AxConfig.Current.SlackClientId;
            var subInstance = HostUrlFunctions.GetSubInstanceObject(HttpContext);
            redirUri = redirUri + "&redirect_uri=" + WebUtility.UrlEncode(GetRedirectUrlFromSlack(subInstance))
                + "&state=" + WebUtility.UrlEncode(SessionEncryption.SessionEncrypt(HttpContext, stateToken));
            return Json(new ResponseObject() { success = true, redirecturl = redirUri });
        }

        /// <summary>
        /// Creates and saves one subscription and answers with its NotificationJs. The public
        /// AddSubscription calls it for email and Teams with every Slack argument null, and
        /// SlackRegisterUser calls it for Slack. The delivery method is derived from which URL is
        /// non-null, Slack first: a Slack hook wins over a Teams URL, and with neither the method
        /// is Email.
        /// </summary>
        private ActionResult AddSubscription(User currentUser, Guid? targetId, Notification.EntryType targetType, Notification.SubscriptionRate subscriptionRate,
            string slackAccessToken, string slackHookUrl, string slackManageUrl, string slackChannel, string msTeamsUrl) {

            var session = _DbSessionManager.Current();
            var method = slackHookUrl != null ? Notification.NotificationMethod.Slack : msTeamsUrl != null ? Notification.NotificationMethod.MsTeams : Notification.NotificationMethod.Email;
            // The Digest (daily) rate is allowed only for email. The public action applies the
            // same rule, but this guard also covers calls coming from the Slack callback.
            if (method != Notification.NotificationMethod.Email && subscriptionRate == Notification.SubscriptionRate.Digest) {
                return Json(new ResponseObject() { success = false, message = "Daily notifications not supported for Slack or Microsoft Teams." });
            }

            // Email and Teams subscriptions are rejected when an identical one exists. Slack
            // always passes this test, because SlackRegisterUser ran IsSlackSubscriptionPresent
            // before calling.
            if ((method == Notification.NotificationMethod.Email
                && !Notification.IsEmailSubscriptionPresent(currentUser.Id, targetId, targetType, subscriptionRate, session))
                || (method == Notification.NotificationMethod.MsTeams
                && !Notification.IsMsTeamsSubscriptionPresent(currentUser.Id, targetId, targetType, msTeamsUrl, subscriptionRate, session))
                || method == Notification.NotificationMethod.Slack) {

                var subscription = new Notification() {
                    SubscriberId = currentUser.Id,
                    TargetId = targetId,
                    TargetType = targetType,
                    SubscriptionType = subscriptionRate
                };
                if (method == Notification.NotificationMethod.Slack) {
                    subscription.SlackAccessToken = slackAccessToken;
                    subscription.SlackWebhookUrl = slackHookUrl;
                    subscription.SlackManageUrl = slackManageUrl;
                    subscription.SlackChannel = slackChannel;
                }
                else if (method == Notification.NotificationMethod.MsTeams) {
                    subscription.MsTeamsWebhookUrl = msTeamsUrl;
                }

                // Display fields for the response. An All target keeps "Everything", and a
                // filesystem target fills only the workspace name. A shortcut target takes its
                // project name from the shortcut and its workspace from the filesystem node
                // linking that shortcut among the user's files in the current sub-instance;
                // SingleOrDefault throws if more than one node points at it.
                var targetName = "Everything";
                string wsName = null;
                string projName = null;
                ShortcutKey shortcut = null;
                switch (targetType) {
                    case Notification.EntryType.Filesystem:
                        wsName = Filesystem.GetFilesystemByGuid(targetId.GetValueOrDefault(), session).DisplayName;
                        break;
                    case Notification.EntryType.Shortcut:
                        var userFs = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                        var filesystemEntries = FilesystemNode.GetFilesForUser(currentUser, userFs, true, false, session);
                        var fsNode = filesystemEntries.SingleOrDefault(entry => targetId == entry.TargetShortcut.Id);
                        var wp = Filesystem.GetFilesystemByGuid(fsNode.Filesystem.Id, session);
                        wsName = wp.DisplayName;

                        shortcut = ShortcutKey.GetFromId(targetId.GetValueOrDefault(), session);
                        targetName = shortcut.Name;
                        projName = targetName;
                        break;
                }
                // Saved before the DTO is built, so that subscription.Id holds the identifier
                // assigned on save.
                session.Save(subscription);

                // ShortcutType and ShortcutKey stay null, and PrototypeUrl is an empty string,
                // unless the target is a shortcut.
                var dto = new NotificationJs() {
                    Id = subscription.Id,
                    Name = targetName,
                    ProjectName = projName,
                    WorkspaceName = wsName,
                    TargetType = targetType,
                    ShortcutType = shortcut?.Type,
                    ShortcutKey = shortcut?.Shortcut,
                    TargetId = targetId,
                    Method = method,
                    SubRate = subscriptionRate,
                    SlackChannel = slackChannel,
                    MsTeamsUrl = subscription.MsTeamsWebhookUrl,
                    PrototypeUrl = GetShortcutPublicUrl(shortcut)
                };
                return Json(new ResponseObject<NotificationJs> { success = true, data = dto });
            }
            else {
                return Json(new ResponseObject() { success = false, message = "Notification already exists." });
            }
        }

        /// <summary>
        /// Returns whether the user may subscribe to the target. An All target needs no check.
        /// Otherwise the owning filesystem is found, through the shortcut's filesystem node for
        /// shortcuts, and any lookup error, including Value on a null targetIdGuid, ends as false.
        /// Owners and admins of the current sub-instance pass; anyone else needs a share mapping
        /// whose Accepted is true, so null or false is refused.
        /// </summary>
        private bool CheckUserTargetPermission(User currentUser, Guid? targetIdGuid, Notification.EntryType entryType, NHibernate.ISession session) {
            if (entryType != Notification.EntryType.All) {
                Filesystem fs = null;
                try {
                    if (entryType == Notification.EntryType.Shortcut) {
                        var file = ShortcutKey.GetFromId(targetIdGuid.Value, session);
                        var fsFile = FilesystemNode.GetFromTargetShortcut(file, session);
                        fs = fsFile.Filesystem;
                    }
                    else {
                        fs = Filesystem.GetFilesystemByGuid(targetIdGuid.Value, session);
                    }
                }
                catch { }
                if (fs == null) {
                    return false;
                }
                var subInstance = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                if (fs.User.Id != currentUser.Id && !currentUser.IsSubInstanceAdmin(subInstance)) {
                    var perm = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, fs, session);
                    if (perm == null || perm.Accepted != true) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Entry point for new subscriptions. targetId is a shortcut key for Shortcut targets, a
        /// Guid string for other non-All targets, and is ignored for All. Checks run in order:
        /// shortcut lookup, digest rule, permission, then a Teams URL is required when isMsTeams is
        /// set. Email and Teams subscriptions are saved at once; Slack returns only the authorize
        /// URL, and the record is created in SlackRegisterUser after consent.
        /// </summary>
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        public ActionResult AddSubscription(User currentUser, string targetId, string targetType, string subscriptionRate, string msTeamsUrl, bool isSlack = false, bool isMsTeams = false) {
            var session = _DbSessionManager.Current();
            var entryType = Notification.StringToEntryType(targetType);
            var subRate = Notification.StringToSubscriptionRate(subscriptionRate);

            Guid? targetIdGuid;
            if (entryType == Notification.EntryType.All) {
                targetIdGuid = null;
            }
            else if (entryType == Notification.EntryType.Shortcut) {
                var shortcut = ShortcutKey.GetFromShortcut(targetId, session);
                if (shortcut == null) {
                    return Json(new ResponseObject() { success = false, message = "Invalid shortcut provided." });
                }
                targetIdGuid = shortcut.Id;
            }
            else {
                // targetId must be a Guid string here; Guid.Parse throws on anything else.
                targetIdGuid = Guid.Parse(targetId);
            }

            if ((isSlack || isMsTeams) && subRate == Notification.SubscriptionRate.Digest) {
                return Json(new ResponseObject() { success = false, message = "Daily notifications not supported for Slack or Microsoft Teams." });
            }

            if (!CheckUserTargetPermission(currentUser, targetIdGuid, entryType, session)) {
                return Json(new ResponseObject() { success = false, message = "Invalid target provided, please refresh page and try again." });
            }

            if (isMsTeams && string.IsNullOrEmpty(msTeamsUrl)) {
                return Json(new ResponseObject() { success = false, message = "Invalid Microsoft Teams Webhook URL provided." });
            }

            // On the non-Slack path, Teams versus email is decided inside the helper by whether
            // msTeamsUrl is non-null, not by the isMsTeams flag.
            if (!isSlack) {
                return AddSubscription(currentUser, targetIdGuid, entryType, subRate, null, null, null, null, msTeamsUrl);
            }

            // For All targets the null Guid becomes Guid.Empty in the state, and SlackRegisterUser
            // turns it back into null.
            return GetSlackAddRedir(currentUser, targetIdGuid.GetValueOrDefault(), (int)entryType, (int)subRate);
        }

        /// <summary>
        /// Deletes a notification owned by the current user. A malformed id, an unknown id and
        /// another user's id all get the same "does not exist" reply, so the reply does not show
        /// whether another user's notification exists.
        /// </summary>
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        public async Task<ActionResult> DeleteSubscription(User currentUser, string notificationId) {
            var session = _DbSessionManager.Current();
            Notification notification = null;
            try {
                notification = Notification.GetNotificationByGuid(Guid.Parse(notificationId), session);
            }
            catch { }

            if (notification == null || notification.SubscriberId != currentUser.Id) {
                return Json(new ResponseObject() { success = false, message = "Notification does not exist." });
            }

            await session.DeleteAsync(notification);
            return Json(new ResponseObject() { success = true });
        }

        /// <summary>
        /// Removes every email notification of the user through DeleteAllEmailNotificationsForUser.
        /// Errors are swallowed, and success is reported either way.
        /// </summary>
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        public ActionResult DeleteLegacyEmailSubscriptions(User currentUser) {
            var session = _DbSessionManager.Current();

            try {
                Notification.DeleteAllEmailNotificationsForUser(currentUser.Id, session);
            }
            catch { }

            return Json(new ResponseObject() { success = true });
        }

        /// <summary>
        /// Changes the target, the rate and, for Teams, the webhook URL of an owned notification;
        /// the delivery method itself does not change. Checks run in order: ownership, target
        /// resolution, duplicate email, digest rule for non-email, then permission. The changed
        /// notification was loaded through the current session and is not saved explicitly here.
        /// </summary>
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        public ActionResult EditSubscription(User currentUser, string notificationId,
            string newTargetId, string newTargetType, string newSubRate, string newMsTeamsUrl = null) {

            var session = _DbSessionManager.Current();

            Notification notification = null;
            try {
                notification = Notification.GetNotificationByGuid(Guid.Parse(notificationId), session);
            }
            catch { }
            if (notification == null || notification.SubscriberId != currentUser.Id) {
                return Json(new ResponseObject() { success = false, message = "Notification does not exist." });
            }

            var isEmail = notification.GetNotificationMethod() == Notification.NotificationMethod.Email;
            var newTargetType1 = Notification.StringToEntryType(newTargetType);
            var newSubRate1 = Notification.StringToSubscriptionRate(newSubRate);
            Guid? newTargetGuid;
            if (newTargetType1 == Notification.EntryType.All) {
                newTargetGuid = null;
            }
            else if (newTargetType1 == Notification.EntryType.Shortcut) {
                var newTargetShortcut = ShortcutKey.GetFromShortcut(newTargetId, session);
                if (newTargetShortcut == null) {
                    return Json(new ResponseObject() { success = false, message = "Invalid shortcut provided." });
                }
                newTargetGuid = newTargetShortcut.Id;
            }
            else {
                newTargetGuid = Guid.Parse(newTargetId);
            }

            // The duplicate check applies only when the notification's method is email.
            if (isEmail && Notification.IsEmailSubscriptionPresent(currentUser.Id, newTargetGuid, newTargetType1, newSubRate1, session)) {
                return Json(new ResponseObject() { success = false, message = "Notification already exists." });
            }

            if (!isEmail && newSubRate1 == Notification.SubscriptionRate.Digest) {
                return Json(new ResponseObject() { success = false, message = "Daily notifications not supported for Slack or Microsoft Teams." });
            }

            if (!CheckUserTargetPermission(currentUser, newTargetGuid, newTargetType1, session)) {
                return Json(new ResponseObject() { success = false, message = "Invalid target provided, please refresh page and try again." });
            }

            var isMsTeams = notification.GetNotificationMethod() == Notification.NotificationMethod.MsTeams;
            // An empty newMsTeamsUrl keeps the stored webhook. Slack fields are not touched here;
            // a Slack channel is changed through ChangeSlackChannel.
            if (isMsTeams && !string.IsNullOrEmpty(newMsTeamsUrl)) {
                notification.MsTeamsWebhookUrl = newMsTeamsUrl;
            }

            notification.TargetId = newTargetGuid;
            notification.TargetType = newTargetType1;
            notification.SubscriptionType = newSubRate1;
            notification.ModifiedOn = DateTime.UtcNow;

            var targetName = "Everything";
            string wsName = null;
            string projName = null;
            ShortcutKey shortcut = null;
            // Unlike the private AddSubscription, a filesystem target here puts the display name
            // into Name as well as into WorkspaceName.
            switch (newTargetType1) {
                case Notification.EntryType.Filesystem:
                    targetName = Filesystem.GetFilesystemByGuid(newTargetGuid.GetValueOrDefault(), session).DisplayName;
                    wsName = targetName;
                    break;
                case Notification.EntryType.Shortcut:
                    var userFs = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                    var filesystemEntries = FilesystemNode.GetFilesForUser(currentUser, userFs, true, false, session);
                    var fsNode = filesystemEntries.SingleOrDefault(entry => newTargetGuid == entry.TargetShortcut.Id);
                    var wp = Filesystem.GetFilesystemByGuid(fsNode.Filesystem.Id, session);
                    wsName = wp.DisplayName;

                    shortcut = ShortcutKey.GetFromId(newTargetGuid.GetValueOrDefault(), session);
                    targetName = shortcut.Name;
                    projName = targetName;
                    break;
            }

            var dto = new NotificationJs() {
                Id = notification.Id,
                Name = targetName,
                ProjectName = projName,
                WorkspaceName = wsName,
                TargetType = notification.TargetType,
                ShortcutType = shortcut?.Type,
                ShortcutKey = shortcut?.Shortcut,
                TargetId = notification.TargetId,
                Method = notification.GetNotificationMethod(),
                SubRate = notification.SubscriptionType,
                SlackChannel = notification.SlackChannel,
                MsTeamsUrl = notification.MsTeamsWebhookUrl,
                PrototypeUrl = GetShortcutPublicUrl(shortcut)
            };
            return Json(new ResponseObject<NotificationJs> { success = true, data = dto });
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no shortcut, so DTOs for
        /// non-shortcut targets carry "" as PrototypeUrl.
        /// </summary>
        private string GetShortcutPublicUrl(ShortcutKey shortcut) {
            if (shortcut == null) {
                return String.Empty;
            }

            return HostUrlFunctions.BuildPrototypeUrl(HttpContext, shortcut);
        }

        /// <summary>
        /// Lists the user's notifications for the settings page. A Shortcut target appears only if
        /// one of the user's filesystem nodes in the current sub-instance links that shortcut;
        /// otherwise the notification is skipped without notice. Filesystem targets are loaded
        /// directly, All targets get Name "ALL" with TargetId Guid.Empty, and any other TargetType
        /// is left out.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpGet]
        [AllowReadOnlyMode]
        [IsJson]
        public ActionResult GetUserSubscriptions(User currentUser) {
            var session = _DbSessionManager.Current();
            var userFs = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var notifications = Notification.GetNotificationsByUserId(currentUser.Id, session);
            var filesystemEntries = FilesystemNode.GetFilesForUser(currentUser, userFs, true, false, session);
            var list = new List<NotificationJs>();
            foreach (var notification in notifications) {
                if (notification.TargetType == Notification.EntryType.Shortcut) {
                    // The match runs over the in-memory entries once per notification;
                    // SingleOrDefault throws when two nodes target the same shortcut.
                    var entry = filesystemEntries.SingleOrDefault(entry => notification.TargetId == entry.TargetShortcut.Id);
                    if (entry == null) {
                        continue;
                    }

                    var ws = Filesystem.GetFilesystemByGuid(entry.Filesystem.Id, session);
                    var wsName = ws.DisplayName;
                    var prototypeUrl = HostUrlFunctions.BuildPrototypeUrl(HttpContext, entry.TargetShortcut);

                    var dto = new NotificationJs() {
                        Id = notification.Id,
                        Name = entry.TargetShortcut.Name,
                        ProjectName = entry.TargetShortcut.Name,
                        WorkspaceName = wsName,
                        TargetId = entry.TargetShortcut.Id,
                        TargetType = Notification.EntryType.Shortcut,
                        ShortcutType = entry.TargetShortcut.Type,
                        ShortcutKey = entry.TargetShortcut.Shortcut,
                        Method = notification.GetNotificationMethod(),
                        SlackChannel = notification.SlackChannel,
                        SubRate = notification.SubscriptionType,
                        MsTeamsUrl = notification.MsTeamsWebhookUrl,
                        Type = notification.Type,
                        PrototypeUrl = prototypeUrl
                    };
                    list.Add(dto);
                }
                else if (notification.TargetType == Notification.EntryType.Filesystem) {
                    //for legacy subscribed to entire projects
                    var ws = Filesystem.GetFilesystemByGuid(notification.TargetId.GetValueOrDefault(), session);
                    var dto = new NotificationJs() {
                        Id = notification.Id,
                        Name = ws.DisplayName,
                        WorkspaceName = ws.DisplayName,
                        TargetId = ws.Id,
                        TargetType = Notification.EntryType.Filesystem,
                        Method = notification.GetNotificationMethod(),
                        SlackChannel = notification.SlackChannel,
                        SubRate = notification.SubscriptionType,
                        MsTeamsUrl = notification.MsTeamsWebhookUrl,
                        Type = notification.Type,
                    };
                    list.Add(dto);
                }
                else if (notification.TargetType == Notification.EntryType.All) {
                    var dto = new NotificationJs() {
                        Id = notification.Id,
                        Name = "ALL",
                        TargetId = Guid.Empty,
                        TargetType = Notification.EntryType.All,
                        Method = notification.GetNotificationMethod(),
                        SlackChannel = notification.SlackChannel,
                        SubRate = notification.SubscriptionType,
                        MsTeamsUrl = notification.MsTeamsWebhookUrl,
                        Type = notification.Type,
                    };
                    list.Add(dto);
                }
            }

            var listDto = new ListJs<NotificationJs>() {
                Items = list
            };
            return Json(new ResponseObject<ListJs<NotificationJs>> { success = true, data = listDto });
        }

        /// <summary>
        /// Lists the Visitor-type notifications. The shortcuts are loaded in one query and matched
        /// in memory, and a notification whose shortcut is not found is skipped. Unlike
        /// GetUserSubscriptions, no workspace is resolved, and every entry is reported as a
        /// Shortcut target.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [Route("notification/GetUserVisitorSubscriptions")] //new name
        [Route("notification/GetUserGuestSubscriptions")] //previous naming for backward compatibility
        [HttpGet]
        [AllowReadOnlyMode]
        [IsJson]
        public ActionResult GetUserVisitorSubscriptions(User currentUser) {
            var session = _DbSessionManager.Current();
            var notifications = Notification.GetNotificationsByUserId(currentUser.Id, session, Notification.NotificationType.Visitor);
            // The targets are read with TargetId.Value, since Visitor notifications are handled
            // here as shortcut targets.
            var shortcutsSubscribed = ShortcutKey.GetFromId(notifications.Select(s => s.TargetId.Value), session).ToList();
            var list = new List<NotificationJs>();
            foreach (var notification in notifications) {
                var file = shortcutsSubscribed.SingleOrDefault(entry => notification.TargetId == entry.Id);
                if (file == null) {
                    continue;
                }

                var prototypeUrl = HostUrlFunctions.BuildPrototypeUrl(HttpContext, file);

                var dto = new NotificationJs() {
                    Id = notification.Id,
                    Name = file.Name,
                    ProjectName = file.Name,
                    TargetId = file.Id,
                    TargetType = Notification.EntryType.Shortcut,
                    ShortcutType = file.Type,
                    ShortcutKey = file.Shortcut,
                    Method = notification.GetNotificationMethod(),
                    SlackChannel = notification.SlackChannel,
                    SubRate = notification.SubscriptionType,
                    MsTeamsUrl = notification.MsTeamsWebhookUrl,
                    Type = notification.Type,
                    PrototypeUrl = prototypeUrl
                };
                list.Add(dto);
            }

            var listDto = new ListJs<NotificationJs>() {
                Items = list
            };
            return Json(new ResponseObject<ListJs<NotificationJs>> { success = true, data = listDto });
        }

        /// <summary>
        /// Returns the user's stored notification settings, one NotificationSettingJs per row, with
        /// no defaults added for types that have no row.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpGet]
        [AllowReadOnlyMode]
        [IsJson]
        public ActionResult GetNotificationSettings(User currentUser) {
            var session = _DbSessionManager.Current();
            var settings = NotificationSetting.GetNotificationSettingsByUserId(currentUser.Id, session);
            var list = new List<NotificationSettingJs>();
            foreach (var setting in settings) {
                var settingDto = new NotificationSettingJs() {
                    NotificationType = setting.NotificationType,
                    ProjectCommentsType = setting.ProjectCommentsType
                };
                list.Add(settingDto);
            }

            var listDto = new ListJs<NotificationSettingJs>() {
                Items = list
            };
            return Json(new ResponseObject<ListJs<NotificationSettingJs>> { success = true, data = listDto });
        }

        /// <summary>
        /// Upserts the setting for one notification type. An existing row gets the new comments
        /// type and a fresh ModifiedOn; otherwise a new row is saved. If the lookup throws, which
        /// SingleOrDefault does when more than one row matches, the setting is treated as absent
        /// and a new row is added.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        [SkipLicenseCheck]
        [IsJson]
        public ActionResult SaveNotificationSettings(User currentUser, Notification.NotificationMethod notificationType, NotificationSetting.ProjectCommentsMethod projectCommentsType) {
            var session = _DbSessionManager.Current();

            NotificationSetting existing = null;
            try {
                existing = NotificationSetting.GetNotificationsByUserAndNotificationType(currentUser.Id, notificationType, session).SingleOrDefault();
            }
            catch { }

            if (existing != null) {
                existing.ProjectCommentsType = projectCommentsType;
                existing.ModifiedOn = DateTime.UtcNow;
            }
            else {
                existing = new NotificationSetting() {
                    UserId = currentUser.Id,
                    NotificationType = notificationType,
                    ProjectCommentsType = projectCommentsType,
                };
                session.Save(existing);
            }

            var dto = new NotificationSettingJs() {
                NotificationType = existing.NotificationType,
                ProjectCommentsType = existing.ProjectCommentsType
            };

            // After the setting is stored, the user's notification events are brought in line with
            // the chosen comments type.
            NotificationEventToUser.UpdateUserNotificationEvents(currentUser, projectCommentsType, session);

            return Json(new ResponseObject<NotificationSettingJs> { success = true, data = dto });
        }

        /// <summary>
        /// Lists mute items with display names. Page items are matched against all of the user's
        /// filesystems from FilesystemService, archived ones included. Project items are matched
        /// against the user's filesystem nodes in the current sub-instance. Items whose target is
        /// not found are dropped, while items of any other type are kept with null names.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpGet]
        [AllowReadOnlyMode]
        [IsJson]
        public async Task<ActionResult> GetNotificationMuteItems(User currentUser) {
            var fsState = await _FilesystemService.GetUserFilesystems(currentUser, new LoadWorkspacesOptions() { IncludeArchivedFilesystems = true });

            var session = _DbSessionManager.Current();
            var userFs = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var muteItems = NotificationMuteItem.GetNotificationMuteItemsByUserId(currentUser.Id, session);
            var filesystemEntries = FilesystemNode.GetFilesForUser(currentUser, userFs, true, false, session);

            var list = new List<NotificationMuteItemJs>();
            foreach (var muteItem in muteItems) {
                bool skip = false;
                var targetId = muteItem.TargetId;

                string projectName = null;
                string wsName = null;
                switch (muteItem.TargetType) {
                    case NotificationMuteItem.ItemType.Page:
                        var ws = fsState.AllFilesystems.SingleOrDefault(fsEntry => fsEntry.Id == targetId);
                        if (ws == null) {
                            skip = true;
                        }
                        else {
                            wsName = ws.Name ?? Filesystem.DEFAULT_WORKSPACE_NAME;
                        }
                        break;
                    case NotificationMuteItem.ItemType.Project:
                        var entry = filesystemEntries.SingleOrDefault(entry => targetId == entry.TargetShortcut.Id);
                        if (entry == null) {
                            skip = true;
                        }
                        else {
                            var wp = Filesystem.GetFilesystemByGuid(entry.Filesystem.Id, session);
                            var shortcut = ShortcutKey.GetFromId(targetId.GetValueOrDefault(), session);

                            wsName = wp.DisplayName;
                            projectName = shortcut.Name;
                        }
                        break;
                }

                if (!skip) {
                    var dto = new NotificationMuteItemJs() {
                        Id = muteItem.Id,
                        NotificationType = muteItem.NotificationType,
                        TargetType = muteItem.TargetType,
                        TargetId = targetId,
                        WorkspaceName = wsName,
                        ProjectName = projectName
                    };
                    list.Add(dto);
                }
            }

            var listDto = new ListJs<NotificationMuteItemJs>() {
                Items = list
            };
            return Json(new ResponseObject<ListJs<NotificationMuteItemJs>> { success = true, data = listDto });
        }

        /// <summary>
        /// Mutes notifications for one method and target. For Project targets, targetId may be a
        /// Guid or a shortcut key; for other types only a Guid is used, and unparsable text leaves
        /// the target null, as an empty targetId does. A mute item identical in user, method,
        /// target and type is refused.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        [SkipLicenseCheck]
        [IsJson]
        public ActionResult AddNotificationMuteItem(User currentUser, Notification.NotificationMethod notificationType, string targetId, NotificationMuteItem.ItemType targetType) {
            var session = _DbSessionManager.Current();

            Guid? targetIdGuid = null;
            if (!string.IsNullOrEmpty(targetId)) {
                if (targetType == NotificationMuteItem.ItemType.Project) {
                    if (Guid.TryParse(targetId, out var targetIdGuidV)) {
                        targetIdGuid = targetIdGuidV;
                    }
                    else {
                        var shortcut = ShortcutKey.GetFromShortcut(targetId, session);
                        if (shortcut == null) {
                            return Json(new ResponseObject() { success = false, message = "Invalid shortcut provided." });
                        }
                        targetIdGuid = shortcut.Id;
                    }
                }
                else {
                    if (Guid.TryParse(targetId, out var targetIdGuidV)) {
                        targetIdGuid = targetIdGuidV;
                    }
                }
            }

            if (NotificationMuteItem.IsNotificationMuteItemPresent(currentUser.Id, notificationType, targetIdGuid, targetType, session)) {
                return Json(new ResponseObject() { success = false, message = "Mute item already exists." });
            }

            var item = new NotificationMuteItem() {
                UserId = currentUser.Id,
                NotificationType = notificationType,
                TargetId = targetIdGuid,
                TargetType = targetType
            };
            session.Save(item);

            // Once the item is saved, the user's existing event links for that shortcut or
            // filesystem are deactivated; with a null target this step is skipped.
            if (targetIdGuid.HasValue) {
                if (targetType == NotificationMuteItem.ItemType.Project) {
                    NotificationEventToUser.DeactivateByUserAndShortcut(currentUser, targetIdGuid.Value, session);
                }
                else if (targetType == NotificationMuteItem.ItemType.Page) {
                    NotificationEventToUser.DeactivateByUserAndFilesystem(currentUser, targetIdGuid.Value, session);
                }
            }

            string projectName = null;
            string wsName = null;
            // Names for the response. A Page target uses the filesystem's Name. A Project target
            // resolves its workspace through the user's filesystem node, the same way
            // GetNotificationMuteItems does.
            switch (targetType) {
                case NotificationMuteItem.ItemType.Page:
                    wsName = Filesystem.GetFilesystemByGuid(targetIdGuid.GetValueOrDefault(), session).Name;                    
                    break;
                case NotificationMuteItem.ItemType.Project:
                    var userFs = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                    var filesystemEntries = FilesystemNode.GetFilesForUser(currentUser, userFs, true, false, session);
                    var entry = filesystemEntries.SingleOrDefault(entry => targetIdGuid == entry.TargetShortcut.Id);
                    var wp = Filesystem.GetFilesystemByGuid(entry.Filesystem.Id, session);
                    var shortcut = ShortcutKey.GetFromId(targetIdGuid.GetValueOrDefault(), session);

                    wsName = wp.DisplayName;
                    projectName = shortcut.Name;
                    break;
            }

            var dto = new NotificationMuteItemJs() {
                Id = item.Id,
                NotificationType = item.NotificationType,
                TargetId = item.TargetId,
                TargetType = item.TargetType,
                ProjectName = projectName,
                WorkspaceName = wsName
            };
            return Json(new ResponseObject<NotificationMuteItemJs> { success = true, data = dto });
        }

        /// <summary>
        /// Deletes an owned mute item and then updates the user's events for the removed item. The
        /// object is still held in memory after session.Delete, so its fields can still be passed
        /// to UpdateUserNotificationEventsByRemovedMuteItem.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpPost]
        [SkipLicenseCheck]
        [IsJson]
        public ActionResult DeleteNotificationMuteItem(User currentUser, string notificationMuteItemId) {
            var session = _DbSessionManager.Current();

            NotificationMuteItem notificationMuteItem = null;
            try {
                notificationMuteItem = NotificationMuteItem.GetNotificationMuteItemByGuid(Guid.Parse(notificationMuteItemId), session);
            }
            catch { }

            if (notificationMuteItem == null || notificationMuteItem.UserId != currentUser.Id) {
                return Json(new ResponseObject() { success = false, message = "Notification Mute Item does not exist." });
            }

            session.Delete(notificationMuteItem);
            NotificationEventToUser.UpdateUserNotificationEventsByRemovedMuteItem(currentUser, notificationMuteItem, session);

            return Json(new ResponseObject() { success = true });
        }


        /// <summary>
        /// Returns CommonUtils.TimeZonesList wrapped in a ListJs; currentUser is bound for the
        /// Authentication attribute and not used otherwise.
        /// </summary>
        [Authentication(AuthenticationRole.User)]
        [HttpGet]
        [AllowReadOnlyMode]
        [IsJson]
        public ActionResult GetTimeZones(User currentUser) {
            var list = CommonUtils.TimeZonesList;
            var listDto = new ListJs<TimeZoneJs>() {
                Items = list
            };
            return Json(new ResponseObject<ListJs<TimeZoneJs>> { success = true, data = listDto });
        }
    }
}
