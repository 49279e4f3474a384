/*
 * Middleware that answers plain-HTTP requests with a redirect to the same host, path base, path
 * and query over https, and passes every other request on unchanged.
 */
using System.Threading.Tasks;
using zalledor.Utils;
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;

namespace zalledor.Middleware
{
	public class AxHttpsRedirectionMiddleware
	{
		private readonly RequestDelegate _Next;

		public AxHttpsRedirectionMiddleware(RequestDelegate next)
		{
			_Next = next;
		}

		public Task Invoke(HttpContext context)
		{
			var request = context.Request;

			// If either condition holds, the request continues down the pipeline untouched and no
			// redirect is produced.
			if (AxConfig.Current.MatchProtocolMode || request.IsSecure(true))
			{
				return _Next(context);
			}

			var redirectUrl = UriHelper.BuildAbsolute(
				  "https",
				  request.Host,
				  request.PathBase,
				  request.Path,
				  request.QueryString);

			// A 307 keeps the method and body, so a POST is repeated as a POST; nothing is written
			// to the body and later middleware is skipped.
			context.Response.StatusCode = StatusCodes.Status307TemporaryRedirect;
			context.Response.Headers[HeaderNames.Location] = redirectUrl;
			return Task.CompletedTask;
		}
	}
}
