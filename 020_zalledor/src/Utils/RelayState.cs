/*
 * Packs a request id, a redirect target and a desktop flag into one string and parses them back.
 * Only fields holding non-default values are written, as key=value pairs joined by a
 * multi-character delimiter. Parsing splits the string the same way, matches keys
 * case-insensitively and leaves any missing or unparsable field at its default.
 */
using System.Diagnostics.CodeAnalysis;

namespace zalledor.Utils
{
    public class RelayState
    {
        public Guid RequestId { get; set; }
        public string Redirect { get; set; }
        public bool RedirectToDesktop { get; set; }

        public string Serialize()
        {
            var entries = ToDictionary();

            var serializedProperties = entries.Select(entry => entry.Key + s_keyValueDelimiter + entry.Value);
            var serialized = string.Join(s_pairDelimiter, serializedProperties);

            return serialized;
        }

        /// <summary>
        /// Returns false only for null, empty or whitespace input. Any other string returns true
        /// with a new instance, even when no known key was found in it.
        /// </summary>
        public static bool TryParse(string value, [NotNullWhen(true)] out RelayState relayState)
        {
            relayState = null;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            relayState = new RelayState();
            var properties = ToDictionary(value);

            if (properties.TryGetValue(nameof(RequestId), out var requestId) && Guid.TryParse(requestId, out var requestIdGuid))
            {
                relayState.RequestId = requestIdGuid;
            }

            if (properties.TryGetValue(nameof(Redirect), out var redirect))
            {
                relayState.Redirect = redirect;
            }

            if (properties.TryGetValue(nameof(RedirectToDesktop), out var redirectToDesktop) && bool.TryParse(redirectToDesktop, out var redirectToDesktopBool))
            {
                relayState.RedirectToDesktop = redirectToDesktopBool;
            }

            return true;
        }

        private Dictionary<string, string> ToDictionary()
        {
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (RequestId != Guid.Empty)
            {
                entries.Add(nameof(RequestId), RequestId.ToString());
            }
            if (!string.IsNullOrEmpty(Redirect))
            {
                entries.Add(nameof(Redirect), Redirect);
            }
            // The flag is written only when true, as "True"; bool.TryParse reads it back
            // regardless of case.
            if (RedirectToDesktop)
            {
                entries.Add(nameof(RedirectToDesktop), RedirectToDesktop.ToString());
            }

            return entries;
        }

        private static Dictionary<string, string> ToDictionary(string serialized)
        {
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var serializedEntries = serialized.Split(new[] { s_pairDelimiter }, StringSplitOptions.None);
            foreach (var serializedEntry in serializedEntries)
            {
                // Each entry is split at the first '=' only, so a value may itself contain '='.
                // Example: "Redirect=/a?b=c" gives key Redirect and value "/a?b=c". An entry with
                // no '=' or an empty side is skipped, and a repeated key makes Add throw.
                var keyValue = serializedEntry.Split(new[] { s_keyValueDelimiter }, count: 2, StringSplitOptions.RemoveEmptyEntries);
                if (keyValue.Length == 2)
                {
                    var key = keyValue[0];
                    var value = keyValue[1];
                    entries.Add(key, value);
                }
            }

            return entries;
        }

        private static readonly string s_pairDelimiter = "|&:&|";

        private static readonly string s_keyValueDelimiter = "=";
    }
}
