/*
 * Builds the short phrases and message lines that notification email templates display. Action
 * texts combine a verb chosen from the notification action with an indefinite article and a noun.
 * Messages have their check-in tags stripped and are split into non-empty lines, and user names
 * and email addresses are shortened for display. All members are static and hold no state beyond
 * the fixed list of line separators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ValdeRo.Model.NH;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class RenderingHelpers
    {
        /// <summary>
        /// Used together with RemoveEmptyEntries, so blank lines vanish: a, CRLF, CRLF, b splits
        /// into just a and b.
        /// </summary>
        private static string[] _NewLines = new[] { "\r\n", "\n", "\n\r" };

        /// <summary>
        /// Gives an for words starting with RP or a vowel, except the exact word user in any case,
        /// which gets a. So issue gives an, User gives a and document gives a; null or empty gives
        /// an empty string.
        /// </summary>
        private static string GetIndefiniteArticle(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return "";
            }

            if (word.StartsWith("RP", StringComparison.InvariantCultureIgnoreCase))
            {
                return "an";
            }

            switch (char.ToLower(word[0]))
            {
                case 'a':
                case 'e':
                case 'i':
                case 'o':
                case 'u':
                    return word.ToLower() == "user" ? "a" : "an";
                default:
                    return "a";
            }
        }
        /// <summary>
        /// Any action other than New, Edit or Delete throws ArgumentOutOfRangeException; Resolve
        /// and Unresolve are handled only by GetCommentActionText.
        /// </summary>
        private static string GetVerb(NotificationAction action, string noun)
        {
            switch (action)
            {
                case NotificationAction.New:
                    return GetNewItemVerb(noun);
                case NotificationAction.Edit:
                    return "Updated";
                case NotificationAction.Delete:
                    return "Deleted";
                default:
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
        }
        /// <summary>
        /// StartsWith is called on noun, so it must not be null here. Team or RP prefixes in any
        /// case give Published; everything else gives Created.
        /// </summary>
        private static string GetNewItemVerb(string noun)
        {
            //as of 4/14/18 team projects are "published"
            if (noun.StartsWith("Team", StringComparison.InvariantCultureIgnoreCase) ||
                noun.StartsWith("RP", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Published";
            }
            return "Created";
        }

        /// <summary>
        /// New with team project gives Published a team project, and Edit with RP prototype gives
        /// Updated an RP prototype. It throws for actions GetVerb does not handle, and for a null
        /// noun combined with New.
        /// </summary>
        public static string GetNotificationActionText(NotificationAction action, string noun)
        {
            var verb = GetVerb(action, noun);
            var article = GetIndefiniteArticle(noun);
            return $"{verb} {article} {noun}";
        }
        /// <summary>
        /// A new reply (discussionType Comment, also named Reply) gives only Replied to, with a
        /// trailing space and no noun; a null type counts as a new item. Resolve with issue gives
        /// Resolved an issue, and any action outside the five handled returns an empty string.
        /// </summary>
        public static string GetCommentActionText(NotificationAction action, string noun, DiscussionType? discussionType = null)
        {
            var itemTypeDescription = $"{GetIndefiniteArticle(noun)} {noun}";
            switch (action)
            {
                case NotificationAction.New:
                    return discussionType == DiscussionType.Comment ? "Replied to " : $"Created {itemTypeDescription}";
                case NotificationAction.Edit:
                    return $"Updated {itemTypeDescription}";
                case NotificationAction.Delete:
                    return $"Deleted {itemTypeDescription}";
                case NotificationAction.Resolve:
                    return $"Resolved {itemTypeDescription}";
                case NotificationAction.Unresolve:
                    return $"Unresolved {itemTypeDescription}";
            }
            return "";
        }
        /// <summary>
        /// Only New produces text, a fixed phrase ending in a space; every other action returns an
        /// empty string.
        /// </summary>
        public static string GetDiskoMentionActionText(NotificationAction action, DiskoMentionType? diskoMentionType = null)
        {
            switch (action)
            {
                case NotificationAction.New:
                    return "Mentioned you in ";
            }
            return string.Empty;
        }
        /// <summary>
        /// Maps the shortcut's file type to a display noun; null gives an empty string and any type
        /// not listed falls back to RP prototype.
        /// </summary>
        public static string GetShortcutProjectTypeText(ShortcutKey shortcut)
        {
            if (shortcut == null)
            {
                return string.Empty;
            }
            // it's convenient not to display prototype type ("Cowardly", "High Fidelity" etc)
            // so these are deliberately not included.
            switch (shortcut.Type)
            {
                case FileType.TeamRp:
                case FileType.TeamLib:
                    return "team project";
                case FileType.Expo:
                    return "clickthrough";
                case FileType.Document:
                    return "document";
                case FileType.Whiteboard:
                    return "whiteboard";
                case FileType.Design:
                    return "design";
                case FileType.Bookmark:
                    return "link"; //zip shortcuts are links to sharepoint
                default:
                    return "RP prototype";
            }
        }

        /// <summary>
        /// Starts from the unwrapped message. For a discussion payload, an edit with a previous
        /// message becomes "old" to "new", and a deleted comment becomes "old" Deleted. An edit
        /// whose PreviousMessage is null keeps the full message, and a null message left unchanged
        /// yields an empty sequence.
        /// </summary>
        public static IEnumerable<string> GetNotificationMessageLines(NotificationMessage notificationMessage)
        {
            var message = UnwrapTeamProjectCheckin(notificationMessage.Message);

            if (notificationMessage.PayloadObject is DiscussionPayload discussionPayload)
            {
                // We need a null check on PreviousMessage because null means it's an edited 
                // team project check-in which we want to display in full. 
                if (notificationMessage.Action == NotificationAction.Edit &&
                    discussionPayload.PreviousMessage != null)
                {
                    message = $"\"{discussionPayload.PreviousMessage}\" to \"{notificationMessage.Message}\"";
                }
                else if (notificationMessage.Action == NotificationAction.Delete &&
                         discussionPayload.DiscussionType == DiscussionType.Comment)
                {
                    message = $"\"{discussionPayload.PreviousMessage}\" Deleted";
                }
            }

            return message?.Split(_NewLines, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
        }

        public static IEnumerable<string> GetMessageLines(string msg)
        {
            var message = UnwrapTeamProjectCheckin(msg);
            return message?.Split(_NewLines, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Removes opening and closing check-in tags in any letter case and keeps the text between
        /// them; null or empty input is returned unchanged.
        /// </summary>
        public static string UnwrapTeamProjectCheckin(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }
            message = message.Replace("<AXCHECKIN>", String.Empty, StringComparison.OrdinalIgnoreCase);
            message = message.Replace("</AXCHECKIN>", String.Empty, StringComparison.OrdinalIgnoreCase);
            return message;
        }
        public static string GetNameOrTrimmedEmail(string nameOrEmail, string email)
        {
            if (!string.IsNullOrEmpty(nameOrEmail) && !(StringComparer.OrdinalIgnoreCase.Equals(nameOrEmail, email)))
            {
                return RenderingHelpers.StripEmailDomain(nameOrEmail);
            }

            return RenderingHelpers.StripEmailDomain(email);
        }
        public static string StripEmailDomain(string email)
        {
            var result = email;

            if (string.IsNullOrEmpty(result) || result.Length == 1)
            {
                return result;
            }

            int index = result.IndexOf('@');
            if (index != -1)
            {
                result = result.Substring(0, index);
            }

            return result;
        }
        /// <summary>
        /// Null stays null, and a value no longer than maxLength is returned unchanged. Otherwise
        /// the first maxLength characters get the suffix, so abcdef with 3 gives abc…, which can
        /// exceed maxLength by the suffix length. A negative maxLength throws for any non-null
        /// value.
        /// </summary>
        public static string Truncate(string value, int maxLength, string truncationSuffix = "…")
        {
            return value?.Length > maxLength
                ? value.Substring(0, maxLength) + truncationSuffix
                : value;
        }
    }
}
