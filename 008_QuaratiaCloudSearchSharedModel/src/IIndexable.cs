namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Static abstract member lets generic code read a type's index name through a type parameter.
/// </summary>
public interface IIndexable
{
    static abstract string IndexName { get; }
}

public enum RequestType
{
    Create,
    Update,
    // Used for making changes to a node with children, such as: moving a node or changing Page Name Folder path
    Move,

    // Used specifically for updating a child AFTER it's parent has been updated.
    // Primarily, this is so that if multiple children are updated, all will get the updated path value
    TransitiveUpdate,
    Convert,
    // Represents marking a file—and all of its descendents—for deletion.
    MarkDeleted,
    Delete,
    Modify = Update,
    Rename = Move,
    Remove = Delete
}
