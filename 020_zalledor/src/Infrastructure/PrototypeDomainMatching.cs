/*
 * Recognises prototype hostnames and extracts their six-character prefix. Two case-insensitive
 * patterns are built once per instance from configured domains. Each requires exactly six letters
 * or digits followed directly by the domain, with nothing after it. GetShortcutId tries the plain
 * pattern first, then the framed one.
 */
using System.Text.RegularExpressions;
using ValdeRo.Config;
using ValdeRo.Utility;

namespace zalledor.Infrastructure;

public class PrototypeDomainMatching
{
    private readonly Regex SITE_PROTOTYPE_DOMAIN_POSTFIX =
        new Regex($"^([A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]){AxConfig.Current.AxSitesPrototypeDomain.Replace(".", @"\.")}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly Regex SITE_FRAMED_PROTOTYPE_DOMAIN_POSTFIX =
        new Regex($"^([A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9][A-Z0-9]){AxConfig.Current.AxSitesFramedPrototypeDomain.Replace(".", @"\.")}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public bool IsPrototypeDomain(string serverName)
    {
        return SITE_PROTOTYPE_DOMAIN_POSTFIX.Match(serverName).Success;
    }

    public bool IsPrototypeFramedDomain(string serverName)
    {
        return SITE_FRAMED_PROTOTYPE_DOMAIN_POSTFIX.Match(serverName).Success;
    }

    public string? GetShortcutId(Uri uri)
    {
        var match = SITE_PROTOTYPE_DOMAIN_POSTFIX.Match(uri.Host);
        if (match.Success && match.Groups.Count == 2)
            return match.Groups[1].Value;
        
        match = SITE_FRAMED_PROTOTYPE_DOMAIN_POSTFIX.Match(uri.Host);
        if (match.Success && match.Groups.Count == 2)
            return match.Groups[1].Value;

        return null;
    }
}
