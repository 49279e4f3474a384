/*
 * Shared internal strings: two base URLs, including the default key server, two client name
 * strings and the context-qsh marker.
 */
namespace Quaratia.Atlassian.Connect
{
    internal class Constants
    {
        internal static readonly string AtlassianCDNServerUrl = "https://connect-install-keys.atlassian.com";
        internal static readonly string AtlassianCDNServerClient = "AtlassianCDNServerClient";
        internal static readonly string AtlassianAuthorizationServerUrl = "https://auth.atlassian.io";
        internal static readonly string AtlassianAuthorizationServerClient = "AtlassianAuthorizationServerClient";
        internal static readonly string ContextQsh = "context-qsh";
    }
}
