/*
 * Runs the connect middleware against two live hosts: a loopback key server that publishes one RSA
 * public key as PEM, and an in-memory test host where each request reaches the middleware.
 * InitializeAsync has to start the key server first, because the app's options read the address it
 * bound. The install tests sign tokens with RS256 and a kid that sends the middleware to that key
 * server. The tests then check the descriptor, whether an install is accepted or refused, and what
 * the persister kept. xUnit makes a new instance for each test, so each test gets its own pair of
 * hosts.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Quaratia.Atlassian.Connect;
using Xunit;

namespace QuaratiaAtlassianConnect.Tests
{
    public class ConnectMiddlewareTests : IAsyncLifetime
    {
        /// <summary>
        /// Its private half signs the test tokens, and only its public half is given to the key
        /// server, so a token verifies only if this key signed it.
        /// </summary>
        private readonly RSA _publishedKey = RSA.Create(2048);
        private WebApplication _keyServer;
        private WebApplication _app;
        private HttpClient _client;

        public async Task InitializeAsync()
        {
            // Stands in for the public key server on a loopback port: it publishes one key under "kid-a".
            var keys = WebApplication.CreateBuilder();
            // Port 0 lets the operating system pick a free port, so the real address is known only
            // after StartAsync.
            keys.WebHost.UseUrls("http://127.0.0.1:0");
            _keyServer = keys.Build();
            var pem = _publishedKey.ExportSubjectPublicKeyInfoPem();
            // Any kid other than kid-a gets 404, so a token that names another kid finds no key.
            _keyServer.MapGet("/{kid}", (string kid) => kid == "kid-a" ? Results.Text(pem) : Results.NotFound());
            await _keyServer.StartAsync();

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            builder.Services.AddAtlassianConnect(options =>
                {
                    // This is read after the key server has started, so it holds the bound port
                    // and not 0.
                    options.CDNServerUrl = _keyServer.Urls.First();
                    // Only the paths these tests call: the server never switches the Jira
                    // integration on (on premises it is off), so there is no wiring of its own to reuse.
                    options.Jira = new AtlassianOptions { Prefix = "/jira", InstallCallbackPath = "/installed", UninstallCallbackPath = "/uninstalled", DescriptorPath = "/descriptor", AddOnKey = "test.addon" };
                })
                .AddPersister<InMemoryInstalledInstancePersister>();
            // What AddAtlassianConnect adds when the Jira integration is switched on.
            builder.Services.AddSingleton<ConnectDescriptorProvider>();
            builder.Services.AddSingleton<ConnectDescriptorJiraAccessor>();
            _app = builder.Build();
            // The middleware is registered with no routing in front of it, so each request from
            // the test client reaches it first.
            _app.UseMiddleware<AtlassianConnectJiraMiddleware>();
            await _app.StartAsync();
            _client = _app.GetTestClient();
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            await _keyServer.DisposeAsync();
        }

        [Fact]
        public async Task DescriptorIsServed()
        {
            var response = await _client.GetAsync("/jira/descriptor");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var descriptor = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("test.addon", (string)descriptor["key"]);
            Assert.Equal("http://localhost", (string)descriptor["baseUrl"]);
            // The lifecycle path joins the Prefix and InstallCallbackPath options: /jira plus
            // /installed gives /jira/installed.
            Assert.Equal("/jira/installed", (string)descriptor["lifecycle"]["installed"]);
            Assert.Equal("maximum", (string)descriptor["modules"]["dialogs"][0]["options"]["size"]);
        }

        [Fact]
        public async Task InstallNeedsATokenSignedWithThePublishedKey()
        {
            // 201 Created is the accepted outcome when the token is signed with the published key
            // and hashes the real request.
            Assert.Equal(HttpStatusCode.Created, await InstallAsync(_publishedKey, "POST&/jira/installed&"));

            using var otherKey = RSA.Create(2048);
            // A new key is labelled with the same kid. The middleware still fetches the published
            // public key, so the signature fails to verify.
            Assert.Equal(HttpStatusCode.Unauthorized, await InstallAsync(otherKey, "POST&/jira/installed&"));
            // The key is right, but the qsh hashes a different path from the one actually posted
            // to, so the request hash does not match.
            Assert.Equal(HttpStatusCode.Unauthorized, await InstallAsync(_publishedKey, "POST&/jira/uninstalled&"));
        }

        [Fact]
        public async Task InstalledSiteIsFoundByALaterRequest()
        {
            Assert.Equal(HttpStatusCode.Created, await InstallAsync(_publishedKey, "POST&/jira/installed&"));

            // A fresh scope, as a later request would have, resolves the persister and looks the
            // site up by the clientKey sent at install.
            using var later = _app.Services.CreateScope();
            var instance = await later.ServiceProvider.GetRequiredService<IInstalledInstancePersister>().GetFromClientKey("client-1");
            Assert.Equal("https://site.example", instance?.BaseUrl);
        }

        private async Task<HttpStatusCode> InstallAsync(RSA signingKey, string signedRequest)
        {
            // qsh is the lowercase hex SHA-256 of the signed request string, for example the hash
            // of POST&/jira/installed&. The request itself always posts to /jira/installed, so
            // only that string passes.
            var qsh = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signedRequest))).ToLowerInvariant();
            // The issuer client-1 matches the clientKey in the body, the audience is the test
            // host, and the token lasts three minutes.
            var token = new JwtSecurityToken("client-1", "http://localhost", new[] { new Claim("qsh", qsh) },
                expires: DateTime.UtcNow.AddMinutes(3),
                signingCredentials: new SigningCredentials(new RsaSecurityKey(signingKey) { KeyId = "kid-a" }, SecurityAlgorithms.RsaSha256));
            var request = new HttpRequestMessage(HttpMethod.Post, "/jira/installed")
            {
                Content = new StringContent("{\"clientKey\":\"client-1\",\"sharedSecret\":\"s\",\"baseUrl\":\"https://site.example\"}")
            };
            // The token goes in the Authorization header under the JWT scheme, not Bearer.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", new JwtSecurityTokenHandler().WriteToken(token));
            return (await _client.SendAsync(request)).StatusCode;
        }
    }
}
