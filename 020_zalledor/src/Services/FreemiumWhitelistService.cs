using System;
using System.Linq;
using zalledor.Services;
using ValdeRo.Config;
using Microsoft.Extensions.Options;

namespace zalledor.Services
{
    public class FreemiumWhitelistService
    {
        private IOptionsMonitor<CloudConfig> _CloudConfig;

        public FreemiumWhitelistService(IOptionsMonitor<CloudConfig> cloudConfig)
        {
            _CloudConfig = cloudConfig;
        }

        /// <summary>
        /// Returns true if the supplied organization is whitelisted for this instance of Quaratia applications
        /// </summary>
        public bool IsWhitelisted(Guid orgId)
        {
            // Both conditions are read from the current options value on every call, so a config
            // reload changes the answer without a restart; an org listed after the end date is not
            // whitelisted.
            return (_CloudConfig.CurrentValue.FreemiumWhitelistConfig.OrgIds.Contains(orgId.ToString())) 
                   && WhitelistExpiration > DateTime.UtcNow;
        }

        /// <summary>
        /// Return whitelist expiration date
        /// </summary>
        public DateTime WhitelistExpiration
        {
            // The configured end date is relabelled as UTC, not converted, so it must be written
            // in UTC to compare correctly with DateTime.UtcNow.
            get => DateTime.SpecifyKind(_CloudConfig.CurrentValue.FreemiumWhitelistConfig.EndDate, DateTimeKind.Utc);
        }
    }
}
