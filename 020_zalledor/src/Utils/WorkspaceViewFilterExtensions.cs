/*
 * Decides whether a shortcut belongs in a workspace view. All admits every shortcut; Active admits
 * those whose system status from GetSystemStatusOrDefault has an id outside the non-active ids.
 * Any other filter value throws NotSupportedException.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using System;

namespace zalledor.Utils
{
    public static class WorkspaceViewFilterExtensions
    {
        public static bool Matches(this ShortcutKey shortcut, WorkspaceViewFilter filter)
        {
            var status = ShortcutStatus.GetSystemStatusOrDefault(shortcut.Status);

            return filter switch
            {
                WorkspaceViewFilter.All => true,
                WorkspaceViewFilter.Active => !ShortcutStatus.NonActiveStatusIds().Contains(status.Id),
                _ => throw new NotSupportedException($"Unsupported filter: {filter}")
            };
        }
    }
}
