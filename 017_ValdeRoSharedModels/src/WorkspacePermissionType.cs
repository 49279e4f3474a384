/*
 * Workspace access levels exported to TypeScript; ViewOnly is 0, so a default value means view
 * only.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum WorkspacePermissionType
{
    ViewOnly = 0,
    CanEdit = 1
}
