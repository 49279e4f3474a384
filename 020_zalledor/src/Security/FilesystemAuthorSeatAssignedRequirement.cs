/*
 * Data-free marker requirement whose handler checks the user's author seat.
 */
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

internal class FilesystemAuthorSeatAssignedRequirement: IAuthorizationRequirement
{
}
