namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// A piece of text of a given <see cref="FragmentType"/>, optionally pointing to a target.
/// </summary>
public struct TextFragment
{
    public FragmentType Type { get; init; }

    public string Text { get; init; }

    /// <summary>
    /// Null when the fragment points to no target; null is then left out of the JSON.
    /// </summary>
    public Guid? TargetId { get; init; }
}
