/*
 * Holds an organization or sub instance as an NHibernate entity with soft delete through
 * DeletedOn. Static helpers find instances by id or domain prefix and create organizations, saving
 * each one before linking its owner. Instance methods query users through the UserToSubInstance
 * join for this Id. Some filters run in SQL and others run in memory after loading. The seat
 * methods sort users by CreatedOn and change every user past a given limit.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;


namespace ValdeRo.Model.NH;

public class SubInstance : IdObject, ISoftDelete
{
    public enum SubInstanceType
    {
        Cloud,
        SubInstance
    }

    public const int MAX_NAME_LENGTH = 70;
    public static readonly HashSet<string> ReservedPrefixes = BuildReservedPrefixesSet();
    /// <summary>
    /// Matching ignores case, so "CDN" and "cdn" are both reserved.
    /// </summary>
    private static HashSet<string> BuildReservedPrefixesSet() => new(StringComparer.OrdinalIgnoreCase)
    {
        "app", "framed", "files", "cdn"
    };

    public static bool IsReservedDomainPrefix(string domainPrefix) => ReservedPrefixes.Contains(domainPrefix);

    public virtual bool MemberAllowGuestCreation { get; set; } = true;
    public virtual bool GuestAllowGuestCreation { get; set; } = true;


    public static readonly Guid DEFAULT_SUBINSTANCE_ID = new("00DE3840-A431-482E-BEF4-573E2F1297D6");
    public static readonly string DEFAULT_ONPREM_SUBINSTANCE_NAME = "[DEFAULT]";
    public static readonly string DEFAULT_ONPREM_ORGANIZATION_NAME = "Organization";
    public static readonly Guid AXSHARE_SUBINSTANCE_ID = Guid.Empty;
    /// <summary>
    /// Both ids hold the same value, so IsAxShareInstance is also true for VALDERO_SUBINSTANCE_ID.
    /// </summary>
    public static readonly Guid VALDERO_SUBINSTANCE_ID = AXSHARE_SUBINSTANCE_ID;
    public static readonly int GRACE_PERIOD_DAYS = 5;

    public virtual string DomainPrefix { get; set; }

    public virtual string OwnerEmail { get; set; }
    public virtual string Name { get; set; }
    public virtual bool DisableAi { get; set; }

    public virtual DateTime? DeletedOn { get; set; }

    public virtual DateTime? LastLicenseCheck { get; set; }

    public virtual SubInstanceType Type { get; set; }
    public virtual bool IsSubInstance => Type == SubInstanceType.SubInstance;

    public virtual string DisplayName
    {
        get
        {
            // A SubInstance with no Name falls back to DomainPrefix, while a Cloud instance uses
            // Name even when it is null. A name such as "deleted.x" is shown as "Unclaimed Org"
            // because the prefix check ignores case.
            string displayName = (IsSubInstance) && string.IsNullOrEmpty(Name) ? DomainPrefix : Name;
            if (!string.IsNullOrEmpty(displayName) && displayName.StartsWith("DELETED.",
                    StringComparison.InvariantCultureIgnoreCase))
                return "Unclaimed Org";

            return displayName;
        }
    }

    public static SubInstance GetSubInstanceByGuid(Guid guid, ISession session, bool includeDeleted = false) =>
        session.GetByIdFast<SubInstance>(guid, includeDeleted);

    public static IList<SubInstance> GetSubInstancesByGuid(IEnumerable<Guid> subInstanceIds, ISession session,
        bool includeDeleted = false) => session.GetByIdFast<SubInstance>(subInstanceIds, includeDeleted);

    public static SubInstance GetSubInstanceByDomainPrefix(string domainPrefix, ISession session,
        bool includeDeleted = false)
    {
        // The argument is lowercased before comparing, so domainPrefix must not be null.
        // UniqueResult returns null when no row matches and throws when several do.
        ICriteria cr = session.CreateCriteria<SubInstance>().Add(Restrictions.Eq("DomainPrefix", domainPrefix.ToLower()));
        if (!includeDeleted)
        {
            // A null DeletedOn marks an instance that has not been soft-deleted.
            cr = cr.Add(Restrictions.IsNull("DeletedOn"));
        }

        return cr.UniqueResult<SubInstance>();
    }

    public virtual bool IsDefaultInstance => Id == DEFAULT_SUBINSTANCE_ID;
    public virtual bool IsAxShareInstance => Id == AXSHARE_SUBINSTANCE_ID;


    public static SubInstance CreateDefaultOrganization(User owner, ISession session)
    {
        return CreateOrganization(GetDefaultOrganizationName(owner), owner, session);
    }

    public static SubInstance CreateNextOrganization(User owner, ISession session)
    {
        string orgName = GetDefaultOrganizationName(owner);

        // This counts every membership whose organization name starts with the default name,
        // ignoring case. Null names do not count because of the == true check. With two matches,
        // "X's Org" becomes "X's Org 2".
        int numOrgsUserIsSuperAdminOf =
            owner.UserToSubInstances.Count(x => x.SubInstance.Name?.StartsWith(orgName, StringComparison.OrdinalIgnoreCase) == true);
        orgName += $" {numOrgsUserIsSuperAdminOf}";

        return CreateOrganization(orgName, owner, session);
    }

    public static string GetDefaultOrganizationName(User owner)
    {
        return StringUtil.TrimDomainFromEmail(owner.Email) + "'s Org";
    }

    public static SubInstance CreateOrganization(string organizationName, User owner, ISession session)
    {
        var sInstance = new SubInstance
        {
            Name = organizationName,
            Type = SubInstanceType.Cloud
        };
        // Save runs first so the new instance has its Id when the owner is linked below.
        session.Save(sInstance);

        // The owner becomes SubInstanceSuperAdmin with the Publisher RP role and the Author cloud
        // role.
        owner.AddToSubInstance(sInstance.Id, session, User.UserQuaratiaRpRole.Publisher, User.UserType.SubInstanceSuperAdmin,
                User.UserCloudRole.Author);

        return sInstance;
    }


    /// <summary>
    /// Users downgrade without consequences - their role remains
    /// </summary>
    public virtual void DowngradeRpPublisherUsersOverTheLimit(int rpPublisherSeatsLimit, ISession dbWriteSession)
    {
        // Sorting by CreatedOn keeps seats with the earliest users. With a limit of 3 and five
        // users, indices 3 and 4, the two newest, are changed, and a limit of 0 changes everyone.
        List<User> usersWithSeatAssigned = GetRpPublisherUsersWithSeatAssigned(dbWriteSession)
            .OrderBy(user => user.CreatedOn)
            .ToList();

        if (usersWithSeatAssigned.Count > rpPublisherSeatsLimit)
        {
            for (int i = rpPublisherSeatsLimit; i < usersWithSeatAssigned.Count; i++)
            {
                User user = usersWithSeatAssigned[i];

                // user is downgraded so the user status becomes expired. Trial account when we do not know about payed license. The publish history is not removed.
                user.IsRpEnterprise = true;
                user.TrialStartDate = new DateTime(2000, 1, 1);
                user.RpAutoExpireDate = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Users downgrade without consequences - their role remains
    /// </summary>
    /// <returns>All downgraded users</returns>
    public virtual List<User> DowngradeCloudAuthorSeatUsersOverTheLimit(int cloudAuthorSeatsLimit,
        ISession dbWriteSession)
    {
        // The sorting happens in SQL, and each user at index cloudAuthorSeatsLimit or later loses
        // the seat and is marked expired for this organization.
        var usersWithCloudSeatAssigned = GetUsersWithCloudAuthorSeatAssigned(dbWriteSession)
            .OrderBy(user => user.CreatedOn)
            .Asc
            .List<User>();

        var downgradedUsers = new List<User>();
        if (usersWithCloudSeatAssigned.Count > cloudAuthorSeatsLimit)
        {
            for (int i = cloudAuthorSeatsLimit; i < usersWithCloudSeatAssigned.Count; i++)
            {
                User user = usersWithCloudSeatAssigned[i];
                user.SetOrganizationCloudRole(this, User.CloudSeat.None);
                user.SetOrganizationCloudUserSeatExpired(this);
                downgradedUsers.Add(user);
            }
        }

        return downgradedUsers;
    }

    public virtual IEnumerable<User> GetUsers(ISession session, bool includeDeactivated, bool includeHidden = false,
        User.UserType? minLevel = null, bool excludeRpEnterprise = false, User.UserQuaratiaRpRole? quaratiaRpRole = null)
    {
        User userAlias = null;
        UserToSubInstance utsAlias = null;
        // The join is limited to links for this instance. Fetching UserToSubInstances can repeat a
        // user once per link, and DistinctRootEntity folds those repeats back into one.
        var users = session.QueryOver(() => userAlias)
            .JoinEntityAlias(() => utsAlias, () => userAlias.Id == utsAlias.UserId && utsAlias.SubInstance.Id == Id)
            .Fetch(SelectMode.Fetch, user => user.UserToSubInstances)
            .TransformUsing(Transformers.DistinctRootEntity);

        if (!includeDeactivated)
        {
            users = users.Where(user => user.DeactivatedOn == null);
        }
        if (!includeHidden)
        {
            users = users.Where(user => user.IsHidden == false);
        }
        if (excludeRpEnterprise)
        {
            users = users.Where(user => user.IsRpEnterprise == false);
        }

        // The query runs here. Filters that need each user's per-organization data run in memory
        // on the loaded list, and enumerating the result again reruns them without querying again.
        IEnumerable<User> typedUsers = users.List();

        if (minLevel != null)
        {
            // This keeps users whose type for this organization is at or below minLevel in enum
            // order.
            typedUsers = typedUsers.Where(user => user.GetType(Id) <= minLevel);
        }

        if (quaratiaRpRole != null)
        {
            typedUsers = typedUsers.Where(user => user.GetQuaratiaRpRole(Id) == quaratiaRpRole);
        }

        // Filter out manually deleted users
        if (!includeDeactivated)
        {
            typedUsers = typedUsers.Where(x => !x.IsManuallyDeleted());
        }

        return typedUsers;
    }

    private IEnumerable<User> GetRpPublisherUsersWithSeatAssigned(ISession session)
    {
        // RP publisher seats are held by active, visible users without RP enterprise who have the
        // Publisher role.
        return GetUsers(session, false, false, null, true,
            User.UserQuaratiaRpRole.Publisher);
    }

    public static List<SubInstance> GetOrganizationsAndSubInstancesWhereUserIsAdmin(string userEmail, ISession session)
    {
        // One email can match several user rows, and each row's memberships are searched.
        List<User> userInstances = User.GetUsersByEmail(userEmail, session).ToList();

        if (userInstances.Count == 0)
        {
            // Returning early skips a query whose id list would be empty.
            return new List<SubInstance>();
        }

        List<Guid> usersIds = userInstances.Select(user => user.Id).ToList();

        // Soft-deleted organizations are left out. No distinct step is applied, so an organization
        // appears once for each matching membership.
        return session.Query<UserToSubInstance>()
            .Where(uts => usersIds.Contains(uts.UserId))
            .Where(uts => uts.SubInstance.DeletedOn == null)
            .Where(uts => uts.Type == User.UserType.SubInstanceSuperAdmin ||
                          uts.Type == User.UserType.SubInstanceTechnicalAdmin ||
                          uts.Type == User.UserType.SubInstanceAdmin)
            .Select(uts => uts.SubInstance).ToList();
    }

    private void ValidateSubInstanceIdIsNotEmpty()
    {
        // This throws for the AXSHARE id. It runs through GetActiveNotHiddenUsers and
        // GetSuperAdminUsers, so methods built on them also throw for that instance.
        if (Id == AXSHARE_SUBINSTANCE_ID)
        {
            throw new NotImplementedException("This query is implemented only for sub instance.");
        }
    }

    private IQueryOver<User, User> GetActiveNotHiddenUsers(ISession session)
    {
        User userAlias = null;
        UserToSubInstance utsAlias = null;
        ValidateSubInstanceIdIsNotEmpty();

        // The query is returned without running, so callers can add filters and then call List or
        // RowCount.
        return session.QueryOver(() => userAlias)
            .JoinEntityAlias(() => utsAlias, () => userAlias.Id == utsAlias.UserId && utsAlias.SubInstance.Id == Id)
            .Where(n => userAlias.DeactivatedOn == null && userAlias.IsHidden == false);
    }

    public virtual IList<User> GetRpEnterpriseUsers(ISession session)
    {
        return GetActiveNotHiddenUsers(session)
            .Where(user => user.IsRpEnterprise)
            .List();
    }

    public virtual int GetAssignedCloudAuthorSeatsCount(ISession session)
    {
        // RowCount does the counting in SQL without loading users.
        return GetUsersWithCloudAuthorSeatAssigned(session).RowCount();
    }

    private IQueryOver<User, User> GetUsersWithCloudAuthorSeatAssigned(ISession session)
    {
        IQueryOver<User, User> activeUsers = GetActiveNotHiddenUsers(session);
        // QueryOver finds aliases by the variable name, so this name must stay utsAlias to match
        // the join in GetActiveNotHiddenUsers.
        UserToSubInstance utsAlias = null;
        // A seat counts only when both the cloud role and the cloud seat are Author.
        return activeUsers
            .Where(n => utsAlias.CloudRole == User.UserCloudRole.Author &&
                            utsAlias.CloudSeat == User.CloudSeat.Author);
    }

    public virtual IEnumerable<User> GetSuperAdminUsers(ISession session)
    {
        User userAlias = null;
        UserToSubInstance utsAlias = null;
        ValidateSubInstanceIdIsNotEmpty();

        // No deactivated or hidden filter is applied, so every super admin link for this instance
        // is returned.
        return session.QueryOver(() => userAlias)
            .JoinEntityAlias(() => utsAlias, () => userAlias.Id == utsAlias.UserId && utsAlias.SubInstance.Id == Id)
            .Where(n => utsAlias.Type == User.UserType.SubInstanceSuperAdmin)
            .List();
    }

    public virtual IEnumerable<User> GetTrialUsers(ISession session)
    {
        // IsWhitelisted is checked in memory after the SQL query has loaded the users.
        return GetActiveNotHiddenUsers(session)
            .Where(user => user.IsRpEnterprise && user.TrialStartDate != null)
            .List().Where(user => !user.IsWhitelisted);
    }

    public virtual int GetRpPublisherUsersWithSeatAssignedCount(ISession session)
    {
        User userAlias = null;
        UserToSubInstance utsAlias = null;
        // This applies the same criteria as GetRpPublisherUsersWithSeatAssigned, but it counts in
        // SQL and has no IsManuallyDeleted check.
        return session.QueryOver(() => userAlias)
            .JoinEntityAlias(() => utsAlias, () => userAlias.Id == utsAlias.UserId && utsAlias.SubInstance.Id == Id)
            .Where(n => userAlias.DeactivatedOn == null && userAlias.IsHidden == false
                        && userAlias.IsRpEnterprise == false && utsAlias.QuaratiaRpRole == User.UserQuaratiaRpRole.Publisher)
            .RowCount();
    }
}
