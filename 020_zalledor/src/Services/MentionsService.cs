/*
 * Finds the users mentioned in an issue, comment, publish note or other shortcut source, and
 * stores the mentions with Mention.CreateOrUpdate. It then works out which of those users hold a
 * visitor subscription on the shortcut, creating new ones where allowed. Every update overload
 * fills a MentionsResult with the mentioned users, the Mention records and the visitor users.
 * SendNotificationsToMentionedUsers takes such a result, narrows the mentioned users and hands
 * them to the push notification service. The current HttpContext decides whether the request is on
 * a subinstance, which controls whether subscriptions can be created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using Quaratia.Cloud.Shared.Utils;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Services
{
    public class MentionsService
    {
        private readonly FilesystemService _FilesystemService;
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly IPrototypeService _PrototypeService;

        public MentionsService(FilesystemService filesystemService, IHttpContextAccessor httpContextAccessor, IPushNotificationsService pushNotificationsService, IPrototypeService prototypeService)
        {
            _FilesystemService = filesystemService;
            _HttpContextAccessor = httpContextAccessor;
            _PushNotificationsService = pushNotificationsService;
            _PrototypeService = prototypeService;
        }

        /// <summary>
        /// Builds one UserMentionedArgs payload for all recipients. For example, with mentioned
        /// users A, B and C, author B and pending invite C, only A is passed to UsersMentioned.
        /// </summary>
        public async Task SendNotificationsToMentionedUsers(MentionsResult mentionsResult, ShortcutKey shortcut, User author, SsoResponse authorSso, string message, MentionSourceType mentionType, string mentionSourceId, PrototypePackageInfo packageInfo = null)
        {
            // This Where is deferred, so both filters run only when UsersMentioned enumerates the
            // sequence.
            IEnumerable<User> mentionedMembers = mentionsResult.MentionedUsers.Where(user => author == null || user.Id != author.Id);
            if (mentionsResult.PendingInviteUsers != null && mentionsResult.PendingInviteUsers.Any())
            {
                mentionedMembers = mentionedMembers.Where(mentionedUser => 
                    !mentionsResult.PendingInviteUsers.Any(invitedUser => invitedUser.Id == mentionedUser.Id));
            }
            string pageId = null;
            // Looks up the prototype page whose OriginalId equals the package id. If no page
            // matches, or no packageInfo is given, PageId stays null.
            if (packageInfo != null) 
            {
                var pages = await _PrototypeService.GetPages(packageInfo.ShortcutKey);
                var mentionedInPage = pages.FirstOrDefault(page => packageInfo.PackageId.Equals(page.OriginalId));
                if (mentionedInPage != null)
                {
                    pageId = mentionedInPage.Id;
                }
            }

            var userMentionedArgs = new UserMentionedArgs
            {
                Shortcut = shortcut.Shortcut,
                PageId = pageId,
                SourceId = mentionSourceId,
                Message = message,
                MentionType = mentionType.ToString(),
            };
            // A null author is allowed here, unlike in the update overloads. It is shown as
            // "Anonymous" with no name or image.
            if (author == null)
            {
                userMentionedArgs.AuthorEmail = "Anonymous";
            }
            else
            {
                userMentionedArgs.AuthorEmail = author.Email;
                // Without SSO data, only the author's email goes into the payload.
                if (authorSso != null)
                {
                    userMentionedArgs.AuthorProfileImage = authorSso.profileImageUrl;
                    userMentionedArgs.AuthorName = authorSso.nickname;
                }
            }
            
            await _PushNotificationsService.UsersMentioned(mentionedMembers, userMentionedArgs);
        }
        
        /// <summary>
        /// Throws on a null author before any parsing or database work. Mentions are parsed from
        /// the rich text, then stored, then used for visitor subscriptions on the issue's package
        /// shortcut.
        /// </summary>
        public async Task<MentionsResult> UpdateMentionsAndCreateVisitorSubscription(Issue issue, User author, string richTextString, ISession session, bool isRichTextCommentFormat = true)
        {
            if (author == null)
            {
                throw new ArgumentNullException(nameof(author));
            }
            var result = new MentionsResult();
            result.MentionedUsers = richTextString.GetMentionedUsers(session, isRichTextCommentFormat);
            result.Mentions = await Mention.CreateOrUpdate(issue, result.MentionedUsers, author, session);
            result.VisitorUsers =
                await CreateVisitorSubscriptionForMentioned(issue.PackageInfo.ShortcutKey, result.MentionedUsers,
                    session);

            return result;
        }

        /// <summary>
        /// Same steps as the issue overload. The subscription shortcut comes from the comment's
        /// issue package.
        /// </summary>
        public async Task<MentionsResult> UpdateMentionsAndCreateVisitorSubscription(IssueComment comment, User author, string richTextString, ISession session, bool isRichTextCommentFormat = true)
        {
            if (author == null)
            {
                throw new ArgumentNullException(nameof(author));
            }
            var result = new MentionsResult();

            Guid subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(_HttpContextAccessor.HttpContext);
            result.MentionedUsers = richTextString.GetMentionedUsers(session, isRichTextCommentFormat);
            result.Mentions = await Mention.CreateOrUpdate(comment, result.MentionedUsers, author, session);
            result.VisitorUsers = await CreateVisitorSubscriptionForMentioned(comment.Issue.PackageInfo.ShortcutKey, result.MentionedUsers, session);

            return result;
        }

        /// <summary>
        /// Same steps as the issue overload. The subscription shortcut is taken directly from the
        /// publish note.
        /// </summary>
        public async Task<MentionsResult> UpdateMentionsAndCreateVisitorSubscription(PublishNote publishNote, User author, string richTextString, ISession session, bool isRichTextCommentFormat = true)
        {
            if (author == null)
            {
                throw new ArgumentNullException(nameof(author));
            }

            var result = new MentionsResult();

            Guid subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(_HttpContextAccessor.HttpContext);
            result.MentionedUsers = richTextString.GetMentionedUsers(session, isRichTextCommentFormat);
            result.Mentions = await Mention.CreateOrUpdate(publishNote, result.MentionedUsers, author, session);
            result.VisitorUsers =
                await CreateVisitorSubscriptionForMentioned(publishNote.Shortcut, result.MentionedUsers, session);

            return result;
        }
        
        /// <summary>
        /// Loads the users by their ids and delegates to the overload below. A null id sequence
        /// throws at ToList. The author null check runs only after this query.
        /// </summary>
        public Task<MentionsResult> UpdateMentionsAndCreateVisitorSubscription(ShortcutKey shortcut, MentionSourceType sourceType, Guid sourceId, User author, IEnumerable<Guid> mentionedUsersGuid, ISession session)
        {
            IList<User> mentionedUsers = User.GetUsersByGuid(mentionedUsersGuid.ToList(), session, true);
            return UpdateMentionsAndCreateVisitorSubscription(shortcut, sourceType, sourceId, author, mentionedUsers, session);
        }

        /// <summary>
        /// Takes the given users as the mentioned set without parsing any text, then records
        /// mentions against the given source type and id.
        /// </summary>
        public async Task<MentionsResult> UpdateMentionsAndCreateVisitorSubscription(ShortcutKey shortcut, MentionSourceType sourceType, Guid sourceId, User author, IList<User> mentionedUsers, ISession session)
        {
            if (author == null)
            {
                throw new ArgumentNullException(nameof(author));
            }

            var result = new MentionsResult();

            Guid subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(_HttpContextAccessor.HttpContext);
            result.MentionedUsers = mentionedUsers;
            result.Mentions = await Mention.CreateOrUpdate(shortcut, sourceType, sourceId, result.MentionedUsers, author, session);
            result.VisitorUsers =
                await CreateVisitorSubscriptionForMentioned(shortcut, result.MentionedUsers, session);

            return result;
        }

        /// <summary>
        /// Returns the mentioned users who hold a visitor subscription once the loop ends. Users
        /// who already had one are always included. New subscriptions are created only on a
        /// subinstance and only when CanVisitorSubscriptionBeCreated allows. For example, on the
        /// main instance a user without a subscription is left out.
        /// </summary>
        private async Task<IList<User>> CreateVisitorSubscriptionForMentioned(ShortcutKey shortcutKey, IList<User> mentionedUsers, ISession session)
        {
            var visitorUsers = new List<User>();
            // An empty list returns before the filesystem lookup, so no shortcut query runs.
            if (!mentionedUsers.Any())
            {
                return visitorUsers;
            }

            bool isSubinstance = HostUrlFunctions.IsSubInstance(_HttpContextAccessor.HttpContext);
            // Resolved once and shared by every iteration of the loop.
            Filesystem filesystem = FilesystemNode.GetFromTargetShortcut(shortcutKey, session).Filesystem;

            foreach (User user in mentionedUsers)
            {
                // An existing subscription is counted whether or not this is a subinstance.
                if (!Notification.IsVisitorSubscriptionPresent(user, shortcutKey, session))
                {
                    if (isSubinstance && ShortcutKey.CanVisitorSubscriptionBeCreated(user, filesystem, session))
                    {
                        
                        await Notification.CreateVisitorSubscription(user, shortcutKey, session);
                        visitorUsers.Add(user);
                    }
                }
                else
                {
                    visitorUsers.Add(user);
                }
            }

            return visitorUsers;
        }
    }

    /// <summary>
    /// Carrier passed between the update overloads and SendNotificationsToMentionedUsers.
    /// </summary>
    public class MentionsResult
    {
        public IList<User> MentionedUsers { get; set; }

        public IList<User> VisitorUsers { get; set; }

        public IReadOnlyList<Mention> Mentions { get; set; }
        
        /// <summary>
        /// Not set by this service. When it is non-null and non-empty,
        /// SendNotificationsToMentionedUsers skips these users.
        /// </summary>
        public IList<User> PendingInviteUsers { get; set; }

    }
}
