using ValdeRo.Utility;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Profiling;
using Quaratia.Cloud.Shared.Utils;
using zalledor.Authentication;
using zalledor.Extensions;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Joonasw.AspNetCore.SecurityHeaders;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IssueByShortcutListJs = ValdeRo.Shared.Models.IssueByShortcutListJs;
using static ValdeRo.Shared.Models.DiscussionsItem;
using zalledor.Infrastructure;
using UserSuggestions = ValdeRo.Shared.Models.UserSuggestions;

namespace zalledor.Controllers
{
    /// <summary>
    /// Every public action is reachable as issue/{ActionName} except GetScreenshot, whose absolute
    /// route /gss/{*path} replaces the prefix. JsonOrJsonp and Jsonp come from the JsonpController
    /// base and pick JSON or JSONP output for the current request.
    /// </summary>
    [Route("issue/[action]")]
    public class IssueController : JsonpController
    {
        /// <summary>
        /// Source of the per-request NHibernate ISession through Current(). Every action reads and
        /// writes entities through that one session, so objects loaded in different helpers of the
        /// same request are the same tracked instances.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        /// <summary>
        /// Gives the signed-in user's token and guid. GetUserId trusts UserGuid only when Valid is
        /// set, and VerifyOptionalUser takes GetUserToken as its first source of a utoken before
        /// looking at the form and the query string.
        /// </summary>
        private readonly UserAuthentication _UserAuthentication;
        /// <summary>
        /// Identifies a visitor who has been given an identity but is not a signed-in user.
        /// GetUserId falls back to it, and GetVisitorSso builds a profile from it when no usable
        /// utoken is present.
        /// </summary>
        private readonly VisitorAuthentication _VisitorAuthentication;
        /// <summary>
        /// Resolves users to SSO profiles (nickname, email, image) and validates raw utoken
        /// strings. The single-user overload also refreshes the stored email before returning the
        /// profile, and the list overloads return a dictionary keyed by user guid.
        /// </summary>
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly IPrototypeService _PrototypeService;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly MentionsService _MentionsService;
        private readonly NotificationService _NotificationService;
        private readonly FeedService _FeedService;
        private readonly UserActions _UserActions;
        /// <summary>
        /// Supplies the CDN base URL used in screenshot links and the unread-comments start date.
        /// Threads whose latest change is not after that date are never flagged unread unless they
        /// carry an unread mention.
        /// </summary>
        private readonly Current _Current;
        /// <summary>
        /// Holds serialized responses keyed by the client's tag. ReturnAndCacheResponse writes them
        /// and GetResponse reads each one once and then deletes it.
        /// </summary>
        private readonly ICachedResponseStore _CachedResponseStore;
        private readonly IIndexService _IndexService;

        /// <summary>
        /// Returns a function that turns a list of ValidationCriteria into an error ActionResult,
        /// or null when every criterion holds. Each caller returns that result at once when it is
        /// not null, so no database work happens after a failed check.
        /// </summary>
        private Func<IEnumerable<ValidationCriteria>, ActionResult> GetValidator() =>
            Request.IsJsonp() ? Validator.JsonValidate : Validator.JsonValidate;

        public IssueController(DbSessionManager dbSessionManager,
                               UserAuthentication userAuthentication,
                               VisitorAuthentication visitorAuthentication,
                               ProxyAuthentication proxyAuthentication,
                               IPrototypeService prototypeService,
                               IPushNotificationsService pushNotificationsService,
                               MentionsService mentionsService,
                               NotificationService notificationService,
                               FeedService feedService,
                               UserActions userActions,
                               Current current,
                               ICachedResponseStore cachedResponseStore,
                               IIndexService indexService)
        {
            _DbSessionManager = dbSessionManager;
            _UserAuthentication = userAuthentication;
            _VisitorAuthentication = visitorAuthentication;
            _ProxyAuthentication = proxyAuthentication;
            _PrototypeService = prototypeService;
            _PushNotificationsService = pushNotificationsService;
            _MentionsService = mentionsService;
            _NotificationService = notificationService;
            _FeedService = feedService;
            _UserActions = userActions;
            _Current = current;
            _CachedResponseStore = cachedResponseStore;
            _IndexService = indexService;
        }

        /// <summary>
        /// Returns whichever auth token the client should send with later feedback calls for this
        /// shortcut. Read-only mode is allowed because nothing is written.
        /// </summary>
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public ActionResult GetAuthToken(string shortcut)
        {
            // The viewer cookie token scoped to this shortcut wins. The signed-in user's token is
            // used only when there is no such cookie, and when both are null the response carries
            // an empty string so the client always gets a string.
            var creator = ViewerAuthentication.GetViewerCookieToken(Request, shortcut) ?? _UserAuthentication.GetUserToken();
            var response = new { success = true, token = creator ?? "" };
            return JsonOrJsonp(response);
        }

        [IsJson]
        [AllowReadOnlyMode]
        public ActionResult Authenticate(string shortcut, string password)
        {
            // Password check for a protected shortcut. When it succeeds a viewer auth token is
            // issued and also set on the response.
            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, _DbSessionManager.Current());
            // An empty password is turned into null, so a request without a password matches a
            // shortcut whose Password is null, while an empty string never matches a stored
            // password.
            password = password == "" ? null : password;
            // Both conditions must hold before a token is issued. A shortcut with a UserAccessSalt
            // value falls through to success=false even when the password matches.
            if (shortcutKey != null && password == shortcutKey.Password)
            {
                if (!shortcutKey.UserAccessSalt.HasValue)
                {
                    // Writes the viewer auth cookie on the response and returns the same token in
                    // the JSON body, so cookie-less clients can pass it back explicitly.
                    var token = ViewerAuthentication.CreateAndSetViewerAuthToken(Response, shortcutKey, string.Empty);
                    return JsonOrJsonp(new { success = true, token = token });
                }
            }
            return JsonOrJsonp(new { success = false });
        }

