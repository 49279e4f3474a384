/*
 * Declares the payload structs a NotificationMessage can carry: discussions, mentions and shortcut
 * events. DiscussionPayload also holds the static checks that decide the recipient flags
 * NotificationModel uses to choose wording.
 */
using ValdeRo.Model.NH;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// A struct, so each type test against an IPayload unboxes a copy. Changes to that copy are not
    /// written back.
    /// </summary>
    public struct DiscussionPayload : IPayload
    {
        public DiscussionType DiscussionType { get; set; }

        public string IssueCode { get; set; }
        public string IssueDescription { get; set; }
        public string QuotedText { get; set; }
        public string IssueCreator { get; set; }
        public Guid? IssueCreatorId { get; set; }
        public List<Guid> ThreadMemberIds { get; set; }
        public string ShortcutName { get; set; }
        public string PageName { get; set; }
        public string PageFileName { get; set; }
        public string PageId { get; set; }
        public string PreviousMessage { get; set; }
        public List<string> Images { get; set; }
        public string HostUrl { get; set; }

        public static bool IsReplyToItemOwner(User user, IPayload payload)
        {
            return IsReplyToItemOwner(user.Id, user.Email, payload);
        }

        public static bool IsReplyToItemOwner(Guid userId, string userEmail, IPayload payload)
        {
            if (payload is DiscussionPayload discPayload &&
                (discPayload.DiscussionType == DiscussionType.Comment || discPayload.DiscussionType == DiscussionType.Issue))
            {
                if (discPayload.IssueCreatorId.HasValue)
                    return discPayload.IssueCreatorId.Value == userId;
                else
                    return userEmail.Equals(discPayload.IssueCreator, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public static bool IsUserThreadMember(User user, IPayload payload)
        {
            return IsUserThreadMember(user.Id, payload);
        }

        /// <summary>
        /// Only Comment discussions count; Issues always return false. A null member list also
        /// returns false.
        /// </summary>
        public static bool IsUserThreadMember(Guid userId, IPayload payload)
        {
            if (payload is DiscussionPayload discPayload &&
                (discPayload.DiscussionType == DiscussionType.Comment))
            {
                return discPayload.ThreadMemberIds != null && discPayload.ThreadMemberIds.Contains(userId);
            }
            return false;
        }
    }
    public struct DiskoMentionUserInfo
    {
        public string Nickname { get; set; }
        public string DisplayEmail { get; set; }

        /// <summary>
        /// Copies only the nickname and display email, so no other user data reaches the payload.
        /// </summary>
        public static DiskoMentionUserInfo FromUser(User user)
        {
            return new DiskoMentionUserInfo
            {
                Nickname = user.Nickname,
                DisplayEmail = user.DisplayEmail
            };
        }
    }
    /// <summary>
    /// Carries the mention kind, the source id, the content, the shortcut name, the host URL and
    /// the mentioned users. NotificationModel checks only its type to pick mention wording.
    /// </summary>
    public struct DiskoMentionPayload : IPayload
    {
        public DiskoMentionType MentionType { get; set; }
        public Guid SourceId { get; set; }
        public string Content { get; set; }
        public string ShortcutName { get; set; }
        public string HostUrl { get; set; }
        public List<DiskoMentionUserInfo> MentionedUsers { get; set; }
    }

    /// <summary>
    /// Identifies the prototype and repository of a shortcut event. PublishNoteId is null when no
    /// publish note applies.
    /// </summary>
    public struct ShortcutsPayload : IPayload
    {
        public Guid TargetPrototypeId { get; set; }
        public Guid RepositoryId { get; set; }
        public string HostUrl { get; set; }
        public Guid? PublishNoteId { get; set; }
    }
}
