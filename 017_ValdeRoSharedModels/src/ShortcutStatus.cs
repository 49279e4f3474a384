/*
 * Models a shortcut status and defines five built-in system statuses with fixed ids, names, sort
 * orders and colors. The lookup methods search one shared read-only list by id. For a null or
 * unknown id, TryGetSystemStatus returns false and GetSystemStatusOrDefault returns NotSet. Only
 * Done's id is reported as non-active.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValdeRo.Shared.Models;

/// <summary>
/// DTO for shortcut status (does NOT include organization-specific statuses)
/// </summary>
public class ShortcutStatus
{
    public Guid Id { get; set; }

    public required string Name { get; set; }

    public ShortcutStatusCategory Category { get; set; }

    public Guid? OrganizationId { get; set; }

    public int SortOrder { get; set; } = 0;

    public required string TextColor { get; set; }

    public required string BackgroundColor { get; set; }

    /// <summary>
    /// GetSystemStatusOrDefault returns this status when an id matches no system status, including
    /// a null id.
    /// </summary>
    public static readonly ShortcutStatus NotSet = new()
    {
        Id = Guid.Empty,
        Name = "None", // not translated server-side
        Category = ShortcutStatusCategory.Active,
        SortOrder = 0,
        TextColor = "#94A3B8",
        BackgroundColor = "#ffffff"
    };
    /// <summary>
    /// Id for ToDo. Used to initialize new shortcut
    /// </summary>
    public static readonly ShortcutStatus ToDo = new()
    {
        Id = Guid.Parse("d51bce1f-71c9-484e-bf1c-a34350486925"),
        Name = "To do", // not translated server-side
        Category = ShortcutStatusCategory.Active,
        SortOrder = 1,
        TextColor = "#475569",
        BackgroundColor = "#E2E8F0"

    };

    public static readonly ShortcutStatus InProgress = new()
    {
        Id = Guid.Parse("ca43c7aa-f4fc-4bcd-bf0e-f41643dc034e"),
        Name = "In progress", // not translated server-side
        Category = ShortcutStatusCategory.Active,
        SortOrder = 2,
        TextColor = "#0284C7",
        BackgroundColor = "#E0F2FE"
    };
    public static readonly ShortcutStatus ReadyForDev = new()
    {
        Id = Guid.Parse("6a3a1dba-9e6c-484b-9b11-c17cd71f6466"),
        Name = "Ready for dev", // not translated server-side
        Category = ShortcutStatusCategory.Active,
        SortOrder = 3,
        TextColor = "#0891B2",
        BackgroundColor = "#CFFAFE"
    };
    public static readonly ShortcutStatus Done = new()
    {
        Id = Guid.Parse("63b0a4c0-3928-466b-ac81-65c1b430b474"),
        Name = "Done", // not translated server-side
        Category = ShortcutStatusCategory.Completed,
        SortOrder = 4,
        TextColor = "#059669",
        BackgroundColor = "#D1FAE5"
    };

    /// <summary>
    /// Static fields initialize in text order, so all five statuses already exist when this list is
    /// built. The list order matches SortOrder 0 through 4.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutStatus> _systemStatuses =
    [
        NotSet,
        ToDo,
        InProgress,
        ReadyForDev,
        Done
    ];

    public static Guid[] NonActiveStatusIds()
    {
        // Returns the shared array itself, not a copy; it holds only Done's id.
        return _nonActiveStatusIds;
    }

    public static IReadOnlyList<ShortcutStatus> SystemStatuses()
    {
        return _systemStatuses;
    }

    /// <summary>
    /// This must stay below Done: if it were declared above, Done would still be null here, and
    /// reading its Id would make type initialization throw.
    /// </summary>
    private static readonly Guid[] _nonActiveStatusIds = [ShortcutStatus.Done.Id];

    public static bool TryGetSystemStatus([NotNullWhen(true)] Guid? id, [MaybeNullWhen(false)] out ShortcutStatus result)
    {
        // A linear search over the five statuses. Comparing a Guid with a Guid? lifts the
        // comparison, so a null id matches nothing and the method returns false.
        result = SystemStatuses().FirstOrDefault(s => s.Id == id);
        return result != null;
    }

    /// <summary>
    /// Runs the same search as TryGetSystemStatus but never returns null: any id outside the five
    /// system statuses yields NotSet.
    /// </summary>
    public static ShortcutStatus GetSystemStatusOrDefault(Guid? id)
    {
        // NotSet
        return SystemStatuses().FirstOrDefault(s => s.Id == id) ?? NotSet;
    }
}
