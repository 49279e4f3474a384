/*
 * Kinds of project hit exported to TypeScript: Name 0, Shortcut 1, Subtitle 2.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum ProjectHitType
{
    Name,
    Shortcut,
    Subtitle,
}
