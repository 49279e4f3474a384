namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// A host site that installed this add-on: where it lives and the secret its tokens are signed with.
    /// </summary>
    public interface IInstalledInstance
    {
        string BaseUrl { get; set; }
        string ClientKey { get; set; }
        string SharedSecret { get; set; }
        string OauthClientId { get; set; }
    }
}
