/*
 * Middleware that rejects requests whose Host header is not on an allow list built from
 * configuration, answering 400 with a fixed HTML page. The list is built once, in the constructor,
 * so later configuration changes are not seen by that instance. Sub-instance requests and requests
 * under a fixed set of path prefixes skip the host check, and an empty Host header is accepted.
 * Domain settings get a "*" prefix before being matched with HostString.MatchesAny.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zalledor.Utils;
using ValdeRo.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace zalledor.Middleware
{
	public static class HostCheckMiddlewareExtensions
	{
		public static IApplicationBuilder UseHostCheckMiddleware(
			this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<HostCheckMiddleware>();
		}
	}

	public class HostCheckMiddleware
	{
		private static readonly byte[] s_defaultResponse =
			"    <html>\r\n    <head>\r\n        <title>Bad Request</title>\r\n    </head>\r\n    <body>\r\n        <h2>Bad Request - Invalid Hostname</h2>\r\n        <p>HTTP Error 400. The request hostname is invalid.</p>\r\n    </body>\r\n    </html>"u8.ToArray();

		/// <summary>
		/// Matching is a case-insensitive prefix test, so "/status" also admits "/Status/x" and
		/// "/statusfoo".
		/// </summary>
		private static readonly string[] s_allowedPaths = ["/gsc", "/gsr", "/gbf", "/gss", "/gei", "/gppi", "/gfp", "/status", "/versions/getpackagefromkey", "/prototype/generate", "/prototype/login", "/prototype/dologin", "/expo", "/framed"];

		private readonly RequestDelegate _Next;
		private readonly List<StringSegment> _AllowedHosts;

		public HostCheckMiddleware(RequestDelegate next)
		{
			_Next = next;
			// Computed once here rather than per request; every request of this instance uses the
			// same list.
			_AllowedHosts = GetAllowedHosts();
		}

		private static List<StringSegment> GetAllowedHosts()
		{
			// Null or empty settings are dropped and the first occurrence of a duplicate is kept,
			// so the order only affects list order.
			var orderedWhiteList = new[] {
											AxConfig.Current.AxShareHost,
											AxConfig.Current.AlternateHost,
											ToWildcardIfNotEmpty(AxConfig.Current.SubInstanceTopLevelDomain),
											ToWildcardIfNotEmpty(AxConfig.Current.AxSitesPrototypeDomain),
											ToWildcardIfNotEmpty(AxConfig.Current.AxSitesFramedPrototypeDomain)
			};

			var ret = new List<StringSegment>();
			foreach (var allowedHost in orderedWhiteList)
			{
				if (string.IsNullOrEmpty(allowedHost))
				{
					continue;
				}
				// Comparison ignores case, e.g. AxShareHost "Host.A" and AlternateHost "host.a"
				// yield a single entry.
				if (ret.Contains(allowedHost, StringSegmentComparer.OrdinalIgnoreCase))
				{
					continue;
				}

				ret.Add(allowedHost);
			}
			return ret;
		}

		public Task InvokeAsync(HttpContext context)
		{
			if (HostUrlFunctions.IsSubInstance(context))
			{
				// Subinstances have got their own resolvers based on hostnames
				return _Next(context);
			}

			// The path test comes before the host test, so an allowed path passes with any Host
			// header.
			if (CheckPath(context))
			{
				return _Next(context);
			}

			if (!CheckHost(context))
			{
				return HostValidationFailed(context);
			}

			return _Next(context);
		}

		private static Task HostValidationFailed(HttpContext context)
		{
			context.Response.StatusCode = StatusCodes.Status400BadRequest;
			// The length comes from the byte array, and the body is written directly without
			// calling _Next, ending the request here.
			context.Response.ContentLength = s_defaultResponse.Length;
			context.Response.ContentType = "text/html";

			return context.Response.Body.WriteAsync(s_defaultResponse, 0, s_defaultResponse.Length);
		}

		private static bool CheckPath(HttpContext context)
		{
			string requestPath = context.Request.Path.Value;
			// A null or empty path grants no bypass; the request falls through to the host check.
			if (string.IsNullOrEmpty(requestPath))
			{
				return false;
			}


			bool isOnAllowedPath = s_allowedPaths.Any(allowedPath => requestPath.StartsWith(allowedPath, System.StringComparison.OrdinalIgnoreCase));
			if (isOnAllowedPath)
			{
				return true;
			}

			return false;
		}

		private bool CheckHost(HttpContext context)
		{
			var httpRequestHost = context.Request.Headers.Host;
			var requestHost = httpRequestHost.ToString();
			// A missing or empty Host header is treated as valid and the request continues.
			if (requestHost.Length == 0)
			{
				return true;
			}

			return CheckHostInAllowList(_AllowedHosts, requestHost);
		}

		private static string ToWildcardIfNotEmpty(string domain)
		{
			// Returning null makes GetAllowedHosts skip the entry.
			if (string.IsNullOrEmpty(domain)) return null;
			return "*" + domain;
		}

		private static bool CheckHostInAllowList(IList<StringSegment> allowedHosts, string host)
		{
			// An empty allow list rejects every non-empty host, because the condition fails and
			// false is returned.
			if (allowedHosts?.Count > 0 && HostString.MatchesAny(new StringSegment(host), allowedHosts))
			{
				return true;
			}

			return false;
		}
	}
}
