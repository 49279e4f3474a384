/*
 * Calls the portal's HTTP endpoints for cloud subscription and licensing data. Each public method
 * builds its URL from the configured portal base plus a relative path. All but the audit call go
 * through DoGet or DoPost, which take a client from the factory, attach the security token, fail
 * on a non-success status and read the JSON reply case-insensitively. Every public method turns a
 * reply that deserializes to null into an InvalidOperationException, so callers receive either a
 * result or an exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.WebUtilities;
using zalledor.Services.Interfaces;
using zalledor.Utils;

namespace zalledor.Services;

/// <summary>
/// Reply shape for the subscription lookup: the inherited success flag plus the subscription list.
/// </summary>
public class CloudSubscriptionResponseObject : ResponseObject
{
    public required List<CloudSubscription> Subscriptions { get; set; }
}

public class PortalClient : IPortalClient
{
    /// <summary>
    /// Shared by DoGet and DoPost so reply property names match regardless of casing, e.g.
    /// "Subscriptions" or "subscriptions".
    /// </summary>
    private static readonly JsonSerializerOptions s_serializerOptions = new() { PropertyNameCaseInsensitive = true };
    
    private readonly IHttpClientFactory _HttpClientFactory;
    private readonly ILogger<PortalClient> _Logger;

    public PortalClient(IHttpClientFactory httpClientFactory, ILogger<PortalClient> logger)
    {
        _HttpClientFactory = httpClientFactory;
        _Logger = logger;
    }
    
    #region Public interface

    public async Task<List<CloudSubscription>> GetOrganizationSubscriptionsAsync(SubInstance subInstance, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(subInstance);

        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "licensing/GetCloudSubscriptionInfo";
        // A sub-instance is looked up by its DomainPrefix. Anything else is looked up by its Id in
        // string form.
        var query = new Dictionary<string, string>
        {
            { "domain", subInstance.IsSubInstance ? subInstance.DomainPrefix : subInstance.Id.ToString() }
        };

        var subInfo = await DoGet<CloudSubscriptionResponseObject>(url, query, cancellationToken);
        // Unlike the other calls, this one also treats a reply with success false as a failure.
        // Both cases are logged with the sub-instance id and domain, then thrown.
        if (subInfo == null || !subInfo.success)
        {
            _Logger.LogError(
                "Unsuccessful response getting organization subscriptions for SubInstanceId: {SubInstanceId}, Domain: {Domain}.",
                subInstance.Id,
                subInstance.DomainPrefix);
            
            throw new InvalidOperationException("Unsuccessful response getting organization subscriptions.");
        }

        return subInfo.Subscriptions;
    }

    public async Task<AssignSubscriptionResult> AssignSubscription(SubInstance subInstance, string subscriptionCode)
    {
        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "cloud/AssignCloud";
        // The anonymous object is serialized with default options, so the JSON keys are exactly
        // these snake_case names. The email key carries the sub-instance Id as a string, and
        // is_org is true only for the Cloud sub-instance type.
        var body = new
        {
            subcode = subscriptionCode,
            domain = subInstance.DomainPrefix,
            email = subInstance.Id.ToString(),
            is_org = subInstance.Type == SubInstance.SubInstanceType.Cloud
        };
        
        var payload = JsonSerializer.Serialize(body);

        var result = await DoPost<AssignSubscriptionResult>(url, payload);
        
        // A reply with success false is still returned and only a null reply throws, so callers
        // must check success themselves.
        if (result == null)
        {
            throw new InvalidOperationException("Error in getting response from Portal");
        }
            
        return result;
    }

    public async Task<SetAdminManagementResult> SetSubscriptionManagement(string subscriptionId, string email, bool adminManaged)
    {
        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "cloud/SetCloudAdminManagement";
        var body = new
        {
            account_subscription_id = subscriptionId,
            email,
            admin_managed = adminManaged
        };
        
        var payload = JsonSerializer.Serialize(body);

        var result = await DoPost<SetAdminManagementResult>(url, payload);
        
        if (result == null)
        {
            throw new InvalidOperationException("Error in getting response from Portal");
        }
            
        return result;
    }

    public async Task<ResponseObject> ModifyCloudSubscriptionSeats(string subscriptionId, int cancelingRpPublisherSeats, int cancelingAuthorSeats)
    {
        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "cloud/ModifyCloudSubscriptionSeats";
        // cancelingRpPublisherSeats is sent as canceling_rp_pub_license and cancelingAuthorSeats
        // as canceling_author_seats.
        var body = new
        {
            account_subscription_id = subscriptionId,
            canceling_author_seats = cancelingAuthorSeats,
            canceling_rp_pub_license = cancelingRpPublisherSeats
        };
        
        var payload = JsonSerializer.Serialize(body);

        var result = await DoPost<ResponseObject>(url, payload);
        
        if (result == null)
        {
            throw new InvalidOperationException("Error in getting response from Portal");
        }
            
        return result;
    }

    public async Task<SubscriptionPurchaseInfo> GetSubscriptionPurchaseInfo(string subscriptionId, CancellationToken cancellationToken = default)
    {
        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "cloud/GetSubscriptionPurchaseInfo";
        var query = new Dictionary<string, string>
        {
            { "subscriptionId", subscriptionId }
        };

        var result = await DoGet<SubscriptionPurchaseInfo>(url, query, cancellationToken);
        
        if (result == null)
        {
            throw new InvalidOperationException("Error retrieving subscription purchase info from Portal");
        }
        
        return result;
    }

    public async Task<AddCloudSubscriptionSeatResponse> AddSeatsToSubscription(string subscriptionId, string adminEmail, List<CloudProduct> products)
    {
        var url = AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "cloud/AddSeatsToSubscription";
        // The product list is serialized as nested objects using CloudProduct's property names as
        // written, since no naming policy is set.
        var body = new
        {
            account_subscription_id = subscriptionId,
            rp_admin_email = adminEmail,
            cloud_products = products
        };
        
        var payload = JsonSerializer.Serialize(body);

        var result = await DoPost<AddCloudSubscriptionSeatResponse>(url, payload);
        
        if (result == null)
        {
            throw new InvalidOperationException("Error in getting response from Portal");
        }
            
        return result;
    }

    public async Task<ResponseObject> AuditLicense(
        AuditLicenseRequest request, CancellationToken cancellationToken = default)
    {
        // The audit call builds its request by hand. The body is a JsonContent of the request
        // object, and the security token is added to that content instead of to a request message.
        var content = JsonContent.Create(request);
        
        content.AddSecurityToken();

        var httpClient = _HttpClientFactory.CreateClient();
        // No status check is made here, so a non-success reply still has its body parsed. Parsing
        // uses the library's web defaults rather than s_serializerOptions.
        var response =
            await httpClient.PostAsync(AxConfig.Current.QuaratiaPortalUrl.EnsureTrailingSlash() + "licensing/audit", content, cancellationToken);
        
        var result = await response.Content.ReadFromJsonAsync<ResponseObject>(cancellationToken);
        if (result == null)
        {
            throw new InvalidOperationException("Error getting license audit response from Portal");
        }
            
        return result;
    }
    
    #endregion
    
    #region Helpers

    /// <summary>
    /// Query pairs are appended with QueryHelpers.AddQueryString, which URL-encodes them; with no
    /// query the URL is used as given. ResponseHeadersRead returns once headers arrive, so the body
    /// is streamed into the deserializer. On a non-2xx status, EnsureSuccessStatusCode throws
    /// HttpRequestException before any body is read.
    /// </summary>
    private async Task<T?> DoGet<T>(string url, IReadOnlyCollection<KeyValuePair<string, string>>? query = null, CancellationToken token = default)
    {
        var client = _HttpClientFactory.CreateClient();
        var urlBuilder = query is null ? url : QueryHelpers.AddQueryString(url, query);
        using var
            request = new HttpRequestMessage(HttpMethod.Get, urlBuilder);

        request.AddSecurityToken();
        
        using var response =
            await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(s_serializerOptions, token);
    }
    
    /// <summary>
    /// Follows the same flow as DoGet but for a POST. A non-null payload is sent as UTF-8
    /// application/json, a null payload sends no body, and the reply is read the same way.
    /// </summary>
    private async Task<T?> DoPost<T>(string url, string? payload = null, CancellationToken token = default)
    {
        var client = _HttpClientFactory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        if (payload is not null)
        {
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }
        
        request.AddSecurityToken();
        
        using var response =
            await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(s_serializerOptions, token);
    }
    
    #endregion
}
