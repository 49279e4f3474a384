/*
 * Middleware that, on on-premises installs with a ready database, runs the license check for the
 * current sub-instance and awaits it before passing the request on.
 */
using System.Threading.Tasks;
using zalledor.Infrastructure;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace zalledor.Middleware
{
	public static class OnPremLicenseCheckMiddlewareExtensions
	{
		public static IApplicationBuilder UseOnPremLicenseCheckMiddleware(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<OnPremLicenseCheckMiddleware>();
		}
	}

	public class OnPremLicenseCheckMiddleware
	{
		private readonly RequestDelegate _Next;

		public OnPremLicenseCheckMiddleware(RequestDelegate next)
		{
			_Next = next;
		}

		public async Task InvokeAsync(HttpContext httpContext, Current current, ILicenseUtil licenseUtil)
		{
			var shouldCheck = ShouldCheckOnPremLicense(current);
			if (shouldCheck)
			{
				SubInstance subinstance = current.SubInstance;
				await licenseUtil.LicenseCheck(subinstance);
			}

			await _Next(httpContext);
		}

		static bool ShouldCheckOnPremLicense(Current current)
		{
			// Off-premises installs or a database that isn't ready skip the check entirely.
			if (!AxConfig.ON_PREM) return false;
			if (!AxConfig.Current.IsDbReady) return false;
			var host = current.ServerName;
			// When an AxShare host is defined and its check isn't skipped, only requests whose
			// server name equals that host exactly (case-sensitive) are checked; a request for any
			// other name skips the license check.
			if (AxConfig.Current.AxShareHostDefined && !AxConfig.Current.SkipAxShareHostCheck && host != AxConfig.Current.AxShareHost)
			{
				return false;
			}
			return true;
		}
	}
}
