using Quaratia.Atlassian.Connect.Internal;
using Quaratia.Atlassian.Connect.Jwt;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratia.Atlassian.Connect.Client
{
    /// <summary>
    /// Signs each ConnectClient request with a JWT made from the current request's installed
    /// site: issued by the add-on key, valid three minutes, bound to the method, path and query.
    /// </summary>
    public class JwtInHttpClientMessageHandler : DelegatingHandler
    {
        private static readonly QueryStringHasher Hasher = new QueryStringHasher();

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly AtlassianConnectOptions _options;

        public JwtInHttpClientMessageHandler(IHttpContextAccessor httpContextAccessor, AtlassianConnectOptions options)
        {
            _httpContextAccessor = httpContextAccessor;
            _options = options;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var context = _httpContextAccessor.HttpContext;
            // Handlers outlive a request, so the resolver is taken from the request's own services.
            var instance = await context.RequestServices.GetRequiredService<InstalledInstanceResolver>().GetInstanceAsync();

            // The path is hashed relative to the site's base URL, e.g. ".../wiki" + "/wiki/rest/x"
            // gives "/rest/x".
            var basePath = new Uri(instance.BaseUrl).AbsolutePath.TrimEnd('/');
            var path = request.RequestUri.AbsolutePath;
            if (basePath.Length > 0 && path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(basePath.Length);

            var addOn = _options.Confluence != null && context.Request.Path.StartsWithSegments(_options.Confluence.Prefix)
                ? _options.Confluence
                : _options.Jira;

            var now = DateTime.UtcNow;
            var token = new DecodedJwtToken(instance.SharedSecret);
            token.Claims["iss"] = addOn.AddOnKey;
            token.Claims["iat"] = now.AsUnixTimestampSeconds();
            token.Claims["exp"] = now.AddMinutes(3).AsUnixTimestampSeconds();
            token.Claims["qsh"] = Hasher.CalculateHash(request.Method.Method, path, request.RequestUri.Query.TrimStart('?'));

            request.Headers.Authorization = new AuthenticationHeaderValue("JWT", token.Encode().JwtTokenString);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
