/*
 * Resolves the stored redirect rule for a shortcut key and path, then handles it in one of three
 * ways: it proxies the request, sends an HTTP redirect, or returns a mapped content path for the
 * caller to serve. Proxying first builds a target URL. It copies the incoming method, headers and
 * body onto a WebRequest. It then clears the outgoing response and copies back the upstream
 * status, headers and body. Location headers that point at the upstream server are rewritten to
 * the client-facing URL. The account-service and font proxies use the same send-and-return pair,
 * but with a fixed target.
 */
using System.Net;
using System.Runtime.InteropServices;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;

namespace zalledor.Utils
{
    public class RedirectUtil
    {
        /// <summary>
        /// Used only to call Cleanup before proxying, which happens ahead of the upstream network
        /// wait.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        /// <summary>
        /// Chunk size for copying the upstream response body to the client; the request body copy
        /// uses PROXY_BUFFER_SIZE for both the buffer and the BufferedStream.
        /// </summary>
        private const int PROXY_RESPONSE_SIZE = 2048;
        private const int PROXY_BUFFER_SIZE = 2048;

        /// <summary>
        /// The request body is never forwarded for these methods, even when the client declared a
        /// Content-Length; the check uses the upper-cased method.
        /// </summary>
        private static readonly List<string> _ContentBodyNotAllowedVerbs = new List<string> { "GET", "HEAD", "CONNECT" };

        /// <summary>
        /// Connection-specific headers are not allowed in HTTP/2 and HTTP/3, so these are dropped
        /// from upstream responses when the client uses either protocol. The comparison is
        /// case-insensitive.
        /// </summary>
        private static readonly HashSet<string> InvalidH2H3Headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            HeaderNames.Connection,
            HeaderNames.TransferEncoding,
            HeaderNames.KeepAlive,
            HeaderNames.Upgrade,
            HeaderNames.ProxyConnection
        };

