using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

/// <summary>
/// Determines why the caller is attempting to change the transfer count
/// so we know how to manage permissions around it
/// </summary>
[TsEnum]
public enum CloudPlusCountChangeRequestType
{
    /// <summary>
    /// Values are implicit (0, 1, 2). Add new kinds at the end so existing numbers shared with
    /// TypeScript keep their meaning.
    /// </summary>
    Create,
    Move,
    PublishTemplate,
    /// <summary>
    /// Writing to, cloning or converting an existing shortcut (zalledor's ShortcutKey policies).
    /// </summary>
    ShortcutKeyCloudPlusAction,
}
