/*
 * Enumerations shared by the search model: filter kinds, feedback kind, searchable-field bit
 * flags, text fragment kinds and sort orders. Many members are aliases that hold another member's
 * value, so the two names cannot be told apart at runtime.
 */
namespace Quaratia.Cloud.Search.Shared.Model;

public enum DateFilterTypes
{
    CreatedOn,
    ModifiedOn
}

public enum UserFilterTypes
{
    CreatedBy,
    LastModifiedBy,
    ModifiedBy = LastModifiedBy
}

// Type of feedback
public enum FeedbackType
{
    Issue,
    Comment
}

[Flags]
public enum SearchField
{
    /// <summary>
    /// Each base field owns one bit, so sets combine with OR; NameSearch is 0b0000010 | 0b0000100 =
    /// 6, and All sets all seven bits, giving 127.
    /// </summary>
    None = 0b0000000,
    Shortcut = 0b0000001,
    NodeName = 0b0000010,
    PageName = 0b0000100,
    PageText = 0b0001000,
    CommentText = 0b0010000,
    NoteText = 0b0100000,
    Subtitle = 0b1000000,
    NameSearch = NodeName | PageName,
    TextSearch = PageText | CommentText | NoteText | Subtitle,
    DeepSearch = PageText,
    All = Shortcut | NodeName | PageName | PageText | CommentText | NoteText | Subtitle,
    ProjectName = NodeName,
    RpPageName = PageName,
    Issues = CommentText,
    PublishNotes = NoteText,
    CommentsAndNotes = CommentText | NoteText,
    Updated = Subtitle,
    Default = All
}

public enum FragmentType
{
    /// <summary>
    /// Unknown is -1, so CanvasObjectText starts at 0.
    /// </summary>
    Unknown = -1,
    CanvasObjectText,
    CanvasObjectLabel,
    DocumentNode,
    RpWidgetText,
    RpWidgetLabel,
    RpWidgetNote,
    RpPageNote
}

public enum SearchSort
{
    Relevance,
    CreatedDesc,
    CreatedAsc,
    ModifiedDesc,
    ModifiedAsc,
    CreatedOnDescending = CreatedDesc,
    CreatedOnAscending = CreatedAsc,
    ModifiedOnDescending = ModifiedDesc,
    ModifiedOnAscending = ModifiedAsc,
    Default = Relevance
}