        public RedirectUtil(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        /// <summary>
        /// Returns (true, null) when the response was produced here by a proxy or an HTTP redirect.
        /// Returns (false, content path) for a content mapping. Returns (false, null) when no rule
        /// matches or the rule is of another type.
        /// </summary>
        public async Task<(bool, string)> DoRedirect(HttpContext httpContext, ShortcutKey shortcutKey, string path, NHibernate.ISession session)
        {
            string userContentPath = null;
            var redirect = Redirect.GetReadOnlyRedirectForPath(shortcutKey, path, session);
            if (redirect != null)
            {
                if (redirect.Type == RedirectType.Proxy)
                {
                    // The rule has already been read, and after proxying the method returns
                    // without touching the session again.
                    _DbSessionManager.Cleanup();
                    try
                    {
                        await DoProxy(httpContext, redirect);
                    }
                    catch (ExternalException ex)
                    {
                        // Logs the request URL, forwarding address and user agent. Only an
                        // ExternalException with this one error code is swallowed and treated as
                        // handled; every other one is rethrown.
                        Log.Error($"DoProxy {httpContext.Request.GetDisplayUrl()} {httpContext.Request.Headers["X-Forwarded-For"]} {httpContext.Request.Headers[HeaderNames.UserAgent]}");
                        if (ex.ErrorCode != -2147024809)
                        {
                            throw;
                        }
                    }
                    return (true, userContentPath);
                }

                if (redirect.Type == RedirectType.HttpRedirect)
                {
                    var target = redirect.To;
                    // A target with no scheme is treated as site-relative and gets a leading
                    // slash. The scheme check looks anywhere in the string and ignores case.
                    if (!target.ToLowerInvariant().Contains("http://") && !target.ToLowerInvariant().Contains("https://"))
                    {
                        target = "/" + target;
                    }
                    if (redirect.From.EndsWith("/*") && redirect.To.EndsWith("/*"))
                    {
                        target = target.Substring(0, target.Length - 1) + path.Substring(redirect.From.Length - 1);
                    }
                    // When the incoming path does not begin with "/" + path, the first seven
                    // characters of the incoming path are put in front of a site-relative target.
                    if (!httpContext.Request.Path.Value.ToLowerInvariant().StartsWith("/" + path.ToLowerInvariant()) && target.StartsWith("/"))
                    {
                        target = httpContext.Request.Path.Value.Substring(0, 7) + target;
                    }
                    if (httpContext.Request.QueryString.ToString().Length > 0)
                    {
                        var hashIndex = target.IndexOf('#');
                        var queryIndex = target.IndexOf('?');
                        // splitIndex is the earlier of the first '#' and the first '?', or -1 if
                        // neither exists. Example: target "/a?x=1#h" and request query "?y=2". The
                        // split is at 2, giving prefix "/a" and suffix "?x=1#h", which becomes
                        // "&x=1#h". The result is "/a?y=2&x=1#h".
                        var splitIndex = Math.Min(hashIndex != -1 ? hashIndex : queryIndex, queryIndex != -1 ? queryIndex : hashIndex);
                        var suffix = "";
                        var prefix = target;
                        if (splitIndex != -1)
                        {
                            prefix = target.Substring(0, splitIndex);
                            suffix = target.Substring(splitIndex);
                            if (suffix.StartsWith("?"))
                            {
                                suffix = "&" + suffix.Substring(1);
                            }
                        }
                        target = prefix + "?" + httpContext.Request.QueryString.ToString().TrimStart('?') + suffix;
                    }
                    // Passing false makes this a temporary (302) redirect, not a permanent one.
                    httpContext.Response.Redirect(target, false);
                    return (true, userContentPath);
                }

                if (redirect.Type == RedirectType.ContentMapping)
                {
                    if (redirect.From.EndsWith("/*") && redirect.To.EndsWith("*"))
                    {
                        userContentPath = redirect.To.Substring(0, redirect.To.Length - 1) + path.Substring(redirect.From.Length - 1);
                    }
                    else
                    {
                        userContentPath = redirect.To;
                    }
                }
            }
            return (false, userContentPath);
        }

        /// <summary>
        /// Rewrites the route values in place, so routing dispatches to the Go action of the
        /// Redirect controller and carries url as a route value.
        /// </summary>
        public static void RedirectRouteToUrl(RouteValueDictionary values, string url)
        {
            values["controller"] = "Redirect";
            values["action"] = "Go";
            values["url"] = url;
        }

        private static async Task DoProxy(HttpContext httpContext, Redirect redirect)
        {
            var replyUrl = new Uri(httpContext.Request.GetDisplayUrl());
            var fromPath = "/" + redirect.From.Replace("*", "").ToLower();
            var requestPath = replyUrl.AbsolutePath.ToLower();
            var matchLength = 0;
            for (; matchLength < fromPath.Length; matchLength++)
            {
                if (fromPath[matchLength] != requestPath[matchLength])
                {
                    break;
                }
            }
            var remainingPath = replyUrl.AbsolutePath.Substring(matchLength);
            var requestUrl = new UriBuilder(redirect.To);
            if (!string.IsNullOrEmpty(replyUrl.Query))
            {
                // Uri.Query includes the leading '?', so it is stripped before assignment. Any
                // query that To already carries is replaced.
                requestUrl.Query = replyUrl.Query.Substring(1);
            }
            requestUrl.Path += remainingPath;
            // Collapses the doubled slash that appears when To's path ends in '/' and the
            // remaining path starts with one.
            requestUrl.Path = requestUrl.Path.Replace("//", "/");

            var response = await SendRequestToTarget(httpContext, requestUrl.Uri);
            await SendResponseToClient(httpContext, response, requestUrl.Uri, replyUrl);
        }

        /// <summary>
        /// Forwards the client's path and query unchanged to the current account-service base URL.
        /// Because the host matches, SendRequestToTarget also attaches the security-token header.
        /// </summary>
        public static async Task DoAccountServiceProxy(HttpContext httpContext)
        {
            var replyUrl = new Uri(httpContext.Request.GetDisplayUrl());
            var newUrl = new Uri(HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + replyUrl.PathAndQuery);
            var response = await SendRequestToTarget(httpContext, newUrl);
            await SendResponseToClient(httpContext, response, newUrl, replyUrl);
        }

        /// <summary>
        /// The client's path and query are not carried over; only its method, headers and body go
        /// to the fixed font URL.
        /// </summary>
        public static async Task DoFontProxy(HttpContext httpContext, Uri fontUrl)
        {
            var replyUrl = new Uri(httpContext.Request.GetDisplayUrl());
            var response = await SendRequestToTarget(httpContext, fontUrl);
            await SendResponseToClient(httpContext, response, fontUrl, replyUrl);
        }

        /// <summary>
        /// Mirrors the incoming request onto a WebRequest and returns the upstream response. An
        /// HTTP error status arrives as a WebException, and its response is returned like a success
        /// so the client still sees the upstream status. ExternalException with code 400 is thrown
        /// only when there is no response at all.
        /// </summary>
        private static async Task<WebResponse> SendRequestToTarget(HttpContext context, Uri requestUrl)
        {
            var request = WebRequest.CreateDefault(requestUrl);
            // The token is added only when the target's scheme, host and port equal those of the
            // account-service URL, so other proxy targets never receive it.
            if (IsAccountServiceUrl(context, requestUrl))
            {
                request.Headers.Add("axshare-security-token", AxConfig.Current.SecurityToken);
            }
            if (request == null)
            {
                throw new ExternalException(string.Format("The requested url, <{0}>, could not be found.", requestUrl), 400);
            }

            request.Method = context.Request.Method;

            if (request is HttpWebRequest httpRequest)
            {
                // Upstream redirects are not followed, so their Location header reaches
                // SendResponseToClient for rewriting. Expect: 100-continue stays off unless the
                // client sent an Expect header.
                httpRequest.AllowAutoRedirect = false;
                httpRequest.ServicePoint.Expect100Continue = false;

                foreach (var headerName in context.Request.Headers.Keys)
                {
                    // Restricted headers cannot be added through Headers and must be set through
                    // these HttpWebRequest properties instead. The switch matches names
                    // case-sensitively.
                    switch (headerName)
                    {
                        case "User-Agent":
                            httpRequest.UserAgent = context.Request.Headers[HeaderNames.UserAgent].ToString();
                            break;
                        case "Connection":
                            var connection = context.Request.Headers[headerName].ToString();
                            if (connection.IndexOf("Keep-Alive", StringComparison.OrdinalIgnoreCase) > 0)
                            {
                                httpRequest.KeepAlive = true;
                            }
                            // Keep-Alive and Close tokens are removed and other tokens are kept.
                            // Example: "keep-alive, Upgrade" sets Connection to "Upgrade".
                            var connectionValues = new List<string>();
                            foreach (var part in connection.Split(',', StringSplitOptions.None))
                            {
                                var value = part.Trim();
                                if (!value.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase) && !value.Equals("Close", StringComparison.OrdinalIgnoreCase))
                                {
                                    connectionValues.Add(value);
                                }
                            }
                            if (connectionValues.Count > 0)
                            {
                                httpRequest.Connection = string.Join(", ", connectionValues.ToArray());
                            }
                            break;
                        case "Transfer-Encoding":
                            httpRequest.SendChunked = true;
                            httpRequest.TransferEncoding = context.Request.Headers[headerName].ToString();
                            break;
                        case "If-Modified-Since":
                            // An If-Modified-Since value that does not parse is dropped. The
                            // generic copy below also skips it because the header is restricted.
                            if (DateTime.TryParse(context.Request.Headers[headerName].ToString(), out var ifModifiedSince))
                            {
                                httpRequest.IfModifiedSince = ifModifiedSince;
                            }
                            break;
                        case "Expect":
                            httpRequest.ServicePoint.Expect100Continue = true;
                            break;
                        case "Accept":
                            httpRequest.Accept = context.Request.Headers[HeaderNames.Accept].ToString();
                            break;
                        case "Content-Type":
                            httpRequest.ContentType = context.Request.ContentType;
                            break;
                        case "Referer":
                            httpRequest.Referer = new Uri(context.Request.Headers[HeaderNames.Referer].ToString()).OriginalString;
                            break;
                    }

                    // Each header that is not restricted is copied value by value. The empty catch
                    // skips any header the collection rejects, so the remaining headers are still
                    // copied.
                    try
                    {
                        if (!WebHeaderCollection.IsRestricted(headerName, false))
                        {
                            string[] values = context.Request.Headers[headerName];
                            foreach (var value in values)
                            {
                                request.Headers.Add(headerName, value);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Adds the client's remote address as an X-Forwarded-For value on the upstream
            // request.
            request.Headers.Add("X-Forwarded-For", context.Request.HttpContext.Connection.RemoteIpAddress.ToString());

            var host = context.Request.Host.Host;
            var port = context.Request.Host.Port?.ToString();
            // A protocol such as "HTTP/1.1" becomes "1.1", so Via reads like "1.1 site:5000
            // (label)". The port part is empty when the request host has no explicit port.
            var protocolVersion = context.Request.Protocol;
            if (protocolVersion.IndexOf("/") >= 0)
            {
                protocolVersion = protocolVersion.Substring(protocolVersion.IndexOf("/") + 1);
            }
            var via = string.Format("{0} {1}:{2} ({3})", protocolVersion, host, port, "AxShare");
            request.Headers.Add("Via", via);

            // A body is streamed only when the client declared a length (zero included) or
            // Transfer-Encoding, and the method allows a body. ContentLength is null when the
            // header is absent, which makes the >= 0 test false.
            var contentBodyNotAllowed = _ContentBodyNotAllowedVerbs.Contains(request.Method.ToUpper());
            if ((context.Request.ContentLength >= 0 || context.Request.Headers.ContainsKey(HeaderNames.TransferEncoding)) && !contentBodyNotAllowed)
            {
                using (var requestStream = await request.GetRequestStreamAsync())
                using (var bufferStream = new BufferedStream(context.Request.Body, PROXY_BUFFER_SIZE))
                {
                    // The request body must be seekable here. Seek rewinds it so that content read
                    // earlier in the pipeline is forwarded in full.
                    bufferStream.Seek(0, SeekOrigin.Begin);
                    var buffer = new byte[PROXY_BUFFER_SIZE];
                    // CanRead stays true for the whole copy, so the loop ends only when a read
                    // returns zero bytes.
                    while (bufferStream.CanRead)
                    {
                        var bytesRead = await bufferStream.ReadAsync(buffer, 0, PROXY_BUFFER_SIZE);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        await requestStream.WriteAsync(buffer, 0, bytesRead);
                    }
                }
            }

            WebResponse response;
            try
            {
                response = await request.GetResponseAsync();
            }
            catch (WebException ex)
            {
                response = ex.Response;
                Log.Error($"Error proxying request to {requestUrl}", ex);
            }

            if (response == null)
            {
                throw new ExternalException(string.Format("The requested url, <{0}>, could not be found.", requestUrl), 400);
            }
            return response;
        }

        private static bool IsAccountServiceUrl(HttpContext context, Uri requestUrl)
        {
            if (!Uri.TryCreate(HostUrlFunctions.GetCurrentAccountServiceSecureUrl(context) + "/", UriKind.Absolute, out var accountServiceUrl))
            {
                return false;
            }
            return Uri.Compare(requestUrl, accountServiceUrl, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Replaces the outgoing headers and status with the upstream ones and then streams the
        /// body. This must run before the response has started, because it changes headers and
        /// status.
        /// </summary>
        private static async Task SendResponseToClient(HttpContext context, WebResponse responseToSend, Uri requestUrl, Uri responseUrl)
        {
            // Header keys are copied to a list first because removing entries while enumerating
            // the header dictionary would invalidate the enumerator.
            var headerNames = new List<string>();
            foreach (var key in context.Response.Headers.Keys)
            {
                headerNames.Add(key);
            }
            foreach (var headerName in headerNames)
            {
                if (headerName != "x-region")
                {
                    context.Response.Headers.Remove(headerName);
                }
            }
            // Clear also resets the status code and reason phrase, so they are set again below
            // from the upstream response.
            context.Response.Clear();

            var isHttp2OrHttp3 = HttpProtocol.IsHttp2(context.Request.Protocol) || HttpProtocol.IsHttp3(context.Request.Protocol);

            for (var i = 0; i < responseToSend.Headers.Count; i++)
            {
                var headerName = responseToSend.Headers.GetKey(i);
                // Upstream Server, X-Powered-By, Date and Host headers are not passed to the
                // client.
                if (headerName == "Server" || headerName == "X-Powered-By" || headerName == "Date" || headerName == "Host")
                {
                    continue;
                }
                if (isHttp2OrHttp3 && InvalidH2H3Headers.Contains(headerName))
                {
                    continue;
                }

                var values = responseToSend.Headers.GetValues(i);
                if (values.Length == 0)
                {
                    continue;
                }

                // Resolving against requestUrl makes relative Location values absolute. For the
                // proxied server, the scheme, host and port become the client-facing ones, and the
                // first match of the upstream path is replaced with the client path. Example:
                // upstream "/x/v1", client "/api/v1", Location "/x/v1/next" becomes "/api/v1/next"
                // on the client host. Only the first value is used, and any failure drops the
                // header.
                if (headerName == "Location")
                {
                    try
                    {
                        var location = values[0];
                        if (!string.IsNullOrEmpty(location))
                        {
                            var locationUri = new Uri(requestUrl, location);
                            var builder = new UriBuilder(locationUri);
                            if (Uri.Compare(locationUri, requestUrl, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                builder.Port = responseUrl.Port;
                                builder.Host = responseUrl.Host;
                                builder.Scheme = responseUrl.Scheme;
                                var locationPath = builder.Path;
                                var index = locationPath.IndexOf(requestUrl.AbsolutePath, StringComparison.OrdinalIgnoreCase);
                                if (index > -1)
                                {
                                    locationPath = locationPath.Remove(index, requestUrl.AbsolutePath.Length);
                                    locationPath = locationPath.Insert(index, responseUrl.AbsolutePath);
                                    builder.Path = locationPath;
                                }
                            }
                            context.Response.Headers.Append(headerName, builder.Uri.OriginalString);
                        }
                    }
                    catch
                    {
                    }
                }
                else if (headerName != "Transfer-Encoding")
                {
                    foreach (var value in values)
                    {
                        context.Response.Headers.Append(headerName, value);
                    }
                }
            }

            // For a response that is not an HTTP response, the status stays at the 200 set by
            // Clear.
            if (responseToSend is HttpWebResponse httpResponse)
            {
                context.Response.StatusCode = (int)httpResponse.StatusCode;
                context.Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = httpResponse.StatusDescription;
            }

            // Copies the upstream body in fixed-size chunks until a read returns zero bytes; the
            // using blocks dispose the upstream stream afterwards.
            var bufferSize = PROXY_RESPONSE_SIZE;
            using (var responseStream = responseToSend.GetResponseStream())
            using (var bufferStream = new BufferedStream(responseStream, PROXY_BUFFER_SIZE))
            {
                var buffer = new byte[bufferSize];
                while (bufferStream.CanRead)
                {
                    var bytesRead = await bufferStream.ReadAsync(buffer, 0, bufferSize);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    await context.Response.Body.WriteAsync(buffer, 0, bytesRead);
                }
            }
        }
    }
}
