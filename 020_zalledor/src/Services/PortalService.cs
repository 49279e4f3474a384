/*
 * Wraps the portal client with a per-organization cache of subscription lists and with on-prem
 * short-circuits. Subscription reads go through FusionCache keyed by sub-instance id. Each
 * operation that changes licensing state calls the client and, when the reply reports success,
 * expires that key so the next read fetches fresh data. On-prem installs get fixed answers for
 * subscription lists, subscription checks and audits without contacting the portal.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ZiggyCreatures.Caching.Fusion;

namespace zalledor.Services;

public class PortalService : IPortalService
{
    private readonly IPortalClient _PortalClient;
    private readonly IFusionCache _Cache;

    /// <summary>
    /// One key per sub-instance: the id's text form follows the prefix. The same key is used by the
    /// read and by every expiry.
    /// </summary>
    private static string GetOrganizationSubscriptionCacheKey(SubInstance subInstance) =>
        $"portal:subscriptions:{subInstance.Id}";

    public PortalService(IPortalClient portalClient, IFusionCache cache)
    {
        _PortalClient = portalClient;
        _Cache = cache;
    }
    
    #region Public interface

    public async Task<List<CloudSubscription>> GetOrganizationSubscriptionsAsync(
        SubInstance subInstance, CancellationToken cancellationToken = default)
    {
        if (AxConfig.ON_PREM)
        {
            return [];
        }

        // Entries live one day. Fail-safe keeps a stale list usable for up to five days: if the
        // portal call throws after expiry, the old list is returned and the call is not retried
        // for a minute. With no stale entry, the exception reaches the caller.
        return await _Cache.GetOrSetAsync(
            GetOrganizationSubscriptionCacheKey(subInstance),
            async token =>
            {
                var subscriptions = await _PortalClient.GetOrganizationSubscriptionsAsync(subInstance, token);
                return subscriptions;
            },
            options => options
                .SetDuration(TimeSpan.FromDays(1))
                .SetFailSafe(true, TimeSpan.FromDays(5), TimeSpan.FromMinutes(1)),
            cancellationToken
        );
    }

    public async Task<bool> IsSubscribedAsync(SubInstance subInstance, CancellationToken cancellationToken = default)
    {
        if (AxConfig.ON_PREM)
        {
            return false;
        }

        var subscriptions = await GetOrganizationSubscriptionsAsync(subInstance, cancellationToken);
        // An empty list, or one with no active entry, gives false.
        return subscriptions.Any(c => c.IsActive());
    }

    public async Task OnLicenseDataChanged(SubInstance subInstance, CancellationToken cancellationToken = default)
    {
        // ExpireAsync marks the entry stale rather than removing it. The next read refetches, yet
        // it can still fall back to the old list under fail-safe if the portal fails.
        await _Cache.ExpireAsync(GetOrganizationSubscriptionCacheKey(subInstance), token: cancellationToken);
    }

    public async Task<AssignSubscriptionResult> AssignSubscriptionToOrganization(SubInstance subInstance, string subscriptionCode)
    {
        var result = await _PortalClient.AssignSubscription(subInstance, subscriptionCode);
        
        if (result.success)
        {
            await OnLicenseDataChanged(subInstance);
        }
        
        return result;
    }

    public async Task<bool> AuditLicense(AuditLicenseRequest request, CancellationToken cancellationToken = default)
    {
        if (AxConfig.ON_PREM)
        {
            return true;
        }

        try
        {
            var result = await _PortalClient.AuditLicense(request, cancellationToken);
            // A reply with success false denies. Only an exception from the client, including a
            // null or unparseable reply, falls through to allowing.
            return result.success;
        }
        catch (Exception e)
        {
            ValdeRo.Utility.Log.Error("Failed to perform license auditing against licensing server", e);
            ValdeRo.Utility.Log.Warn("License auditing failed due to licensing server error. Continuing without license auditing.");
            
            // If this fails we won't lock the accounts out of their document for any reason.
            return true;
        }
    }

    public async Task<SetAdminManagementResult> SetSubscriptionManagement(SubInstance subInstance, string subscriptionId, string email,
        bool adminManaged)
    {
        var result = await _PortalClient.SetSubscriptionManagement(subscriptionId, email, adminManaged);
        
        if (result.success)
        {
            await OnLicenseDataChanged(subInstance);
        }
        
        return result;
    }

    public async Task<ResponseObject> ModifyCloudSubscriptionSeats(SubInstance subInstance, string subscriptionId, int cancelingRpPublisherSeats,
        int cancelingAuthorSeats)
    {
        var result = await _PortalClient.ModifyCloudSubscriptionSeats(subscriptionId, cancelingRpPublisherSeats, cancelingAuthorSeats);
        
        if (result.success)
        {
            await OnLicenseDataChanged(subInstance);
        }
        
        return result;
    }

    public async Task<SubscriptionPurchaseInfo> GetSubscriptionPurchaseInfo(string subscriptionId, CancellationToken cancellationToken = default)
    {
        // Purchase info passes straight through, with no cache and no on-prem check.
        var result = await _PortalClient.GetSubscriptionPurchaseInfo(subscriptionId, cancellationToken);
        return result;
    }

    public async Task<AddCloudSubscriptionSeatResponse> AddSeatsToSubscription(SubInstance subInstance, string subscriptionId, string adminEmail, List<CloudProduct> products)
    {
        var result = await _PortalClient.AddSeatsToSubscription(subscriptionId, adminEmail, products);
        
        if (result.success)
        {
            await OnLicenseDataChanged(subInstance);
        }
        
        return result;
    }

    #endregion
}
