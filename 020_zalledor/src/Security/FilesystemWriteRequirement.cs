/*
 * Data-free marker requirement; FilesystemWriteHandler grants it for users with write access.
 */
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

internal class FilesystemWriteRequirement: IAuthorizationRequirement
{
    public FilesystemWriteRequirement()
    {
    }
}
