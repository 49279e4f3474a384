/*
 * Provides helpers shared by filesystem authorization. One collapses a failed AuthorizationResult
 * into a single RpErrorTypes code, and the other decides whether a user may write to a filesystem.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

public class FilesystemAuthorizationUtils
{
    public static RpErrorTypes GetErrorType(AuthorizationResult result)
    {
        if (result.Succeeded)
            return RpErrorTypes.None;

        // The checks below run in a fixed order, which sets precedence. For example, if both the
        // freemium overage and the write requirement failed, the result is CloudPlusRequired.
        var failures = result.Failure.FailedRequirements.ToList();
        if (failures.Any(r => r is FilesystemFreemiumOverageRequirement))
        {
            return RpErrorTypes.CloudPlusRequired;
        }
        
        if (failures.Any(r => r is FilesystemAuthorRoleRequirement))
        {
            return RpErrorTypes.CloudAuthorRoleRequired;
        }
        
        if (failures.Any(r => r is FilesystemAuthorSeatAssignedRequirement))
        {
            return RpErrorTypes.CloudAuthorSeatRequired;
        }

        if (failures.Any(r => r is FilesystemWriteRequirement))
        {
            return RpErrorTypes.ViewOnlyFilesystem;
        }

        // A failure caused only by other requirement types also maps to None.
        return RpErrorTypes.None;
    }
        
    public static bool HasWritePermission(User user, Filesystem filesystem, NHibernate.ISession session)
    {
        // Ownership is checked first, so the owner of a default filesystem still gets write access
        // while everyone else is refused at the next check.
        if (filesystem.IsOwner(user))
            return true;
            
        if (filesystem.IsDefault())
            return false;
            
        var subInstanceId = filesystem.SubInstanceId;
        if (user.IsSubInstanceAdmin(subInstanceId))
            return true;
            
        if (filesystem.IsSharedAssetMember(user))
            return true;

        var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
        // The property pattern is false for a null mapping, so only an accepted, non-viewer share
        // grants write access.
        return mapping is { Accepted: true, Viewer: false };
    }
}
