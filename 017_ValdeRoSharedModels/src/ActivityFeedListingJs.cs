/*
 * Data shapes for an activity feed listing. ActivityFeedListingJs bundles a list of feed items
 * with two string-keyed dictionaries, one of profiles and one of shortcuts, plus one filesystem
 * description. Each ActivityFeedItem carries an ActivityEvent.EventType in Type and its payload in
 * Data, typed as the abstract EventItem. ActivityObjectHelpers.Decode maps each EventType to one
 * of the subclasses here. Every payload inherits UserId and UserName and adds its own nested
 * action enum. The classes hold no logic, only settable properties that JSON serialization fills
 * and reads.
 */
using System;
using System.Collections.Generic;
using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models
{
    public class ActivityFeedListingJs
    {
        public List<ActivityFeedItem> FeedItems { get; set; }
        public Dictionary<string, UserProfileJs> Profiles { get; set; }
        /// <summary>
        /// A single object for the whole listing, not one per item, while each ActivityFeedItem
        /// also carries its own FilesystemId.
        /// </summary>
        public ActivityFeedFilesystemInfo FilesystemInfo { get; set; }
        public Dictionary<string, ActivityFeedShortcutJs> Shortcuts { get; set; }
    }

    public class ActivityFeedFilesystemInfo
    {
        public string Name { get; set; }
        public Guid FilesystemId { get; set; }
        public Guid OwnerId { get; set; }
        public string OwnerName { get; set; }
        public bool IsDefaultFs { get; set; }
        public bool IsArchived { get; set; }
        public bool IsFavorite { get; set; }
    }

    public class ActivityFeedShortcutJs
    {
        public string Shortcut { get; set; }
        public string Name { get; set; }
        public string ShortcutState { get; set; }
        public FileType ShortcutType { get; set; }
    }

    public class ActivityFeedItem
    {
        public Guid FilesystemId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Shortcut { get; set; }
        /// <summary>
        /// Selects the concrete EventItem subclass found in Data, following the mapping in
        /// ActivityObjectHelpers.Decode; for example, EventType.Folder pairs with FolderItem.
        /// </summary>
        public ActivityEvent.EventType Type { get; set; }
        /// <summary>
        /// Declared as the abstract EventItem so one list can hold every payload kind; readers must
        /// check or cast to the subclass to reach action-specific fields.
        /// </summary>
        public EventItem Data { get; set; }
    }

    /// <summary>
    /// Abstract, so JSON cannot be deserialized into it directly; the concrete subclass has to be
    /// named, which is why Decode switches on the event type.
    /// </summary>
    public abstract class EventItem
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }

    public class DiscussionsItem : EventItem
    {
        public DiscussionAction Action { get; set; }
        /// <summary>
        /// Not the feed-level event type: it separates issue from comment inside a discussion
        /// payload and is distinct from ActivityFeedItem.Type.
        /// </summary>
        public DiscussionType Type { get; set; }
        public string IssueCode { get; set; }
        public string IssueDescription { get; set; }
        public string IssueDescriptionRichText { get; set; }
        public string IssueCommentText { get; set; }
        public string IssueCommentTextRichText { get; set; }
        public string IssueCreator { get; set; }
        /// <summary>
        /// Nullable, unlike the inherited UserId, so a payload without a creator id stays null
        /// after deserialization.
        /// </summary>
        public Guid? IssueCreatorId { get; set; }
        public string ShortcutName { get; set; }
        public string PageName { get; set; }
        public string PageFileName { get; set; }
        public Guid PageId { get; set; }
        public string ShortPageId { get; set; }
        public List<Guid> MentionedUsers { get; set; }
        public List<string> Images { get; set; }

        /// <summary>
        /// Newtonsoft writes enums as numbers unless a string converter is configured, so inserting
        /// or reordering members here or in the sibling enums would change the meaning of data
        /// already stored.
        /// </summary>
        public enum DiscussionAction
        {
            Create,
            Resolve,
            Unresolve
        }

        public enum DiscussionType
        {
            Issue,
            Comment
        }
    }


    public class ShortcutItem : EventItem
    {
        public ShortcutAction Action { get; set; }
        public Guid? TargetPrototypeId { get; set; }
        public string PublishMessage { get; set; }
        public Changeset Changeset { get; set; }
        public List<Guid> MentionedUsers { get; set; }

        public string ShortcutName { get; set; }
        public string Current { get; set; }
        public string Previous { get; set; }
        /// <summary>
        /// Nullable so that an item which never sets these deserializes with null rather than
        /// Guid.Empty.
        /// </summary>
        public Guid? CurrentFilesystemId { get; set; }
        public Guid? CurrentFolderId { get; set; }
        public string CurrentFilesystemName { get; set; }
        public string CurrentFolderName { get; set; }
        public Guid? PreviousFilesystemId { get; set; }
        public Guid? PreviousFolderId { get; set; }
        public string PreviousFilesystemName { get; set; }
        public string PreviousFolderName { get; set; }
        public Guid? PreviousStatusId { get; set; }
        public Guid? CurrentStatusId { get; set; }
        public Guid? PreviousAssigneeId { get; set; }
        public Guid? CurrentAssigneeId { get; set; }

        public enum ShortcutAction
        {
            Create,
            Edit,
            Rename,
            Moved,
            Clone,
            Deleted,
            StatusChanged,
            AssigneeChanged,
            HighlightEdit,
            TransitionOpen
        }
    }

    public class WorkspaceItem : EventItem
    {
        public WorkspaceAction Action { get; set; }

        public string Current { get; set; }
        public string Previous { get; set; }

        public enum WorkspaceAction
        {
            Created,
            Joined,
            Left,
            Archived,
            Unarchived,
            Migrated,
            Renamed,
            CreateVersion
        }
    }

    public class FolderItem : EventItem
    {
        public FolderAction Action { get; set; }
        /// <summary>
        /// Non-nullable, so a value missing from the JSON deserializes as Guid.Empty rather than
        /// null, unlike the location pairs below.
        /// </summary>
        public Guid FolderId { get; set; }
        public string FolderName { get; set; }

        public Guid? CurrentFilesystemId { get; set; }
        public Guid? CurrentFolderId { get; set; }
        public string CurrentFilesystemName { get; set; }
        public string CurrentFolderName { get; set; }
        public Guid? PreviousFilesystemId { get; set; }
        public Guid? PreviousFolderId { get; set; }
        public string PreviousFilesystemName { get; set; }
        public string PreviousFolderName { get; set; }

        public enum FolderAction
        {
            /// <summary>
            /// The only member and value 0, so every FolderItem's Action is Moved, which is also
            /// the default when the field is absent.
            /// </summary>
            Moved
        }
    }

    public class DiskoMentionItem : EventItem
    {
        public DiskoMentionAction Action { get; set; }
        public DiskoMentionType Type { get; set; }

        public string ShortcutName { get; set; }
        public Guid SourceId { get; set; }
        public string Content { get; set; }
        public List<Guid> MentionedUsers { get; set; }

        public enum DiskoMentionAction
        {
            Add
        }

        public enum DiskoMentionType
        {
            Document,
            DiagramObject
        }
    }

}
