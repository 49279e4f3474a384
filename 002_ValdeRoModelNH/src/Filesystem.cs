using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using ValdeRo.Utility;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A workspace: the tree of FilesystemNodes under one root folder, owned by one user and
    /// belonging to one organization (or to none, the cloud instance).
    /// </summary>
    public class Filesystem : IdObject, ISoftDelete
    {
        /// <summary>
        /// Shown for the user's default workspace, which is stored without a name.
        /// </summary>
        public const string DEFAULT_WORKSPACE_NAME = "My Workspace";

        /// <summary>
        /// The name of the first shared workspace made for a new organization or member.
        /// </summary>
        public const string FIRST_WORKSPACE_NAME = "First Workspace";

        private const string TEMPLATE_WORKSPACE_NAME = "Templates";
        private const string LIBRARY_WORKSPACE_NAME = "Libraries";

        public virtual User User { get; set; }

        /// <summary>
        /// Null for the user's default workspace.
        /// </summary>
        public virtual string Name { get; set; }
        public virtual FilesystemType Type { get; set; }
        public virtual FilesystemDefaultMappingType DefaultMappingType { get; set; }

        /// <summary>
        /// Null for the cloud instance; SubInstanceId reads it with that instance's id filled in.
        /// </summary>
        public virtual Guid? SubInstanceIdColumn { get; set; }
        public virtual bool HttpsOnly { get; set; }

        /// <summary>
        /// Files of a view-only workspace open for signed-in users only.
        /// </summary>
        public virtual bool UserViewOnly { get; set; }
        public virtual bool IsArchived { get; set; }
        public virtual DateTime? DeletedOn { get; set; }

        public virtual Guid SubInstanceId
        {
            get => SubInstanceIdColumn ?? SubInstance.VALDERO_SUBINSTANCE_ID;
            set => SubInstanceIdColumn = value == SubInstance.VALDERO_SUBINSTANCE_ID ? null : value;
        }

        public virtual string DisplayName => Name ?? DEFAULT_WORKSPACE_NAME;

        #region Statics

        /// <summary>
        /// Deleted workspaces are returned too; callers check DeletedOn.
        /// </summary>
        public static Filesystem GetFilesystemByGuid(Guid filesystemId, ISession session) => session.GetByIdFast<Filesystem>(filesystemId, true);

        public static IList<Filesystem> GetFilesystemsByGuids(IEnumerable<Guid> filesystemIds, ISession session) => session.GetByIdFast<Filesystem>(filesystemIds, false);

        /// <summary>
        /// The workspace whose tree holds the link; null when no node points at it.
        /// </summary>
        public static Filesystem GetByShortcut(ShortcutKey shortcutKey, ISession session)
            => FilesystemNode.GetFromTargetShortcut(shortcutKey, session)?.Filesystem;

        public static Filesystem Create(User user, string name, ISession session, FilesystemDefaultMappingType defaultMappingType, Guid subInstanceId)
            => Create(user, name, FilesystemType.Regular, defaultMappingType, subInstanceId, session);

        /// <summary>
        /// The default workspace has no name and stays invitation only.
        /// </summary>
        public static Filesystem CreateUserDefaultFilesystem(User user, ISession session, Guid subInstanceId)
            => Create(user, null, FilesystemType.Regular, FilesystemDefaultMappingType.None, subInstanceId, session);

        public static Filesystem CreateTemplateFilesystem(SubInstance organization, User user, ISession session)
            => Create(user, TEMPLATE_WORKSPACE_NAME, FilesystemType.Template, FilesystemDefaultMappingType.None, organization.Id, session);

        public static Filesystem CreateLibraryFilesystem(SubInstance organization, User user, ISession session)
            => Create(user, LIBRARY_WORKSPACE_NAME, FilesystemType.Library, FilesystemDefaultMappingType.None, organization.Id, session);

        public static Filesystem CreateOrganizationFilesystem(SubInstance organization, User user, ISession session)
            => Create(user, organization.Name, FilesystemType.Organization, FilesystemDefaultMappingType.None, organization.Id, session);

        private static Filesystem Create(User user, string name, FilesystemType type, FilesystemDefaultMappingType defaultMappingType, Guid subInstanceId, ISession session)
        {
            var filesystem = new Filesystem
            {
                User = user,
                Name = name,
                Type = type,
                DefaultMappingType = defaultMappingType,
                SubInstanceId = subInstanceId,
            };
            session.Save(filesystem);

            return filesystem;
        }

        /// <summary>
        /// The oldest live unnamed regular workspace of the user.
        /// </summary>
        public static Filesystem GetUserDefaultFilesystem(User user, ISession session)
        {
            return session.QueryOver<Filesystem>()
                .Where(fs => fs.User == user && fs.Name == null && fs.Type == FilesystemType.Regular && fs.DeletedOn == null)
                .OrderBy(fs => fs.CreatedOn).Asc
                .Take(1)
                .SingleOrDefault();
        }

        public static Filesystem GetOrganizationFilesystem(SubInstance organization, ISession session)
            => GetOrganizationFilesystem(organization, FilesystemType.Organization, session);

        public static Filesystem GetOrganizationTemplateFilesystem(SubInstance organization, ISession session)
            => GetOrganizationFilesystem(organization, FilesystemType.Template, session);

        public static Filesystem GetOrganizationLibraryFilesystem(SubInstance organization, ISession session)
            => GetOrganizationFilesystem(organization, FilesystemType.Library, session);

        private static Filesystem GetOrganizationFilesystem(SubInstance organization, FilesystemType type, ISession session)
        {
            return session.QueryOver<Filesystem>()
                .Where(fs => fs.SubInstanceIdColumn == organization.Id && fs.Type == type && fs.DeletedOn == null)
                .OrderBy(fs => fs.CreatedOn).Asc
                .Take(1)
                .SingleOrDefault();
        }

        /// <summary>
        /// Regular workspaces the user owns, the default one included.
        /// </summary>
        public static IList<Filesystem> GetUserOwnedFilesystems(User user, ISession session, GetFilesystemOptions options = default)
        {
            var query = session.QueryOver<Filesystem>()
                .Where(fs => fs.User == user && fs.Type == FilesystemType.Regular);

            return ApplyOptions(query, options).List();
        }

        /// <summary>
        /// Workspaces shared with the user whose invitation the user accepted.
        /// </summary>
        public static IList<Filesystem> GetJoinedFilesystems(User user, ISession session, GetFilesystemOptions options = default)
        {
            var filesystemIds = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session)
                .Select(m => m.Filesystem.Id)
                .Distinct()
                .ToList();
            if (filesystemIds.Count == 0)
            {
                return new List<Filesystem>();
            }

            var query = session.QueryOver<Filesystem>()
                .WhereRestrictionOn(fs => fs.Id).IsIn(filesystemIds);

            return ApplyOptions(query, options).List();
        }

        /// <summary>
        /// Named regular workspaces of the organizations where the user is an admin.
        /// </summary>
        public static IList<Filesystem> GetFilesystemsWhereUserAdmin(User user, ISession session)
        {
            var adminOrganizationIds = user.UserToSubInstances
                .Where(uts => User.IsAdminType(uts.Type))
                .Select(uts => (Guid?)uts.SubInstance.Id)
                .Distinct()
                .ToList();
            if (adminOrganizationIds.Count == 0)
            {
                return new List<Filesystem>();
            }

            return session.QueryOver<Filesystem>()
                .Where(fs => fs.Type == FilesystemType.Regular && fs.Name != null && fs.DeletedOn == null && !fs.IsArchived)
                .WhereRestrictionOn(fs => fs.SubInstanceIdColumn).IsIn(adminOrganizationIds)
                .List();
        }

        /// <summary>
        /// Workspaces of the user's organizations that the user may join on their own, see
        /// IsFilesystemToJoin.
        /// </summary>
        public static IList<Filesystem> GetFilesystemsToJoin(User user, ISession session, GetFilesystemOptions options = default)
        {
            var organizationIds = user.UserToSubInstances
                .Where(uts => !User.IsGuest(uts.Type))
                .Select(uts => (Guid?)uts.SubInstance.Id)
                .Where(id => options.OrganizationId == null || id == options.OrganizationId)
                .Distinct()
                .ToList();
            if (organizationIds.Count == 0)
            {
                return new List<Filesystem>();
            }

            var query = session.QueryOver<Filesystem>()
                .Where(fs => fs.Type == FilesystemType.Regular && fs.Name != null && fs.User != user
                             && fs.DefaultMappingType != FilesystemDefaultMappingType.None)
                .WhereRestrictionOn(fs => fs.SubInstanceIdColumn).IsIn(organizationIds);
            var candidates = ApplyOptions(query, options with { OrganizationId = null }).List();
            if (candidates.Count == 0)
            {
                return candidates;
            }

            var mappings = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session)
                .ToDictionary(m => m.Filesystem.Id);

            return candidates
                .Where(fs => fs.IsFilesystemToJoin(user, mappings.GetValueOrDefault(fs.Id)))
                .ToList();
        }

        /// <summary>
        /// Template and library workspaces of the organizations the user is a member of, guests left
        /// out.
        /// </summary>
        public static IList<Filesystem> GetSharedAssetFilesystems(User user, ISession session)
        {
            var organizationIds = user.UserToSubInstances
                .Where(uts => !User.IsGuest(uts.Type))
                .Select(uts => (Guid?)uts.SubInstance.Id)
                .Distinct()
                .ToList();
            if (organizationIds.Count == 0)
            {
                return new List<Filesystem>();
            }

            return session.QueryOver<Filesystem>()
                .Where(fs => (fs.Type == FilesystemType.Template || fs.Type == FilesystemType.Library) && fs.DeletedOn == null)
                .WhereRestrictionOn(fs => fs.SubInstanceIdColumn).IsIn(organizationIds)
                .List();
        }

        /// <summary>
        /// Every workspace of the instance, of any type.
        /// </summary>
        public static IList<Filesystem> GetAllSubInstanceFilesystems(Guid subInstanceId, bool includeDeleted, ISession session)
        {
            var query = WhereSubInstance(session.QueryOver<Filesystem>(), subInstanceId);
            if (!includeDeleted)
            {
                query = query.Where(fs => fs.DeletedOn == null);
            }

            return query.List();
        }

        public static bool HasOwnFilesystemsOrAcceptedInvitation(User user, Guid subInstanceId, ISession session)
        {
            var ownsAny = WhereSubInstance(session.QueryOver<Filesystem>(), subInstanceId)
                .Where(fs => fs.User == user && fs.Type == FilesystemType.Regular && fs.DeletedOn == null)
                .RowCount() > 0;

            return ownsAny || SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session)
                .Any(m => m.Filesystem.DeletedOn == null && m.Filesystem.SubInstanceId == subInstanceId);
        }

        /// <summary>
        /// A workspace has new comments when any live file in it has comments new to the user, as
        /// ShortcutKey.GetFullNotificationState counts them; its unread mentions are those of its live files.
        /// </summary>
        public static IList<FilesystemNotificationState> GetUserWorkspacesNotificationState(IEnumerable<Guid> filesystemIds, User user, DateTime unreadCommentsStartDate, ISession session)
        {
            var idList = filesystemIds.Distinct().ToList();
            var states = idList.ToDictionary(id => id, id => new FilesystemNotificationState { FilesystemId = id });
            if (idList.Count == 0)
            {
                return states.Values.ToList();
            }

            var files = FilesystemNode.GetNodesForFilesystems(idList, false, session)
                .Where(node => node.IsFile && node.TargetShortcut != null && node.TargetShortcut.DeletedOn == null)
                .ToList();
            var shortcuts = files.Select(node => node.TargetShortcut).DistinctBy(sk => sk.Id).ToList();
            if (shortcuts.Count == 0)
            {
                return states.Values.ToList();
            }

            var issues = Issue.GetVisibleIssues(shortcuts, session);
            var comments = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session);
            var issuesRead = UserIssueRead.GetAllForShortcutsUser(shortcuts.Select(sk => sk.Id).ToList(), user.Id, session);

            var issuesByShortcut = issues.ToLookup(i => i.PackageInfo.ShortcutKey.Id);
            var commentsByShortcut = comments.ToLookup(c => c.Issue.PackageInfo.ShortcutKey.Id);
            var readByShortcut = issuesRead.ToLookup(r => r.ShortcutId);
            var unreadMentions = AsyncHelper.RunSync(() => Mention.GetUnreadMentions(user, shortcuts.Select(sk => sk.Id).ToList(), session));

            foreach (var node in files)
            {
                var state = states[node.Filesystem.Id];
                var shortcutId = node.TargetShortcut.Id;
                if (unreadMentions.TryGetValue(shortcutId, out var mentions))
                {
                    state.UnreadMentionsCount += mentions.Values.Sum();
                }
                if (state.HasNewComments)
                {
                    continue;
                }

                state.HasNewComments = ShortcutKey.BuildNotificationState(user, unreadCommentsStartDate, issuesByShortcut[shortcutId],
                    commentsByShortcut[shortcutId], readByShortcut[shortcutId], null).HasNewComments;
            }

            return states.Values.ToList();
        }

        private static IQueryOver<Filesystem, Filesystem> WhereSubInstance(IQueryOver<Filesystem, Filesystem> query, Guid subInstanceId)
        {
            return subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID
                ? query.Where(fs => fs.SubInstanceIdColumn == null)
                : query.Where(fs => fs.SubInstanceIdColumn == subInstanceId);
        }

        private static IQueryOver<Filesystem, Filesystem> ApplyOptions(IQueryOver<Filesystem, Filesystem> query, GetFilesystemOptions options)
        {
            if (!options.IncludeDeleted)
            {
                query = query.Where(fs => fs.DeletedOn == null);
            }

            if (!options.IncludeArchived)
            {
                query = query.Where(fs => !fs.IsArchived);
            }

            if (options.OrganizationId.HasValue)
            {
                query = WhereSubInstance(query, options.OrganizationId.Value);
            }

            return query;
        }

        #endregion Statics

        #region Interface

        public virtual bool IsDefault() => Name == null && Type == FilesystemType.Regular;

        public virtual bool IsOwner(User user) => user != null && User != null && User.Id == user.Id;

        public virtual bool IsSharedAssetFilesystem() => Type is FilesystemType.Template or FilesystemType.Library;

        /// <summary>
        /// Members of the organization other than guests work in its template and library
        /// workspaces without an invitation.
        /// </summary>
        public virtual bool IsSharedAssetMember(User user)
        {
            if (user == null || !IsSharedAssetFilesystem())
            {
                return false;
            }

            var userType = user.GetTypeOrDefault(SubInstanceId);
            return userType.HasValue && !User.IsGuest(userType.Value);
        }

        /// <summary>
        /// A member of the organization, guests excepted, may join a named live workspace of someone
        /// else that is open to joining and that they have not accepted yet; admin-only workspaces
        /// take admins only.
        /// </summary>
        public virtual bool IsFilesystemToJoin(User user, SharedFilesystemMapping userMapping)
        {
            if (user == null || IsDefault() || Type != FilesystemType.Regular || DeletedOn != null || IsOwner(user))
            {
                return false;
            }

            if (userMapping?.Accepted == true || DefaultMappingType == FilesystemDefaultMappingType.None)
            {
                return false;
            }

            var userType = user.GetTypeOrDefault(SubInstanceId);
            if (!userType.HasValue || User.IsGuest(userType.Value))
            {
                return false;
            }

            return DefaultMappingType != FilesystemDefaultMappingType.AdminOnly || User.IsAdminType(userType.Value);
        }

        /// <summary>
        /// The user only views the workspace unless they own it, administer its organization, are
        /// a shared-asset member or hold an accepted share that is not view-only.
        /// </summary>
        public virtual bool IsViewerFs(User user, IEnumerable<SharedFilesystemMapping> acceptedUserMappings)
        {
            if (user == null)
            {
                return true;
            }

            if (IsOwner(user) || IsSharedAssetMember(user))
            {
                return false;
            }

            if (!IsDefault() && User.IsAdminType(user.GetType(SubInstanceId)))
            {
                return false;
            }

            var mapping = acceptedUserMappings.FirstOrDefault(m => m.Filesystem.Id == Id && m.User.Id == user.Id);
            return mapping == null || mapping.Viewer;
        }

        public virtual bool IsViewerFs(User user, ISession session)
            => user == null || IsViewerFs(user, SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session));

        /// <summary>
        /// Who sees the files of the workspace: its owner, a shared-asset member, an admin of its
        /// organization, a member when it is open to the organization or is the organization
        /// filesystem, and a user whose share was accepted. Links open single files only, so with
        /// no user nothing is seen. The user's accepted shares are loaded when none are given.
        /// </summary>
        public virtual bool CanUserOrAnyoneWithLinkViewContent(User user, IEnumerable<SharedFilesystemMapping> acceptedUserMappings, ISession session)
        {
            if (user == null)
            {
                return false;
            }

            if (IsOwner(user) || IsSharedAssetMember(user))
            {
                return true;
            }

            var userType = user.GetTypeOrDefault(SubInstanceId);
            if (!IsDefault() && userType.HasValue && (User.IsAdminType(userType.Value) || Type == FilesystemType.Organization
                || (userType == User.UserType.SubInstanceMember && DefaultMappingType != FilesystemDefaultMappingType.None)))
            {
                return true;
            }

            acceptedUserMappings ??= SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session);
            return acceptedUserMappings.Any(m => m.Filesystem.Id == Id && m.User.Id == user.Id);
        }

        /// <summary>
        /// The links of the live files in the workspace.
        /// </summary>
        public virtual IEnumerable<ShortcutKey> GetAllShortcuts(ISession session)
        {
            return FilesystemNode.GetFilesForFilesystem(this, false, session)
                .Where(node => node.TargetShortcut != null)
                .Select(node => node.TargetShortcut);
        }

        /// <summary>
        /// Marks the workspace deleted together with its tree and the links in it.
        /// </summary>
        public virtual void MarkDeleted(ISession session)
        {
            DeletedOn = DateTime.UtcNow;

            var root = FilesystemNode.GetRootFolderForFilesystem(this, session);
            if (root != null && root.DeletedOn == null)
            {
                FilesystemNode.MarkDeleted(root, session);
            }
        }

        #endregion Interface
    }
}
