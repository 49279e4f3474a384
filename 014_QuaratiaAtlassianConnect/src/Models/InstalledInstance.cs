namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// An instance of this AddOn "Installed" via the Connect framework
    /// </summary>
    public class InstalledInstance : IInstalledInstance
    {
        public virtual int Id { get; set; }
        public virtual string BaseUrl { get; set; }
        public virtual string ClientKey { get; set; }
        public virtual string SharedSecret { get; set; }
        public virtual string OauthClientId { get; set; }
    }
}
