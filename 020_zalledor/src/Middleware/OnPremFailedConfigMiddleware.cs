/*
 * Middleware that short-circuits requests while a configuration-load exception is recorded in
 * JsonLoadExceptionHolder, checked on each request. AJAX requests receive a JSON failure object
 * carrying the messages of the whole exception chain and a NeedsToProceedToForce flag; other
 * requests are redirected to the ClientApp Index action. With no recorded exception the request
 * passes on.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;

namespace zalledor.Middleware
{
	public static class OnPremFailedMiddlewareExtensions
	{
		public static IApplicationBuilder UseOnPremFailedConfigMiddleware(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<OnPremFailedConfigMiddleware>();
		}
	}

	public class OnPremFailedConfigMiddleware
	{
		private readonly LinkGenerator _LinkGenerator;
		private readonly RequestDelegate _Next;

		public OnPremFailedConfigMiddleware(RequestDelegate next, LinkGenerator linkGenerator)
		{
			_LinkGenerator = linkGenerator;
			_Next = next;
		}

		public Task InvokeAsync(HttpContext context)
		{
			if (JsonLoadExceptionHolder.JsonLoadException == null)
			{
				return _Next(context);
			}

			return GetExceptionRouteData(context, JsonLoadExceptionHolder.JsonLoadException);
		}

		private Task GetExceptionRouteData(HttpContext httpContext, Exception ex)
		{
			// Both branches end the request without calling _Next.
			if (IsJsonAttribute.IsAjaxRequest(httpContext))
			{
				var data = new { NeedsToProceedToForce = true };
				var failJson = new ResponseObject<object>
				{
					success = false,
					errorMessage = GetExceptionMessage(ex),
					data = data
				};
				var failJsonStr = JsonConvert.SerializeObject(failJson);
				httpContext.Response.ContentType = "application/json";
				return httpContext.Response.WriteAsync(failJsonStr);
			}

			// GetUriByAction builds an absolute URL from the current request's scheme and host.
			var url = _LinkGenerator.GetUriByAction(httpContext, nameof(Controllers.ClientAppController.Index), "ClientApp");
			httpContext.Response.Redirect(url);
			return Task.CompletedTask;
		}

		private string GetExceptionMessage(Exception ex)
		{
			var sb = new StringBuilder(ex.Message);
			// Messages of the inner chain are appended one per line, e.g. outer "A" with inner "B"
			// and innermost "C" gives "A", "B", "C" on separate lines.
			for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
			{
				sb.AppendLine();
				sb.Append(innerException.Message);
			}
			return sb.ToString();
		}
	}
}
