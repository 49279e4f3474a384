using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// Met when the filesystem has no DeletedOn value set.
/// </summary>
internal class FilesystemNotDeletedRequirement : IAuthorizationRequirement
{
}
