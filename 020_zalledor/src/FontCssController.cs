/*
 * Builds a CSS stylesheet of @font-face rules for the font families named in the "family" query
 * parameter. The parameter is unescaped and split on '|' into families, and each family is split
 * on ':' into a name and a comma-separated style list; every style yields one rule whose weight,
 * style and font URL come from that style token. Font URLs use the request's original scheme with
 * the host and any non-default port of the chosen font host. Names and URLs pass through
 * EscapeCssString before entering the template, and the CSS is sent as text/css unless the cache
 * check returns true.
 */
using zalledor.Middleware;
using zalledor.Utils;
using ValdeRo.Config;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Text;
using ValdeRo.Utils;

namespace zalledor;

[AllowHttpOverride]
public class FontCssController : Controller
{
    /// <summary>
    /// Doubled braces are literal braces for string.Format; {0} is the family name, {1} the font
    /// URL without extension, {2} the weight and {3} the style.
    /// </summary>
    private const string FontFaceTemplate = @"
@font-face {{
    font-family: '{0}';
    src: url('{1}.eot');
    src: url('{1}.eot?#iefix') format('embedded-opentype'),
         url('{1}.woff') format('woff'),
         url('{1}.ttf') format('truetype'),
         url('{1}.svg#{0}') format('svg');
    font-weight: {2};
    font-style: {3};
}}
";

    private static Dictionary<string, string> fontFamilyToFileName;

    static FontCssController()
    {
        fontFamilyToFileName = new Dictionary<string, string>();
        // Families without an entry here use their own name as the file name.
        fontFamilyToFileName["Quaratia Handwriting"] = "axurehandwriting";
    }

    [AllowReadOnlyMode]
    [MiddlewareFilter(typeof(CompressionPipeline))]
    public ActionResult Index()
    {
        var fontFamilyParam = Request.Query["family"];

        if (string.IsNullOrEmpty(fontFamilyParam)) return NotFound();

        var familyHeader = Uri.UnescapeDataString(fontFamilyParam);
        var families = familyHeader.Split('|');
        var sb = new StringBuilder();

        // When AxConfig.ON_PREM is set, the current host's secure URL is used, otherwise the
        // configured font host; only its host and port are used below.
        var secureHostUrl = AxConfig.ON_PREM ? HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) : AxConfig.Current.FontHost;
        var fontHostUri = new UriBuilder(secureHostUrl).Uri;

        foreach (var family in families)
        {
            var split = family.Split(':');
            var font = split[0];
            fontFamilyToFileName.TryGetValue(font, out var family2);
            var file = family2 ?? font;
            // A family with no ':' part gets one "regular" rule: "Lato" yields one rule, while
            // "Lato:b,i" yields two.
            var styles = split.Length == 1 ? new[] { "regular" } : split[1].Split(',');

            foreach (var s in styles)
            {
                var fontStyle = s;
                // Short tokens expand to full names; any other token, such as "700", passes
                // through unchanged.
                switch (s)
                {
                    case "i":
                        fontStyle = "italic";
                        break;
                    case "b":
                        fontStyle = "bold";
                        break;
                    case "bi":
                        fontStyle = "bolditalic";
                        break;
                    case "r":
                        fontStyle = "regular";
                        break;
                }

                // The weight comes from the style name, but a purely numeric style overrides it:
                // "bi" becomes "bolditalic", giving weight bold and style italic, while "700"
                // gives weight 700 and style normal.
                var fontWeight = fontStyle.Contains("bold") ? "bold" : "normal";

                if (int.TryParse(fontStyle, out _))
                    fontWeight = fontStyle;

                var fontSkew = fontStyle.Contains("italic") ? "italic" : "normal";

                // The path is the file, then the style plus '-' unless it is regular, then
                // "webfont": "Lato" gives /fonts/Lato-webfont and "Lato:b" gives
                // /fonts/Lato-bold-webfont. The template appends the extensions.
                var url = new UriBuilder(CustomExtensions.OriginalScheme(Request), fontHostUri.Host)
                {
                    Path = $"/fonts/{string.Join("-", file, (fontStyle == "regular" ? "" : fontStyle + "-") + "webfont")}"
                };

                // Without this, a font host on a non-standard port would be addressed on the
                // scheme's default port.
                if (!fontHostUri.IsDefaultPort) url.Port = fontHostUri.Port;

                sb.AppendFormat(FontFaceTemplate, EscapeCssString(font), EscapeCssString(url.ToString()), fontWeight, fontSkew);
            }
        }

        if (CustomExtensions.ShouldUseCache(Response, Request))
            return new EmptyResult();

        return new ContentResult
        {
            Content = sb.ToString(),
            ContentType = "text/css"
        };
    }

    private static string EscapeCssString(string value)
    {
        var escaped = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Quotes, backslashes, angle brackets and control characters become CSS hex escapes
            // ended by a space, so "'" becomes "\27 " and cannot close the quoted string in the
            // template.
            if (c == '\'' || c == '"' || c == '\\' || c == '<' || c == '>' || char.IsControl(c))
                escaped.Append('\\').Append(((int)c).ToString("x")).Append(' ');
            else
                escaped.Append(c);
        }
        return escaped.ToString();
    }
}
