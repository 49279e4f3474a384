/*
 * Workspace view filters exported to TypeScript; All is 0, the default value.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum WorkspaceViewFilter
{
    All,
    Active
}
