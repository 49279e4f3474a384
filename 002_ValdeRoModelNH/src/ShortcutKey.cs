using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Criterion;
using ValdeRo.Config;
using ValdeRo.Config.Utils;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A share link: the short code under which a prototype, file or workspace icon is published.
    /// </summary>
    public class ShortcutKey : IdObject, ISoftDelete
    {
        /// <summary>
        /// What a visitor of the link gets, worked out from the link and the prototype it shows.
        /// </summary>
        public enum ShortcutState
        {
            /// <summary>No prototype has been set for the link yet.</summary>
            NotFound,
            /// <summary>The prototype is being generated.</summary>
            Waiting,
            /// <summary>The last generation failed or ran past the generation timeout.</summary>
            Error,
            /// <summary>The link or its prototype is deleted.</summary>
            Deleted,
            /// <summary>The prototype is generated and can be shown.</summary>
            Ready,
        }

        private const int SHORTCUT_LENGTH = 6;
        private const int SHORTCUT_GEN_RETRIES = 5;

        public virtual string Shortcut { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual FileType Type { get; set; }
        public virtual User User { get; set; }
        public virtual Guid SubInstanceId { get; set; }
        public virtual Repository Repository { get; set; }
        public virtual Prototype TargetPrototype { get; set; }

        /// <summary>
        /// Kept as entered: viewers send its SHA-512 (GetHashedPassword) and links carry the short
        /// salted code (GetHashedPasswordShort).
        /// </summary>
        public virtual string Password { get; set; }

        /// <summary>
        /// Set while the link is restricted to signed-in users; a new value ends every viewer token
        /// issued before it.
        /// </summary>
        public virtual Guid? UserAccessSalt { get; set; }
        public virtual bool IsUserOnly { get; set; }
        public virtual bool HttpsOnly { get; set; }
        public virtual ShortcutLinkAccess LinkAccess { get; set; }
        public virtual bool FeedbackEnabled { get; set; }
        public virtual bool AllowOndemand { get; set; }
        public virtual bool AutoName { get; set; }

        /// <summary>
        /// Whether the link was published from the RP desktop application; null for links from
        /// before this was recorded.
        /// </summary>
        public virtual bool? FromRp { get; set; }

        /// <summary>
        /// Id of the project status; Guid.Empty is the "not set" status.
        /// </summary>
        public virtual Guid Status { get; set; }
        public virtual DateTime? StatusModifiedOn { get; set; }
        public virtual User Assignee { get; set; }
        public virtual DateTime? AssigneeModifiedOn { get; set; }

        public virtual DateTime? ModifiedOn { get; set; }
        public virtual Guid? ModifiedBy { get; set; }
        public virtual DateTime? AdvancedModifiedOn { get; set; }
        public virtual DateTime? DeletedOn { get; set; }

        /// <summary>
        /// Icon and banner as JSON; read and written through GetTypedIconData and SetTypedIconData.
        /// </summary>
        public virtual string IconData { get; set; }

        /// <summary>
        /// Link access only applies to online files; any other kind shows as having none.
        /// </summary>
        public virtual ShortcutLinkAccess LinkAccessToDisplay => Type.Online() ? LinkAccess : ShortcutLinkAccess.NoAccess;

        #region Statics

        /// <summary>
        /// Deleted links are returned too; callers check DeletedOn. The code is compared as the
        /// database collation compares it, which ignores case.
        /// </summary>
        public static ShortcutKey GetFromShortcut(string shortcut, ISession session)
        {
            if (string.IsNullOrEmpty(shortcut))
            {
                return null;
            }

            return session.QueryOver<ShortcutKey>()
                .Where(sk => sk.Shortcut == shortcut)
                .SingleOrDefault();
        }

        public static ShortcutKey GetFromShortcut(ShortcutParameter shortcut, ISession session) => GetFromShortcut(shortcut.Value, session);

        public static IList<ShortcutKey> GetFromShortcut(IEnumerable<string> shortcuts, ISession session)
        {
            var codes = shortcuts.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (codes.Count == 0)
            {
                return new List<ShortcutKey>();
            }

            return session.QueryOver<ShortcutKey>()
                .WhereRestrictionOn(sk => sk.Shortcut).IsIn(codes)
                .List();
        }

        public static IList<ShortcutKey> GetFromShortcut(IEnumerable<ShortcutParameter> shortcuts, ISession session)
            => GetFromShortcut(shortcuts.Select(s => s.Value), session);

        public static ShortcutKey GetFromId(Guid id, ISession session) => session.GetByIdFast<ShortcutKey>(id, true);

        public static IList<ShortcutKey> GetFromId(IEnumerable<Guid> ids, ISession session) => session.GetByIdFast<ShortcutKey>(ids, true);

        /// <summary>
        /// Creates and saves a link under a new random code. The code is retried when taken, and an
        /// exception is thrown once SHORTCUT_GEN_RETRIES codes were all taken.
        /// </summary>
        public static ShortcutKey CreateShortcut(User user, Guid subInstanceId, string name, string password, bool fromQuaratiaRp, ISession session, Repository repository = null, FileType type = FileType.Prototype)
        {
            string shortcut = null;
            for (var retries = SHORTCUT_GEN_RETRIES; retries > 0 && shortcut == null; retries--)
            {
                var candidate = Base36.GenerateRandomString(SHORTCUT_LENGTH);
                if (GetFromShortcut(candidate, session) == null)
                {
                    shortcut = candidate;
                }
            }

            if (shortcut == null)
            {
                throw new InvalidOperationException("Could not generate a unique shortcut.");
            }

            var shortcutKey = new ShortcutKey
            {
                Shortcut = shortcut,
                Name = name,
                Type = type,
                User = user,
                SubInstanceId = subInstanceId,
                Repository = repository,
                Password = string.IsNullOrEmpty(password) ? null : password,
                FromRp = fromQuaratiaRp,
                FeedbackEnabled = true,
            };
            session.Save(shortcutKey);

            return shortcutKey;
        }

        /// <summary>
        /// The link held by the root folder of the filesystem, which carries the workspace icon.
        /// </summary>
        public static ShortcutKey GetFilesystemRootShortcut(Filesystem filesystem, ISession session)
            => FilesystemNode.GetRootFolderForFilesystem(filesystem, session)?.TargetShortcut;

        /// <summary>
        /// Only filesystems whose root folder holds a link get an entry; the keys are the given
        /// filesystem objects.
        /// </summary>
        public static Dictionary<Filesystem, ShortcutKey> GetFilesystemRootShortcut(IEnumerable<Filesystem> filesystems, ISession session)
        {
            var filesystemList = filesystems.ToList();
            var result = new Dictionary<Filesystem, ShortcutKey>();
            if (filesystemList.Count == 0)
            {
                return result;
            }

            var rootShortcuts = FilesystemNode.GetRootFoldersForFilesystems(filesystemList.Select(fs => fs.Id).Distinct(), session)
                .Where(node => node.TargetShortcut != null)
                .GroupBy(node => node.Filesystem.Id)
                .ToDictionary(group => group.Key, group => group.First().TargetShortcut);

            foreach (var filesystem in filesystemList)
            {
                if (rootShortcuts.TryGetValue(filesystem.Id, out var shortcutKey))
                {
                    result.TryAdd(filesystem, shortcutKey);
                }
            }

            return result;
        }

        /// <summary>
        /// The link of an organization is the root link of its organization filesystem; null when
        /// it has none.
        /// </summary>
        public static ShortcutKey GetOrganizationShortcut(SubInstance organization, ISession session)
        {
            var filesystem = Filesystem.GetOrganizationFilesystem(organization, session);
            return filesystem == null ? null : GetFilesystemRootShortcut(filesystem, session);
        }

        /// <summary>
        /// Every organization given is a key; those without a link map to null.
        /// </summary>
        public static Dictionary<SubInstance, ShortcutKey> GetOrganizationShortcut(IEnumerable<SubInstance> organizations, ISession session)
        {
            var organizationList = organizations.ToList();
            var organizationIds = organizationList.Select(o => (Guid?)o.Id).Distinct().ToList();

            var filesystems = organizationIds.Count == 0
                ? new List<Filesystem>()
                : session.QueryOver<Filesystem>()
                    .Where(fs => fs.Type == FilesystemType.Organization && fs.DeletedOn == null)
                    .WhereRestrictionOn(fs => fs.SubInstanceIdColumn).IsIn(organizationIds)
                    .List();

            var rootShortcuts = GetFilesystemRootShortcut(filesystems, session)
                .GroupBy(pair => pair.Key.SubInstanceId)
                .ToDictionary(group => group.Key, group => group.First().Value);

            var result = new Dictionary<SubInstance, ShortcutKey>();
            foreach (var organization in organizationList)
            {
                result.TryAdd(organization, rootShortcuts.GetValueOrDefault(organization.Id));
            }

            return result;
        }

        /// <summary>
        /// The links of the files the user can reach, as FilesystemNode.GetFilesForUser finds them.
        /// </summary>
        public static IEnumerable<ShortcutKey> GetShortcutsByUser(User user, Guid subInstanceId, bool includeSharedFromOther, bool includeDeleted, ISession session)
        {
            return FilesystemNode.GetFilesForUser(user, subInstanceId, includeSharedFromOther, includeDeleted, session)
                .Where(node => node.TargetShortcut != null)
                .Select(node => node.TargetShortcut)
                .DistinctBy(shortcutKey => shortcutKey.Id)
                .ToList();
        }

        /// <summary>
        /// Maps each link code to the user who last modified the link; links without ModifiedBy or
        /// whose user no longer exists are left out.
        /// </summary>
        public static async Task<Dictionary<string, User>> GetShortcutsToModifiedByUsers(IEnumerable<ShortcutKey> shortcuts, ISession session)
        {
            var shortcutList = shortcuts.Where(s => s.ModifiedBy.HasValue).ToList();
            var result = new Dictionary<string, User>();
            if (shortcutList.Count == 0)
            {
                return result;
            }

            var userIds = shortcutList.Select(s => s.ModifiedBy.Value).Distinct().ToList();
            var users = (await session.QueryOver<User>()
                    .WhereRestrictionOn(u => u.Id).IsIn(userIds)
                    .ListAsync())
                .ToDictionary(u => u.Id);

            foreach (var shortcut in shortcutList)
            {
                if (users.TryGetValue(shortcut.ModifiedBy.Value, out var user))
                {
                    result.TryAdd(shortcut.Shortcut, user);
                }
            }

            return result;
        }

        /// <summary>
        /// A visitor subscription is for a user who is not a member of the link's workspace: neither
        /// its owner nor holding an accepted share of it.
        /// </summary>
        public static bool CanVisitorSubscriptionBeCreated(User user, ShortcutKey shortcutKey, ISession session)
        {
            var filesystem = Filesystem.GetByShortcut(shortcutKey, session);
            return filesystem != null && CanVisitorSubscriptionBeCreated(user, filesystem, session);
        }

        public static bool CanVisitorSubscriptionBeCreated(User user, Filesystem filesystem, ISession session)
        {
            if (user == null || filesystem.IsOwner(user))
            {
                return false;
            }

            var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
            return mapping?.Accepted != true;
        }

        #endregion Statics

        #region Interface

        public virtual Prototype GetPrototype() => TargetPrototype;

        /// <summary>
        /// Points the link at the prototype and records the mapping, which the generator is handed.
        /// A new prototype is saved with it; one shared with another link keeps its ShortcutId.
        /// </summary>
        public virtual ShortcutMapping SetTargetPrototype(Prototype prototype, ISession session)
        {
            if (prototype.ShortcutId == Guid.Empty)
            {
                prototype.ShortcutId = Id;
            }

            if (!session.Contains(prototype))
            {
                session.SaveOrUpdate(prototype);
            }

            TargetPrototype = prototype;

            var mapping = new ShortcutMapping
            {
                ShortcutKey = this,
                Prototype = prototype,
            };
            session.Save(mapping);

            return mapping;
        }

        /// <summary>
        /// Requests deletion of one of the link's prototypes and marks its mappings deleted; the
        /// cleanup program removes the files later.
        /// </summary>
        public virtual void DeletePrototype(Prototype prototype, DateTime deletedOn, ISession session)
        {
            prototype.DeletionRequestTimestamp ??= deletedOn;
            session.SaveOrUpdate(prototype);

            foreach (var mapping in ShortcutMapping.GetAllForShortcut(this, session, false).Where(m => m.Prototype.Id == prototype.Id))
            {
                mapping.DeletedOn = deletedOn;
            }
        }

        public virtual void MarkDeleted(ISession session)
        {
            DeletedOn = DateTime.UtcNow;
            session.SaveOrUpdate(this);
        }

        public virtual void EnsureModified(User user)
        {
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = user?.Id;
        }

        /// <summary>
        /// The state of the link with the given prototype, or its target prototype when none is
        /// given. A later success or failure ends a regeneration; a generation that neither ended
        /// nor started within the generation timeout (1800 seconds unless configured) is an error.
        /// </summary>
        public virtual ShortcutState GetState(Prototype prototype = null)
        {
            if (DeletedOn != null)
            {
                return ShortcutState.Deleted;
            }

            prototype ??= TargetPrototype;
            if (prototype == null)
            {
                return ShortcutState.NotFound;
            }

            if (prototype.DeletionRequestTimestamp != null)
            {
                return ShortcutState.Deleted;
            }

            if (!prototype.IsRegenerating())
            {
                if (prototype.GenerationTimestamp != null &&
                    (prototype.GenerationFailedTimestamp == null || prototype.GenerationFailedTimestamp <= prototype.GenerationTimestamp))
                {
                    return ShortcutState.Ready;
                }

                if (prototype.GenerationFailedTimestamp != null)
                {
                    return ShortcutState.Error;
                }
            }

            var genTimeoutSeconds = AxConfig.Current.GenerationTimeoutSeconds ?? 1800;
            var startedOn = prototype.RegenStartTimestamp ?? prototype.CreatedOn;
            return startedOn < DateTime.UtcNow.AddSeconds(-genTimeoutSeconds) ? ShortcutState.Error : ShortcutState.Waiting;
        }

        /// <summary>
        /// A file can take an upload of another kind only between the non-team RP kinds. The error is
        /// set only where a more specific message than the caller's applies.
        /// </summary>
        public virtual bool CanConvert(FileType newType, ref string error)
        {
            if (Type == newType)
            {
                return true;
            }

            if (Type.Team() || newType.Team())
            {
                error = "A team project cannot be converted.";
                return false;
            }

            return Type.Rp() && newType.Rp();
        }

        /// <summary>
        /// The SHA-512 of the password as lowercase hex, the same value the viewer login page sends.
        /// </summary>
        public virtual string GetHashedPassword() => Encryption.GetHashedString(Password);

        /// <summary>
        /// The access code links carry: a short hash of the password salted with the link's id, so
        /// equal passwords give different codes on different links. Empty when there is no password.
        /// </summary>
        public virtual string GetHashedPasswordShort()
        {
            if (string.IsNullOrEmpty(Password))
            {
                return string.Empty;
            }

            return Encryption.GetHashedStringShort(Id.ToString("N") + Password);
        }

        /// <summary>
        /// What viewer tokens are bound to: a change of the password or of the user access salt
        /// ends the tokens issued before it.
        /// </summary>
        public virtual string GetPasswordStringForToken() => $"{Password}{UserAccessSalt}";

        /// <summary>
        /// Access codes need a password. For RP files the prototype must also come from a version
        /// that reads the code: the given file version, else the target prototype's revision.
        /// </summary>
        public virtual bool AccessCodeEnabled(Version fileVersion = null)
        {
            if (string.IsNullOrEmpty(Password))
            {
                return false;
            }

            if (fileVersion != null)
            {
                return new AxVersion(fileVersion).HasAccessCodeSupport();
            }

            if (!Type.Rp())
            {
                return true;
            }

            return TargetPrototype != null
                && AxVersion.TryParseFromRevision(TargetPrototype.RevisionDirNumber, out var version)
                && version.HasAccessCodeSupport();
        }

        public virtual bool IsQuerySupportPrototype()
        {
            return TargetPrototype != null
                && AxVersion.TryParseFromRevision(TargetPrototype.RevisionDirNumber, out var version)
                && version.HasQuerySupport();
        }

        public virtual void SetRandomUserAccessSalt()
        {
            UserAccessSalt = Guid.NewGuid();
        }

        /// <summary>
        /// Gets the typed icon data, deserializing from JSON if present
        /// </summary>
        /// <returns>IconData object or null if not specified</returns>
        public virtual IconData GetTypedIconData()
        {
            return Template.GetTypedIconData(this.IconData);
        }

        /// <summary>
        /// Sets the typed icon data, serializing to JSON
        /// </summary>
        /// <param name="iconData">The icon data to store</param>
        public virtual void SetTypedIconData(IconData iconData)
        {
            this.IconData = Template.GetIconDataJson(iconData);
        }

        /// <summary>
        /// Unread comment state of the link for the user. The issues, comments, read markers and
        /// unread mention counts (per link id) may be handed in when the caller has them for many
        /// links; what is not handed in is loaded here. Mention counts come only from the caller.
        /// </summary>
        public virtual Task<ShortcutNotificationState> GetFullNotificationState(User user, DateTime unreadCommentsStartDate, ISession session,
            IDictionary<Guid, Dictionary<MentionSourceType, int>> unreadMentions = null,
            IEnumerable<Issue> issues = null,
            IEnumerable<IssueComment> issueComments = null,
            IEnumerable<UserIssueRead> issuesRead = null)
        {
            var issueList = (issues ?? Issue.GetVisibleIssues(new[] { this }, session)).ToList();
            var commentList = issueComments ?? IssueComment.GetIssueCommentsByIssues(issueList, session);
            var readList = issuesRead ?? (user == null
                ? Enumerable.Empty<UserIssueRead>()
                : UserIssueRead.GetAllForShortcutUser(Id, user.Id, session));

            Dictionary<MentionSourceType, int> mentions = null;
            unreadMentions?.TryGetValue(Id, out mentions);

            return Task.FromResult(BuildNotificationState(user, unreadCommentsStartDate, issueList, commentList, readList, mentions));
        }

        /// <summary>
        /// Counts each issue as the first comment of its thread. An item is new when someone other
        /// than the user wrote it after the later of the start date and the user's last view of the
        /// thread; the current issue is the one holding the newest new item.
        /// </summary>
        internal static ShortcutNotificationState BuildNotificationState(User user, DateTime unreadCommentsStartDate,
            IEnumerable<Issue> issues, IEnumerable<IssueComment> comments, IEnumerable<UserIssueRead> issuesRead,
            IDictionary<MentionSourceType, int> unreadMentions)
        {
            var lastViewed = issuesRead
                .GroupBy(r => r.IssueId)
                .ToDictionary(g => g.Key, g => g.Max(r => r.CommentsLastViewed));
            var commentsByIssue = comments.ToLookup(c => c.Issue.Id);
            var userId = user?.Id;

            var state = new ShortcutNotificationState();
            Issue currentIssue = null;
            var currentItemDate = DateTime.MinValue;

            foreach (var issue in issues)
            {
                var thread = commentsByIssue[issue.Id].ToList();
                var since = lastViewed.TryGetValue(issue.Id, out var viewedOn) && viewedOn > unreadCommentsStartDate
                    ? viewedOn
                    : unreadCommentsStartDate;

                var newItemDates = thread
                    .Where(c => c.CreatedOn > since && c.UserId != userId)
                    .Select(c => c.CreatedOn)
                    .ToList();
                if (issue.CreatedOn > since && issue.UserId != userId)
                {
                    newItemDates.Add(issue.CreatedOn);
                }

                state.TotalCommentsCount += 1 + thread.Count;
                state.NewCommentsCount += newItemDates.Count;

                if (newItemDates.Count > 0 && newItemDates.Max() > currentItemDate)
                {
                    currentItemDate = newItemDates.Max();
                    currentIssue = issue;
                }

                if (state.RecentIssueDate == null || issue.CreatedOn > state.RecentIssueDate)
                {
                    state.RecentIssueDate = issue.CreatedOn;
                }

                foreach (var comment in thread)
                {
                    if (state.RecentCommentDate == null || comment.CreatedOn > state.RecentCommentDate)
                    {
                        state.RecentCommentDate = comment.CreatedOn;
                    }
                }
            }

            state.HasNewComments = state.NewCommentsCount > 0;
            state.CurrentIssueCode = currentIssue?.IssueCode;
            state.CurrentCommentPageId = currentIssue?.PackageInfo?.PackageId;

            if (unreadMentions != null)
            {
                foreach (var (sourceType, count) in unreadMentions)
                {
                    state.UnreadMentionsCount[sourceType] = count;
                }
            }

            return state;
        }

        #endregion Interface
    }
}
