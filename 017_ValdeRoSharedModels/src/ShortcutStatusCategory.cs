/*
 * Two shortcut status groups exported to TypeScript: Active 0, Completed 1.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum ShortcutStatusCategory
{
    Active,
    Completed
}
