/*
 * Registers MiniProfilerIncludesMiddleware with a RenderOptions instance handed to its
 * constructor, either left at its defaults or shaped by a caller-supplied callback before
 * registration.
 */
using Microsoft.AspNetCore.Builder;
using StackExchange.Profiling;

namespace zalledor.Middleware
{
	// Extensions
	public static class MiniProfilerIncludesMiddlewareExtensions
	{
		public static IApplicationBuilder UseMiniProfilerIncludes(this IApplicationBuilder app)
		{
			var options = new RenderOptions();
			return app.UseMiddleware<MiniProfilerIncludesMiddleware>(options);
		}
		public static IApplicationBuilder UseMiniProfilerIncludes(this IApplicationBuilder app, System.Action<RenderOptions> configureOptions)
		{
			var options = new RenderOptions();
			// The callback runs once, here at registration, not per request; passing a null
			// callback throws when it is invoked.
			configureOptions(options);
			return app.UseMiddleware<MiniProfilerIncludesMiddleware>(options);
		}
	}
}
