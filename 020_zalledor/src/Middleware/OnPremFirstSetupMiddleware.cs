/*
 * Middleware that makes sure the database can be reached before a request proceeds. If an earlier
 * connection error is recorded, it first re-runs AxConfig.Init and, when that succeeds, Startup's
 * DB-upgrade handling. It then asks the scoped DbSessionManager for a session; an exception there
 * stops the request. Failures are stored in OnPremSettingsDictionary.DbConnectionError, so the
 * next request retries the re-init path, and the client gets a JSON failure or a redirect to the
 * ClientApp Index action.
 */
using System;
using System.Threading.Tasks;
using zalledor.Controllers;
using zalledor.Core;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NHibernate;

namespace zalledor.Middleware
{
	public static class OnPremFirstSetupMiddlewareExtensions
	{
		public static IApplicationBuilder UseOnPremFirstSetupMiddleware(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<OnPremFirstSetupMiddleware>();
		}
	}

	public class OnPremFirstSetupMiddleware
	{
		private readonly RequestDelegate _Next;
		private readonly IConfiguration _Configuration;
		private readonly LinkGenerator _LinkGenerator;

		public OnPremFirstSetupMiddleware(RequestDelegate next, IConfiguration configuration, LinkGenerator linkGenerator)
		{
			_Next = next;
			_Configuration = configuration;
			_LinkGenerator = linkGenerator;
		}

		public Task InvokeAsync(HttpContext context, DbSessionManager dbSessionManager)
		{
			if (OnPremSettingsDictionary.DbConnectionError != null)
			{
				// try to reinit; this is how we handle switching DB configurations after initial startup
				if (!AxConfig.Init(_Configuration, true))
				{
					Log.Error("Unable to connect to the DB", OnPremSettingsDictionary.DbConnectionError);
					return GetExceptionRouteData(context, OnPremSettingsDictionary.DbConnectionError);
				}
				// Runs only after a successful re-init, before the session probe below.
				Startup.HandleDbUpgradeRequired();
			}
			try
			{
				// Obtaining the session is the connectivity probe; any exception it throws is
				// caught below and ends the request.
				ISession session = dbSessionManager.Current();
			}
			catch (Exception ex)
			{
				Log.Error("Unable to connect to the DB", ex);
				return GetExceptionRouteData(context, ex);
			}
			return _Next(context);
		}

		private Task GetExceptionRouteData(HttpContext httpContext, Exception e)
		{
			// Recording the error here makes the next request take the re-init branch above.
			OnPremSettingsDictionary.DbConnectionError = e;

			if (IsJsonAttribute.IsAjaxRequest(httpContext))
			{
				// AJAX callers get a JSON body with success false, the exception text and
				// NeedsToProceedToForce; _Next is not called.
				var data = new {NeedsToProceedToForce = true};
				var failJson = new ResponseObject<object>
				{
				  success = false,
				  errorMessage = e.GetFullExceptionString(),
				  data = data
				};
				var failJsonStr = JsonConvert.SerializeObject(failJson);
				httpContext.Response.ContentType = "application/json";
				return httpContext.Response.WriteAsync(failJsonStr);
			}

			// Non-AJAX requests are redirected to the ClientApp Index action, built as an absolute
			// URL from the current request.
			var url = _LinkGenerator.GetUriByAction(httpContext, nameof(ClientAppController.Index), "ClientApp");
			httpContext.Response.Redirect(url);
			return Task.CompletedTask;
		}
	}
}
