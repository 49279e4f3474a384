using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Quaratia.Atlassian.Connect.Internal
{
    /// <summary>
    /// The qsh claim: SHA-256, in lower-case hex, of "METHOD&amp;path&amp;query" in canonical form.
    /// </summary>
    public class QueryStringHasher
    {
        public string CalculateHash(string method, string path, string query)
        {
            var canonicalRequest = method.ToUpperInvariant() + "&" + CanonicalPath(path) + "&" + CanonicalQuery(query);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        // Always starts with "/", never ends with one unless it is the root, and an "&" is escaped
        // so it cannot be taken for the separator.
        private static string CanonicalPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "/";
            if (!path.StartsWith("/"))
                path = "/" + path;
            if (path.Length > 1)
                path = path.TrimEnd('/');
            return path.Replace("&", "%26");
        }

        // Parameters sorted by name, the jwt parameter left out, the values of a repeated name sorted
        // and joined with commas, every name and value percent-encoded the same way.
        private static string CanonicalQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
                return "";

            var parameters = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = WebUtility.UrlDecode(separator < 0 ? pair : pair.Substring(0, separator));
                var value = separator < 0 ? "" : WebUtility.UrlDecode(pair.Substring(separator + 1));
                if (name == "jwt")
                    continue;
                if (!parameters.TryGetValue(name, out var values))
                    parameters[name] = values = new List<string>();
                values.Add(value);
            }

            return string.Join("&", parameters.Select(p =>
                Uri.EscapeDataString(p.Key) + "=" + string.Join(",", p.Value.OrderBy(v => v, StringComparer.Ordinal).Select(Uri.EscapeDataString))));
        }
    }
}
