/*
 * Plain data shapes with no logic of their own: a comment-redirect target, a recent-item entry
 * that ties a shortcut to its organization, workspace and folder, a generic item list wrapper, and
 * per-page search-engine metadata.
 */
using ValdeRo.Model.NH;


namespace ValdeRo.Shared.Models;

public class ShortcutRedirectCommentInfoJs
{
    public FileType ShortcutType { get; set; }
    public string? IssueCode { get; set; }
    public Guid? PageId { get; set; }
    public string? ShortPageId { get; set; }
}

public class RecentJs
{
    public ShortcutJs Shortcut { get; set; }
    public DateTime Date { get; set; }
    public string Path { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid FilesystemId { get; set; }
    public Guid FolderId { get; set; }
}

public class ListJs<T>
{
    public List<T> Items { get; set; }

    public ListJs()
    {
        // A new ListJs starts with an empty list, so code reading Items sees no entries rather
        // than null unless the setter replaces it.
        Items = new List<T>();
    }
}

public class SeoJs
{
    public Guid Id { get; set; }
    public string FileName { get; set; }
    public string PageName { get; set; }
    public string PageTitle { get; set; }
    public string PrettyUrl { get; set; }
    public string MetaDescription { get; set; }
}
