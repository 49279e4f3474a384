/*
 * Adds the filesystem authorization policies and registers six requirement handlers as transient
 * authorization handlers, so a policy checked against a Filesystem resource has a handler for each
 * requirement it names.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Security;

internal static class FilesystemAuthorizationExtensions
{
	/// <summary>
	/// Registers the filesystem policies and a handler for each of their requirements.
	/// </summary>
	public static IServiceCollection AddFilesystemAuthorization(this IServiceCollection services)
	{
		// Policies are only built here; a requirement with no registered handler is never met, so
		// its policy would always fail.
		AuthorizationPolicies.Filesystem.AddFilesystemPolicies(services.AddAuthorizationBuilder());

		services.AddTransient<IAuthorizationHandler, FilesystemNotDeletedHandler>();
		services.AddTransient<IAuthorizationHandler, FilesystemWriteHandler>();
		services.AddTransient<IAuthorizationHandler, FilesystemReadHandler>();
		services.AddTransient<IAuthorizationHandler, FilesystemAuthorRoleHandler>();
		services.AddTransient<IAuthorizationHandler, FilesystemAuthorSeatAssignedHandler>();
		services.AddTransient<IAuthorizationHandler, FilesystemFreemiumOverageHandler>();

		return services;
	}
}
