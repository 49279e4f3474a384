using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// Met when the filesystem's organization stays within the free-plan file limits. With a file
/// type, the file about to be created is counted too.
/// </summary>
internal class FilesystemFreemiumOverageRequirement : IAuthorizationRequirement
{
    public FileType? FileType { get; }

    public FilesystemFreemiumOverageRequirement(FileType? fileType = null)
    {
        FileType = fileType;
    }
}
