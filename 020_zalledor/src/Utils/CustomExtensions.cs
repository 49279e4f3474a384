/*
 * Extension helpers for request handling. They classify incoming requests by scheme, user agent
 * and path, and decide conditional-GET cache replies. They stamp outgoing messages with the
 * configured security token, on-demand flag and region, and build or rewrite URLs against the
 * configured SSO targets and current host. Most answers are read fresh on each call from the
 * request headers or AxConfig.Current. The static constructor sets the only shared state once: the
 * crawler marker list and the assembly write time that ShouldUseCache compares with
 * If-Modified-Since.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public static class CustomExtensions
    {
        /// <summary>
        /// Within this class only SetInAppPrototypeRequest writes this HttpContext.Items key, so
        /// IsInAppPrototypeRequest stays false until that method has run for the request.
        /// </summary>
        private const string IN_APP_PROTOTYPE_REQUEST_KEY = "inAppPrototypeRequest";

        /// <summary>
        /// UTC last-write time of the calling assembly's file, taken once at type load. A client's
        /// If-Modified-Since must be strictly later than this for a 304.
        /// </summary>
        private static readonly DateTime ASSEMBLY_CREATE_DATE;
        /// <summary>
        /// User-agent fragments that IsAllowedCrawler matches as case-insensitive substrings.
        /// </summary>
        private static readonly string[] _AllowedCrawlers;


        static CustomExtensions()
        {
            _AllowedCrawlers = new []
                               {
                                   "+https://api.slack.com/robots",
                                   "+http://support.embed.ly",
                               };
            // The file's write time stands in for the build time. Replacing the assembly file and
            // then reloading the type moves it forward, which stops 304 replies to clients holding
            // older dates.
            string assemblyLocation = System.Reflection.Assembly.GetCallingAssembly().Location;
            var assemblyInfo = new FileInfo(assemblyLocation);
            ASSEMBLY_CREATE_DATE = assemblyInfo.LastWriteTimeUtc;
        }


        /// <summary>
        /// The request uses https
        /// </summary>
        /// <param name="request"></param>
        /// <param name="checkXforwarded">Check X-Forwarded-Proto header</param>
        /// <returns></returns>
        public static bool IsSecure(this HttpRequest request, bool checkXforwarded = true)
        {
            // A direct TLS connection is enough. Behind a proxy, when the header check is allowed,
            // the request counts as secure only if X-Forwarded-Proto holds a single value equal to
            // "https" in exactly that case.
            if (!request.IsHttps)
            {
                if (checkXforwarded)
                {
                    StringValues proto = request.Headers["X-Forwarded-Proto"];
                    return proto == "https";
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if request is GET and has callback query paramater.
        /// </summary>
        public static bool IsJsonp(this HttpRequest request)
        {
            var isGet = HttpMethods.IsGet(request.Method);
            // The request needs at least one non-empty callback value, so "?callback=" on its own
            // does not count.
            var hasCallback = request.Query["callback"].Any(cb => !string.IsNullOrEmpty(cb));
            return isGet && hasCallback;
        }

        public static string OriginalScheme(this HttpRequest request)
        {
            // Reports the scheme the client used, trusting X-Forwarded-Proto through IsSecure's
            // default.
            if (!request.IsSecure())
                return "http";
            return "https";
        }

        /// <summary>
        /// Uses ASSEMBLY_CREATE_DATE and request headers to determine if browser cache
        /// should be used instead of redownloading script.
        /// </summary>
        /// <param name="response">Do not use from async context</param>
        /// <param name="request"></param>
        /// <param name="lastStreamTimePredicate">custom check to see if provided last modified times are acceptable</param>
        /// <returns></returns>
        public static bool ShouldUseCache(this HttpResponse response, HttpRequest request, Predicate<DateTime> lastStreamTimePredicate = null)
        {
            // Returns true only after it has already set a 304 status and Cache-Control "private,
            // must-revalidate", so the caller should stop and send no body. If the header is
            // absent, the response is instead marked the same way with Last-Modified set to now,
            // so the browser sends If-Modified-Since on its next request.
            StringValues modifiedSinceHeader = request.Headers[HeaderNames.IfModifiedSince];
            if (!string.IsNullOrEmpty(modifiedSinceHeader))
            {
                // Only the first header value is used. A "UTC" zone name becomes "GMT" so that the
                // RFC 1123 form parses.
                modifiedSinceHeader = modifiedSinceHeader[0].Replace("UTC", "GMT");
                DateTime modifiedSince;
                // AssumeUniversal together with AdjustToUniversal yields a UTC value that can be
                // compared with the UTC assembly time.
                bool modifiedSinceParsed =
                    DateTime.TryParse(
                        modifiedSinceHeader,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out modifiedSince);
                // All three conditions must hold: the header parsed, the optional predicate
                // accepts it, and it is later than the assembly time. A parse failure or an older
                // date falls through to false and leaves the response untouched.
                if (modifiedSinceParsed
                    && (lastStreamTimePredicate==null || lastStreamTimePredicate(modifiedSince))
                    && ASSEMBLY_CREATE_DATE < modifiedSince)
                {
                    response.StatusCode = 304;
                    var responseFeature = response.HttpContext.Features.Get<IHttpResponseFeature>();
                    if (responseFeature != null)
                        responseFeature.ReasonPhrase = "Stuff here";

                    response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
                    {
                        Private = true,
                        MustRevalidate = true
                    };
                    return true;
                }
            }
            else
            {
                // Sets the validators that make the next request conditional.
                response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
                {
                    Private = true,
                    MustRevalidate = true
                };
                response.GetTypedHeaders().LastModified = DateTime.UtcNow;
            }
            return false;
        }


        public static bool UseAccountService(this HttpContext context)
        {
            // True only when configuration enables the external account service and the request is
            // not served by a sub-instance.
            return AxConfig.Current.UsingExternalAccountService && !HostUrlFunctions.IsSubInstance(context);
        }

        public static bool ValidSecurityToken(this HttpRequest request)
        {
            // Plain string equality with the configured token. A missing header converts to null.
            string token = request.Headers[Infrastructure.HeaderNames.Axshare_Security_Token];
            return token == AxConfig.Current.SecurityToken;
        }

        public static void SetInAppPrototypeRequest(this HttpContext context)
        {
            var mode = InAppModeResolver.ResolveInAppMode(context);
            // Resolves the mode once and stores it, so later checks in the same request only read
            // Items.
            context.Items[IN_APP_PROTOTYPE_REQUEST_KEY] = mode;
        }

        public static bool IsInAppPrototypeRequest(this HttpContext context)
        {
            if (context.Items.TryGetValue(IN_APP_PROTOTYPE_REQUEST_KEY, out object value))
            {
                // Anything other than a boxed true, such as a missing entry or a non-bool value,
                // yields false.
                return value is bool mode && mode;
            }
            return false;
        }


        public static void AddSecurityToken(this HttpRequestMessage request)
        {
            // Headers.Add appends, so calling this twice on one message sends the header value
            // twice.
            request.Headers.Add(Infrastructure.HeaderNames.Axshare_Security_Token, AxConfig.Current.SecurityToken);
        }

        public static void AddSecurityToken(this JsonContent request)
        {
            request.Headers.Add(Infrastructure.HeaderNames.Axshare_Security_Token, AxConfig.Current.SecurityToken);
        }

        public static void AddOnDemandFlag(this HttpRequestMessage request, bool allowOnDemand)
        {
            // bool.ToString produces "True" or "False", with a capital first letter.
            request.Headers.Add(Infrastructure.HeaderNames.AllowOnDemand, allowOnDemand.ToString());
        }

        public static void AddAwsRegion(this HttpRequestMessage request)
        {
            request.Headers.Add("x-axshare-aws-region", AxConfig.Current.AwsRegion);
        }

        public static string GetAwsRegion(this HttpRequest request)
        {
            // A missing header converts to null.
            return request.Headers["x-axshare-aws-region"];
        }


        public static string ToBase64String(this string source)
        {
            // Encodes the string as UTF-16 little-endian before Base64, so only FromBase64String
            // reverses it. For example, "A" becomes the bytes 41 00 and then "QQA=".
            byte[] stream = System.Text.Encoding.Unicode.GetBytes(source);
            return System.Convert.ToBase64String(stream);
        }

        public static string FromBase64String(this string source)
        {
            // Convert.FromBase64String throws FormatException on text that is not valid Base64.
            // The bytes are then read as UTF-16.
            byte[] stream = System.Convert.FromBase64String(source);
            return System.Text.Encoding.Unicode.GetString(stream);
        }


        public static string EnsureTrailingSlash(this string source)
        {
            // Adds at most one slash: "a" becomes "a/", and "a/" is returned unchanged.
            if (!source.EndsWith('/'))
            {
                return $"{source}/";
            }
            return source;
        }

        public static string RemoveLastTrailingSlash(this string source)
        {
            if (!source.EndsWith('/'))
            {
                return source;
            }
            // Removes only one slash, so "a//" becomes "a/".
            return source.Substring(0, source.Length - 1);
        }

        public static string RemoveFirstTrailingSlash(this string source)
        {
            if (!source.StartsWith('/'))
            {
                return source;
            }
            // Strips a single leading slash: "/a" becomes "a" and "//a" becomes "/a".
            return source.Substring(1);
        }


        public static string ToUrl(this SsoId ssoId, HttpContext context)
        {
            // A sub-instance always gets its own client URL, whatever the enum value. Otherwise
            // the enum's integer value indexes the configured SSO target list, and an index past
            // the end returns an empty string. For example, value 3 with three configured targets
            // returns "".
            if (HostUrlFunctions.IsSubInstance(context))
            {
                return HostUrlFunctions.GetCurrentAxShareClientUrl(context);
            }

            IList<string> axShareClientUrls = AxConfig.Current.SsoTargetUrls;
            if ((int)ssoId >= axShareClientUrls.Count)
            {
                return "";
            }
            return axShareClientUrls[(int)ssoId];
        }

        public static string ToHostUrl(this SsoId ssoId, HttpContext context)
        {
            // Differs from ToUrl only for sub-instances, which get the secure host URL instead of
            // the client URL.
            if (HostUrlFunctions.IsSubInstance(context))
            {
                return HostUrlFunctions.GetCurrentAxShareHostSecureUrl(context);
            }

            IList<string> axShareClientUrls = AxConfig.Current.SsoTargetUrls;
            if ((int)ssoId >= axShareClientUrls.Count)
            {
                return "";
            }
            return axShareClientUrls[(int)ssoId];
        }

        public static string NormalizeUrl(this HttpContext httpContext, string url)
        {
            // With custom ports the whole host URL is swapped rather than only the scheme text.
            // The direction depends on whether the current request is secure.
            if (HostUrlFunctions.IsUsingCustomPorts(httpContext))
            {
                string currentHttpHostUrl = HostUrlFunctions.GetCurrentAxShareHostUrl(httpContext);
                string currentPreferedHostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext);
                if (!httpContext.Request.IsSecure())
                {
                    return url.Replace(currentPreferedHostUrl, currentHttpHostUrl);
                }
                return url.Replace(currentHttpHostUrl, currentPreferedHostUrl);
            }

            if (!httpContext.Request.IsSecure())
            {
                return url.Replace("https://", "http://");
            }
            return url.Replace("http://", "https://");
        }


        public static string ToVersionsCdnUrl(this HttpContext context, string path)
        {
            // Sub-instances, and installs with no static cache URL configured, use the current
            // secure host as the base; all others use the configured cache URL. The combined URL
            // then passes through NormalizeUrl, so on a plain-HTTP request an https base is
            // rewritten to http.
            string baseCdnUrl = HostUrlFunctions.IsSubInstance(context) ?
                                    HostUrlFunctions.GetCurrentAxShareHostSecureUrl(context)
                                    : string.IsNullOrEmpty(AxConfig.Current.ClientStaticResourcesCacheUrl)
                                          ? HostUrlFunctions.GetCurrentAxShareHostSecureUrl(context)
                                          : AxConfig.Current.ClientStaticResourcesCacheUrl;

            string url = UrlUtil.Combine(baseCdnUrl, path);
            return context.NormalizeUrl(url);
        }

        public static bool IsRpRequest(this HttpContext httpContext)
        {
            // These HttpContext overloads forward to the HttpRequest versions. IsRpRequest is
            // called here with its strict default.
            return IsRpRequest(httpContext.Request);
        }

        public static bool IsRpBelow10Request(this HttpContext httpContext)
        {
            return IsRpBelow10Request(httpContext.Request);
        }

        public static bool IsRp9Request(this HttpContext httpContext)
        {
            return IsRp9Request(httpContext.Request);
        }

        public static bool IsRpAbove8Request(this HttpContext httpContext)
        {
            return IsRpAbove8Request(httpContext.Request);
        }

        /// <summary>
        /// Checks if request comes from RP that is AbovePa v8 (e.g. v9).
        ///
        /// Note that if it's a legacy download request from browser it will
        /// return false, so to check for general RP check use IsRpRequest
        /// and for newer protocol features use this method.
        /// </summary>
        /// <param name="httpRequest"></param>
        public static bool IsRpAbove8Request(this HttpRequest httpRequest)
        {
            if (!httpRequest.Headers.TryGetValue(HeaderNames.UserAgent, out var ua))
                return false;
            if (!AxVersion.TryParseFromUserAgent(ua, out AxVersion v))
                return false;
            // Only the major part is compared with RP8's major. A missing or unparsable user agent
            // gives false.
            return v.Major > AxVersion.RP8.Major;
        }

        /// <summary>
        /// Checks if request comes from RP oldre than RP10 (e.g. v9 or v9pa_alpha.17)
        /// </summary>
        /// <param name="httpRequest"></param>
        public static bool IsRpBelow10Request(this HttpRequest httpRequest)
        {
            if (!httpRequest.Headers.TryGetValue(HeaderNames.UserAgent, out var ua))
                return false;
            if (!AxVersion.TryParseFromUserAgent(ua, out AxVersion v))
                return false;
            // Uses AxVersion's full < comparison against RP10, not major numbers alone.
            return v < AxVersion.RP10;
        }

        /// <summary>
        /// Checks if Request came from V" Rp9, if version cannot be required it return false.
        /// </summary>
        /// <param name="httpRequest"></param>
        public static bool IsRp9Request(this HttpRequest httpRequest)
        {
            if (!httpRequest.Headers.TryGetValue(HeaderNames.UserAgent, out var ua))
                return false;
            if (!AxVersion.TryParseFromUserAgent(ua, out AxVersion v))
                return false;
            // The major version must equal RP9's. Other version parts are ignored.
            return v.Major == AxVersion.RP9.Major;
        }

        public static AxVersion GetAxVersion(this HttpRequest httpRequest)
        {
            return TryGetAxVersion(httpRequest, out AxVersion version) ? version : null;
        }

        public static bool TryGetAxVersion(this HttpRequest httpRequest, out AxVersion version)
        {
            version = null;
            // version stays null when the header is missing. Otherwise it holds whatever
            // TryParseFromUserAgent produced.
            return httpRequest.Headers.TryGetValue(HeaderNames.UserAgent, out var ua)
                   && AxVersion.TryParseFromUserAgent(ua, out version);
        }

        public static bool IsRpRequest(this HttpRequest httpRequest, bool strict = true)
        {
            string userAgent = httpRequest.Headers[HeaderNames.UserAgent];
            // In non-strict mode a missing or empty user agent counts as an RP client. In strict
            // mode only a user agent starting with the configured prefix qualifies, compared
            // case-insensitively.
            if (!strict && string.IsNullOrEmpty(userAgent))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(userAgent)
                && userAgent.StartsWith(ValdeRo.Config.Constants.RpUserAgentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if request comes from the desktop Quaratia Cloud app.
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static bool IsDesktopAppRequest(this HttpContext httpContext)
        {
            string userAgent = httpContext.Request.Headers[HeaderNames.UserAgent];
            if (string.IsNullOrEmpty(userAgent))
                return false;
            // Two case-sensitive substring checks; other capitalizations do not match.
            return userAgent.Contains("QuaratiaCloud") || userAgent.Contains("quaratia-cloud");
        }

        public static bool IsStaticContentRequest(this HttpContext httpContext)
        {
            // A null path is treated as empty. Only paths under /gsc/ or /gbf/ count.
            string path = httpContext.Request.Path.Value ?? "";
            return path.StartsWith("/gsc/") || path.StartsWith("/gbf/");
        }

        /// <summary>
        /// Make sure that the request VLToken has the expected userId.
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="expectedUserId"></param>
        /// <exception cref="InvalidProgramException"></exception>
        public static async Task CheckRequestUserIdIntegrity(this HttpRequest httpRequest, Guid expectedUserId)
        {
            // The token is looked up first by UserAuthentication's own rules, then from a "token"
            // form field. Reading the form is why this method is async.
            var token = UserAuthentication.GetUserToken(httpRequest, out _);
            if (token == null && httpRequest.HasFormContentType)
            {
                var form = await httpRequest.ReadFormAsync();
                token = form["token"];
            }

            // With no token, RP clients matched by the strict user-agent prefix return without any
            // check, and every other caller gets an exception.
            if (string.IsNullOrEmpty(token))
            {
                if (IsRpRequest(httpRequest)) // Some parts of RP just don't work at all witth token.
                                              // Fortunatelly it works als without security hole,
                                              // because of additional protection layers.
                {
                    return;
                }
                throw new InvalidProgramException("Token not found.");
            }

            UserAuthentication userAuthentication = httpRequest.HttpContext.RequestServices.GetRequiredService<UserAuthentication>();
            Guid? userId = userAuthentication.GetUserId(token);

            // A null user id from a token that cannot be resolved also differs from
            // expectedUserId, so it throws.
            if (userId != expectedUserId)
            {
                throw new InvalidProgramException("UserId mismatch.");
            }
        }

        public static bool IsAllowedCrawler(this HttpRequest request)
        {
            // ToString joins multiple User-Agent values. The request passes when any listed
            // fragment appears anywhere in that text.
            string userAgent = request.Headers.UserAgent.ToString();

            return !string.IsNullOrEmpty(userAgent)
                   && Array.Exists(_AllowedCrawlers, x => userAgent.Contains(x, StringComparison.OrdinalIgnoreCase));
        }
    }
}
