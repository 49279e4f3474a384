/*
 * Carries per-site values that models read: HostUrl and CdnUrl back EmailModel's URL properties,
 * and SiteName and SubInstanceDomainPrefix appear in subject lines.
 */
using System;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class EmailContext
    {
        public string SiteName { get; set; }
        public string HostUrl { get; set; }
        public string ClientUrl { get; set; }
        public bool IsSubInstance { get; set; }
        public Guid SubInstanceId { get; set; }
        public string SubInstanceDomainPrefix { get; set; }
        public string CdnUrl { get; set; }
    }
}
