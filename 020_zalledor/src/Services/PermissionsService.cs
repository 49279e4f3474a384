using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using NHibernate;
using zalledor.Utils;
using static ValdeRo.Model.NH.User;

namespace zalledor.Services;

public class ShortcutPermissions
{
    public required bool CanRead { get; init; }
    public required bool CanWrite { get; init; }
}

public class PermissionsService
{
    private readonly DbSessionManager _DbSessionManager;
    
    public PermissionsService(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }
    
    public ShortcutPermissions GetUserShortcutPermissions(User user, ShortcutKey shortcutKey)
    {
        // A deleted shortcut denies everything, even to admins and the owner.
        if (shortcutKey.DeletedOn.HasValue)
        {
            return new ShortcutPermissions
            {
                CanRead = false,
                CanWrite = false
            };
        }

        var session = _DbSessionManager.Current();
        var filesystem = Filesystem.GetByShortcut(shortcutKey, session);
        
        var canRead = false;
        var canWrite = false;
        // The user type is taken for the shortcut's sub-instance, so the same user can be an admin
        // in one organization and not another.
        var userType = user.GetType(shortcutKey.SubInstanceId);
        
        // Handle admins first
        if (User.IsAdminType(userType))
        {
            canRead = true;
            canWrite = IsShortcutTypeWritableByUser(user, shortcutKey, filesystem);
        }
        
        // Write implies read and is the highest level, so later checks cannot add anything.
        if (canWrite)
        {
            // Can't be more permissive than high water mark at this point
            return new ShortcutPermissions
            {
                CanRead = true,
                CanWrite = true
            };
        }

        // The filesystem owner can always read; write still depends on the shortcut type and role.
        if (filesystem.User.Id == user.Id)
        {
            return new ShortcutPermissions
            {
                CanRead = true,
                CanWrite = IsShortcutTypeWritableByUser(user, shortcutKey, filesystem)
            };
        }
        
        // Check if this is a non-editor type customer and if the shortcut is on the team account
        if (userType == UserType.Type3)
        {
            // Reloads the same filesystem as above; the result only matters for its default
            // mapping type.
            filesystem = Filesystem.GetByShortcut(shortcutKey, session);
            if (filesystem.DefaultMappingType != FilesystemDefaultMappingType.None)
            {
                canRead = true;
            }
        }
        
        // A shared mapping can grant read or write on top of the team-account read above; an
        // unaccepted mapping changes nothing.
        var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
        if (mapping is not null)
        {
            // Only use mapping if accepted is true, ie: If admin changes
            // the role before it's accepted don't use the new role, and keep it as invited
            if (mapping.Accepted == true)
            {
                // They at least have read access
                canRead = true;
                // Viewer is compared to false explicitly, so any value other than false denies
                // write.
                canWrite = mapping.Viewer == false && IsShortcutTypeWritableByUser(user, shortcutKey, filesystem);
            }
        }
        
        return new ShortcutPermissions
        {
            CanRead = canRead,
            CanWrite = canWrite
        };
    }

    /// <summary>
    /// Online shortcut types are writable only in a default filesystem or by a cloud Editor; all
    /// other types are writable by anyone reaching this check.
    /// </summary>
    public bool IsShortcutTypeWritableByUser(User user, ShortcutKey shortcutKey, Filesystem filesystem)
    {
        if (shortcutKey.Type.Online())
        {
            // Default filesystem is the current user's personal filesystem not associated with an organization subinstance
            if (filesystem.IsDefault())
            {
                return true;
            }

            var role = user.GetCloudRole(shortcutKey.SubInstanceId);
            if (role == UserCloudRole.Editor)
            {
                return true;
            }

            return false;
        }
        
        // At this point, don't worry about 'Online' types, viewers can't edit those, although
        // they might be able to (temporarily) edit non-online types
        return true;
    }   
}
