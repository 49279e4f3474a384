using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// Marker requirement; FilesystemReadHandler decides it.
/// </summary>
internal class FilesystemReadRequirement : IAuthorizationRequirement
{
}
