/*
 * Extension methods that add the current-context, sub-instance-context and SignalR-authentication
 * middleware to the request pipeline, each returning the builder so registrations can be chained
 * in the order they should run.
 */
using Microsoft.AspNetCore.Builder;

namespace zalledor.Middleware
{
	public static class AppBuilderExtensions
	{
		public static IApplicationBuilder UseCurrentContext(this IApplicationBuilder app)
		{
			return app.UseMiddleware<CurrentContextMiddleware>();
		}

		public static IApplicationBuilder UseSubInstanceContext(this IApplicationBuilder app)
		{
			return app.UseMiddleware<SubInstanceContextMiddleware>();
		}

		public static IApplicationBuilder UseSignalRAuthentication(this IApplicationBuilder app)
		{
			return app.UseMiddleware<SignalRAuthenticationMiddleware>();
		}
	}
}
