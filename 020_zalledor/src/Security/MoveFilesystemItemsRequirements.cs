/*
 * Two data-free marker requirements; the move-items freemium handlers grant
 * FreemiumOverageRequirement.
 */
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

internal class FreemiumOverageRequirement: IAuthorizationRequirement
{
    public FreemiumOverageRequirement()
    {
    }
}

internal class MigrateWorkspacesFreemiumOverageRequirement: IAuthorizationRequirement
{
    public MigrateWorkspacesFreemiumOverageRequirement()
    {
    }
}
