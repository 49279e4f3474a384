/*
 * Extension methods that sort FileType values into overlapping groups by pattern matching, give
 * each kind a display label, and tell whether a ShortcutLinkAccess value opens a link. Each method
 * is a pure check with no shared state, so calls may come in any order.
 */
namespace ValdeRo.Model.NH;
using System;

public static class ShortcutFunctions {
    /// <summary>
    /// True for both prototype kinds, prototype folders and TeamRp; TeamRp also counts as Team.
    /// </summary>
    public static bool Rp(this FileType type) => type
        is FileType.Prototype2
        or FileType.Prototype
        or FileType.PrototypeFolder
        or FileType.TeamRp;

    public static bool Team(this FileType type) => type
        is FileType.TeamRp
        or FileType.TeamLib;

    public static bool Expo(this FileType type) => type == FileType.Expo;
    /// <summary>
    /// Filesystem counts as Online but not Disko, so these two checks differ only for it.
    /// </summary>
    public static bool Online(this FileType type) => type
        is FileType.RpOnline
        or FileType.Online
        or FileType.TeamOnline
        or FileType.Filesystem;

    /// <summary>
    /// Whiteboards, documents and designs: the online kinds that are files, not workspaces. New
    /// files of these kinds are named "Untitled Spec".
    /// </summary>
    public static bool Disko(this FileType type) => type
        is FileType.RpOnline
        or FileType.Online
        or FileType.TeamOnline;

    public static bool CanBeTemplate(this FileType type) => type
        is FileType.RpOnline
        or FileType.Online;

    public static bool CanBeLibrary(this FileType type) => type == FileType.Whiteboard;

    /// <summary>
    /// True for RpOnline, Online and Whiteboard.
    /// </summary>
    public static bool CanBeSharedAsset(this FileType type)
        => CanBeTemplate(type) || CanBeLibrary(type);

    public static string TypeText(this FileType type, bool lowercase = false) {
        // Kinds not listed, such as Prototype or Online, fall to "RP Prototype"; TeamLib shares
        // "Team Project" with TeamRp.
        var val = type switch {
            FileType.TeamRp or FileType.TeamLib => "Team Project",
            FileType.Expo => "Clickthrough",
            FileType.Document => "Document",
            FileType.Whiteboard => "Whiteboard",
            FileType.Design => "Design",
            FileType.Bookmark => "Link",
            FileType.Filesystem => "Workspace",
            _ => "RP Prototype",
        };
        // ToLower uses the current culture, so "Team Project" becomes "team project".
        return lowercase ? val.ToLower() : val;
    }

    /// <summary>
    /// Every other access value returns false.
    /// </summary>
    public static bool IsPublic(this ShortcutLinkAccess access) => access
        is ShortcutLinkAccess.CanView
        or ShortcutLinkAccess.CanEdit;
}
