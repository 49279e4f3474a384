namespace Quaratia.Atlassian.Connect.Client
{
    /// <summary>
    /// The authorization server registered beside the key server (client
    /// Constants.AtlassianAuthorizationServerClient). Nothing in the plug-in asks it for a token yet,
    /// so it has no members.
    /// </summary>
    public class ConnectAuthServer
    {
    }
}
