namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Carries old and new assignee names plus avatar URLs. BuildEmailImages downloads those
    /// avatars into the email.
    /// </summary>
    public class ProjectAssigneeChangedPayload : IPayload
    {
        public string OldAssignee { get; set; }
        public string NewAssignee { get; set; }
        public string HostUrl { get; set; }
        public string OldAssigneeAvatar { get; set; }
        public string NewAssigneeAvatar { get; set; }
    }
}
