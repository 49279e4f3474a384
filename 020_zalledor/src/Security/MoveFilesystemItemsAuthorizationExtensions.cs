/*
 * Registers authorization for moving filesystem items. The policies come from
 * AuthorizationPolicies.MoveFilesystemItemsOperation, and two handlers are added. Both handle
 * FreemiumOverageRequirement, so either one succeeding satisfies it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Security;

internal static class MoveFilesystemItemsAuthorizationExtensions
{
    public static IServiceCollection AddMoveFilesystemItemsAuthorization(this IServiceCollection services)
    {
        services
            .AddAuthorizationBuilder()
            .AddMoveFilesystemItemsAuthorizationPolicies();
        
        // Register transients for Handlers
        services.AddTransient<IAuthorizationHandler, FreemiumOverageHandler>();
        // Transient registration creates a new handler instance each time one is resolved.
        services.AddTransient<IAuthorizationHandler, MoveFilesystemItemsFreemiumWhitelistHandler>();
        
        return services;
    }

    internal static void AddMoveFilesystemItemsAuthorizationPolicies(this AuthorizationBuilder builder)
    {
        AuthorizationPolicies.MoveFilesystemItemsOperation.AddMoveFilesystemItemsAuthorizationPolicies(builder);
    }
}
