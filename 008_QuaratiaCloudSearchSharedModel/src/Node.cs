/*
 * Enumerations classifying nodes, pages and shortcuts, with aliases reusing existing values, such
 * as Project equalling File.
 */
using System.Numerics;

using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Shared.Model;

public enum NodeType
{
    Folder,
    File,
    WorkspaceRoot,
    OrganizationRoot,
    Shortcut,
    Project = File,
    Filesystem = WorkspaceRoot,
    Workspace = WorkspaceRoot,
    Organization = OrganizationRoot
}

public enum PageType { Rp, Canvas, Doc, Artboard, RpFile = Rp, PrototypeAndDesign = Rp, Prototype = Canvas, FlowDocument = Doc, ExineFormPage = Artboard }
public enum ShortcutType
{
    Rp,
    TeamRp,
    Lib,
    TeamLib,
    Expo,
    /// <summary>
    /// No member has the value 5; Document through Filesystem follow on as 7 to 10.
    /// </summary>
    Whiteboard = 6,
    Document,
    Design,
    Bookmark,
    Filesystem,
    QuaratiaLibraryPackage = Lib
}
