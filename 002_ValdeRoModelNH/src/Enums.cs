namespace ValdeRo.Model.NH
{
    public enum ShortcutLinkAccess
    {
        /// <summary>
        /// NoAccess is 0 and so is the default value.
        /// </summary>
        NoAccess = 0,
        CanView = 1,
        CanEdit = 2,
    }

    public enum UserStatus
    {
        PrototypeOwner = 0,
        WorkspaceOwner = 1,
        SharedUser = 2,
        IssueOwner = 3,
        ThreadMember = 4,
        Mentioned = 5,
        Visitor = 6,

        /// <summary>
        /// Older names for the same statuses, used by the recipient queries: the workspace
        /// (filesystem) owner, the prototype owner, a member of a shared workspace, a mentioned user.
        /// </summary>
        Owner = WorkspaceOwner,
        PO = PrototypeOwner,
        ShareInstance = SharedUser,
        Mention = Mentioned,
    }

    public enum RedirectType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is no member; later members count up
        /// implicitly as 2 and 3.
        /// </summary>
        HttpRedirect = 1,
        ContentMapping,
        Proxy,
    }

    public enum NotificationSourceType
    {
        /// <summary>
        /// Versions takes 1 implicitly; Shortcuts is pinned to 3, which leaves 2 unused, and the
        /// following members take 4, 5 and 6.
        /// </summary>
        Discussions = 0,
        Versions,
        Shortcuts = 3,
        DiskoMentions,
        ProjectStatusChanged,
        ProjectAssigneeChanged,

        /// <summary>
        /// Older names for the same sources: comments (the only events visitors are told about),
        /// version commits, publish notes of shortcuts, Disko mentions, status and assignee changes.
        /// </summary>
        Discussion = Discussions,
        Viewer = Discussions,
        Commit = Versions,
        Shortcut = Shortcuts,
        PublishNote = Shortcuts,
        Disko = DiskoMentions,
        Project = ProjectStatusChanged,
        Assignee = ProjectAssigneeChanged,
    }

    /// <summary>
    /// What a mention was written in.
    /// </summary>
    public enum MentionSourceType
    {
        Issue,
        Comment,
        DiskoAnnotation,
        DiskoComment,
        PublishNote,
    }

    /// <summary>
    /// Which IconData fields describe the icon: a library icon (IconId, colors), a native emoji
    /// (Native) or an uploaded image (ImageHash, ContentType).
    /// </summary>
    public enum IconType
    {
        Icon,
        Native,
        UploadedImage,
        CustomImage = UploadedImage,
    }

    /// <summary>
    /// Which IconData fields describe the banner: a color or an uploaded image.
    /// </summary>
    public enum BannerType
    {
        Color,
        UploadedImage,
        CustomImage = UploadedImage,
    }
}
