/*
 * Tells whether the host runs in the Testing environment, matching its name without regard to
 * case.
 */
using Microsoft.Extensions.Hosting;

namespace zalledor.Extensions;

public static class HostEnvironmentExtensions
{
    public static bool IsTesting(this IHostEnvironment environment)
    {
        return environment.EnvironmentName.Equals(Environments.Testing, StringComparison.OrdinalIgnoreCase);
    }
}
