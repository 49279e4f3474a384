/*
 * Builds a single notification email from a NotificationMessage and its NotificationEvent.
 * GetEmailSubject and GetEmailContentHeader walk the payload type, the action and the recipient
 * flags in a fixed priority order. The flags IsUserMentioned, InReplyToItemOwner and
 * IsUserThreadMember must be set by the caller first. BuildEmailImages is async and must be
 * awaited before rendering, so the cid image ids exist in ImageIdsByType. Timestamps are shown in
 * TIME_ZONE, which the constructor sets and SetTimeZone can replace.
 */
using ValdeRo.Model.NH;
using System;
using System.Threading.Tasks;
using Quaratia.Mailer;
using Quaratia.Mailer.Utility;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class NotificationModel : EmailModel
    {
        /// <summary>
        /// Keys into ImageIdsByType under which BuildEmailImages files each group of images. The
        /// template looks up cid references by these keys.
        /// </summary>
        public const string COMMENT_SCREEN_IMG_TYPE = "comment_screen_img";
        public const string OLD_ASSIGNEE_AVATAR_IMG_TYPE = "old_assignee_avatar_img";
        public const string NEW_ASSIGNEE_AVATAR_IMG_TYPE = "new_assignee_avatar_img";

        public TimeZoneInfo TIME_ZONE { get; private set; }

        public NotificationMessage Message { get; set; } = null!;
        public NotificationEvent Event { get; set; } = null!;
        public bool IsUserMentioned { get; set; }
        public bool InReplyToItemOwner { get; set; }
        public bool IsUserThreadMember { get; set; }

        /// <summary>
        /// Event.CreatedOn is treated as UTC and converted to TIME_ZONE. The output has an
        /// abbreviated day, the full month name, the day, a four-digit year and 12-hour time with
        /// AM/PM.
        /// </summary>
        public string TimestampStr => TimeZoneInfo.ConvertTimeFromUtc(Event.CreatedOn, TIME_ZONE).ToString("ddd MMMM d, yyyy hh:mm tt");

        /// <summary>
        /// An event with no shortcut key counts as local. It is also the case that makes the
        /// subject fall to its final "published" line.
        /// </summary>
        public bool IsLocal => Event.ShortcutKey == null;

        public string CreatorEmail => Message.CreatorEmail;

        public string CreatorDisplayName => Message.CreatorDisplayName;

        public NotificationModel()
        {
            // Gives every model a usable zone before SetTimeZone is called, so TimestampStr never
            // reads a null zone.
            SetTimeZone("Pacific Standard Time");
        }

        /// <summary>
        /// Null or empty ids fall back to the default Windows id. If the id is not found, the IANA
        /// id for the same zone is tried. Other exceptions, including a failure of that second
        /// lookup, propagate.
        /// </summary>
        public void SetTimeZone(string timeZoneId)
        {
            if (string.IsNullOrEmpty(timeZoneId))
                timeZoneId = "Pacific Standard Time";

            try
            {
                TIME_ZONE = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
               TIME_ZONE = TimeZoneInfo.FindSystemTimeZoneById("America/Los_Angeles");
            }
        }

        /// <summary>
        /// Returns the first matching case. For a Comment that is both a reply to the recipient's
        /// item and a mention, the reply wording wins, because that check comes first.
        /// </summary>
        public override string GetEmailSubject()
        {
            // Null when the event has no shortcut key; interpolation then writes nothing in its
            // place.
            var shortcutName = Event.ShortcutKey?.Name;

            if (Message.PayloadObject is DiscussionPayload discPayload)
            {
                // Resolve and unresolve wording applies only to Issue discussions. An Issue with
                // any other action continues to the checks below.
                if (discPayload.DiscussionType == DiscussionType.Issue)
                {
                    if (Message.Action == NotificationAction.Resolve)
                        return $"{CreatorDisplayName} resolved {(InReplyToItemOwner ? "your" : "a")} comment on {shortcutName}";

                    if (Message.Action == NotificationAction.Unresolve)
                        return $"{CreatorDisplayName} unresolved {(InReplyToItemOwner ? "your" : "a")} comment on {shortcutName}";
                }

                if (discPayload.DiscussionType == DiscussionType.Comment && InReplyToItemOwner)
                    return $"{CreatorDisplayName} replied to your comment on {shortcutName}";

                if (IsUserMentioned)
                    return $"{CreatorDisplayName} mentioned you in a comment on {shortcutName}";

                // Thread membership is checked only after mention, so a mentioned thread member
                // gets the mention subject.
                if (discPayload.DiscussionType == DiscussionType.Comment && IsUserThreadMember)
                    return $"{CreatorDisplayName} also replied to a comment on {shortcutName}";

                if (Message.Action == NotificationAction.Delete)
                    return $"{CreatorDisplayName} deleted a comment on {shortcutName}";

                // Fallthrough
                return $"{CreatorDisplayName} commented on {shortcutName}";
            }
            if (Message.PayloadObject is DiskoMentionPayload)
            {
                return $"{CreatorDisplayName} mentioned you in {shortcutName}";
            }
            if (Message.Action == NotificationAction.StatusChanged)
            {
                return $"{CreatorDisplayName} changed status of {shortcutName}";
            }
            if (Message.Action == NotificationAction.AssigneeChanged)
            {
                // For assignee changes, IsUserMentioned marks the recipient as the new assignee
                // and adds "to you".
                if (IsUserMentioned)
                {
                    return $"{CreatorDisplayName} assigned {shortcutName} to you";
                }
                else
                {
                    return $"{CreatorDisplayName} assigned {shortcutName}";
                }
            }
            // Reached only for payloads that are neither discussions nor mentions, and only when
            // the action is neither a status change nor an assignee change.
            if (IsUserMentioned)
            {
                return $"{CreatorDisplayName} mentioned you in their publish notes for {shortcutName}";
            }

            // Fallthrough
            if (Event.ShortcutKey != null)
            {
                var fileType = Event.ShortcutKey.Type;
                // Prototype, Library and TeamRp read "published". Every other type, including ones
                // not listed, reads "created".
                return fileType switch
                {
                    FileType.Prototype => $"{CreatorDisplayName} published {shortcutName}",
                    FileType.Document => $"{CreatorDisplayName} created {shortcutName}",
                    FileType.Library => $"{CreatorDisplayName} published {shortcutName}",
                    FileType.TeamRp => $"{CreatorDisplayName} published {shortcutName}",
                    FileType.Whiteboard => $"{CreatorDisplayName} created {shortcutName}",
                    FileType.TeamLib => $"{CreatorDisplayName} created {shortcutName}",
                    FileType.Expo => $"{CreatorDisplayName} created {shortcutName}",
                    _ => $"{CreatorDisplayName} created {shortcutName}",
                };
            }
            return $"{CreatorDisplayName} published {shortcutName}";
        }

        public override string GetEmailDescription()
        {
            // The description is the message text passed through RenderingHelpers, so it depends
            // on no flags.
            return RenderingHelpers.UnwrapTeamProjectCheckin(Message.Message);
        }

        /// <summary>
        /// Discussion images are converted in one call, and a null result adds nothing. Assignee
        /// changes fetch the old avatar, then the new one. SetAvatarImage skips empty URLs and logs
        /// failures instead of throwing, so one missing avatar does not stop the other.
        /// </summary>
        public async Task BuildEmailImages()
        {
            if (Message.PayloadObject is DiscussionPayload discussionPayload)
            {
                var commentImages = await discussionPayload.Images.ToEmailImages();
                commentImages?.ForEach(image => AddImageToEmail(COMMENT_SCREEN_IMG_TYPE, image));
            }
            else if (Message.PayloadObject is ProjectAssigneeChangedPayload assigneePayload)
            {
                await SetAvatarImage(assigneePayload.OldAssigneeAvatar, OLD_ASSIGNEE_AVATAR_IMG_TYPE);
                await SetAvatarImage(assigneePayload.NewAssigneeAvatar, NEW_ASSIGNEE_AVATAR_IMG_TYPE);
            }
        }

        /// <summary>
        /// Mirrors the branch order of GetEmailSubject for discussions, so the header and subject
        /// describe the same case. Everything outside discussions and mentions shares one generic
        /// header.
        /// </summary>
        public override string GetEmailContentHeader()
        {
            if (Message.PayloadObject is DiscussionPayload discPayload)
            {
                if (discPayload.DiscussionType == DiscussionType.Issue)
                {
                    if (Message.Action == NotificationAction.Resolve)
                        return $"Comment resolved";

                    if (Message.Action == NotificationAction.Unresolve)
                        return $"Comment unresolved";
                }

                if (discPayload.DiscussionType == DiscussionType.Comment && InReplyToItemOwner)
                    return $"New reply";

                if (IsUserMentioned)
                    return $"New comment";

                if (discPayload.DiscussionType == DiscussionType.Comment && IsUserThreadMember)
                    return $"New reply";

                if (Message.Action == NotificationAction.Delete)
                    return $"A comment was deleted";

                // Fallthrough
                return $"New comment";
            }
            if (Message.PayloadObject is DiskoMentionPayload)
            {
                return $"New mention";
            }

            return "New activity";
        }

        /// <summary>
        /// Single notifications allow unsubscribe all projects
        /// </summary>
        public override bool AllowUnsubscribeAll => true;
    }
}
