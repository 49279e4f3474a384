/*
 * Handles one product's configured routes. It serves the app descriptor, handles the install and
 * uninstall lifecycle callbacks, answers 405 on the enabled and disabled paths, and passes every
 * other request to the next middleware. Install and uninstall are accepted only after an RS256 JWT
 * check. The key id in the token header selects a public key from the key server, and the token is
 * validated with the descriptor's base URL as audience. A hash of the request's method, path and
 * query must also equal the token's qsh claim. Accepted payloads go to the per-request persister,
 * which saves on install and deletes on uninstall.
 */
using Quaratia.Atlassian.Connect.Client;
using Quaratia.Atlassian.Connect.Internal;
using Quaratia.Atlassian.Connect.Jwt;
using Quaratia.Atlassian.Connect.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;

namespace Quaratia.Atlassian.Connect
{
    /// <summary>
    /// Has no product of its own: the Jira and Confluence subclasses supply the accessor and
    /// options section, so one instance serves exactly one prefix.
    /// </summary>
    public class AtlassianConnectMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly AtlassianOptions _options;
        private readonly IConnectDescriptorAccessor _descriptorAccessor;

        public AtlassianConnectMiddleware(RequestDelegate next, IConnectDescriptorAccessor descriptorAccessor, AtlassianOptions options)
        {
            _next = next;
            _options = options;
            _descriptorAccessor = descriptorAccessor;
        }

        /// <summary>
        /// The persister is an Invoke parameter, so ASP.NET Core resolves it from the request's
        /// services on every call. Routes compare the whole path, ignoring case, with Prefix plus a
        /// configured path. With Prefix "/jira" and InstallCallbackPath "/installed",
        /// "/jira/installed" or "/JIRA/Installed" reaches the install handler, while
        /// "/jira/installed/x" falls through to _next.
        /// </summary>
        public async Task Invoke(HttpContext context, IInstalledInstancePersister persister)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // StartsWithSegments matches whole segments, so "/jira" covers "/jira/x" but not
            // "/jiraapp"; the header is set even on requests later passed to _next.
            if (context.Request.Path.StartsWithSegments(_options.Prefix))
            {
                context.Response.Headers["Referrer-Policy"] = "strict-origin";
            }

