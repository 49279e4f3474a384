/*
 * Declares organization-level subscription and license operations that mostly mirror the portal
 * client's calls. Management, seat changes and seat additions here take the organization
 * sub-instance alongside the subscription id. The service adds a boolean subscription check and a
 * license-data-changed call, and its license audit returns a bool where the client returns a
 * response object.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Services.Interfaces
{
    public interface IPortalService
    {
        Task<List<CloudSubscription>> GetOrganizationSubscriptionsAsync(SubInstance subInstance, CancellationToken cancellationToken = default);
        /// <summary>
        /// Answers yes or no for an organization instead of returning the subscription list.
        /// </summary>
        Task<bool> IsSubscribedAsync(SubInstance subInstance, CancellationToken cancellationToken = default);
        Task OnLicenseDataChanged(SubInstance subInstance, CancellationToken cancellationToken = default);
        Task<AssignSubscriptionResult> AssignSubscriptionToOrganization(SubInstance subInstance, string subscriptionCode);
        Task<bool> AuditLicense(AuditLicenseRequest request, CancellationToken cancellationToken = default);
        Task<SetAdminManagementResult> SetSubscriptionManagement(SubInstance subInstance, string subscriptionId, string email, bool adminManaged);
        Task<ResponseObject> ModifyCloudSubscriptionSeats(SubInstance subInstance, string subscriptionId, int cancelingRpPublisherSeats, int cancelingAuthorSeats);
        /// <summary>
        /// Unlike the surrounding calls, this takes no sub-instance and matches the client's
        /// signature exactly.
        /// </summary>
        Task<SubscriptionPurchaseInfo> GetSubscriptionPurchaseInfo(string subscriptionId, CancellationToken cancellationToken = default);
        Task<AddCloudSubscriptionSeatResponse> AddSeatsToSubscription(SubInstance subInstance, string subscriptionId, string adminEmail, List<CloudProduct> products);
    }
}
