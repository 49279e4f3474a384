/*
 * Casts FileType to ShortcutType by underlying value, without checking that names match.
 */
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Model.NH;

namespace Quaratia.Cloud.Search.Shared;
public static class Utils
{
    public static ShortcutType ToShortcutType(this FileType type) => (ShortcutType)type;
}
