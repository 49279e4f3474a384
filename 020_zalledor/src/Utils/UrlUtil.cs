using System.Text;

namespace zalledor.Utils
{
    public static class UrlUtil
    {
        /// <summary>
        /// Joins the parts with exactly one '/' between them. Empty parts are skipped, and a part that
        /// starts with '?' or '#' (a query string or fragment) is appended as it is.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            var sb = new StringBuilder();
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                if (sb.Length == 0 || part[0] == '?' || part[0] == '#')
                {
                    sb.Append(part);
                    continue;
                }

                if (sb[sb.Length - 1] != '/')
                {
                    sb.Append('/');
                }
                sb.Append(part.TrimStart('/'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Percent-encodes (as UTF-8) every character that may not stand in a URL: spaces, controls,
        /// quotes, &lt; &gt; \ ^ ` { | } and non-ASCII. Separators (/ ? # &amp; = : ...) are kept. With
        /// encodePercent false, '%' is kept too, so a value that already holds escapes stays as it is.
        /// </summary>
        public static string EncodeIllegalCharacters(string value, bool encodePercent = true)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            Span<byte> bytes = stackalloc byte[4];
            foreach (var rune in value.EnumerateRunes())
            {
                var c = rune.Value;
                var legal = c > 0x20 && c < 0x7F && "\"<>\\^`{|}".IndexOf((char)c) < 0 && (c != '%' || !encodePercent);
                if (legal)
                {
                    sb.Append((char)c);
                    continue;
                }

                var count = rune.EncodeToUtf8(bytes);
                for (var i = 0; i < count; i++)
                {
                    sb.Append('%').Append(bytes[i].ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }
}
