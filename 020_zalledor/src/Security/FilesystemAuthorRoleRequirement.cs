using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// Marker requirement; FilesystemAuthorRoleHandler decides it and GetErrorType maps it to the
/// author-role error.
/// </summary>
internal class FilesystemAuthorRoleRequirement : IAuthorizationRequirement
{
}
