/*
 * Declares asynchronous subscription and license operations, addressed either by organization
 * sub-instance or by subscription id. They cover listing an organization's subscriptions,
 * assigning one by code, auditing a license, toggling admin management, cancelling or adding
 * seats, and reading purchase info. The listing, audit and purchase-info calls accept an optional
 * cancellation token; assignment, management and seat changes take none.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public interface IPortalClient
    {
        Task<List<CloudSubscription>> GetOrganizationSubscriptionsAsync(SubInstance subInstance, CancellationToken cancellationToken = default);
        Task<AssignSubscriptionResult> AssignSubscription(SubInstance subInstance, string subscriptionCode);
        Task<ResponseObject> AuditLicense(AuditLicenseRequest request, CancellationToken cancellationToken = default);
        Task<SetAdminManagementResult> SetSubscriptionManagement(string subscriptionId, string email, bool adminManaged);
        /// <summary>
        /// The two integers are counts of seats being cancelled, kept separate for RP publisher
        /// seats and author seats.
        /// </summary>
        Task<ResponseObject> ModifyCloudSubscriptionSeats(string subscriptionId, int cancelingRpPublisherSeats, int cancelingAuthorSeats);
        Task<SubscriptionPurchaseInfo> GetSubscriptionPurchaseInfo(string subscriptionId, CancellationToken cancellationToken = default);
        Task<AddCloudSubscriptionSeatResponse> AddSeatsToSubscription(string subscriptionId, string adminEmail, List<CloudProduct> products);
    }
}
