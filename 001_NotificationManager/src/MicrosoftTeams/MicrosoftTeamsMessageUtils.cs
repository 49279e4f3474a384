/*
 * Shared helpers for the Teams builders: Markdown escaping of user text, verb phrases for comment
 * and mention actions, and a hash token for image links.
 */
using System.Security.Cryptography;
using System.Text;
using Quaratia.Cloud.Mailer.Templates;

namespace NotificationManager.MicrosoftTeams;

public static class MicrosoftTeamsMessageUtils
{
    private const string TOKEN_FORMAT_STRING = "axtoken*@*{0}*@*{1}";

    /// <summary>
    /// Returns null for null input. A leading "- " (after trimming) turns on hyphen escaping, and
    /// then every "- " in the text is escaped. "**" and every underscore are always escaped.
    /// </summary>
    public static string ReplaceSpecialChars(string message, bool containsLink = false)
    {
        if (message is null)
        {
            return null;
        }

        if (message.Trim().StartsWith("- "))
        {
            // escaping hyphen+space at the beginning, prevents from being treated as Markdown list item
            message = message.Replace("- ", @"\- ");
        }

        message = message
            .Replace("**", @"\*\*")      // escape any double asterisk to prevent bold text formatting
            .Replace("_", @"\_");

        return message;
    }

    public static string GetCommentActionText(NotificationAction msg, string noun, string link = null)
    {
        // The noun must be non-empty, since its first char is read. Vowel-initial nouns take "an"
        // except "user": "issue" gives "an issue", "reply" gives "a reply".
        var firstLetter = char.ToLower(noun[0]);
        bool startsWithVowel = firstLetter == 'a' || firstLetter == 'e' || firstLetter == 'i' || firstLetter == 'o' || firstLetter == 'u';

        string a_an = startsWithVowel && noun.ToLower() != "user" ? $"an {noun}" : $"a {noun}";

        switch (msg)
        {
            // Only Add and Edit wrap the phrase in a Markdown link, and only when a link is given.
            // Unlisted actions return an empty string.
            case NotificationAction.Add:
                return link == null ? $"created {a_an}" : $"created [{a_an}]({link})";
            case NotificationAction.Edit:
                return link == null ? $"edited {a_an}" : $"edited [{a_an}]({link})";
            case NotificationAction.Delete:
                return $"deleted {a_an}";
            case NotificationAction.MarkFixed:
                return $"resolved {a_an}";
            case NotificationAction.Reopen:
                return $"unresolved {a_an}";
        }

        return "";
    }

    public static string GenerateToken(string currentPath)
    {
        // The token is the uppercase hex SHA-256 of the lowercased path plus a fixed epoch's tick
        // count. It depends only on the path, so paths differing only in case get the same token.
        var epoch = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var dataString = string.Format(TOKEN_FORMAT_STRING, currentPath.ToLowerInvariant(), epoch.Ticks);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataString)));
    }

    public static string GetMentionActionText(NotificationAction msg, IEnumerable<DiskoMentionUserInfo> mentionedUsers)
    {
        if (msg == NotificationAction.Add)
        {
            if (mentionedUsers == null || !mentionedUsers.Any())
            {
                return "created mention";
            }

            IEnumerable<string> names = mentionedUsers.Select(x => RenderingHelpers.GetNameOrTrimmedEmail(x.Nickname, x.DisplayEmail));
            // Three names give "A, B and C"; one name gives "A". Non-Add actions return empty.
            var mentionedUsersAsString = names.Count() > 1 ? string.Join(", ", names.Take(names.Count() - 1)) + " and " + names.Last() : names.FirstOrDefault();
            return $"mentioned {mentionedUsersAsString}";
        }
        return string.Empty;
    }
}
