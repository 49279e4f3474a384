/*
 * Middleware that, on on-premises installs that need setup, need a DB upgrade, or hold a
 * config-load exception, sends every request to the ClientApp Index action: AJAX requests get a
 * JSON object with the URL and forceRedirect set, others a redirect. Otherwise the request passes
 * through.
 */
using System.Threading.Tasks;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;

namespace zalledor.Middleware
{
	public static class OnPremSetupMiddlewareExtensions
	{
		public static IApplicationBuilder UseOnPremSetupMiddleware(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<OnPremSetupMiddleware>();
		}
	}

	public class OnPremSetupMiddleware
	{
		private readonly RequestDelegate _Next;
		private readonly LinkGenerator _LinkGenerator;

		public OnPremSetupMiddleware(RequestDelegate next, LinkGenerator linkGenerator)
		{
			_Next = next;
			_LinkGenerator = linkGenerator;
		}

		public Task InvokeAsync(HttpContext context)
		{
			// Passes on when not on-prem, or when none of the three conditions holds; any single
			// one of them blocks the request.
			if (AxConfig.ON_PREM == false || (!AxConfig.Current.NeedsSetup && !AxConfig.Current.NeedsDbUpgrade && JsonLoadExceptionHolder.JsonLoadException == null))
			{
				return _Next(context);
			}

			// The URL is built once and used by both the JSON answer and the redirect.
			var url = _LinkGenerator.GetUriByAction(context, nameof(Controllers.ClientAppController.Index), "ClientApp");

			if (IsJsonAttribute.IsAjaxRequest(context))
			{
				var failJson = new ResponseObject
				{
					success = false,
					redirecturl = url,
					forceRedirect = true
				};
				var failJsonStr = JsonConvert.SerializeObject(failJson);
				context.Response.ContentType = "application/json";
				return context.Response.WriteAsync(failJsonStr);
			}

			context.Response.Redirect(url);
			return Task.CompletedTask;
		}
	}
}