        /// <summary>
        /// Creates a new thread on a page. It may first create the page's package-info row, then
        /// assigns a free pin number, finalizes attached screenshots and notifies every downstream
        /// service before returning the new issue's JSON.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> Add(string token, string tag, string shortcut, string pageId, string pageName, string userId,
            string creator, string description, bool isRichText, ShortcutKey shortcutKey = null, string images = null,
            int? x = null, int? y = null, float? relativeX = null, float? relativeY = null, string color = null, int? pinNumber = null)
        {
            // All six values are required. A missing one returns the validator's error before the
            // user checks and before any database access.
            var validation = new List<ValidationCriteria> {
                ValidationCriteria.Required(tag, "tag"),
                ValidationCriteria.Required(shortcut, "shortcut"),
                ValidationCriteria.Required(pageId, "pageId"),
                ValidationCriteria.Required(pageName, "pageName"),
                ValidationCriteria.Required(description, "description"),
                ValidationCriteria.Required(creator, "creator")
            };
            var result = GetValidator()(validation);
            if (result != null) { return result; }

            // VerifyRequiredUser refuses anonymous posts (empty userId) on expo, online and RP9+
            // targets. VerifyOptionalUser then proves that a supplied userId belongs to the
            // caller's token, so a client cannot post under another user's id.
            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            // Stays null unless the page-existence check below loads the prototype pages. The
            // value is passed on to the feed service as is.
            List<ProjectPage> prPages = null;
            try
            {
                var session = _DbSessionManager.Current();

                // Guid.Parse throws FormatException on a malformed pageId. The outer catch turns
                // that into a failure response carrying the exception message.
                var protoPkgInfo = PrototypePackageInfo.GetFromPackageAndShortcut(Guid.Parse(pageId), shortcutKey, session);
                if (protoPkgInfo != null)
                {
                    // The page check runs only for shortcuts that are not online and that are
                    // either expo or target an RP9+ prototype. There the package id must match
                    // some page's OriginalId, otherwise the thread is refused.
                    if (!shortcutKey.Type.Online())
                    {
                        if (shortcutKey.Type.Expo() || (shortcutKey.TargetPrototype != null && shortcutKey.TargetPrototype.IsRp9OrGreater))
                        {
                            prPages = await _PrototypeService.GetPages(shortcutKey);
                            if (!prPages.Exists(page => protoPkgInfo.PackageId.Equals(page.OriginalId)))
                            {
                                throw new Exception("This page has been deleted."); // Not localized because this should never happen
                            }
                        }
                    }
                    // Keeps the stored page name in step with the name the client sees. The row is
                    // updated only when the names differ.
                    if (protoPkgInfo.PageName != pageName)
                    {
                        protoPkgInfo.PageName = pageName;
                        session.Update(protoPkgInfo);
                    }
                }
                else
                {
                    // First thread on this page for this shortcut. A package-info row linking the
                    // page guid to the shortcut is created, and the new issue hangs off it.
                    protoPkgInfo = new PrototypePackageInfo()
                    {
                        PackageId = Guid.Parse(pageId),
                        PageName = pageName,
                        ShortcutKey = shortcutKey
                    };
                    session.Save(protoPkgInfo);
                }

                // An empty userId means an anonymous poster. The guid and user stay null, and only
                // the free-text creator name identifies the author.
                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid == null ? null : ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session);

                // A rich-text description arrives as JSON. Its plain-text form fills Description
                // and is used for email, while the JSON itself is kept in DescriptionRichText;
                // plain-text posts store no rich copy.
                var issuePlainText = isRichText ? ConvertToPlainTextFromRichText(description) : description;
                var issueRichText = isRichText ? description : null;
                var newIssue = Issue.CreateIssue(protoPkgInfo, userGuid, creator, issuePlainText, issueRichText, session, x, y, relativeX, relativeY, color, pinNumber);

                MentionsResult mentionsResult = null;
                // Mentions are parsed only for rich text written by a known user. Anonymous or
                // plain-text posts leave mentionsResult null, which skips mention notifications
                // further down.
                if (isRichText && user is not null)
                {
                    mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(newIssue, user, description, session);
                }

                // A requested pin number is treated as a starting point rather than a fixed value.
                // It is moved up until it collides with no other pin on the shortcut.
                if (newIssue.PinNumber is not null)
                {
                    // Loads every issue of the shortcut with deleted ones included, so the numbers
                    // of deleted pins stay reserved and are not handed out again.
                    var issues = Issue.GetIssuesByShortcut(shortcutKey, session, 0, 0, Issue.SortByColumn.CreatedOn, true, includeDeleted: true);
                    var maybeCurrentIssue = issues.FirstOrDefault(i => i.Id == newIssue.Id);
                    if (maybeCurrentIssue is not null)
                    {
                        // The new issue may already show up in this query because it was created
                        // in the same session. It is taken out so that its own number does not
                        // count as taken.
                        issues.Remove(maybeCurrentIssue);
                    }
                    var usedPinNumbers = issues.Where(issue => issue.PinNumber.HasValue).Select(issue => issue.PinNumber.Value).ToArray();
                    // The search starts at the requested number, or at 1 when the request is zero
                    // or negative.
                    var startFrom = (newIssue.PinNumber is null || newIssue.PinNumber.Value <= 0) ? 1 : newIssue.PinNumber.Value;
                    int tempPinNumber;
                    // Counts up to the first unused number. For example, a request of 3 with used
                    // numbers {1,3,4} checks 3 and 4 and settles on 5, and a request of 0 with
                    // {1,2} settles on 3.
                    for (tempPinNumber = startFrom; usedPinNumbers.Contains(tempPinNumber); tempPinNumber++) { }
                    if (tempPinNumber != newIssue.PinNumber)
                    {
                        newIssue.PinNumber = tempPinNumber;
                    }
                }

                var imgList = new List<string>();
                // images holds preuploaded screenshot ids in array-string form. Both null and "[]"
                // mean no attachments.
                if (images != null && images != "[]")
                {
                    // The array is not parsed as JSON. Quotes, backslashes and brackets become
                    // spaces and the string is split on commas, so ["a","b"] yields " a " and " b
                    // ", which are trimmed below. A malformed id makes Guid.Parse throw into the
                    // outer catch.
                    var imgArr = images.Replace('"', ' ').Replace('\\', ' ').Replace('[', ' ').Replace(']', ' ').Split(',');

                    foreach (var imgId in imgArr)
                    {
                        var id = imgId.Trim();
                        // Binds the preuploaded screenshot row to the new issue and logs a Create
                        // change entry, both before the storage copy is tried.
                        IssueScreenshot.Finalize(Guid.Parse(id), newIssue.Id, creator, session);
                        IssueScreenshotChangeLog.Create(IssueScreenshotChangeLog.IssueScreenshotOperation.Create, Guid.Parse(id), newIssue, session);

                        var key = IssueScreenshot.BuildFbImgPath(id);
                        var thmKey = IssueScreenshot.BuildFbThumbnailPath(id);
                        try
                        {
                            // Sometimes S3 takes a bit to copy thumbnails. Adding a retry just in case.
                            await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, key, AxConfig.Current.S3FbImgPersist, key));
                            // The full image and its thumbnail are copied from the preupload
                            // location to the persistent one under unchanged keys. Only the
                            // thumbnail key is collected, for the feed entry and the email.
                            await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, thmKey, AxConfig.Current.S3FbImgPersist, thmKey));

                            imgList.Add(thmKey);
                        }
                        catch (Exception ex)
                        {
                            Log.LogExceptionWithId(Guid.NewGuid(), ex);
                            // A failed copy returns the error response at once. The feed, email,
                            // push, subscription and index steps below are skipped for this
                            // request.
                            return GetExceptionResponse(ex);
                        }
                    }
                }

                var mentionedUsersGuids = new List<Guid>();
                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null)
                {
                    mentionedUsersGuids = mentionsResult.MentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();
                }

                // The feed entry gets the ids of mentioned users and the thumbnail keys. prPages
                // is null unless the page check above ran.
                await _FeedService.Issue(session, DiscussionAction.Create, user, creator, newIssue, mentionedUsersGuids, imgList, prPages);

                // Sets the author's last-viewed time on this thread to the issue's creation time,
                // so their own new thread is not reported back to them as unread.
                UserIssueRead.UpdateUserLastViewedCommentTime(user, shortcutKey, newIssue, newIssue.CreatedOn, session);

                // A profile is fetched only for signed-in posters; the call also refreshes the
                // user's stored email. The profile feeds the email, the display name in the JSON
                // and the profile map in the response.
                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.New,
                    Shortcut = shortcut,
                    Creator = user,
                    CommenterName = creator,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = newIssue.Id,
                    ImgList = imgList,
                    Message = issuePlainText,
                    IssueText = issuePlainText,
                    MentionsResult = mentionsResult
                };
                // Email sending is started in the background and not awaited, so the response does
                // not wait for mail delivery.
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                // Subscribes the poster to the shortcut as a visitor when the rules allow it and
                // no subscription exists yet.
                await AddVisitorSubscription(user, shortcutKey, session);

                var newIssueImages = IssueScreenshot.GetIssueScreenshotsByIssue(newIssue, session);
                // A brand-new issue has no comments, so the comment list and the
                // comment-screenshot lookup passed to GetJsonObjectForIssue are built empty.
                var newIssueCommentImages = Enumerable.Empty<IssueComment>();
                var commentImages = Enumerable.Empty<IssueCommentScreenshot>().ToLookup(c => c.IssueCommentId.Value);
                var response = new ResponseObject<GetIssueJs>
                {
                    success = true,
                    data = new GetIssueJs
                    {
                        issue = GetJsonObjectForIssue(newIssue, newIssueCommentImages, newIssueImages, commentImages, profile),
                        pageId = pageId,
                        profile = profile != null ? profile.ToUserProfileJsDictionary() : null,
                    }
                };

                // Mention notifications go out only when at least one user was actually mentioned.
                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null && mentionsResult.MentionedUsers.Any())
                {
                    await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, shortcutKey, user, profile,
                        newIssue.Description, MentionSourceType.Issue, newIssue.IssueCode, newIssue.PackageInfo);
                }

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                // Tells other connected clients of the shortcut that its comments changed, so they
                // can refresh without polling.
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: newIssue,
                    currentUser: user));

                // Index new issue
                await _IndexService.IndexNewIssue(newIssue, pageName: protoPkgInfo?.PageName, user, node);

                // When the client sent a tag, the same response is also stored for a later
                // GetResponse call.
                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);

                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Appends a comment to an existing, undeleted thread of this shortcut. It follows the same
        /// attachment, notification and caching steps as Add, but the JSON returned describes only
        /// the new comment.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> AddComment(string token, string tag, string issueCode, string pageId,
            string userId, string commenter, string commentText, string shortcut, bool isRichText,
            string images = null, ShortcutKey shortcutKey = null)
        {
            // Only tag, issueCode, pageId and the comment text are required. Unlike Add, the
            // shortcut name and the commenter name may be missing.
            var validation = new List<ValidationCriteria> {
                ValidationCriteria.Required(tag, "tag"),
                ValidationCriteria.Required(issueCode, "issueCode"),
                ValidationCriteria.Required(pageId, "pageId"),
                ValidationCriteria.Required(commentText, "commenter")
            };
            var result = GetValidator()(validation);
            if (result != null) { return result; }

            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            try
            {
                var session = _DbSessionManager.Current();
                var issue = Issue.GetFromIssueCode(issueCode, session);

                Guid? userGuid = string.IsNullOrEmpty(userId) ? null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;

                // Comments are refused when the issue is missing, soft-deleted (DeletedOn set) or
                // owned by another shortcut. The thrown message reaches the client through the
                // catch below.
                if (issue is null || issue.DeletedOn is not null || !BelongsToShortcut(issue, shortcutKey))
                {
                    throw new Exception("Could not post new comment. This thread has been deleted.");
                }

                var newCommentObj = new IssueComment()
                {
                    Issue = issue,
                    Commenter = commenter,
                    CommentText = isRichText ? ConvertToPlainTextFromRichText(commentText) : commentText,
                    CommentTextRichText = isRichText ? commentText : null,
                    UserId = userGuid
                };
                // After the comment is saved, its author and creation time are copied onto the
                // issue's LastModifiedBy and ModifiedOn, so the thread reflects its latest
                // activity.
                session.Save(newCommentObj);
                issue.LastModifiedBy = newCommentObj.Commenter;
                issue.ModifiedOn = newCommentObj.CreatedOn;

                MentionsResult mentionsResult = null;
                if (isRichText && user is not null)
                {
                    mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(newCommentObj, user, commentText, session);
                }

                var imgList = new List<string>();
                if (images != null && images != "[]")
                {
                    // Same array-string parsing of screenshot ids as in Add.
                    var imgArr = images.Replace('"', ' ').Replace('\\', ' ').Replace('[', ' ').Replace(']', ' ').Split(',');

                    foreach (var imgId in imgArr)
                    {
                        var id = imgId.Trim();
                        // Comment screenshots are finalized against the comment's id, but their
                        // storage keys come from the IssueScreenshot path builders, so issue and
                        // comment images share one key scheme.
                        IssueCommentScreenshot.Finalize(Guid.Parse(id), newCommentObj.Id, commenter, session);
                        IssueCommentScreenshotChangeLog.Create(IssueCommentScreenshotChangeLog.CommentScreenshotOperation.Create, Guid.Parse(id), newCommentObj, session);

                        var key = IssueScreenshot.BuildFbImgPath(id);
                        var thmKey = IssueScreenshot.BuildFbThumbnailPath(id);
                        try
                        {
                            // Sometimes S3 takes a bit to copy thumbnails. Adding a retry just in case.
                            await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, key, AxConfig.Current.S3FbImgPersist, key));
                            await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, thmKey, AxConfig.Current.S3FbImgPersist, thmKey));

                            imgList.Add(thmKey);
                        }
                        catch (Exception ex)
                        {
                            Log.LogExceptionWithId(Guid.NewGuid(), ex);
                            return GetExceptionResponse(ex);
                        }
                    }
                }

                // Both texts are flattened for the email. Text that is already plain fails JSON
                // parsing and passes through unchanged.
                var issuePlainText = ConvertToPlainTextFromRichText(newCommentObj.Issue.Description);
                var commentPlainText = ConvertToPlainTextFromRichText(newCommentObj.CommentText);

                var mentionedUsersGuids = new List<Guid>();
                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null)
                {
                    mentionedUsersGuids = mentionsResult.MentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();
                }

                await _FeedService.Comment(session, DiscussionAction.Create, user,
                    newCommentObj.Commenter, newCommentObj, mentionedUsersGuids, imgList);

                // Moves the author's last-viewed marker on this thread to the new comment's time.
                UserIssueRead.UpdateUserLastViewedCommentTime(user, shortcutKey, issue, newCommentObj.CreatedOn, session);

                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.New,
                    Shortcut = shortcut,
                    Creator = user,
                    CommenterName = newCommentObj.Commenter,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = newCommentObj.Issue.Id,
                    CommentId = newCommentObj.Id,
                    ImgList = imgList,
                    Message = commentPlainText,
                    IssueText = issuePlainText,
                    MentionsResult = mentionsResult
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: user));

                // Index new comment
                await _IndexService.IndexNewComment(newCommentObj, issue.PackageInfo.PageName, user, node);

                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null && mentionsResult.MentionedUsers.Any())
                {
                    await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, shortcutKey, user, profile,
                        newCommentObj.CommentText, MentionSourceType.Comment, issue?.IssueCode, issue?.PackageInfo);
                }

                await AddVisitorSubscription(user, shortcutKey, session);

                // Only this comment's screenshots are loaded. The response does not include the
                // rest of the thread.
                var issueCommentImages = IssueCommentScreenshot.GetCommentScreenshotsByIssueComment(newCommentObj, session);
                var response = new ResponseObject<GetIssueCommentJs>
                {
                    success = true,
                    data = new GetIssueCommentJs
                    {
                        comment = GetJsonObjectForIssueComment(newCommentObj, issueCommentImages),
                        pageId = pageId,
                        profile = profile != null ? profile.ToUserProfileJsDictionary() : null
                    }
                };

                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);

                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// First half of the two-step attachment flow. The client uploads a base64 PNG and its
        /// thumbnail here and gets a new screenshot id. It later lists that id in images for Add,
        /// AddComment, UpdateIssue or UpdateComment, which finalize the row and copy the files to
        /// persistent storage.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.Viewer)]
        public async Task<ActionResult> ImagePreUpload(string image, string thumbnail, string type)
        {
            try
            {
                // Only a data URI containing the PNG base64 prefix is accepted. Any other image
                // string falls through to the Fail response at the end.
                if (image.Contains("data:image/png;base64,"))
                {
                    // Everything after the first comma is decoded. The thumbnail's prefix is not
                    // checked, and invalid base64 in either value throws into the catch.
                    var imgByteArr = Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]);
                    var thmByteArr = Convert.FromBase64String(thumbnail[(thumbnail.IndexOf(',') + 1)..]);

                    var session = _DbSessionManager.Current();
                    var result = Guid.Empty;

                    // "issue" creates an issue-screenshot row. Any other value, null included,
                    // creates a comment-screenshot row, and in both cases the new row's id names
                    // the storage keys.
                    if (type == "issue")
                    {
                        var issueImage = IssueScreenshot.Create(session);
                        result = issueImage.Id;
                    }
                    else
                    {
                        var issueCommentImage = IssueCommentScreenshot.Create(session);
                        result = issueCommentImage.Id;
                    }

                    var path = IssueScreenshot.BuildFbImgPath(result.ToString());
                    var thmPath = IssueScreenshot.BuildFbThumbnailPath(result.ToString());

                    // Sometimes S3 writes fail. Adding a retry just in case.
                    await Utility.RetryAction(() => AxStorage.UploadStreamToFileAsync(new System.IO.MemoryStream(imgByteArr), AxConfig.Current.S3FbImgPreupload, path));
                    // Both files go only to the preupload location. Moving them to persistent
                    // storage happens when an action finalizes the id.
                    await Utility.RetryAction(() => AxStorage.UploadStreamToFileAsync(new System.IO.MemoryStream(thmByteArr), AxConfig.Current.S3FbImgPreupload, thmPath));

                    return Json(new ImagePreUploadJs
                    {
                        success = true,
                        id = result
                    });
                }
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                GetExceptionResponse(ex);
            }
            // Reached for non-PNG input and after any exception. The client gets a plain Fail with
            // no message, because the error response built in the catch is not returned.
            return Json(ResponseObject.Fail);
        }

        /// <summary>
        /// Removes a screenshot's stored files and row. Delete, DeleteComment, UpdateIssue and
        /// UpdateComment also call it directly and ignore its result.
        /// </summary>
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.Viewer)]
        public ActionResult DeletePersistentImgAndThumb(string id, Guid? issueChangeLogId = null, Guid? commentChangeLogId = null)
        {
            var session = _DbSessionManager.Current();
            try
            {
                // The same id goes to both the issue-screenshot and the comment-screenshot delete,
                // so one call covers either kind. Each delete receives its own change-log id,
                // which callers set for at most one of them.
                IssueScreenshot.Delete(Guid.Parse(id), issueChangeLogId, session);
                IssueCommentScreenshot.Delete(Guid.Parse(id), commentChangeLogId, session);
                return JsonOrJsonp(ResponseObject.Success);
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as Fail instead of rethrown, so internal callers
                // carry on with their next step.
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                 return JsonOrJsonp(ResponseObject.Fail);
            }
        }

        /// <summary>
        /// Logically deletes a thread. It logs the delete, removes mentions and screenshots, clears
        /// read markers, then notifies and drops the issue from the search index.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> Delete(string token, string tag, string issueCode, string shortcut,
            string commenter, string userId, ShortcutKey shortcutKey = null)
        {
            var validation = new List<ValidationCriteria> {
                ValidationCriteria.Required(tag, "tag"),
                ValidationCriteria.Required(issueCode, "issueCode"),
                ValidationCriteria.Required(shortcut, "shortcut"),
                ValidationCriteria.Required(commenter, "commenter")
            };
            var result = GetValidator()(validation);
            if (result != null) { return result; }

            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            Issue issue;
            try
            {
                var session = _DbSessionManager.Current();
                issue = Issue.GetFromIssueCode(issueCode, session);
                // BelongsToShortcut is false for a null issue, so an unknown code and a thread of
                // another shortcut get the same not-found message.
                if (!BelongsToShortcut(issue, shortcutKey))
                {
                    return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                }

                result = GetValidator()(new[]
                {
                    // Maybe this should be more custom than "the thread doesn't belong to you", but this is the most accurate description of this situation.
                    new ValidationCriteria
                    {
                        // Threads without a UserId (anonymous posts) can be changed by anyone who
                        // gets this far. Otherwise the caller's userId must equal the stored
                        // guid's ToString, which is lowercase and hyphenated, so an uppercase or
                        // braced guid string fails.
                        Condition = () => !issue.UserId.HasValue || issue.UserId.ToString() == userId,
                        ErrorMessage = Functional.Delay("You do not have the permissions to modify this comment.")
                    }
                });
                if (result != null) { return result; }

                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;

                // X. Track change history for deletion restore (one per issue)
                var changeLogEntry = new IssueChangeLog(IssueChangeLog.IssueOperation.Delete, issue);
                // The change-log row is saved first so its CreatedOn stamps the logical delete and
                // its Id links the screenshot removals below.
                session.Save(changeLogEntry);

                // 1. Delete the Issue (via logical delete)
                Issue.Delete(issue, session, changeLogEntry.CreatedOn, commenter);

                // 3. Delete all mentions associated with this issue
                await Mention.Delete(issue, session);

                // 4. Delete associated Attachments (via logical delete)
                foreach (var screenshotId in IssueScreenshot.GetIssueScreenshotIdsByIssue(issue, session))
                {
                    // 1. Remove S3 attachments associated with this issue
                    DeletePersistentImgAndThumb(id: screenshotId.ToString(), issueChangeLogId: changeLogEntry.Id);
                    // 2. Save record in IssueScreenshotChangeLog
                    IssueScreenshotChangeLog.Create(IssueScreenshotChangeLog.IssueScreenshotOperation.Delete, screenshotId, issue, session);
                }

                // 5. Delete comments (via logical delete)
                var issueComments = IssueComment.GetIssueCommentsByIssue(issue, session);
                // For each comment of the thread, every attached screenshot is removed without a
                // change-log id, and a Delete entry is written per screenshot.
                foreach (var issueComment in issueComments)
                {
                    var issueCommentAttachmentIds = IssueCommentScreenshot.GetCommentScreenshotIdsByIssueComment(issueComment, session);
                    foreach (var issueCommentAttachmentId in issueCommentAttachmentIds)
                    {
                        // 1. Remove S3 attachments associated with this issue comment
                        DeletePersistentImgAndThumb(id: issueCommentAttachmentId.ToString());

                        // 2. Save record in IssueCommentScreenshotChangeLog
                        IssueCommentScreenshotChangeLog.Create(IssueCommentScreenshotChangeLog.CommentScreenshotOperation.Delete, issueCommentAttachmentId, issueComment, session);
                    }
                }

                // 6. Delete associated UserIssueRead records
                UserIssueRead.DeleteForIssue(issue.Id, session);

                // Built after the cleanup. The email carries the issue's plain text as
                // PreviousMessage and takes the shortcut name from the issue itself.
                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user) : null;
                var issuePlainText = ConvertToPlainTextFromRichText(issue.Description);
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.Delete,
                    Shortcut = issue.PackageInfo.ShortcutKey.Shortcut,
                    Creator = user,
                    CommenterName = commenter,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = issue.Id,
                    PreviousMessage = issuePlainText
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: user));

                // Remove issue from search index
                await _IndexService.MarkIssueDeleted(issue, node);

                var response = new ResponseObject<DeleteIssueJs>
                {
                    success = true,
                    data = new DeleteIssueJs
                    {
                        issue = new DeletedIssueCode
                        {
                            code = issueCode
                        }
                    }
                };

                // The response returns only the deleted issue's code, and it is cached under the
                // tag when one was sent.
                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Removes one comment of a thread that belongs to this shortcut. Only the comment's
        /// author, or anyone when the comment has no UserId, may do so, and the reply carries the
        /// refreshed thread.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> DeleteComment(string token, string tag, string commenter, string userId,
            string commentId, string shortcut, ShortcutKey shortcutKey = null)
        {
            var validation = new List<ValidationCriteria> {
                ValidationCriteria.Required(tag, "tag"),
                ValidationCriteria.Required(commentId, "commentId"),
                ValidationCriteria.Required(commenter, "commenter")
            };
            var result = GetValidator()(validation);
            if (result != null) { return result; }

            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            try
            {
                var session = _DbSessionManager.Current();
                var comment = IssueComment.GetFromId(Guid.Parse(commentId), session);
                // A comment from another shortcut is treated as missing by nulling it, so the
                // Exist check below reports it as not found.
                if (comment != null && !BelongsToShortcut(comment.Issue, shortcutKey))
                {
                    comment = null;
                }

                // The ?? runs the ownership check only after the existence check passed, so
                // comment is never dereferenced while null.
                result = GetValidator()(new[]
                {
                    ValidationCriteria.Exist(comment, () => $"A comment with id = '{commentId}'")
                }) ?? GetValidator()(new[]
                {
                    new ValidationCriteria
                    {
                        Condition = () => !comment.UserId.HasValue || comment.UserId.ToString() == userId,
                        ErrorMessage = Functional.Delay("You do not have the permissions to modify this comment.")
                    }
                });
                if (result != null) { return result; }

                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;
                // Created before the attachments are removed so its Id can be passed along. It is
                // saved only after the comment itself is deleted.
                var changeLogEntry = new IssueCommentChangeLog(IssueCommentChangeLog.CommentOperation.Delete, comment);

                // Remove attachments associated with this issue comment
                var attachments = IssueCommentScreenshot.GetCommentScreenshotIdsByIssueComment(comment, session);
                foreach (var attachmentId in attachments)
                {
                    // 1. Remove S3 attachments associated with this issue comment
                    DeletePersistentImgAndThumb(id: attachmentId.ToString(), commentChangeLogId: changeLogEntry.Id);

                    // 2. Save record in IssueCommentScreenshotChangeLog
                    IssueCommentScreenshotChangeLog.Create(IssueCommentScreenshotChangeLog.CommentScreenshotOperation.Delete, attachmentId, comment, session);
                }

                // The comment row is deleted through the session, not flagged. The in-memory
                // object is still used below for mentions, notification text and the index update.
                session.Delete(comment);
                session.Save(changeLogEntry);

                // Delete all mentions associated with this comment
                await Mention.Delete(comment, session);

                // Mark most recent comment as read
                var maxCommentCreationDate = comment.Issue.GetThreadMostRecentCommentDate(session);
                UserIssueRead.UpdateUserLastViewedCommentTime(user, shortcutKey, comment.Issue, maxCommentCreationDate, session);

                // Prefers the rich text, flattened, for the email's PreviousMessage. Plain
                // comments use CommentText as stored.
                var commentPlainText = comment.CommentTextRichText != null ? ConvertToPlainTextFromRichText(comment.CommentTextRichText) : comment.CommentText;
                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.Delete,
                    Shortcut = comment.Issue.PackageInfo.ShortcutKey.Shortcut,
                    Creator = user,
                    CommenterName = commenter,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = comment.Issue.Id,
                    PreviousMessage = commentPlainText,
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: comment.Issue,
                    currentUser: user));

                // Remove comment from search index
                await _IndexService.DeleteComment(comment, node);

                // If this is the last comment to get deleted, the issue data has changed as well
                var issueResponse = await GetIssueResponse(comment.Issue.IssueCode, session);
                // GetIssueResponse reloads the issue and its comments, so the client receives the
                // thread as it stands after the deletion.
                var (issueJs, issueProfiles) = issueResponse;

                var response = new ResponseObject<DeleteCommentJs>
                {
                    success = true,
                    data = new DeleteCommentJs
                    {
                        comment = new DeletedIssueCommentId
                        {
                            id = comment.Id.ToString()
                        },
                        issue = issueJs,
                        profiles = issueProfiles
                    }
                };

                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Edits a thread's text and author fields and reconciles its attachments against the full
        /// list the client sends. It then notifies, reindexes and returns the thread with all its
        /// comments.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdateIssue(string token, string tag, string pageId, string issueId, string creator, string userId,
            string issueText, string shortcut, bool isRichText, string images = "[]", ShortcutKey shortcutKey = null)
        {
            var validator = GetValidator();

            // At least one of creator and userId is needed. tag is optional, but a supplied tag
            // must be longer than 10 characters after trimming: null passes and "abc" fails.
            var validation = new[] {
                ValidationCriteria.Required(pageId, "pageId"),
                ValidationCriteria.Required(issueId, "issueId"),
                ValidationCriteria.AtLeastOneOf(new[] { Tuple.Create<object, string>(creator, "creator"), Tuple.Create<object, string>(userId, "userId") }),
                new ValidationCriteria
                {
                    Condition = () => tag == null || tag.Trim().Length > 10,
                    ErrorMessage = Functional.Delay("Tag must either not be passed or be longer than 10 characters.")
                }
            };
            var result = validator(validation);
            if (result != null)
            {
                return result;
            }

            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            try
            {
                var session = _DbSessionManager.Current();
                var issue = Issue.GetFromIssueCode(issueId, session);
                if (!BelongsToShortcut(issue, shortcutKey))
                {
                    return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                }
                // The old text is captured before any edit, in its rich form when the issue was
                // rich, and is flattened later for the email's PreviousMessage.
                var originalIssueText = issue.IsRichText ? issue.DescriptionRichText : issue.Description;
                var issueCommentsForIssue = IssueComment.GetIssueCommentsByIssue(issue, _DbSessionManager.Current());

                // Build list of user ids from the issue comment creators (if any and if user was deleted) and the person editing the issue
                Guid? userGuid = string.IsNullOrEmpty(userId) ? null : Guid.Parse(userId);
                var currentUser = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;
                // Gathers the editor's guid and every comment author's guid into one set, then
                // loads them in a single query. The editor is looked up from this list when
                // mentions are processed.
                var uniqueUserIds = new HashSet<Guid>();
                if (userGuid.HasValue)
                {
                    uniqueUserIds.Add(userGuid.Value);
                }
                uniqueUserIds.UnionWith(issueCommentsForIssue.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));
                var uniqueUsers = ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true);

                // Same ownership rule as in Delete: an anonymous thread is open to edits, and
                // otherwise the stored UserId must match the caller's userId string.
                result = validator(new[]
                {
                    ValidationCriteria.Exist(issue, () => $"An issue with id = '{issueId}'")
                }) ?? validator(new[]
                {
                    new ValidationCriteria
                    {
                        Condition = () => !issue.UserId.HasValue || issue.UserId.ToString() == userId,
                        ErrorMessage = Functional.Delay("You do not have the permissions to modify this comment.")
                    }
                });
                if (result != null) { return result; }

                // 1. Track change history for deletion restore
                var changeLogEntry = new IssueChangeLog(IssueChangeLog.IssueOperation.Edit, issue);
                session.Save(changeLogEntry);

                // 2. Do update
                if (creator != null)
                {
                    issue.Creator = creator;
                }

                if (issueText != null)
                {
                    issue.Description = isRichText ? ConvertToPlainTextFromRichText(issueText) : issueText;
                }
                // DescriptionRichText is always reset. It becomes issueText when isRichText is set
                // and null otherwise, so sending plain text turns a rich thread into a plain one.
                issue.DescriptionRichText = isRichText ? issueText : null;

                // The thread's owner becomes the editing caller, or null for an anonymous edit.
                issue.UserId = userGuid;
                issue.LastModifiedBy = issue.Creator;
                issue.ModifiedOn = changeLogEntry.CreatedOn;

                MentionsResult mentionsResult = null;
                if (isRichText && userGuid.HasValue)
                {
                    var user = uniqueUsers.FirstOrDefault(u => u.Id == userGuid);
                    if (user is not null)
                    {
                        mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(issue, user, issueText, session);
                    }
                }

                // 3. Remove the deleted attachments
                var attachments = IssueScreenshot.GetIssueScreenshotIdsByIssue(issue, session);
                var allImgs = new string[0];
                if (images != "[]")
                {
                    allImgs = images.Replace('"', ' ').Replace('\\', ' ').Replace('[', ' ').Replace(']', ' ').Split(',');
                }

                for (int i = 0; i < allImgs.Length; i++)
                {
                    allImgs[i] = allImgs[i].Trim();
                }

                var deletedImgs = new List<Guid>(attachments);
                foreach (var imgId in allImgs)
                {
                    // List.Remove on an id that is not present does nothing, so newly added ids
                    // leave the set of deleted ids unchanged.
                    deletedImgs.Remove(Guid.Parse(imgId));
                }

                foreach (var imgId in deletedImgs)
                {
                    DeletePersistentImgAndThumb(id: imgId.ToString(), issueChangeLogId: changeLogEntry.Id);
                    IssueScreenshotChangeLog.Create(IssueScreenshotChangeLog.IssueScreenshotOperation.Delete, imgId, issue, session);
                }

                // 4. Finalize new attachments
                var imgList = new List<string>();
                var newImgs = allImgs.ToList();
                foreach (var existingImgId in attachments)
                {
                    // Matching here compares the client's strings with Guid.ToString output, so an
                    // existing id is recognized when it is sent in that lowercase hyphenated form.
                    newImgs.Remove(existingImgId.ToString());
                }

                foreach (var imgId in newImgs)
                {
                    // This Finalize overload also receives the edit's change-log id, linking the
                    // new attachment to this edit.
                    IssueScreenshot.Finalize(Guid.Parse(imgId), issue.Id, changeLogEntry.Id, creator, session);
                    IssueScreenshotChangeLog.Create(IssueScreenshotChangeLog.IssueScreenshotOperation.Create, Guid.Parse(imgId), issue, session);

                    var imgKey = IssueScreenshot.BuildFbImgPath(imgId);
                    var thmbKey = IssueScreenshot.BuildFbThumbnailPath(imgId);

                    try
                    {
                        // Sometimes S3 takes a bit to copy thumbnails. Adding a retry just in case.
                        await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, imgKey, AxConfig.Current.S3FbImgPersist, imgKey));
                        await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, thmbKey, AxConfig.Current.S3FbImgPersist, thmbKey));

                        imgList.Add(thmbKey);
                    }
                    catch (Exception ex)
                    {
                        Log.LogExceptionWithId(Guid.NewGuid(), ex);
                        return GetExceptionResponse(ex);
                    }
                }

                // The email shows the new plain description as Message and the flattened original
                // text as PreviousMessage, plus the thumbnails attached in this edit.
                var profile = currentUser is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.Update,
                    Shortcut = shortcut,
                    Creator = currentUser,
                    CommenterName = creator,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = issue.Id,
                    ImgList = imgList,
                    Message = issue.Description,
                    PreviousMessage = ConvertToPlainTextFromRichText(originalIssueText),
                    IssueText = issue.Description,
                    MentionsResult = mentionsResult
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                // The issue's own shortcut key is used here instead of the parameter. The two are
                // the same shortcut because BelongsToShortcut passed above.
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: issue.PackageInfo.ShortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: currentUser));

                // Save updates to search index
                await _IndexService.IndexModifiedIssue(issue, user: currentUser, node);

                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null && mentionsResult.MentionedUsers.Any())
                {
                    var user = uniqueUsers.FirstOrDefault(user => user.Id == userGuid);

                    await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, issue.PackageInfo.ShortcutKey, user, profile,
                    issue.Description, MentionSourceType.Issue, issue?.IssueCode, issue?.PackageInfo);
                }

                await AddVisitorSubscription(currentUser, shortcutKey, session);

                // Reloads screenshots after the reconciliation. Indexing the lookup with an issue
                // id that has no rows yields an empty sequence, so the indexer below is safe on
                // threads without images.
                var (issueImages, issueCommentImages) = GetScreenshotLookups(issue, issueCommentsForIssue, session);
                var response = new ResponseObject<GetIssueJs>
                {
                    success = true,
                    data = new GetIssueJs
                    {
                        issue = GetJsonObjectForIssue(issue, issueCommentsForIssue, issueImages[issue.Id], issueCommentImages, profile),
                        pageId = pageId,
                        profile = profile != null ? profile.ToUserProfileJsDictionary() : null,
                    }
                };

                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// True only when the shortcut is given, the issue and its package info and shortcut are
        /// all present, and the ids match. Any null along the chain yields false, which callers
        /// report as "not found".
        /// </summary>
        private static bool BelongsToShortcut(Issue issue, ShortcutKey shortcutKey) =>
            shortcutKey != null && issue?.PackageInfo?.ShortcutKey != null && issue.PackageInfo.ShortcutKey.Id == shortcutKey.Id;

        /// <summary>
        /// Tries to read the string as RichTextComment JSON and flatten it with Stringify. Any
        /// exception, such as plain text not being JSON or a null input that the deserializer
        /// rejects, returns the input unchanged.
        /// </summary>
        private string ConvertToPlainTextFromRichText(string richTextString)
        {
            try
            {
                var richText = JsonConvert.DeserializeObject<RichTextComment>(richTextString);
                return richText.Stringify();
            } catch {
                // In case the string is not a RichText Object (i.e. Feature inactive)
                return richTextString;
            }
        }

        /// <summary>
        /// Records how far the caller has read one thread and marks mentions up to that point as
        /// read. All failures return a plain Fail without a message.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdateLastViewedCommentTimestamp(string token, User currentUser, string shortcut, ShortcutKey shortcutKey, string issueId, DateTime? lastViewedCommentTimestamp)
        {
            // A missing shortcut or an issueId that is not a guid fails before any database
            // access.
            if (shortcutKey == null || !Guid.TryParse(issueId, out var issueGuid))
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();
            var issue = Issue.GetById(issueGuid, session);

            if (issue is null || !BelongsToShortcut(issue, shortcutKey))
            {
                return Json(ResponseObject.Fail);
            }

            // When no currentUser was bound, the caller is resolved through GetUserId: signed-in
            // user first, then visitor identity, then a utoken from the form or the query string.
            if (currentUser is null)
            {
                var currentUserIdCompat = await GetUserId();
                if (currentUserIdCompat.HasValue)
                {
                    currentUser = ValdeRo.Model.NH.User.GetUserByGuid(currentUserIdCompat.Value, session);
                }
            }

            if (currentUser is null)
            {
                return Json(ResponseObject.Fail);
            }

            // A client timestamp is converted to UTC, and a value bound without a kind is treated
            // as server-local time by ToUniversalTime. Without a timestamp the thread's latest
            // comment date is used, which marks the whole thread read.
            var lastViewedComment = lastViewedCommentTimestamp.HasValue ? lastViewedCommentTimestamp.Value.ToUniversalTime() : issue.GetThreadMostRecentCommentDate(session);

            // The read marker is written first and then mentions up to the same moment are marked
            // read, so both reflect one cut-off.
            UserIssueRead.CreateOrUpdateUserShortcutComment(currentUser.Id, shortcutKey.Id, issue.Id, lastViewedComment, session);
            await Mention.MarkAsReadForIssue(currentUser, issue, shortcutKey, session, lastViewedComment);

            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                shortcutKey: shortcutKey,
                node: node,
                issue: issue,
                currentUser: currentUser));

            return Json(ResponseObject.Success);
        }

        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> MarkIssueAsUnread(string token, User currentUser, string shortcut, ShortcutKey shortcutKey, string issueId)
        {
            if (shortcutKey == null || !Guid.TryParse(issueId, out var issueGuid))
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();
            var issue = Issue.GetById(issueGuid, session);

            if (issue is null || !BelongsToShortcut(issue, shortcutKey))
            {
                return Json(ResponseObject.Fail);
            }

            if (currentUser is null)
            {
                var currentUserIdCompat = await GetUserId();
                if (currentUserIdCompat.HasValue)
                {
                    currentUser = ValdeRo.Model.NH.User.GetUserByGuid(currentUserIdCompat.Value, session);
                }
            }

            if (currentUser is null)
            {
                return Json(ResponseObject.Fail);
            }

            // Removing the read record means SetIssueUserReadState sees no CommentsLastViewed. Any
            // thread changed after the unread start date then shows as unread again, and its
            // mentions are reset to unread.
            UserIssueRead.DeleteForIssueUser(issue.Id, currentUser.Id, session);
            await Mention.MarkAsUnreadForIssue(currentUser, issue, shortcutKey, session);

            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                shortcutKey: shortcutKey,
                node: node,
                issue: issue,
                currentUser: currentUser));

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Marks every thread of the shortcut, or of one page when pageId is given, as read up to a
        /// point in time, together with the matching mentions.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> MarkAllCommentsAsRead(string token, User currentUser, string shortcut, Guid? pageId, DateTime? upUntil, ShortcutKey shortcutKey)
        {
            if (shortcutKey == null)
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            if (currentUser is null)
            {
                var currentUserIdCompat = await GetUserId();
                if (currentUserIdCompat.HasValue)
                {
                    currentUser = ValdeRo.Model.NH.User.GetUserByGuid(currentUserIdCompat.Value, session);
                }
            }

            if (currentUser is null)
            {
                return Json(ResponseObject.Fail);
            }

            // A null cut-off, or one dated in year 1900 or earlier such as DateTime.MinValue from
            // an empty client value, means "now". Any other value is converted to UTC.
            upUntil = upUntil is null || upUntil.Value.Year <= 1900 ? DateTime.UtcNow : upUntil.Value.ToUniversalTime();

            UserIssueRead.MarkAllShortcutsAsUserViewedAllComments(currentUser.Id, new[] { shortcutKey }, upUntil.Value, session, pageId);

            if (pageId.HasValue)
            {
                await Mention.MarkAsReadForPageComments(currentUser, shortcutKey, pageId.Value, session, upUntil.Value);
            }
            else
            {
                await Mention.MarkAsReadForShortcutComments(currentUser, shortcutKey, session, upUntil.Value);
            }

            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            // No single issue is passed because many threads may have changed.
            await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                shortcutKey: shortcutKey,
                node: node,
                issue: null,
                currentUser: currentUser));

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Second half of the tag protocol. A client that sent a tag with a write can fetch the
        /// stored reply here, for instance after losing the original response.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public ActionResult GetResponse(string token, string tag, string shortcut)
        {
            var validation = new[]{
                ValidationCriteria.Required(tag, "tag")
            };
            var result = GetValidator()(validation);
            if (result != null)
            {
                return result;
            }

            try
            {
                var cachedResponseObj = _CachedResponseStore.GetByTag(tag);
                if (cachedResponseObj != null)
                {
                    var contentType = cachedResponseObj.ContentType;
                    var response = cachedResponseObj.Response;
                    // The entry is deleted as soon as it is read, so a second fetch for the same
                    // tag returns data=false.
                    _CachedResponseStore.Delete(cachedResponseObj);

                    string callback = Request.Query["callback"].ToString();
                    if (!string.IsNullOrEmpty(callback))
                    {
                        // For JSONP the HTML-encoded callback name is wrapped around the stored
                        // JSON, which ReturnAndCacheResponse saved with content type
                        // text/javascript.
                        response = HtmlEncoder.Default.Encode(callback) + "(" + response + ");";
                    }

                    return Content(response, contentType);
                }
                else
                {
                    // No stored reply yet. success=true with data=false lets the client tell "not
                    // ready" apart from an error.
                    return JsonOrJsonp(new { success = true, data = false });
                }
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);

                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Edits a comment's author name and text and reconciles its attachments in the same way
        /// UpdateIssue does for a thread, then pushes the change into the parent issue's modified
        /// fields.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdateComment(string token, string tag, string pageId, string commentId,
            string commenter, string userId, string commentText, string shortcut, bool isRichText,
            string images = "[]", ShortcutKey shortcutKey = null)
        {
            // Either commenter or commentText must be present, and the same tag-length rule as
            // UpdateIssue applies.
            var validation = new[] {
                ValidationCriteria.Required(pageId, "pageId"),
                ValidationCriteria.Required(commentId, "commentId"),
                ValidationCriteria.AtLeastOneOf(new[] { Tuple.Create<object, string>(commenter, "commenter"), Tuple.Create<object, string>(commentText, "commentText") }),
                new ValidationCriteria
                {
                    Condition = () => tag == null || tag.Trim().Length > 10,
                    ErrorMessage = Functional.Delay("Tag must either not be passed or be longer than 10 characters.")
                }
            };
            var result = GetValidator()(validation);
            if (result != null)
            {
                return result;
            }

            result = VerifyRequiredUser(userId, shortcutKey);
            if (result != null) { return result; }

            result = await VerifyOptionalUser(Request, userId, shortcutKey);
            if (result != null) { return result; }

            try
            {
                var session = _DbSessionManager.Current();
                var comment = IssueComment.GetFromId(Guid.Parse(commentId), session);
                if (comment == null || !BelongsToShortcut(comment.Issue, shortcutKey))
                {
                    return JsonOrJsonp(ResponseObject.FailWithMessage("This comment could not be found."));
                }
                // The old text is kept in its rich form when the comment was rich, and is
                // flattened for the email's PreviousMessage.
                var originalCommentText = comment.IsRichText ? comment.CommentTextRichText : comment.CommentText;

                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;

                result = GetValidator()(new[]
                {
                    ValidationCriteria.Exist(comment, () => $"A comment with id = '{commentId}'")
                }) ?? GetValidator()(new[]
                {
                    new ValidationCriteria
                    {
                        Condition = () => !comment.UserId.HasValue || comment.UserId.ToString() == userId,
                        ErrorMessage = Functional.Delay("You do not have the permissions to modify this comment.")
                    }
                });
                if (result != null) { return result; }

                var changeLogEntry = new IssueCommentChangeLog(IssueCommentChangeLog.CommentOperation.Edit, comment);
                session.Save(changeLogEntry);

                // do update
                if (commenter != null)
                {
                    comment.Commenter = commenter;
                }
                if (commentText != null)
                {
                    comment.CommentText = isRichText ? ConvertToPlainTextFromRichText(commentText) : commentText;
                }

                // CommentTextRichText is always reset: to commentText for rich input, otherwise to
                // null. UserId becomes the caller's guid or null.
                comment.CommentTextRichText = isRichText ? commentText : null;
                comment.UserId = userGuid;
                comment.ModifiedOn = changeLogEntry.CreatedOn;
                // The parent issue takes the comment's author and modified time, so thread lists
                // order and badge it by this edit.
                comment.Issue.LastModifiedBy = comment.Commenter;
                comment.Issue.ModifiedOn = comment.ModifiedOn;

                MentionsResult mentionsResult = null;
                if (isRichText && user is not null)
                {
                    mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(comment, user, commentText, session);
                }

                var issue = comment.Issue;

                // Remove the deleted attachments
                var attachments = IssueCommentScreenshot.GetCommentScreenshotIdsByIssueComment(comment, session);
                var allImgs = new string[0];
                if (images != "[]")
                {
                    allImgs = images.Replace('"', ' ').Replace('\\', ' ').Replace('[', ' ').Replace(']', ' ').Split(',');
                }

                for (int i = 0; i < allImgs.Length; i++)
                {
                    allImgs[i] = allImgs[i].Trim();
                }

                // Same reconciliation as in UpdateIssue. Stored ids absent from the client's list
                // are deleted, and listed ids not yet attached are finalized below.
                var deletedImgs = new List<Guid>(attachments);
                foreach (var imgId in allImgs)
                {
                    deletedImgs.Remove(Guid.Parse(imgId));
                }

                foreach (var imgId in deletedImgs)
                {
                    DeletePersistentImgAndThumb(id: imgId.ToString(), commentChangeLogId: changeLogEntry.Id);
                    IssueCommentScreenshotChangeLog.Create(IssueCommentScreenshotChangeLog.CommentScreenshotOperation.Delete, imgId, comment, session);
                }

                // Add new attachments
                var imgList = new List<string>();
                var newImages = allImgs.ToList();
                foreach (var existingImgId in attachments)
                {
                    newImages.Remove(existingImgId.ToString());
                }

                foreach (var newImageId in newImages)
                {
                    // The possibly updated commenter name is recorded as the creator of each newly
                    // finalized screenshot.
                    IssueCommentScreenshot.Finalize(Guid.Parse(newImageId), comment.Id, changeLogEntry.Id, comment.Commenter, session);
                    IssueCommentScreenshotChangeLog.Create(IssueCommentScreenshotChangeLog.CommentScreenshotOperation.Create, Guid.Parse(newImageId), comment, session);

                    var imgKey = IssueScreenshot.BuildFbImgPath(newImageId);
                    var thmbKey = IssueScreenshot.BuildFbThumbnailPath(newImageId);
                    try
                    {
                        // Sometimes S3 takes a bit to copy thumbnails. Adding a retry just in case.
                        await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, imgKey, AxConfig.Current.S3FbImgPersist, imgKey));
                        await Utility.RetryAction(() => AxStorage.CopyObjectAsync(AxConfig.Current.S3FbImgPreupload, thmbKey, AxConfig.Current.S3FbImgPersist, thmbKey));

                        imgList.Add(thmbKey);
                    }
                    catch (Exception ex)
                    {
                        Log.LogExceptionWithId(Guid.NewGuid(), ex);
                        return GetExceptionResponse(ex);
                    }
                }

                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = NotificationAction.Update,
                    Shortcut = shortcut,
                    Creator = user,
                    CommenterName = commenter,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = comment.Issue.Id,
                    CommentId = comment.Id,
                    ImgList = imgList,
                    Message = comment.CommentText,
                    PreviousMessage = ConvertToPlainTextFromRichText(originalCommentText),
                    IssueText = comment.Issue.Description,
                    MentionsResult = mentionsResult
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: comment.Issue,
                    currentUser: user));

                // Save updated comment to search index
                await _IndexService.IndexModifiedComment(comment, user: user, node);

                if (mentionsResult is not null && mentionsResult.MentionedUsers is not null && mentionsResult.MentionedUsers.Any())
                {
                    await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, issue.PackageInfo.ShortcutKey,
                        user, profile, comment.CommentText, MentionSourceType.Comment, issue.IssueCode, issue.PackageInfo);
                }

                await AddVisitorSubscription(user, shortcutKey, session);

                var issueCommentImages = IssueCommentScreenshot.GetCommentScreenshotsByIssueComment(comment, session);
                var response = new ResponseObject<GetIssueCommentJs>
                {
                    success = true,
                    data = new GetIssueCommentJs
                    {
                        comment = GetJsonObjectForIssueComment(comment, issueCommentImages),
                        pageId = pageId,
                        profile = profile != null ? profile.ToUserProfileJsDictionary() : null,
                    }
                };

                return ReturnAndCacheResponse(token, tag, response);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);

                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Without a tag the response is just written as JSON or JSONP. With a tag it is serialized
        /// and saved as a CachedResponse with the caller's token and a UTC timestamp, and the same
        /// object is still returned directly. The stored JSON has no callback, which GetResponse
        /// adds if needed.
        /// </summary>
        private ActionResult ReturnAndCacheResponse<T>(string token, string tag, T response)
        {
            if (tag == null)
            {
                return JsonOrJsonp(response);
            }
            else
            {
                var jsonp = JsonFunctions.Serialize(response);
                var cachedResponse = new CachedResponse
                {
                    AuthToken = token,
                    ContentType = "text/javascript",
                    Response = jsonp,
                    Tag = tag,
                    CreatedOn = DateTime.UtcNow
                };
                _CachedResponseStore.Save(cachedResponse);

                return JsonOrJsonp(response);
            }
        }

        /// <summary>
        /// Serves screenshot files for the /gss/ URLs built by GetJsonObjectForIssue and
        /// GetJsonObjectForIssueComment. Access depends only on the token in the query string, and
        /// any failure shows the not-found view.
        /// </summary>
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [Route("/gss/{*path}")]
        public async Task<ActionResult> GetScreenshot(string path, string token)
        {
            // Calls Cleanup on the session manager before anything else; the method itself never
            // opens a session.
            _DbSessionManager.Cleanup();

            TimeSpan maxAge;
            if (!string.IsNullOrEmpty(token))
            {
                // A token equal to GenerateToken(path,false,false) is accepted at once. Otherwise,
                // within 2 minutes after CommonUtils.GetUtcDay(), a token equal to
                // GenerateToken(path,true,false) is also accepted. Failing both, only
                // GenerateToken(path,false,true) is accepted: a (true,false) token passes at 2
                // minutes past but must be the (false,true) token at 5 minutes past.
                if (token != PrototypeUtil.GenerateToken(path, false, false))
                {
                    // Correct full cache month token can't be generated (most likely it just turned over)
                    // Check older (still cached) tokens until the cache has had a chance to clear.
                    if (DateTime.UtcNow.Subtract(CommonUtils.GetUtcDay()).TotalMinutes > 2 || token != PrototypeUtil.GenerateToken(path, true, false))
                    {
                        if (token != PrototypeUtil.GenerateToken(path, false, true))
                            return View("Show_NotFound");
                    }
                }

                // The cache lifetime runs until one day after GetUtcDay(). If that day began at
                // midnight and it is now 18:00, max-age is 6 hours, so cached copies never outlive
                // the day the token was made for.
                maxAge = CommonUtils.GetUtcDay().AddDays(1).Subtract(DateTime.UtcNow);
            }
            else
                return View("Show_NotFound");

            try
            {
                // Files are read from the persistent location only, so ids that were preuploaded
                // but never finalized are not served. Any download error gives the not-found view.
                var (stream, mime) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3FbImgPersist, path);

                Response.GetTypedHeaders().CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue
                {
                    Public = true,
                    MaxAge = maxAge
                };

                Response.GetTypedHeaders().LastModified = DateTime.UtcNow;

                return File(stream, mime);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return View("Show_NotFound");
            }
        }

        /// <summary>
        /// Filesystems in the AXSHARE_SUBINSTANCE_ID sub-instance are open to everyone. Any other
        /// filesystem needs a known user who has joined its organization, and a null user is
        /// refused.
        /// </summary>
        private static bool IsAuthorizedForOrg(Filesystem filesystem, User requestingUser, SubInstance subInstance)
        {
            var fsOrgId = filesystem.SubInstanceId;
            if (fsOrgId == SubInstance.AXSHARE_SUBINSTANCE_ID)
                return true;
            if (requestingUser == null)
                return false;
            return requestingUser.HasJoinedOrganization(fsOrgId);
        }

        /// <summary>
        /// A successful but empty list, so a caller outside the organization sees no suggestions
        /// instead of an error.
        /// </summary>
        private static ResponseObject<UserSuggestions> EmptyUserSuggestionsResponse(string shortcut) {
            return new ResponseObject<UserSuggestions>
            {
                success = true,
                data = new UserSuggestions
                {
                    Shortcut = shortcut,
                    Suggestions = new List<UserSuggestion>()
                }
            };
        }

        /// <summary>
        /// Builds the list of users who can be @-mentioned in this shortcut's discussions. It
        /// covers the filesystem owner, invitees, visitor subscribers and, on a sub-instance, the
        /// organization's users, each with profile details from SSO.
        /// </summary>
        [IsJson]
        [PrototypeLoad]
        [FilesystemLoad]
        [NodeLoad]
        [AllowReadOnlyMode]
        [LicenseCheck]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        public async Task<ActionResult<ResponseObject<UserSuggestions>>> GetUserSuggestions(string shortcut,
                                                                                            string filesystemId = null,
                                                                                            string folderId = null,
                                                                                            string token = null,
                                                                                            Filesystem filesystem = null,
                                                                                            FilesystemNode fsNode = null,
                                                                                            ShortcutKey shortcutKey = null,
                                                                                            bool forPublishNote = false)
        {
            var session = _DbSessionManager.Current();
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);

            // There can be an edge case in which a user who is _not_ logged in ends up with an auth header containing only the empty GUID.
            var currentUserId = _UserAuthentication.UserGuid;
            // When the auth header produced only Guid.Empty, the utoken inside the supplied viewer
            // token is tried instead. The result only sets the IsMe flag on suggestions.
            if ((currentUserId == Guid.Empty) && (!String.IsNullOrEmpty(token)))
            {
                var viewerAuth = new ViewerAuthentication(HttpContext, token);
                if ((!String.IsNullOrEmpty(viewerAuth.Utoken)) && _UserAuthentication.GetUserId(viewerAuth.Utoken) is {} authedGuid)
                {
                    currentUserId = authedGuid;
                }
            }

            // A shortcut name means the filesystem comes from the shortcut's target node.
            // Otherwise an explicit fsNode is used, and when neither is given the bound filesystem
            // parameter stays as is.
            if (shortcut != null)
            {
                filesystem = FilesystemNode.GetFromTargetShortcut(shortcutKey, session).Filesystem;
            }
            else if (fsNode != null)
            {
                filesystem = fsNode.Filesystem;
            }

            if (filesystem == null)
            {
                return NotFound();
            }

            // On a sub-instance, callers who are not allowed into the filesystem's organization
            // get the empty list.
            if (isSubInstance)
            {
                var currentUser = HttpContext.GetCurrentUser();
                var subInstance = HostUrlFunctions.GetSubInstanceObject(HttpContext);
                if (!IsAuthorizedForOrg(filesystem, currentUser, subInstance))
                {
                    return EmptyUserSuggestionsResponse(shortcut);
                }
            }

            var usersToSuggest = new List<UserSuggest>();
            // The owner is suggested unless deactivated or manually deleted, and counts as invited
            // and joined.
            if (!filesystem.User.DeactivatedOn.HasValue && !filesystem.User.IsManuallyDeleted())
            {
                usersToSuggest.Add(new UserSuggest() { User = filesystem.User, Invited = true, JoinedFilesystem = true });
            }

            var fileSystemInvitedUsers = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session, false);
            // Every mapped user counts as invited, and JoinedFilesystem is true only when the
            // invitation was accepted.
            var invitedUsers = fileSystemInvitedUsers.Select(u => new UserSuggest() { User = u.User, Invited = true, JoinedFilesystem = u.Accepted.HasValue }).ToList();
            usersToSuggest.AddRange(invitedUsers);

            // Publish Note Case for Rp134OrLesser
            if (shortcutKey != null)
            {
                // Users with a visitor subscription to the shortcut are added as neither invited
                // nor joined.
                var visitorCommentators = Notification.GetVisitorSubscriptionsByShortcut(shortcutKey, session);
                var visitorCommentatorIds = visitorCommentators.Select(g => g.SubscriberId).ToList();
                var visitorCommentatorsUsers = ValdeRo.Model.NH.User.GetUsersByGuid(visitorCommentatorIds, session, false).Select(user =>
                    new UserSuggest() { User = user, Invited = false, JoinedFilesystem = false }).ToList();
                // UserSuggest does not override Equals, so Union compares references and keeps
                // duplicate users. The GroupBy further down removes them.
                usersToSuggest = usersToSuggest.Union(visitorCommentatorsUsers).ToList();
            }

            // this is subinstance only
            // subinstace users are listed in suggestions
            var subInstanceUsers = new List<UserSuggest>();

            if (isSubInstance)
            {
                var subInstance = HostUrlFunctions.GetSubInstanceObject(HttpContext);
                subInstanceUsers = subInstance.GetUsers(session, false).Select(user =>
                    new UserSuggest() { User = user, Invited = false, JoinedFilesystem = false }).ToList();
                usersToSuggest = usersToSuggest.Union(subInstanceUsers).ToList();
            }

            // for publish note, remove users already subscribed (to avoid duplicate discussion items)
            if (forPublishNote)
            {
                // For publish notes, visitor accounts are dropped, and when a shortcut is known,
                // anyone who already has a visitor subscription is dropped as well.
                var usersWithoutVisitorSubscription = usersToSuggest.Where(u => !u.User.IsVisitor);

                // Visitor subscription isn't stored for "Everyone" users so check for "Everyone" if no visitor subscription exist
                if (shortcutKey != null)
                {
                    usersWithoutVisitorSubscription = usersWithoutVisitorSubscription.Where(u => !Notification.IsVisitorSubscriptionPresent(u.User, shortcutKey, session));
                }

                usersToSuggest = usersWithoutVisitorSubscription.ToList();
            }

            // Keeps the first entry per user id. Owner and invitees were added before visitors and
            // sub-instance users, so their Invited and JoinedFilesystem flags win.
            usersToSuggest = usersToSuggest
                .GroupBy(u => u.User.Id)
                .Select(g => g.First())
                .ToList();

            // Grab user names and other stuff
            var profiles = await _ProxyAuthentication.SyncUserEmailAndGetSso(usersToSuggest, x => x.User, true);
            // The join keeps only users that came back with a profile. IsMe marks the caller, and
            // the email is shown with its domain trimmed.
            var suggestionList = profiles.Join(usersToSuggest,
                sso => sso.Value.userId,
                u => u.User.Id,
                (sso, user) => new UserSuggestion
                {
                    UserId = user.User.Id,
                    IsMe = user.User.Id == currentUserId,
                    UserEmail = StringUtil.TrimDomainFromEmail(sso.Value.userEmail),
                    UserName = sso.Value.nickname,
                    UserProfileImgUrl = sso.Value.profileImageUrl,
                    UserBio = sso.Value.bio,
                    JoinedFilesystem = user.JoinedFilesystem
                }).Distinct().ToList();

            var userSuggestions = new UserSuggestions
            {
                Shortcut = shortcut,
                FilesystemId = filesystem.Id, // Not used at the moment, but adding to future-proof this API
                Suggestions = suggestionList,
            };

            var response = new ResponseObject<UserSuggestions>
            {
                success = true,
                data = userSuggestions
            };
            return response;
        }

        /// <summary>
        /// Pairs a user with flags for whether they were invited and whether they joined the
        /// filesystem. Equality is by reference.
        /// </summary>
        private class UserSuggest
        {
            public User User { get; set; }
            public bool Invited { get; set; }
            public bool JoinedFilesystem { get; set; }
        }

        /// <summary>
        /// Reads the signed-in user's saved frequently used emoji list. The User role is required,
        /// so anonymous viewers cannot call it.
        /// </summary>
        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> GetFrequentlyUsedEmojis(User currentUser)
        {
            var session = _DbSessionManager.Current();

            var freqUsedEmojis = await Utils.FrequentlyUsedEmojis.Get(currentUser, session);
            return Json(new ResponseObject<FrequentlyUsedEmojisJs>
            {
                success = true,
                data = freqUsedEmojis
            });
        }

        /// <summary>
        /// Replaces the signed-in user's stored emoji list with the posted body.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> SaveFrequentlyUsedEmojis(User currentUser, [FromBody] FrequentlyUsedEmojisJs frequentlyUsedEmojisJs)
        {
            var session = _DbSessionManager.Current();
            await Utils.FrequentlyUsedEmojis.Save(currentUser , frequentlyUsedEmojisJs, session);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Adds the posted emojis to the signed-in user's stored list through
        /// FrequentlyUsedEmojis.Add.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> AddFrequentlyUsedEmojis(User currentUser, [FromBody] FrequentlyUsedEmojisJs frequentlyUsedEmojisJs)
        {
            var session = _DbSessionManager.Current();
            await Utils.FrequentlyUsedEmojis.Add(currentUser, frequentlyUsedEmojisJs, session);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Single-profile overload. It wraps the profile into a one-entry dictionary keyed by its
        /// userId, or passes null, and the cast selects the dictionary overload.
        /// </summary>
        private IssueJs GetJsonObjectForIssue(Issue issue,
                                              IEnumerable<IssueComment> comments,
                                              IEnumerable<IssueScreenshot> issueImages,
                                              ILookup<Guid, IssueCommentScreenshot> commentsImages,
                                              SsoResponse profile,
                                              ProjectPage page = null)
        {
            return profile == null
                ? GetJsonObjectForIssue(issue, comments, issueImages, commentsImages, (Dictionary<Guid, SsoResponse>)null, page)
                : GetJsonObjectForIssue(issue, comments, issueImages, commentsImages, new Dictionary<Guid, SsoResponse>() { { profile.userId, profile } }, page);
        }

        private IssueJs GetJsonObjectForIssue(Issue issue, IEnumerable<IssueComment> comments, IEnumerable<IssueScreenshot> issueImages,
            ILookup<Guid, IssueCommentScreenshot> commentsImages, Dictionary<Guid, SsoResponse> profiles = null, ProjectPage page = null)
        {
            // The newest comment by CreatedOn among those whose Issue is this very instance. A
            // null comments list gives null.
            var lastIssueComment = comments?.OrderByDescending(comment => comment.CreatedOn).FirstOrDefault(comment => comment.Issue == issue);

            // Build out and fullsize URLs
            var imgList = new List<string>();
            var fullsizeUrls = new List<string>();
            // Each screenshot gets a thumbnail URL and a full-size URL under /gss/, carrying the
            // current token that GetScreenshot accepts first.
            foreach (var image in issueImages)
            {
                var thmPath = IssueScreenshot.BuildFbThumbnailPath(image.Id.ToString());
                var imgPath = IssueScreenshot.BuildFbImgPath(image.Id.ToString());
                var projectResxCdnBaseUrl = _Current.ProjectResxCdnBaseUrl;
                imgList.Add(CustomExtensions.NormalizeUrl(this.HttpContext, $"{projectResxCdnBaseUrl}/gss/{thmPath}?token={PrototypeUtil.GenerateToken(thmPath, false, false)}"));
                fullsizeUrls.Add(CustomExtensions.NormalizeUrl(this.HttpContext, $"{projectResxCdnBaseUrl}/gss/{imgPath}?token={PrototypeUtil.GenerateToken(imgPath, false, false)}"));
            }

            // A null comments list yields an empty list. commentsImages returns an empty sequence
            // for comments without screenshots.
            var commentImagesJs = comments != null
                ? comments.Select(x => GetJsonObjectForIssueComment(x, commentsImages[x.Id], profiles)).ToList()
                : new List<IssueCommentJs>();
            return new IssueJs
            {
                id = issue.Id,
                code = issue.IssueCode,
                shortPageId = page?.Id,
                pageId = issue.PackageInfo.PackageId,
                pageName = issue.PackageInfo.PageName,
                fileName = issue.PackageInfo.FileName,
                description = issue.IsRichText ? ReplaceDeletedUsersMentions(issue.DescriptionRichText, profiles) : issue.Description,
                isRichText = issue.IsRichText,
                userId = issue.UserId,
                creator = GetProfileUserNameWithFallback(profiles, issue.UserId, issue.Creator),
                createdDate = issue.CreatedOn,
                modifier = issue.LastModifiedBy,
                modifiedDate = issue.ModifiedOn,
                changedDate = issue.GetThreadMostRecentCommentDate(comments),
                comments = commentImagesJs,
                numComments = commentImagesJs.Count,
                lastIssueComment = lastIssueComment == null ? null : GetJsonObjectForIssueComment(lastIssueComment, commentsImages[lastIssueComment.Id], profiles),
                screenshotIds = issueImages.Select(c => c.Id).ToList(),
                screenshotUrls = imgList,
                fullsizeUrls = fullsizeUrls,
                x = issue.X,
                y = issue.Y,
                relativeX = issue.RelativeX,
                relativeY = issue.RelativeY,
                color = issue.Color,
                pinNumber = issue.PinNumber,
                resolvedDate = issue.ResolvedOn
            };
        }

        private IssueCommentJs GetJsonObjectForIssueComment(IssueComment comment, IEnumerable<IssueCommentScreenshot> commentImages, Dictionary<Guid, SsoResponse> profiles = null)
        {
            var imgList = new List<string>();
            var fullsizeUrls = new List<string>();
            foreach (var image in commentImages)
            {
                var thmPath = IssueScreenshot.BuildFbThumbnailPath(image.Id.ToString());
                var imgPath = IssueScreenshot.BuildFbImgPath(image.Id.ToString());
                var projectResxCdnBaseUrl = _Current.ProjectResxCdnBaseUrl;
                imgList.Add(CustomExtensions.NormalizeUrl(this.HttpContext, $"{projectResxCdnBaseUrl}/gss/{thmPath}?token={PrototypeUtil.GenerateToken(thmPath, false, false)}"));
                fullsizeUrls.Add(CustomExtensions.NormalizeUrl(this.HttpContext, $"{projectResxCdnBaseUrl}/gss/{imgPath}?token={PrototypeUtil.GenerateToken(imgPath, false, false)}"));
            }

            return new IssueCommentJs
            {
                id = comment.Id.ToString(),
                issueCode = comment.Issue.IssueCode,
                userId = comment.UserId,
                commenter = GetProfileUserNameWithFallback(profiles, comment.UserId, comment.Commenter),
                commentText = comment.IsRichText ? ReplaceDeletedUsersMentions(comment.CommentTextRichText, profiles) : comment.CommentText,
                isRichText = comment.IsRichText,
                commentDate = comment.CreatedOn,
                commentModifiedDate = comment.ModifiedOn,
                screenshotIds = commentImages.Select(c => c.Id).ToList(),
                screenshotUrls = imgList,
                fullsizeUrls = fullsizeUrls,
            };
        }

        /// <summary>
        /// With a matching profile the URL-decoded nickname is shown, or, when that is empty, the
        /// email with its domain trimmed. An anonymous author or one missing from the profiles
        /// shows the stored fallback name.
        /// </summary>
        private static string GetProfileUserNameWithFallback(Dictionary<Guid, SsoResponse> profiles, Guid? userId, string fallback)
        {
            if (profiles != null && userId.HasValue && profiles.TryGetValue(userId.Value, out var sso))
            {
                var nickname = WebUtility.UrlDecode(sso.nickname);
                if (!string.IsNullOrEmpty(nickname))
                    return nickname;
                return StringUtil.TrimDomainFromEmail(sso.userEmail);
            }
            return fallback;
        }

        /// <summary>
        /// Only users present in profiles can be recognized as deleted. Readers that want deleted
        /// mentions rewritten must include mentioned users' ids in their profile lookup, which List
        /// and ListIssuesByShortcut do through GetMentionedUsers.
        /// </summary>
        private string ReplaceDeletedUsersMentions(string commentTextRichText, Dictionary<Guid, SsoResponse> profiles)
        {
            if (profiles is null)
            {
                return commentTextRichText;
            }

            var deletedUsersIds = profiles
                .Where(p => UserNameUtil.IsDeletedUserEmail(p.Value.userEmail))
                .Select(p => p.Value.userId)
                .ToList();

            if (deletedUsersIds.Count == 0)
            {
                return commentTextRichText;
            }

            return RichTextExtensions.ReplaceDeletedUsersMentions(commentTextRichText, deletedUsersIds);
        }

        /// <summary>
        /// Mention flags are set before read flags on purpose, because SetIssueUserReadState reads
        /// hasUnreadMention to decide whether a thread is unread.
        /// </summary>
        private async Task SetIssueUserReadAndMentionStates(List<IssueJs> issues, User user, ShortcutKey shortcutKey, ISession session)
        {
            var userIssueReads = UserIssueRead.GetAllForShortcutUser(shortcutKey.Id, user.Id, session);
            var userIssueReadDict = userIssueReads.ToDictionary(k => k.IssueId, v => v);
            var unreadMentions = await Mention.GetNotViewedByShortcut(user.Id, shortcutKey, new[] { MentionSourceType.Issue, MentionSourceType.Comment }, session);
            SetIssueUserMentionedState(issues, user.Id, unreadMentions);
            var startCommentOn = _Current.GetUnreadCommentsStartDate();
            SetIssueUserReadState(issues, userIssueReadDict, startCommentOn);
        }

        /// <summary>
        /// A thread is unread when it or any comment has an unread mention. It is also unread when
        /// its changedDate is after the unread start date and either the user has no read record or
        /// changedDate is later than CommentsLastViewed. A thread changed before the start date
        /// stays read unless mentioned.
        /// </summary>
        private void SetIssueUserReadState(List<IssueJs> issues, Dictionary<Guid, UserIssueRead> userIssuesRead, DateTime unreadStartDate)
        {
            foreach (var issue in issues)
            {
                userIssuesRead.TryGetValue(issue.id, out var userIssueRead);
                var issueOrAComment = issue.hasUnreadMention || issue.comments.Any(c => c.hasUnreadMention);
                issue.isUnread = issueOrAComment || (
                    issue.changedDate > unreadStartDate &&
                    (userIssueRead == null || issue.changedDate > userIssueRead.CommentsLastViewed)
                );
            }
        }

        /// <summary>
        /// Mention SourceIds can be issue ids or comment ids, so one hash set answers the question
        /// for threads, their last comment and every comment.
        /// </summary>
        private void SetIssueUserMentionedState(List<IssueJs> issues, Guid mentionedUserId, IEnumerable<Mention> unreadMentions)
        {
            var unreadUserMentions = unreadMentions.Where(x => x.UserId == mentionedUserId);

            // With no unread mentions at all, every hasUnreadMention flag keeps its default.
            if (!unreadMentions.Any())
            {
                return;
            }

            var issuesWithUnreadMentionsIds = unreadUserMentions.Select(k => k.SourceId).ToHashSet();

            foreach (var issue in issues)
            {
                issue.hasUnreadMention = issuesWithUnreadMentionsIds.Contains(issue.id);

                if (issue.lastIssueComment != null)
                {
                    // Comment ids are strings in the JSON model, so they are parsed back to Guid
                    // for the lookup.
                    issue.lastIssueComment.hasUnreadMention = issuesWithUnreadMentionsIds.Contains(Guid.Parse(issue.lastIssueComment.id));
                }

                foreach (var comment in issue.comments)
                {
                    comment.hasUnreadMention = issuesWithUnreadMentionsIds.Contains(Guid.Parse(comment.id));
                }
            }
        }

        /// <summary>
        /// NonAction keeps this public static helper from being routed as an endpoint. Profiles are
        /// keyed by the user guid's string form.
        /// </summary>
        [NonAction]
        public static Dictionary<string, UserProfileJs> GetJsonObjectForProfiles(Dictionary<Guid, SsoResponse> idToSso)
        {
            var profiles = new Dictionary<string, UserProfileJs>();
            foreach (var (userId, sso) in idToSso)
            {
                profiles.Add(userId.ToString(), sso.ToUserProfileJs());
            }
            return profiles;
        }

        /// <summary>
        /// The exception's message is sent to the client as the failure text, as JSONP when the
        /// request is JSONP. The caller must return the result for it to take effect.
        /// </summary>
        private JsonResult GetExceptionResponse(Exception exception)
        {
            var response = ResponseObject.FailWithMessage(exception.Message);

            if (Request.IsJsonp())
            {
                return Jsonp(response);
            }
            else
            {
                return Json(response);
            }
        }

        /// <summary>
        /// A non-empty userId always passes. An empty one is refused on expo, online or RP9+ target
        /// shortcuts and accepted elsewhere, and because shortcutKey is read in that case it must
        /// not be null.
        /// </summary>
        private ActionResult VerifyRequiredUser(string userId, ShortcutKey shortcutKey)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                return null;
            }

            if (shortcutKey.Type.Expo() || shortcutKey.Type.Online() || (shortcutKey.TargetPrototype?.IsRp9OrGreater ?? false))
            {
                return Json(ResponseObject.FailWithMessage("Anonymous commenting is not allowed. Please sign in."));
            }

            return null;
        }

        /// <summary>
        /// Resolves the caller in order: valid signed-in user, visitor identity, a utoken from the
        /// form body, then one from the query string. The utoken must pass ProxyAuthentication, and
        /// null comes back when nothing matches.
        /// </summary>
        private async Task<Guid?> GetUserId()
        {
            if (_UserAuthentication.Valid)
                return _UserAuthentication.UserGuid;
            else
            {
                var visitorId = _VisitorAuthentication.GetUserId();
                if (visitorId.HasValue)
                    return visitorId;

                string utoken = string.Empty;
                if (Request.HasFormContentType)
                {
                    var formCollection = await Request.ReadFormAsync();
                    utoken = (string)formCollection["utoken"];
                }

                if (string.IsNullOrEmpty(utoken))
                {
                    utoken = Request.Query["utoken"];
                }

                if (!string.IsNullOrEmpty(utoken))
                {
                    if (await _ProxyAuthentication.AuthenticateForAxshareFeedback(utoken) is {} ssoResponse && ssoResponse.Success())
                    {
                        return ssoResponse.userId;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Runs only when a userId is supplied and returns null when the caller really is that
        /// user. Otherwise it returns an error response the action must return.
        /// </summary>
        private async Task<ActionResult> VerifyOptionalUser(HttpRequest request, string id, ShortcutKey shortcutKey)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var isSubInstance = HostUrlFunctions.IsSubInstance(request.HttpContext);
                var orgGuid = HostUrlFunctions.GetSubInstanceGuid(request.HttpContext);

                // On a sub-instance host, a shortcut from another organization is refused with a
                // refresh hint.
                if (shortcutKey != null && isSubInstance && shortcutKey.SubInstanceId != orgGuid)
                {
                    var wrongOrgResponse = new
                    {
                        success = false,
                        message = "Please refresh your browser and try again."
                    };
                    return JsonOrJsonp(wrongOrgResponse);
                }

                SsoResponse userProfile = null;
                var usedVisitorSso = false;
                // Token sources in order: the signed-in user's token, the form field utoken, then
                // the query string utoken.
                string utoken = _UserAuthentication.GetUserToken();
                if (string.IsNullOrEmpty(utoken) && request.HasFormContentType)
                {
                    var formCollection = await request.ReadFormAsync();
                    utoken = (string)formCollection["utoken"];
                }

                if (string.IsNullOrEmpty(utoken))
                {
                    utoken = (string)request.Query["utoken"];
                }

                // With no token at all the visitor identity is used. usedVisitorSso records this
                // so the retry below is not made twice.
                if (string.IsNullOrEmpty(utoken))
                {
                    userProfile = await GetVisitorSso(request);
                    usedVisitorSso = true;
                }
                else
                {
                    userProfile = await _ProxyAuthentication.AuthenticateForAxshareFeedback(utoken);
                }

                // Checks the resolved profile against the claimed userId.
                var response = ValidateUserSso(sso: userProfile, userId: id);

                // In case of (feedback) team members posting or publishing a note as an identified visitor, there might still be
                // an invalid utoken cookie around. As visitor authentication would be ignored in that case, try again with visitor token.
                if (!response.success && !usedVisitorSso)
                {
                    // Retried with the visitor identity after a failed token-based check. The
                    // second result is final.
                    userProfile = await GetVisitorSso(request);
                    response = ValidateUserSso(sso: userProfile, userId: id);
                }

                if (!response.success)
                {
                    return JsonOrJsonp(response);
                }

                // Check if the user needs to be recreated
                if (!isSubInstance && userProfile.Success())
                {
                    await _UserActions.SyncOrCreateAxShareUser(userProfile, true);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a profile for an identified visitor. success is set to true so ValidateUserSso
        /// accepts it, and null comes back when there is no visitor identity or no profile.
        /// </summary>
        private async Task<SsoResponse> GetVisitorSso(HttpRequest request)
        {
            var visitorUserId = _VisitorAuthentication.GetUserId();

            if (!visitorUserId.HasValue)
            {
                return null;
            }

            var session = _DbSessionManager.Current();
            var visitorUser = ValdeRo.Model.NH.User.GetUserByGuid(visitorUserId.Value, session);
            var visitorSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(visitorUser);

            if (visitorSso is null)
            {
                return null;
            }

            visitorSso.success = true;
            return visitorSso;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a null profile, or a successful one whose userId
        /// differs from the claim, is a mismatch. An unsuccessful profile means the session has
        /// ended, and only a successful matching profile passes.
        /// </summary>
        private ResponseObject ValidateUserSso(SsoResponse sso, string userId)
        {
            if (sso is null || sso.Success() && sso.userId.ToString() != userId)
            {
                return ResponseObject.FailWithMessage("There was a user mismatch. Please try again.");
            }

            if (!sso.Success())
            {
                return ResponseObject.FailWithMessage("Post failed. You've been signed out.");
            }

            return ResponseObject.Success;
        }

        /// <summary>
        /// Moves a thread's pin. relativeX and relativeY are reset to null when omitted, and the
        /// change is pushed but not reindexed.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdatePinLocation(User currentUser, string token, string shortcut, ShortcutKey shortcutKey, string pageId, string issueCode, int x, int y, float? relativeX = null, float? relativeY = null)
        {
            try
            {
                var session = _DbSessionManager.Current();
                var issue = Issue.GetFromIssueCode(issueCode, session);
                if (!BelongsToShortcut(issue, shortcutKey))
                {
                    return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                }
                issue.X = x;
                issue.Y = y;
                issue.RelativeX = relativeX;
                issue.RelativeY = relativeY;

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: currentUser));
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
            return JsonOrJsonp(new { success = true, data = new { } });
        }

        /// <summary>
        /// Changes a thread's pin color, pushes the change and reindexes the issue with no acting
        /// user.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdatePinColor(User currentUser, string token, string shortcut, ShortcutKey shortcutKey, string pageId, string issueCode, string color)
        {
            try
            {
                var session = _DbSessionManager.Current();
                var issue = Issue.GetFromIssueCode(issueCode, session);
                if (!BelongsToShortcut(issue, shortcutKey))
                {
                    return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                }
                issue.Color = color;

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: currentUser));

                await _IndexService.IndexModifiedIssue(issue, user: null, node);
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
            return JsonOrJsonp(new { success = true, data = new { } });
        }

        /// <summary>
        /// Resolves or reopens a thread and returns it with all its comments and the profiles of
        /// everyone involved. The reply is not cached under the tag.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [LicenseCheck]
        public async Task<ActionResult> ResolveIssue(string token, string tag, string pageId, string issueCode, string userId,
            string creator, bool isResolve)
        {
            var validation = new List<ValidationCriteria>

            {
                ValidationCriteria.Required(issueCode, "issueCode"),
                ValidationCriteria.Required(creator, "creator")
            };

            var result = GetValidator()(validation);
            if (result != null) { return result; }

            // We're not using the shortcut action filter that requires the 'shortcut' parameter, but instead try to get the
            // shortcut via the issueCode. This way action requests through email work, too.
            try
            {
                var session = _DbSessionManager.Current();
                var issue = Issue.GetFromIssueCode(issueCode, session);

                if (issue is null)
                {
                    return Json(ResponseObject.Fail);
                }

                // The shortcut comes from the issue rather than from a bound parameter, so the
                // user checks run against the thread's own shortcut.
                var shortcutKey = issue.PackageInfo.ShortcutKey;
                result = VerifyRequiredUser(userId, shortcutKey);
                if (result != null) { return result; }

                result = await VerifyOptionalUser(Request, userId, shortcutKey);
                if (result != null) { return result; }

                var issueCommentsForIssue = IssueComment.GetIssueCommentsByIssue(issue, _DbSessionManager.Current());

                // Build list of user ids from issue creator and the issue comment creators (if any and if user was deleted)
                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;

                // Profiles are gathered for the issue's author and all comment authors, and the
                // acting user's profile is taken from the same dictionary.
                var uniqueUserIds = new HashSet<Guid>();
                if (issue.UserId.HasValue)
                {
                    uniqueUserIds.Add(issue.UserId.Value);
                }
                uniqueUserIds.UnionWith(issueCommentsForIssue.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));
                var uniqueUsers = ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true);
                var idToSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(uniqueUsers, true);

                // Update issue
                var changeLogEntry = new IssueChangeLog(isResolve ? IssueChangeLog.IssueOperation.Resolve : IssueChangeLog.IssueOperation.Unresolve, issue);
                // ResolvedOn takes the change-log time on resolve and is cleared on reopen.
                // ModifiedOn and LastModifiedBy record the action either way.
                issue.ResolvedOn = isResolve ? (DateTime?)changeLogEntry.CreatedOn : null;
                issue.ModifiedOn = changeLogEntry.CreatedOn;
                issue.LastModifiedBy = creator;
                session.Save(changeLogEntry);

                await _FeedService.Issue(session, isResolve ? DiscussionAction.Resolve : DiscussionAction.Unresolve, user, creator, issue);

                var issuePlainText = ConvertToPlainTextFromRichText(issue.Description);
                var profile = user is not null ? idToSso?.GetValueOrDefault(user.Id) : null;
                var commentOptions = new CommentNotificationOptions
                {
                    Action = isResolve ? NotificationAction.Resolve : NotificationAction.Unresolve,
                    Shortcut = issue.PackageInfo.ShortcutKey.Shortcut,
                    Creator = user,
                    CommenterName = creator,
                    CreatorSso = profile,
                    HostUrl = zalledor.Utils.HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext),
                    IssueId = issue.Id,
                    Message = issuePlainText,
                    IssueText = issuePlainText,
                };
                _NotificationService.SendCommentEmailInBackground(commentOptions);
                var (issueScreenshots, commentScreenshots) = GetScreenshotLookups(issue, issueCommentsForIssue, session);

                var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.CommentsChanged(new CommentsChangedArgs(
                    shortcutKey: shortcutKey,
                    node: node,
                    issue: issue,
                    currentUser: user));

                // Save updated issue to search index
                await _IndexService.IndexModifiedIssue(issue, user: user, node);

                return JsonOrJsonp(new ResponseObject<GetIssueJs>
                {
                    success = true,
                    data = new GetIssueJs
                    {
                        issue = GetJsonObjectForIssue(issue, issueCommentsForIssue, issueScreenshots[issue.Id], commentScreenshots, idToSso),
                        pageId = pageId,
                        profile = idToSso != null ? GetJsonObjectForProfiles(idToSso) : null,
                    }
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Returns all threads of a shortcut, or of one page, with comments, screenshots, profiles
        /// and the caller's read and mention state.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> List(string token, string shortcut, string pageId, bool includeDeleted = false, ShortcutKey shortcutKey = null)
        {
            try
            {
                var session = _DbSessionManager.Current();
                // A null pageId lists the whole shortcut. Otherwise the page's package info is
                // looked up, and a pageId that is not a guid throws into the catch.
                var issues = pageId == null
                    ? Issue.GetIssuesByShortcut(shortcutKey, session, 0, 0, Issue.SortByColumn.CreatedOn, true, includeDeleted: includeDeleted)
                    : Issue.GetIssuesByPackageInfo(PrototypePackageInfo.GetFromPackageAndShortcut(Guid.Parse(pageId), shortcutKey, session), session, 0, 0, true, includeDeleted);
                var issueCommentsForAllIssues = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session);

                // Get all user ids
                var uniqueUserIds = new HashSet<Guid>();
                uniqueUserIds.UnionWith(issues.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));
                uniqueUserIds.UnionWith(issueCommentsForAllIssues.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));

                // Mentioned users join the profile set so their names resolve and deleted users'
                // mentions can be rewritten.
                var mentionedUsers = GetMentionedUsers(issues, issueCommentsForAllIssues);
                uniqueUserIds.UnionWith(mentionedUsers);

                var users = ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true);

                var idToSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);

                var pages = await _PrototypeService.GetPages(shortcutKey);

                // True only for a shortcut that is neither expo nor online and whose target
                // prototype exists and is not RP9 or greater.
                var isRp9OrGreater = !shortcutKey.Type.Expo() && !shortcutKey.Type.Online() && (shortcutKey.TargetPrototype != null && !shortcutKey.TargetPrototype.IsRp9OrGreater);

                // Build an ILookup so that the nested LINQ below that is looking for the comments per issue
                // doesn't end up with an O(n^2) runtime
                var issueCommentsByIssue = issueCommentsForAllIssues.ToLookup(c => c.Issue.Id);
                var (issueScreenshots, commentScreenshots) = GetScreenshotLookups(issues, issueCommentsForAllIssues, session);
                var issuesJs = issues.Select(issue =>
                {
                    var comments = issueCommentsByIssue[issue.Id];
                    var page = pages.FirstOrDefault(page => issue.PackageInfo.PackageId.Equals(page.OriginalId));
                    return GetJsonObjectForIssue(issue, comments, issueScreenshots[issue.Id], commentScreenshots, idToSso, page);
                }).ToList();


                // Taken before any filtering, so it also counts threads on pages that are no
                // longer present, and it is DateTime.MinValue when there are none.
                var mostRecentCommentTimestamp = issuesJs.Count > 0 ? issuesJs.Max(x => x.changedDate) : DateTime.MinValue;

                // Unless that flag is set or the shortcut is online, threads whose page is missing
                // from the prototype's current pages are dropped. hasCommentsOnDeletedPages below
                // reports whether any were.
                if (!isRp9OrGreater && !shortcutKey.Type.Online())
                {
                    issuesJs = issuesJs.Where(x => pages.Any(page => x.pageId.Equals(page.OriginalId))).ToList();
                }

                // Read and mention state is added only when the caller can be identified.
                var userId = await GetUserId();
                if (userId.HasValue)
                {
                    var user = ValdeRo.Model.NH.User.GetUserByGuid(userId.Value, session);
                    if (user is not null)
                    {
                        await SetIssueUserReadAndMentionStates(issuesJs, user, shortcutKey, session);
                    }
                }

                return JsonOrJsonp(new ResponseObject<IssueListJs>
                {
                    success = true,
                    data = new IssueListJs
                    {
                        issues = issuesJs,
                        profiles = GetJsonObjectForProfiles(idToSso),
                        lastPollTime = DateTime.UtcNow,
                        mostRecentCommentTimestamp = mostRecentCommentTimestamp,
                        hasCommentsOnDeletedPages = !(issuesJs.Count == issues.Count),
                    }
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Tells a polling client whether anyone else changed threads since lastPollTime, and
        /// reports the caller's unread mention counts when something did change.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> PollForUpdates(string token, string shortcut, string pageId, string lastPollTime,
            string creator, string userId, ShortcutKey shortcutKey = null)
        {
            try
            {
                // With polling disabled in config, the response stops the client's polling loop.
                if (!AxConfig.Current.EnableFbPolling)
                {
                    var disableResponse = new { success = false, continuePolling = AxConfig.Current.EnableFbPolling };
                    return JsonOrJsonp(disableResponse);
                }

                var session = _DbSessionManager.Current();
                // A lastPollTime that cannot be parsed throws into the catch, which reports
                // failure while still telling the client whether to keep polling.
                var lastPollDateTime = DateTime.Parse(lastPollTime).ToUniversalTime();

                IList<Issue> issues = null;
                if (pageId == null)
                {
                    issues = Issue.GetIssuesByShortcut(shortcutKey, session,
                        0, 0, Issue.SortByColumn.CreatedOn, true, startFromDate: lastPollDateTime);
                }
                else
                {
                    issues = Issue.GetIssuesByPackageInfo(PrototypePackageInfo.GetFromPackageAndShortcut(Guid.Parse(pageId), shortcutKey, session),
                                session, 0, 0, true, startFromDate: lastPollDateTime);
                }

                // Comments count when they were created or modified at or after the last poll.
                var issueComments = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session).Where(c =>
                    c.CreatedOn >= lastPollDateTime ||
                    (c.ModifiedOn.HasValue && c.ModifiedOn.Value >= lastPollDateTime)).ToList();

                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);

                // A new comment from a differently named commenter is a change. A thread is also a
                // change when someone else touched it: by user id or modifier name for an
                // identified caller, and by any UserId or differing creator or modifier name for
                // an anonymous one. Such a thread must also have no new comments, or a new comment
                // by someone else.
                var hasChanges = issueComments.Any(c => c.Commenter != creator) ||
                    issues.Any(i => (userGuid.HasValue
                            ? (!i.ModifiedOn.HasValue && i.UserId != userGuid) || (i.ModifiedOn.HasValue && i.LastModifiedBy != creator)
                            : i.UserId.HasValue || (!i.ModifiedOn.HasValue && i.Creator != creator) || (i.ModifiedOn.HasValue && i.LastModifiedBy != creator)) &&
                    (issueComments.All(c => c.Issue.Id != i.Id) ||
                     issueComments.Where(c => c.Issue.Id == i.Id).Any(c => (userGuid.HasValue ?
                        (c.UserId is null || c.UserId != userGuid) :
                        (c.UserId.HasValue) || (c.Commenter != creator)
                     ))));

                var unreadIssueMentionsCount = 0;
                var unreadCommentMentionsCount = 0;

                // Mention counts are fetched only when there are changes and the caller is
                // identified. TryGetValue leaves 0 for a missing type.
                if (hasChanges && userGuid.HasValue)
                {
                    var user = ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session);

                    if (user is not null)
                    {
                        var unreadMentionsTypes = new[] { MentionSourceType.Issue, MentionSourceType.Comment };
                        var unreadMentionsCount = await Mention.GetUnreadCount(user, shortcutKey: shortcutKey, session: session);

                        unreadMentionsCount.TryGetValue(MentionSourceType.Issue, out unreadIssueMentionsCount);
                        unreadMentionsCount.TryGetValue(MentionSourceType.Comment, out unreadCommentMentionsCount);
                    }
                }

                return JsonOrJsonp(new FeedbackPollingInfoJs
                {
                    success = true,
                    hasChanges = hasChanges,
                    unreadIssueMentionsCount = unreadIssueMentionsCount,
                    unreadCommentMentionsCount = unreadCommentMentionsCount,
                    originalPollTime = lastPollTime,
                    lastPollTime = DateTime.UtcNow,
                    continuePolling = AxConfig.Current.EnableFbPolling
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return JsonOrJsonp(new FeedbackPollingInfoJs { success = false, message = ex.Message, continuePolling = AxConfig.Current.EnableFbPolling });
            }
        }

        /// <summary>
        /// Checks the claimed userId against the caller's token without a shortcut, so the
        /// organization check is skipped, and returns that user's profile. An empty userId passes
        /// the check but yields success=false.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> SafariAuth(string token, string userId)
        {
            try
            {
                var authError = await VerifyOptionalUser(Request, userId, null);
                if (authError != null)
                {
                    return authError;
                }

                var session = _DbSessionManager.Current();
                Guid? userGuid = string.IsNullOrEmpty(userId) ? (Guid?)null : Guid.Parse(userId);
                var user = userGuid.HasValue ? ValdeRo.Model.NH.User.GetUserByGuid(userGuid.Value, session) : null;
                var profile = user is not null ? await _ProxyAuthentication.SyncUserEmailAndGetSso(user)   : null;

                if (profile is null)
                {
                    return JsonOrJsonp(new { success = false });
                }

                return JsonOrJsonp(new
                {
                    success = true,
                    data = new { profile = profile.ToUserProfileJsDictionary() }
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);

                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Paged thread list for a shortcut. totalIssueCount counts all threads of the shortcut,
        /// not just the page, and an empty shortcut name returns an empty result.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> ListIssuesByShortcut(string shortcut, Guid? userId,
            int startingResult = 0, int resultsPerPage = 0, int sortByColumnNum = 4,
            bool sortDescending = true, ShortcutKey shortcutKey = null)
        {
            try
            {
                // The column number is cast directly to Issue.SortByColumn.
                var sortBy = (Issue.SortByColumn)sortByColumnNum;

                if (!string.IsNullOrEmpty(shortcut))
                {
                    var session = _DbSessionManager.Current();
                    var issues = Issue.GetIssuesByShortcut(shortcutKey, session, startingResult,
                                resultsPerPage, sortBy, sortDescending, includeDeleted: false);
                    var totalShortcutIssueCount = Issue.GetIssueCountForShortcut(shortcutKey, session);
                    var issueCommentsForAllIssues = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session);

                    // Get all user ids
                    var uniqueUserIds = new HashSet<Guid>();
                    uniqueUserIds.UnionWith(issues.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));
                    uniqueUserIds.UnionWith(issueCommentsForAllIssues.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));
                    var mentionedUsers = GetMentionedUsers(issues, issueCommentsForAllIssues);
                    uniqueUserIds.UnionWith(mentionedUsers);

                    var users = ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true);
                    var idToSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);

                    // Build an ILookup so that the nested LINQ below that is looking for the comments per issue
                    // doesn't end up with an O(n^2) runtime
                    var issueCommentsByIssue = issueCommentsForAllIssues.ToLookup(c => c.Issue.Id);
                    var (issueScreenshots, commentScreenshots) = GetScreenshotLookups(issues, issueCommentsForAllIssues, session);
                    var issuesJs = issues.Select(issue =>
                    {
                        var comments = issueCommentsByIssue[issue.Id];
                        return GetJsonObjectForIssue(issue, comments, issueScreenshots[issue.Id], commentScreenshots, idToSso);
                    }).ToList();

                    // Read and mention state is set for the userId given in the query.
                    if (userId.HasValue)
                    {
                        var user = ValdeRo.Model.NH.User.GetUserByGuid(userId.Value, session);
                        if (user is not null)
                        {
                            await SetIssueUserReadAndMentionStates(issuesJs, user, shortcutKey, session);
                        }
                    }

                    return JsonOrJsonp(new IssueByShortcutListJs
                    {
                        success = true,
                        readOnlyMode = AxConfig.Current.ReadOnlyMode,
                        readOnlyMessage = ReadOnlyModeCheckAttribute.ReadOnlyMessage,
                        feedbackEnabled = (shortcutKey.FeedbackEnabled && shortcutKey.GetState() != ShortcutKey.ShortcutState.NotFound),
                        data = new IssueByShortcutListItemsJs
                        {
                            issues = issuesJs,
                            totalIssueCount = totalShortcutIssueCount,
                            profiles = GetJsonObjectForProfiles(idToSso)
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
            return new EmptyResult();
        }

        /// <summary>
        /// Only rich-text issues can contain mentions. Their JSON is scanned for mentioned user
        /// ids, which may repeat.
        /// </summary>
        private IEnumerable<Guid> GetMentionedUsers(IList<Issue> issues)
        {
            var mentionedUsersJson = issues
                .Where(c => c.IsRichText)
                .Select(c => c.DescriptionRichText);

            var mentionedUsersIds = mentionedUsersJson.SelectMany(issueText =>
                RichTextExtensions.GetMentionedUsersIds(issueText));

            return mentionedUsersIds;
        }

        private IEnumerable<Guid> GetMentionedUsers(IList<IssueComment> comments)
        {
            var mentionedUsersJson = comments
                .Where(c => c.IsRichText)
                .Select(comment => comment.CommentTextRichText);

            var mentionedUsersIds = mentionedUsersJson.SelectMany(issueText =>
                RichTextExtensions.GetMentionedUsersIds(issueText));

            return mentionedUsersIds;
        }

        /// <summary>
        /// Union removes repeated ids across issues and comments.
        /// </summary>
        private IEnumerable<Guid> GetMentionedUsers(IList<Issue> issues, IList<IssueComment> comments)
        {
            var mentionedUsersFromIssues = GetMentionedUsers(issues);
            var mentionedUsersFromComments = GetMentionedUsers(comments);

            return mentionedUsersFromIssues.Union(mentionedUsersFromComments);
        }

        /// <summary>
        /// Returns one thread with its profiles, after confirming the issue code belongs to the
        /// named shortcut. A null issueCode returns an empty result.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetIssue(string issueCode, string shortcut)
        {
            try
            {
                if (issueCode != null)
                {
                    var session = _DbSessionManager.Current();
                    if (!BelongsToShortcut(Issue.GetFromIssueCode(issueCode, session), ShortcutKey.GetFromShortcut(shortcut, session)))
                    {
                        return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                    }
                    var (issue, profiles) = await GetIssueResponse(issueCode, session);

                    return JsonOrJsonp(new ResponseObject<GetIssueJs>
                    {
                        success = true,
                        data = new GetIssueJs
                        {
                            issue = issue,
                            pageId = issue.pageId.ToString(),
                            profile = profiles
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
            return new EmptyResult();
        }

        /// <summary>
        /// Returns a thread's comments with profiles of comment authors and mentioned users, plus
        /// whether the thread is still unresolved.
        /// </summary>
        [HttpGet]
        [IsJson]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetCommentsByIssueCode(string token, string issueCode, string shortcut)
        {
            try
            {
                if (issueCode != null)
                {
                    var issue = Issue.GetFromIssueCode(issueCode, _DbSessionManager.Current());
                    if (!BelongsToShortcut(issue, ShortcutKey.GetFromShortcut(shortcut, _DbSessionManager.Current())))
                    {
                        return JsonOrJsonp(ResponseObject.FailWithMessage("This thread could not be found."));
                    }
                    var comments = IssueComment.GetIssueCommentsByIssue(issue, _DbSessionManager.Current());

                    var uniqueUserIds = new HashSet<Guid>();
                    uniqueUserIds.UnionWith(
                        comments.Select(i => i.UserId).Where(id => id.HasValue).Select(id => id.Value));

                    var mentionedUsers = GetMentionedUsers(comments);
                    uniqueUserIds.UnionWith(mentionedUsers);

                    var session = _DbSessionManager.Current();
                    var users = ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true);
                    var idToSso = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);
                    var (issueScreenshots, commentScreenshots) = GetScreenshotLookups(issue, comments, session);

                    return JsonOrJsonp(new ResponseObject<IssueCommentListJs>
                    {
                        success = true,
                        data = new IssueCommentListJs
                        {
                            comments = comments.Select(c => GetJsonObjectForIssueComment(c, commentScreenshots[c.Id], idToSso)),
                            profiles = GetJsonObjectForProfiles(idToSso),
                            isUnresolved = !issue.ResolvedOn.HasValue
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
            return new EmptyResult();
        }

        /// <summary>
        /// Lets the client discover whether feedback is on, whether the shortcut is password
        /// protected, and which cookie names carry the viewer and user tokens. feedbackEnabled
        /// needs the flag set and a state other than NotFound.
        /// </summary>
        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        public ActionResult FbEnabled(string shortcut)
        {
            if (string.IsNullOrWhiteSpace(shortcut))
            {
                return NotFound();
            }

            try
            {
                var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, _DbSessionManager.Current());

                if (shortcutKey == null)
                {
                    return NotFound();
                }

                return JsonOrJsonp(new
                {
                    success = true,
                    readOnlyMode = AxConfig.Current.ReadOnlyMode,
                    readOnlyMessage = ReadOnlyModeCheckAttribute.ReadOnlyMessage,
                    data = new FbEnabledJs
                    {
                        feedbackEnabled = (shortcutKey.FeedbackEnabled && shortcutKey.GetState() != ShortcutKey.ShortcutState.NotFound),
                        passwordProtected = shortcutKey.Password != null,
                        viewCookieName = ViewerAuthentication.GetViewerCookieName(shortcut),
                        userCookieName = "utoken",
                        isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext)
                    }
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        /// <summary>
        /// Reports read-only mode and whether the host is a sub-instance, without needing a
        /// shortcut.
        /// </summary>
        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        public ActionResult GetShareStatus()
        {
            try
            {
                return JsonOrJsonp(new ShareStatusJs
                {
                    success = true,
                    readOnlyMode = AxConfig.Current.ReadOnlyMode,
                    readOnlyMessage = ReadOnlyModeCheckAttribute.ReadOnlyMessage,
                    isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext)
                });
            }
            catch (Exception ex)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), ex);
                return GetExceptionResponse(ex);
            }
        }

        // Builds the JSON for an issue together with the profiles of its creator and mentioned users.
        private async Task<(IssueJs, Dictionary<string, UserProfileJs>)> GetIssueResponse(string issueCode, ISession session)
        {
            // Comment authors are not added to the profile set. When the issue has no UserId,
            // neither users nor profiles are loaded, so profiles comes back null.
            var issue = Issue.GetFromIssueCode(issueCode, session);
            var comments = IssueComment.GetIssueCommentsByIssue(issue, session);

            var uniqueUserIds = new HashSet<Guid>();

            if (issue.UserId.HasValue)
            {
                uniqueUserIds.Add(issue.UserId.Value);
            }

            var mentionedUsers = GetMentionedUsers(new List<Issue>() { issue });
            uniqueUserIds.UnionWith(mentionedUsers);

            var packageInfo = issue.PackageInfo;
            var pages = await _PrototypeService.GetPages(packageInfo.ShortcutKey);
            var page = pages.FirstOrDefault(a => packageInfo.PackageId.Equals(a.OriginalId));

            var users = issue.UserId.HasValue ? ValdeRo.Model.NH.User.GetUsersByGuid(uniqueUserIds.ToList(), session, true) : null;
            var idToSso = issue.UserId.HasValue ? await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true) : null;
            var (issueScreenshots, commentScreenshots) = GetScreenshotLookups(issue, comments, session);
            // The issue JSON is built without the profile dictionary, so names come from stored
            // values. The profiles are returned separately for the client to apply.
            var issueJs = GetJsonObjectForIssue(issue, comments, issueScreenshots[issue.Id], commentScreenshots, (Dictionary<Guid, SsoResponse>)null, page);
            var profiles = idToSso == null ? null : GetJsonObjectForProfiles(idToSso);

            return (issueJs, profiles);
        }

        /// <summary>
        /// Creates a visitor subscription only when the shortcut's rules allow one for this user
        /// and none exists yet.
        /// </summary>
        private async Task AddVisitorSubscription(User user, ShortcutKey shortcutKey, ISession session)
        {
            if (ShortcutKey.CanVisitorSubscriptionBeCreated(user, shortcutKey, session) &&
                !Notification.IsVisitorSubscriptionPresent(user, shortcutKey, session))
            {
                await Notification.CreateVisitorSubscription(user, shortcutKey, session);
            }
        }

        /// <summary>
        /// Single-issue overload that wraps the issue in an array.
        /// </summary>
        private static (ILookup<Guid, IssueScreenshot> issueScreenshots, ILookup<Guid, IssueCommentScreenshot> commentScreenshots)
            GetScreenshotLookups(Issue issue, IList<IssueComment> issueComments, ISession session) =>
                GetScreenshotLookups(new[] {issue}, issueComments, session);
                
        private static (ILookup<Guid, IssueScreenshot> issueScreenshots, ILookup<Guid, IssueCommentScreenshot> commentScreenshots)
            GetScreenshotLookups(IList<Issue> issues, IList<IssueComment> issueComments, ISession session)
        {
            // Rows whose owner id is null are skipped. Both lookups return empty sequences for
            // missing keys, so callers index them without checking.
            var issueScreenshots = IssueScreenshot.GetIssueScreenshotsByIssue(issues, session)
                .Where(c => c.IssueId.HasValue).ToLookup(s => s.IssueId.Value);
            var commentScreenshots = IssueCommentScreenshot.GetCommentScreenshotsByIssueComment(issueComments, session)
                .Where(c => c.IssueCommentId.HasValue).ToLookup(s => s.IssueCommentId.Value);
            
            return (issueScreenshots, commentScreenshots);
        }
    }
}
