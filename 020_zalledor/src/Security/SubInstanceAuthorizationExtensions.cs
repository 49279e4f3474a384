/*
 * Registers the SubInstance authorization policies and the four handlers that evaluate their
 * requirements against a SubInstance resource. After AddSubInstanceAuthorization runs at startup,
 * AuthorizeSubInstance can resolve these policies by name through IAuthorizationService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Security;

internal static class SubInstanceAuthorizationExtensions
{
	public static IServiceCollection AddSubInstanceAuthorization(this IServiceCollection services)
	{
		var policyBuilder = services.AddAuthorizationBuilder();

		policyBuilder.AddSubInstancePolicies();

		// Each handler is registered as transient, so every resolution creates a new instance.
		services.AddTransient<IAuthorizationHandler, SubInstanceNotDeletedHandler>();
		services.AddTransient<IAuthorizationHandler, SubInstanceFreemiumOverageHandler>();
		services.AddTransient<IAuthorizationHandler, SubInstanceAuthorHandler>();
		services.AddTransient<IAuthorizationHandler, SubInstanceAuthorSeatAssignedHandler>();

		return services;
	}

	internal static void AddSubInstancePolicies(this AuthorizationBuilder builder)
	{
		AuthorizationPolicies.SubInstance.AddSubInstancePolicies(builder);
	}
}
