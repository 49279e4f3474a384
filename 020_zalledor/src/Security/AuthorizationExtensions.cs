/*
 * Registers the app's authorization setup on a service collection: core authorization, four
 * feature-specific registrations and a transient whitelist service. It returns the same collection
 * so further registrations can chain.
 */
using zalledor.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Security;

internal static class AuthorizationExtensions {
  public static IServiceCollection AddQuaratiaCloudAuthorization(this IServiceCollection services) {
    services.AddAuthorization(options => {
    });

    services.AddShortcutKeyAuthorization();
    services.AddFilesystemAuthorization();
    services.AddSubInstanceAuthorization();
    services.AddMoveFilesystemItemsAuthorization();

    // Services.
    services.AddTransient<FreemiumWhitelistService>();

    return services;
  }
}
