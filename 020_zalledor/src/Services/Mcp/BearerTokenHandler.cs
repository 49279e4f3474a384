using System.Net.Http.Headers;
using zalledor.Security;

namespace zalledor.Services.Mcp;

/// <summary>
/// Sends the current value of the named shared secret as the bearer token of every request.
/// </summary>
public class BearerTokenHandler : DelegatingHandler
{
    private readonly ISharedSecretService _SharedSecretService;
    private readonly string _SecretKey;

    public BearerTokenHandler(ISharedSecretService sharedSecretService, string secretKey)
    {
        _SharedSecretService = sharedSecretService;
        _SecretKey = secretKey;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _SharedSecretService.GetSecretValue(_SecretKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, cancellationToken);
    }
}
