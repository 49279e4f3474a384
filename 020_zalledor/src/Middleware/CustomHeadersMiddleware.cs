/*
 * Middleware that copies every configured custom header onto the response before passing the
 * request on, plus an extension method that registers it.
 */
using System.Threading.Tasks;
using ValdeRo.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace zalledor.Middleware
{
	public static class CustomHeadersMiddlewareExtensions
	{
		public static IApplicationBuilder UseCustomHeadersMiddleware(
			this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<CustomHeadersMiddleware>();
		}
	}

	public class CustomHeadersMiddleware
	{
		private readonly RequestDelegate _Next;

		public CustomHeadersMiddleware(RequestDelegate next)
		{
			_Next = next;
		}

		public async Task Invoke(HttpContext context)
		{
			var customHeaders = AxConfig.Current.CustomHeaders;
			foreach (var customHeader in customHeaders)
			{
				// Indexer assignment overwrites a header already present with the same name, so if
				// the configured sequence repeats a key the later value wins; headers are set
				// before _Next runs, so they are already present when later middleware writes the
				// response.
				context.Response.Headers[customHeader.Key] = customHeader.Value;
			}

			await _Next(context);
		}
	}
}
