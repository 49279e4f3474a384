/*
 * Records workspace activity in a feed. Each public method builds one payload item for a
 * discussion, a mention, a shortcut, a folder or a workspace from the domain objects it is given,
 * serializes it to JSON inside an ActivityEvent keyed by a filesystem id, and writes it through
 * the activity event store. It then asks the push notification service to announce activity on
 * that filesystem. The store is the only shared state: RenameShortcut reads recent events back
 * through GetEventsForFilesystem to merge quick successive renames. Cross-filesystem moves write
 * one event per filesystem with a shared timestamp, and each push is awaited after its store
 * write.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using NHibernate;

namespace zalledor.Services {
   public class FeedService {

      /// <summary>
      /// Told about the affected filesystem after each event is written, so connected clients can
      /// refresh that workspace's feed.
      /// </summary>
      private readonly IPushNotificationsService _PushNotificationsService;
      /// <summary>
      /// Used only by Issue and Comment, to look up prototype pages and find the short page id.
      /// </summary>
      private readonly IPrototypeService _PrototypeService;

      /// <summary>
      /// Holds every event written here and serves the feed reads; it is the only state these
      /// methods share.
      /// </summary>
      private readonly IActivityEventStore _ActivityEventStore;

      public FeedService(IPushNotificationsService pushNotificationsService, IPrototypeService prototypeService, IActivityEventStore activityEventStore) {
         this._PushNotificationsService = pushNotificationsService;

         this._PrototypeService = prototypeService;

         this._ActivityEventStore = activityEventStore;
      }

      /// <summary>
      /// Wraps the single filesystem in a one-element list and forwards to the list overload. How
      /// the two date bounds filter events is left to the store.
      /// </summary>
      public Task<IList<ActivityEvent>> GetEventsForFilesystem(Filesystem filesystem, int numberOfEvents = 100, DateTime? lessThanDate = null, DateTime? greaterThanDate = null) {
         return this.GetEventsForFilesystem(new List<Filesystem> { filesystem }, numberOfEvents, lessThanDate, greaterThanDate);
      }

      /// <summary>
      /// Passes all arguments straight to the store, with a default cap of 100 events.
      /// </summary>
      public Task<IList<ActivityEvent>> GetEventsForFilesystem(IList<Filesystem> filesystems, int numberOfEvents = 100, DateTime? lessThanDate = null, DateTime? greaterThanDate = null) {
         return this._ActivityEventStore.GetEventsForFilesystem(filesystems, numberOfEvents, lessThanDate, greaterThanDate);
      }

      /// <summary>
      /// Logs a discussion event for an issue. A caller handling several issues of the same
      /// shortcut can pass prPages to avoid fetching the pages again. A null commenter is recorded
      /// as Guid.Empty with commenterName as the user name. Here IssueCreator prefers the
      /// commenter's email over issue.Creator.
      /// </summary>
      public async Task Issue(ISession session, DiscussionsItem.DiscussionAction action, User? commenter, string commenterName, Issue issue,
         List<Guid>? mentionedUsers = null, IEnumerable<string>? imgList = null,
         List<ProjectPage>? prPages=null) {
         var info = issue.PackageInfo;

         // Fetches the pages only when the caller passed null. A caller-supplied empty list is
         // kept, and ShortPageId then ends up null.
         prPages ??= await this._PrototypeService.GetPages(info.ShortcutKey);

         // A page matches when its OriginalId equals the package id, and its own Id becomes
         // ShortPageId. If no page matches, ShortPageId stays null.
         var page = prPages.FirstOrDefault(page => info.PackageId.Equals(page.OriginalId));

         // Null mention and image inputs become empty lists, so the item never carries null
         // collections.
         var item = new DiscussionsItem() {
            UserId = commenter?.Id ?? Guid.Empty,
            UserName = commenter?.DisplayEmail ?? commenterName,
            Action = action,
            Type = DiscussionsItem.DiscussionType.Issue,
            IssueCode = issue.IssueCode,
            IssueDescription = issue.Description,
            IssueDescriptionRichText = issue.DescriptionRichText,
            IssueCreator = commenter?.DisplayEmail ?? issue.Creator,
            IssueCreatorId = issue.UserId,
            ShortcutName = info.ShortcutKey.Name,
            PageName = info.PageName,
            PageFileName = info.FileName,
            PageId = info.PackageId,
            ShortPageId = page?.Id,
            MentionedUsers = mentionedUsers ?? new List<Guid>(),
            Images = imgList?.ToList() ?? new List<string>()
         };

         // The filesystem owning the shortcut's node gives both the event's filesystem id and the
         // push target.
         var fse = FilesystemNode.GetFromTargetShortcut(info.ShortcutKey, session);

         // Passing the shortcut id lets later reads match events to a shortcut, as RenameShortcut
         // does with record.Shortcut.
         var se = new ActivityEvent(fse.Filesystem.Id, ActivityEvent.EventType.Discussions, item.ToJson(), info.ShortcutKey.Shortcut);

         // Awaited before the push, so an exception while logging leaves the push unsent.
         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fse.Filesystem));
      }

      /// <summary>
      /// Logs a discussion event for a comment on an issue. The pages are always fetched here
      /// because there is no prPages parameter. The payload carries both the issue text and the
      /// comment text.
      /// </summary>
      public async Task Comment(ISession session, DiscussionsItem.DiscussionAction action, User? commenter, string commenterName, IssueComment comment,
         List<Guid>? mentionedUsers = null, IEnumerable<string>? imgList = null) {
         var issue = comment.Issue;
         var info = issue.PackageInfo;

         var prPages = await this._PrototypeService.GetPages(info.ShortcutKey);
         var page = prPages.FirstOrDefault(page => info.PackageId.Equals(page.OriginalId));

         // Loads the issue owner only when the issue has a UserId. IssueCreator then uses that
         // user's email, falling back to issue.Creator when there is no id or no user is found.
         var user = issue.UserId.HasValue ? User.GetUserByGuid(issue.UserId.Value, session, true) : null;

         var item = new DiscussionsItem() {
            UserId = commenter?.Id ?? Guid.Empty,
            UserName = commenter?.DisplayEmail ?? commenterName,
            Action = action,
            Type = DiscussionsItem.DiscussionType.Comment,
            IssueCode = issue.IssueCode,
            IssueDescription = issue.Description,
            IssueDescriptionRichText = issue.DescriptionRichText,

            IssueCommentText = comment.CommentText,
            IssueCommentTextRichText = comment.CommentTextRichText,

            IssueCreator = user?.DisplayEmail ?? issue.Creator,
            IssueCreatorId = issue.UserId,
            ShortcutName = info.ShortcutKey.Name,
            PageName = info.PageName,
            PageFileName = info.FileName,
            PageId = info.PackageId,
            ShortPageId = page?.Id,
            MentionedUsers = mentionedUsers ?? new List<Guid>(),
            Images = imgList?.ToList() ?? new List<string>()
         };

         // Resolved exactly as in Issue; the event lands in the feed of the filesystem holding the
         // shortcut.
         var fsn = FilesystemNode.GetFromTargetShortcut(info.ShortcutKey, session);

         var se = new ActivityEvent(fsn.Filesystem.Id, ActivityEvent.EventType.Discussions, item.ToJson(), info.ShortcutKey.Shortcut);

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fsn.Filesystem));
      }

      /// <summary>
      /// Logs a mention raised from some source object, identified by sourceType and sourceId, with
      /// its text content. No page lookup is done. A null mentioner is recorded as Guid.Empty under
      /// mentionerName.
      /// </summary>
      public async Task DiskoMention(ISession session, ShortcutKey shortcutKey, DiskoMentionItem.DiskoMentionAction action, DiskoMentionItem.DiskoMentionType sourceType, Guid sourceId, string content,
         User? mentioner, string mentionerName, List<Guid>? mentionedUsers = null) {

         var item = new DiskoMentionItem() {
            UserId = mentioner?.Id ?? Guid.Empty,
            UserName = mentioner?.DisplayEmail ?? mentionerName, 
            Action = action,
            Type = sourceType,
            ShortcutName = shortcutKey.Name,
            SourceId = sourceId,
            Content = content,
            MentionedUsers = mentionedUsers ?? new List<Guid>()
            
         };

         // The shortcut key's node supplies the filesystem for both the event and the push.
         var fsn = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

         var se = new ActivityEvent(fsn.Filesystem.Id, ActivityEvent.EventType.DiskoMention, item.ToJson(), shortcutKey.Shortcut);

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fsn.Filesystem));
      }

      /// <summary>
      /// Resolves the node from the shortcut key and delegates to the node overload. That overload
      /// reads the node's own TargetShortcut instead of this key.
      /// </summary>
      public Task CreateEditDeleteShortcut(ISession session, ShortcutItem.ShortcutAction action, ShortcutKey shortcutKey, User? committer,
         List<Guid>? mentionedUsers = null, PublishNote? publishNote = null, string? sourceProto = null, string? commitMessage = null, Changeset? changeset = null) {

         var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

         return this.CreateEditDeleteShortcut(session, action, fsNode, committer, mentionedUsers, publishNote, sourceProto, commitMessage, changeset);
      }

      /// <summary>
      /// Logs a create, edit or delete of a shortcut. The payload takes the shortcut name, target
      /// prototype and id from fsNode.TargetShortcut. Unlike the discussion methods there is no
      /// fallback name, so a null committer gives Guid.Empty and a null UserName.
      /// </summary>
      public async Task CreateEditDeleteShortcut(ISession session, ShortcutItem.ShortcutAction action, FilesystemNode fsNode, User? committer,
         List<Guid>? mentionedUsers = null, PublishNote? publishNote = null, string? sourceProto = null, string? commitMessage = null, Changeset? changeset = null) {

         var shortcutKey = fsNode.TargetShortcut;

         // A node without a target shortcut produces no event and no push.
         if (shortcutKey == null) {
            return;
         }

         // PublishMessage prefers the publish note's description. For example, a note whose
         // Description is null, or no note at all, falls back to commitMessage.
         var item = new ShortcutItem() {
            UserId = committer?.Id ?? Guid.Empty, 
            UserName = committer?.DisplayEmail,

            ShortcutName = shortcutKey.Name, 
            Action = action,
            TargetPrototypeId = shortcutKey.TargetPrototype?.Id,
            PublishMessage = publishNote?.Description ?? commitMessage,
            MentionedUsers = mentionedUsers ?? new List<Guid>(),
            Previous = sourceProto,
            Changeset = changeset
         };

         var se = new ActivityEvent(fsNode.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut);

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fsNode.Filesystem));
      }

      /// <summary>
      /// Records a rename. Renames of the same shortcut within 90 seconds are merged into the most
      /// recent matching Rename event instead of adding a new one. Only the first match, in the
      /// order the store returns events, is changed. The method then pushes in either branch.
      /// </summary>
      public async Task RenameShortcut(ISession session, ShortcutKey shortcutKey, User user, string previousVal, string currentVal, FilesystemNode fsNode = null) {
         // Callers that already hold the node can pass it and skip the lookup by shortcut key.
         var fs = fsNode ?? FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

         // The window is 90 seconds: now minus 90 s goes in as greaterThanDate, and at most 100
         // events are scanned. A rename older than that, or beyond those 100 events, starts a new
         // event.
         var timeBack = TimeSpan.FromSeconds(90);
         var dateLimitFrom = DateTime.UtcNow - timeBack;
         var last = await this.GetEventsForFilesystem(fs.Filesystem, 100, null, dateLimitFrom);
         ActivityEvent? ev = null;
         foreach (var record in last) {
            if (record.Shortcut == shortcutKey.Shortcut) {
               // Decode yields an object. The as-cast turns payloads that are not ShortcutItem
               // into null, and those are skipped.
               var model = record.Decode() as ShortcutItem;
               if (model != null && model.Action == ShortcutItem.ShortcutAction.Rename) {
                  // Only ShortcutName is replaced. Previous and Current keep the values written by
                  // the earlier rename. For example, renaming A to B and then B to C within 90 s
                  // leaves one event with ShortcutName C, Previous A and Current B.
                  model.ShortcutName = currentVal;
                  record.EventData = model.ToJson();
                  ev = record;
                  break;
               }
            }
         }

         if (ev != null) {
            // Hands the modified existing record back to LogEvent instead of creating a second
            // event.
            await this._ActivityEventStore.LogEvent(ev);
         } else {
            // No recent rename was found, so a fresh Rename item records both the old and the new
            // value.
            var item = new ShortcutItem() {
               UserId = user.Id,
               UserName = user.DisplayEmail,
               ShortcutName = shortcutKey.Name,
               Action = ShortcutItem.ShortcutAction.Rename,
               TargetPrototypeId = shortcutKey.TargetPrototype?.Id,
               Current = currentVal,
               Previous = previousVal
            };
            var se = new ActivityEvent(fs.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut);
            await this._ActivityEventStore.LogEvent(se);
         }
         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fs.Filesystem));
      }

      /// <summary>
      /// Logs a shortcut move between folders, possibly across filesystems. A root folder is
      /// recorded with an empty name. The event goes first to the destination filesystem's feed.
      /// </summary>
      public async Task MoveShortcut(ISession session, ShortcutKey shortcutKey, User user, FilesystemNode previousFolder, FilesystemNode currentFolder) {
         var currentFolderName = currentFolder.IsRoot ? string.Empty : currentFolder.Name;
         var previousFolderName = previousFolder.IsRoot ? string.Empty : previousFolder.Name;

         var item = new ShortcutItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            ShortcutName = shortcutKey.Name,
            Action = ShortcutItem.ShortcutAction.Moved,
            TargetPrototypeId = shortcutKey.TargetPrototype?.Id,
            CurrentFilesystemId = currentFolder.Filesystem.Id,
            CurrentFilesystemName = currentFolder.Filesystem.Name,
            CurrentFolderId = currentFolder.Id,
            CurrentFolderName = currentFolderName,
            PreviousFilesystemId = previousFolder.Filesystem.Id,
            PreviousFilesystemName = previousFolder.Filesystem.Name,
            PreviousFolderId = previousFolder.Id,
            PreviousFolderName = previousFolderName
         };

         var newEvent = new ActivityEvent(currentFolder.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut);
         await this._ActivityEventStore.LogEvent(newEvent);
         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(currentFolder.Filesystem));

         // For a move across filesystems, the source feed also gets the same payload. Both feeds
         // are pushed.
         if (currentFolder.Filesystem.Id != previousFolder.Filesystem.Id) {
            // The fifth argument reuses the destination event's timestamp, so both feeds show the
            // move at the same moment.
            var mergedEvent = new ActivityEvent(previousFolder.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut, newEvent.Timestamp);
            await this._ActivityEventStore.LogEvent(mergedEvent);
            await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(previousFolder.Filesystem));
         }
      }

      /// <summary>
      /// Logs a folder move using the same two-feed pattern as MoveShortcut. The event carries no
      /// shortcut id because it concerns a folder.
      /// </summary>
      public async Task MoveFolder(ISession session, FilesystemNode folder, User user, FilesystemNode previousFolder, FilesystemNode currentFolder) {
         var folderName = folder.Name;
         var currentFolderName = currentFolder.IsRoot ? string.Empty : currentFolder.Name;
         var previousFolderName = previousFolder.IsRoot ? string.Empty : previousFolder.Name;
         var item = new FolderItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            Action = FolderItem.FolderAction.Moved, 
            FolderId = folder.Id,
            FolderName = folderName,
            CurrentFilesystemId = currentFolder.Filesystem.Id,
            CurrentFilesystemName = currentFolder.Filesystem.Name,
            CurrentFolderId = currentFolder.Id,
            CurrentFolderName = currentFolderName,
            PreviousFilesystemId = previousFolder.Filesystem.Id,
            PreviousFilesystemName = previousFolder.Filesystem.Name,
            PreviousFolderId = previousFolder.Id,
            PreviousFolderName = previousFolderName
         };

         // Without a shortcut argument, this event cannot be matched to a shortcut the way
         // RenameShortcut matches.
         var newEvent = new ActivityEvent(currentFolder.Filesystem.Id, ActivityEvent.EventType.Folder, item.ToJson());
         await this._ActivityEventStore.LogEvent(newEvent);
         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(currentFolder.Filesystem));

         if (currentFolder.Filesystem.Id != previousFolder.Filesystem.Id) {
            // The named timeOverride argument copies the destination event's timestamp into the
            // source filesystem's copy.
            var mergedEvent = new ActivityEvent(previousFolder.Filesystem.Id, ActivityEvent.EventType.Folder, item.ToJson(), timeOverride: newEvent.Timestamp);
            await this._ActivityEventStore.LogEvent(mergedEvent);
            await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(previousFolder.Filesystem));
         }
      }

      /// <summary>
      /// Logs a workspace-level action that needs no before and after values; Current and Previous
      /// stay unset.
      /// </summary>
      public async Task Workspace(ISession session, WorkspaceItem.WorkspaceAction action, Filesystem filesystem, User user) {

         var item = new WorkspaceItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            Action = action
         };

         var se = new ActivityEvent(filesystem.Id, ActivityEvent.EventType.Workspace, item.ToJson());

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(filesystem));
      }

      /// <summary>
      /// Stores the old and new workspace names as Previous and Current.
      /// </summary>
      public async Task WorkspaceRenamed(ISession session, Filesystem filesystem, User user, string oldName, string newName) {

         var item = new WorkspaceItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            Action = WorkspaceItem.WorkspaceAction.Renamed,
            Current = newName,
            Previous = oldName
         };

         var se = new ActivityEvent(filesystem.Id, ActivityEvent.EventType.Workspace, item.ToJson());

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(filesystem));
      }

      /// <summary>
      /// Empty or null instance names are stored as null. For example, a source of "" with a
      /// destination of "east" gives Previous null and Current "east".
      /// </summary>
      public async Task WorkspaceMigrated(ISession session, Filesystem filesystem, User user, string sourceInstanceName, string destInstanceName) {

         var item = new WorkspaceItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            Action = WorkspaceItem.WorkspaceAction.Migrated,
            Current = string.IsNullOrEmpty(destInstanceName) ? null : destInstanceName,
            Previous = string.IsNullOrEmpty(sourceInstanceName) ? null : sourceInstanceName
         };

         var se = new ActivityEvent(filesystem.Id, ActivityEvent.EventType.Workspace, item.ToJson());

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(filesystem));
      }

      /// <summary>
      /// Logs a status change by status ids only. previous and current are dereferenced directly,
      /// so both must be non-null.
      /// </summary>
      public async Task ChangeShortcutStatus(ISession session, FilesystemNode fsNode, ShortcutKey shortcutKey, User user, ShortcutStatus previous, ShortcutStatus current) {
         var item = new ShortcutItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            ShortcutName = shortcutKey.Name,
            Action = ShortcutItem.ShortcutAction.StatusChanged,
            PreviousStatusId = previous.Id,
            CurrentStatusId = current.Id,
            TargetPrototypeId = shortcutKey.TargetPrototype?.Id
         };

         var se = new ActivityEvent(fsNode.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut);

         await this._ActivityEventStore.LogEvent(se);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fsNode.Filesystem));
      }

      /// <summary>
      /// Either assignee may be null, meaning unassigned, and its id is then recorded as null. This
      /// item carries no TargetPrototypeId, unlike the other shortcut events.
      /// </summary>
      public async Task ChangeShortcutAssignee(ISession session, FilesystemNode fsNode, ShortcutKey shortcutKey, User user, User previous, User current) {
         var item = new ShortcutItem() {
            UserId = user.Id,
            UserName = user.DisplayEmail,
            ShortcutName = shortcutKey.Name,
            Action = ShortcutItem.ShortcutAction.AssigneeChanged,
            PreviousAssigneeId = previous?.Id,
            CurrentAssigneeId = current?.Id,
         };

         var newEvent = new ActivityEvent(fsNode.Filesystem.Id, ActivityEvent.EventType.Shortcut, item.ToJson(), shortcutKey.Shortcut);

         await this._ActivityEventStore.LogEvent(newEvent);

         await this._PushNotificationsService.WorkspaceActivityEvent(new WorkspaceActivityEventArgs(fsNode.Filesystem));
      }
   }
}
