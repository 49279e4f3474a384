/*
 * Replaces [[__URL__...]] and [[__SVGURL__...]] markers in HTML with transformed links. The lazy
 * group stops at the first ]], so "[[__URL__/a.png]]" passes /a.png to the transformer, and the
 * output replaces the whole marker.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;

namespace zalledor.ViewHelpers
{
    public static class UrlProcessor
    {
        public static readonly Regex URL_REGEX = new Regex(@"\[\[(__URL__|__SVGURL__)(.*?)\]\]", RegexOptions.Compiled);

        public static string ProcessHtml(string delimitedHtml, Func<string, string> linkTransformer)
        {
            // Both marker kinds go to the same transformer.
            return URL_REGEX.Replace(delimitedHtml, x => linkTransformer(x.Groups[2].Value));
        }

        public static string ProcessHtml(string delimitedHtml, Func<string, string> linkTransformer, Func<string, string> svgLinkTransformer)
        {
            return URL_REGEX.Replace(delimitedHtml, x => {
                var type = x.Groups[1].Value;
                var url = x.Groups[2].Value;
                if (type == "__URL__")
                {
                    return linkTransformer(url);
                }
                if (type== "__SVGURL__")
                {
                    return svgLinkTransformer(url);
                }
                return x.Value;
            });
        }
    }
}
