/*
 * Gathers the eight listed ShortcutType values, in a fixed order, into one shared array for
 * callers.
 */
using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

public static class SearchExtensions
{
    public static readonly ShortcutType[] ALL_SHORTCUT_TYPES = [
        ShortcutType.Rp, ShortcutType.TeamRp, ShortcutType.Lib, ShortcutType.TeamLib, ShortcutType.Expo,
        ShortcutType.Whiteboard, ShortcutType.Document, ShortcutType.Design
    ];
}
