/*
 * Decides whether a user of one UserType may change a user of another. Most checks share
 * AdminHierarchyPermissionsCheck. That method first requires IsAdminType for the changer, then
 * blocks changes upward in the order Portal, Administrator, Admin. CanAssignCloudAuthorSeat adds
 * its own rule based on the target type.
 */
using static ValdeRo.Model.NH.User;

namespace zalledor.Utils;

public static class PermissionsUtil
{
    /// <summary>
    /// Portal may change any type, Administrator may change all but Portal, and Admin may change
    /// neither Portal nor Administrator. Any other changer type that passes IsAdminType falls to
    /// the default arm and is allowed. Example: Admin changing Administrator matches the third arm
    /// and gives false.
    /// </summary>
    private static Boolean AdminHierarchyPermissionsCheck(UserType userWhoChanges, UserType userWhoIsChanged)
    {
        if (!IsAdminType(userWhoChanges))
        {
            return false;
        }

        var isAllowed = userWhoChanges switch
        {
            UserType.Portal => true,
            UserType.Administrator when userWhoIsChanged == UserType.Portal => false,
            UserType.Admin when userWhoIsChanged is UserType.Portal or UserType.Administrator => false,
            _ => true
        };

        return isAllowed;
    }

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanSetEmail(UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanAddUserWithType(UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanAssignSeat(UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);

    // Allowed roles: Portal, Administrator, Admin
    public static Boolean CanAssignCloudAuthorSeat(UserType userWhoChanges, UserType userWhoIsChanged)
    {
        if (!IsAdminType(userWhoChanges))
        {
            return false;
        }

        // Portal, Administrator and Admin targets are accepted outright, so here an Admin may
        // assign a seat to a Portal user, although the hierarchy check would refuse that.
        var isAbleToAssignToRole = userWhoIsChanged switch
        {
            UserType.Portal => true,
            UserType.Administrator => true,
            UserType.Admin => true,
            _ => false
        };
        // For any other target, the hierarchy check only reaches its default arm, so the result
        // equals IsAdminType(userWhoChanges).
        return isAbleToAssignToRole ? true : AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);
    }

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanChangeUserState(UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanChangeUserPassword(UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);

    // Allowed users: Portal, Administrator, Admin
    public static Boolean CanAddOrRemoveSaml( UserType userWhoChanges, UserType userWhoIsChanged)
        => AdminHierarchyPermissionsCheck(userWhoChanges, userWhoIsChanged);
}
