/*
 * Keeps a sub-instance's seat assignments within the seats its active subscriptions provide.
 * LicenseCheck runs the RP publisher check and then the cloud author check. Each check asks the
 * portal service for the organization's subscriptions and sums the relevant seat counts of the
 * active ones. It then compares that sum with the seats assigned in the write session and
 * downgrades users over the limit when fewer seats are available. Read-only mode skips both
 * checks.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Services;
using NHibernate;
using System.Linq;
using System.Threading.Tasks;

using zalledor.Services.Interfaces;

namespace zalledor.Utils
{
    public class SubInstanceLicenseUtil : ILicenseUtil
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly IPortalService _PortalService;
        private readonly AnalyticsService _AnalyticsService;

        public SubInstanceLicenseUtil(DbSessionManager dbSessionManager, IPortalService portalService, AnalyticsService analyticsService)
        {
            _DbSessionManager = dbSessionManager;
            _PortalService = portalService;
            _AnalyticsService = analyticsService;
        }

        public async Task LicenseCheck(SubInstance subInstance)
        {
            if (AxConfig.Current.ReadOnlyMode)
                return;

            await CheckRpPublishersSeats(subInstance);
            await CheckCloudAuthorSeats(subInstance);
        }

        private async Task CheckRpPublishersSeats(SubInstance subInstance)
        {
            // Only sub-instances take part in the RP publisher check; any other SubInstance
            // returns at once.
            if (!subInstance.IsSubInstance) return;

            int rpPublisherSeatsCount = 0;

            try
            {
                rpPublisherSeatsCount = await GetRpPublisherSeatsCount(subInstance);
            }
            catch (System.Exception ex)
            {
                // When subscriptions cannot be fetched, the error is logged and nothing is
                // downgraded, so a portal failure removes no seats.
                Log.Error($"Failed to retrieve RP Publisher subscriptions for {subInstance.DisplayName} organization with {subInstance.Id} ID", ex);

                return;
            }

            var session = _DbSessionManager.CurrentWrite();
            var rpPublishersAssigned = subInstance.GetRpPublisherUsersWithSeatAssignedCount(session);

            if (rpPublisherSeatsCount < rpPublishersAssigned)
            {
                subInstance.DowngradeRpPublisherUsersOverTheLimit(rpPublisherSeatsCount, session);
            }
        }

        private async Task CheckCloudAuthorSeats(SubInstance subInstance)
        {
            int cloudAuthorSeatsCount;

            try
            {
                cloudAuthorSeatsCount = await GetCloudAuthorSeatsCount(subInstance);
            } 
            catch (System.Exception ex)
            {
                Log.Error($"Failed to retrieve Cloud Author subscriptions for {subInstance.DisplayName} organization with {subInstance.Id} ID", ex);

                return;
            }

            var session = _DbSessionManager.CurrentWrite();
            var cloudAuthorsAssigned = subInstance.GetAssignedCloudAuthorSeatsCount(session);

            // Example: 5 available seats against 7 assigned make the downgrade call with 5, while
            // equal counts change nothing.
            if (cloudAuthorSeatsCount < cloudAuthorsAssigned)
            {
                var downgradedUsers = subInstance.DowngradeCloudAuthorSeatUsersOverTheLimit(cloudAuthorSeatsCount, session);

                foreach (var user in downgradedUsers)
                {
                    // Each downgraded user is reported to analytics in turn, after the downgrade
                    // call has returned the list.
                    await _AnalyticsService.CloudAuthorSeatChanged(null, subInstance, user, false);
                }
            }
        }


        public async Task<int> GetRpPublisherSeatsCount(SubInstance subInstance)
        {
            var organizationSubs = await _PortalService.GetOrganizationSubscriptionsAsync(subInstance);
            // Example: active subscriptions with 3 and 2 seats plus an inactive one with 10 give
            // 5. With no subscriptions the count is 0, so every assigned seat is over the limit.
            var rpPublisherSeatsCount = organizationSubs.Count > 0 ? organizationSubs.Where(sub => sub.IsActive()).Sum(sub => sub.RPPublisherUserCount) : 0;

            return rpPublisherSeatsCount;
        }

        public async Task<int> GetCloudAuthorSeatsCount(SubInstance subInstance)
        {
            // Subscriptions are fetched again here rather than shared with the other count, so
            // LicenseCheck makes two portal calls.
            var organizationSubs = await _PortalService.GetOrganizationSubscriptionsAsync(subInstance);
            var cloudAuthorSeatsCount = organizationSubs.Count > 0 ? organizationSubs.Where(sub => sub.IsActive()).Sum(sub => sub.CloudAuthorUserCount) : 0;

            return cloudAuthorSeatsCount;
        }
    }
}