            if (context.Request.Path.Equals(_options.Prefix + _options.InstallCallbackPath, StringComparison.OrdinalIgnoreCase))
            {
                // Lifecycle and descriptor responses get no-cache, no-store before their handler
                // runs, so the header is present whatever status the handler sets.
                context.Response.Headers.Append(HeaderNames.CacheControl, "no-cache, no-store");
                await HandleInstalledPostAsync(context, persister);
            }
            else if (context.Request.Path.Equals(_options.Prefix + _options.UninstallCallbackPath, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers.Append(HeaderNames.CacheControl, "no-cache, no-store");
                await HandleUninstalledPostAsync(context, persister);
            }
            else if (context.Request.Path.Equals(_options.Prefix + _options.DescriptorPath, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers.Append(HeaderNames.CacheControl, "no-cache, no-store");
                await HandleDescriptorGetAsync(context);
            }
            else if (context.Request.Path.Equals(_options.Prefix + _options.EnabledCallbackPath, StringComparison.OrdinalIgnoreCase))
            {
                // Enabled and disabled callbacks are answered 405 for any method, with no
                // authentication and no persistence.
                context.Response.Headers.Append(HeaderNames.CacheControl, "no-cache, no-store");
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            }
            else if (context.Request.Path.Equals(_options.Prefix + _options.DisabledCallbackPath, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers.Append(HeaderNames.CacheControl, "no-cache, no-store");
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            }
            else
            {
                // Anything other than the five exact paths, including other paths under the
                // prefix, continues down the pipeline.
                await _next(context);
            }
        }

        public async Task HandleDescriptorGetAsync(HttpContext context)
        {
            // Only GET returns the descriptor, which is rebuilt through the accessor on each
            // request so that its base URL follows the current request.
            if (HttpMethods.IsGet(context.Request.Method))
            {
                var descriptor = _descriptorAccessor.GetDescriptor();
                string content = descriptor.ToJson();
                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(content);
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: method check (405), JWT check (401), body read, JSON
        /// parse (400 on failure or a null result), then save and 201. The body is read only after
        /// authentication passes, and the request stream is disposed along with the reader.
        /// </summary>
        public async Task HandleInstalledPostAsync(HttpContext context, IInstalledInstancePersister persister)
        {
            if (!HttpMethods.IsPost(context.Request.Method))
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            else
            {
                bool isAuthenticated = await AuthenticateAsymmetricJWT(context);
                if (isAuthenticated)
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync();
                    }

                    IInstalledInstance instanceData = null;
                    try
                    {
                        instanceData = JsonConvert.DeserializeObject<InstalledInstance>(body);
                    }
                    catch
                    {
                        // A parse failure leaves instanceData null, so the null check below sets
                        // 400 again and nothing is saved. A body that is the JSON literal null
                        // reaches the same branch without an exception.
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }
                    if (instanceData != null)
                    {
                        await persister.SaveAsync(instanceData);
                        context.Response.StatusCode = StatusCodes.Status201Created;
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as the install handler, except that a valid payload goes to
        /// DeleteAsync and is answered with 200 rather than 201.
        /// </summary>
        public async Task HandleUninstalledPostAsync(HttpContext context, IInstalledInstancePersister persister)
        {
            if (!HttpMethods.IsPost(context.Request.Method))
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            else
            {
                bool isAuthenticated = await AuthenticateAsymmetricJWT(context);
                if (isAuthenticated)
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync();
                    }

                    IInstalledInstance instanceData = null;
                    try
                    {
                        instanceData = JsonConvert.DeserializeObject<InstalledInstance>(body);
                    }
                    catch
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }
                    if (instanceData != null)
                    {
                        await persister.DeleteAsync(instanceData);
                        context.Response.StatusCode = StatusCodes.Status200OK;
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                }
            }
        }
        /// <summary>
        /// Returns true only when every check passes. Any exception thrown during extraction, key
        /// loading, key parsing or ValidateToken is caught and becomes false, which the callers
        /// answer with 401.
        /// </summary>
        private async Task<bool> AuthenticateAsymmetricJWT(HttpContext context)
        {
            try
            {
                // Extract the JWT token
                var jwt = context.Request.GetJwtToken();
                // Decode JWT
                var jwtSecurityToken = new JwtSecurityTokenHandler();
                // Get headers parameters
                var jwtHeaderParameters = JwtHelper.GetJwtHeaderParameters(jwt);
                // Get body parameters
                var jwtBodyParameters = JwtHelper.GetJwtBodyParameters(jwt);
                // Is JWT alg RS256?
                if (jwtHeaderParameters.alg != "RS256")
                {
                    // Any alg other than RS256 is rejected before a key is fetched.
                    return false;
                }
                // Is JWT kid defined?
                if (string.IsNullOrEmpty(jwtHeaderParameters.kid))
                {
                    return false;
                }
                // Load public key from CDN server based on kid
                var connectCDNServer = context.RequestServices.GetRequiredService<ConnectCDNServer>();
                // The key is fetched on every call using the token's kid, and an empty result
                // rejects the token.
                string publicKey = await connectCDNServer.GetPublicKey(jwtHeaderParameters.kid);
                if (string.IsNullOrEmpty(publicKey))
                {
                    return false;
                }
                var validationParameters = GetTokenValidationParameters(publicKey, jwtBodyParameters);
                // Validate JWT
                jwtSecurityToken.ValidateToken(jwt, validationParameters, out SecurityToken _);
                // Compare the query hash from the current request with the query hash of the ac:descriptor:service
                // Get the base url of the current request
                string baseUrl = context.Request.Path.ToUriComponent();
                if (!baseUrl.StartsWith("/"))
                    baseUrl = "/" + baseUrl;

                QueryStringHasher qsh = new QueryStringHasher();
                // The query loses its leading '?', so "?lic=none&a=1" is hashed as "lic=none&a=1".
                // The result must equal the qsh claim exactly, so a different method, path or
                // query fails authentication.
                var hash = qsh.CalculateHash(context.Request.Method, baseUrl, context.Request.QueryString.ToString().TrimStart('?'));

                if (hash != jwtBodyParameters.qsh)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Turns the PEM text from the key server into an RSA key: the header line, footer line and
        /// newlines are removed, the rest is base64-decoded and then parsed by BouncyCastle. The
        /// cast throws for a non-RSA key, and the caller catches that.
        /// </summary>
        private TokenValidationParameters GetTokenValidationParameters(string publicKey, JwtBodyParameters jwtBodyParameters)
        {
            var rsaPublicKey = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)PublicKeyFactory.CreateKey(
                Convert.FromBase64String(
                    publicKey
                        .Replace("-----BEGIN PUBLIC KEY-----", "")
                        .Replace("-----END PUBLIC KEY-----", "")
                        .Replace("\n", "")));
            // ToByteArrayUnsigned yields magnitude bytes without the extra sign byte a signed
            // conversion adds when the top bit is set.
            var rsaParameters = new RSAParameters
            {
                Modulus = rsaPublicKey.Modulus.ToByteArrayUnsigned(),
                Exponent = rsaPublicKey.Exponent.ToByteArrayUnsigned()
            };

            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParameters);
            var descriptor = _descriptorAccessor.GetDescriptor();
            // The audience must equal the base URL that the descriptor advertises for the current
            // request, the issuer is the token's own iss claim, and a token without an expiry is
            // rejected.
            return new TokenValidationParameters
            {
                RequireSignedTokens = true,
                ValidateAudience = true,
                ValidAudience = descriptor.baseUrl,
                ValidateIssuer = true,
                ValidIssuer = jwtBodyParameters.iss,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new RsaSecurityKey(rsa),
                RequireExpirationTime = true,
                ValidateLifetime = true,
            };
        }
    }
}
