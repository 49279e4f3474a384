using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Quaratia.Atlassian.Connect.Client
{
    /// <summary>
    /// Fetches the public keys that signed install and uninstall callbacks are checked with.
    /// </summary>
    public class ConnectCDNServer
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public ConnectCDNServer(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// The PEM key published under the key id, or null when the server does not have it.
        /// </summary>
        public async Task<string> GetPublicKey(string kid)
        {
            var client = _httpClientFactory.CreateClient(Constants.AtlassianCDNServerClient);
            // The key id comes from the token, so it is escaped to stay one path segment.
            var response = await client.GetAsync(Uri.EscapeDataString(kid));
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsStringAsync();
        }
    }
}
