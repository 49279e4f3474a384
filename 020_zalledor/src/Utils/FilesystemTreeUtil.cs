/*
 * Builds the JSON tree sent to the client for one filesystem hierarchy. Each node becomes either a
 * file node or a workspace/folder node, files rejected by an optional predicate are dropped, and
 * each parent's children list is then filled from its child identities. A separate helper places
 * several such trees under one synthetic Workspaces node.
 */
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

namespace zalledor.Utils
{
    public static class FilesystemTreeUtil
    {
        public static TreeNodeJs GetNodeObject(FilesystemJs filesystem, bool explicitlyJoined, FilesystemNodeHierarchy hierarchy, Predicate<FilesystemNode>? projectPredicate)
        {
            /*
             Step 1:

             Turn all node IDs into node JS objects, children deferred for linked list though

            */
            List<FilesystemNode>? filteredNodes = null;
            // Without a predicate, filteredNodes stays null and every file is shown.
            if (projectPredicate != null)
            {
                // Every non-file node passes this filter, so only files can fail it.
                var nodes = hierarchy.AllNodes.Where(node => !node.IsFile || projectPredicate(node));
                if (nodes.Any())
                {
                    var parentsToShow = new HashSet<FilesystemNode>();
                    foreach (var node in nodes)
                    {
                        var curr = node.Parent;
                        while (curr != null)
                        {
                            parentsToShow.Add(curr);
                            curr = curr.Parent;
                        }
                    }
                    // filteredNodes is the set to hide: nodes that were neither kept above nor are
                    // ancestors of a kept node. Since all folders are kept, it ends up holding the
                    // files the predicate rejects.
                    filteredNodes = [.. hierarchy.AllNodes.Where(node => !nodes.Contains(node) && !parentsToShow.Contains(node))];
                }
            }

            var identityToJs = new Dictionary<int, TreeNodeJs>();
            foreach (var node in hierarchy.AllNodes)
            {
                // Add node to dictionary
                if (node.IsFile)
                {
                    if (filteredNodes?.Contains(node) != true)
                    {
                        // The major version falls back to 8 when the file's repository or its
                        // RpVersion is missing.
                        var rpmajorversion = node.TargetShortcut.Repository?.RpVersion == null ? 8 : new AxVersion(node.TargetShortcut.Repository.RpVersion).Major;

                        if (node.TargetShortcut.Type is not FileType.TeamRp and not FileType.TeamLib)
                        {
                            // For types other than TeamRp and TeamLib, a prototype revision that
                            // parses to a version overrides the major version. A missing prototype
                            // passes 0 to the parser.
                            if (AxVersion.TryParseFromRevision(node.TargetShortcut.TargetPrototype?.RevisionDirNumber ?? 0, out var proRevMajorVersion))
                                rpmajorversion = proRevMajorVersion.Major;
                        }

                        // The display name appends the shortcut, so node "Home" with shortcut X1
                        // gives "Home (X1)".
                        identityToJs[node.Identity] = new TreeNodeFileJs
                        {
                            name = node.Name + " (" + node.TargetShortcut.Shortcut + ")",
                            id = node.TargetShortcut.Shortcut.ToString(),
                            filetype = node.TargetShortcut.Type.ToString(),
                            rpmajorversion = rpmajorversion.ToString(),
                        };
                    }
                }
                else
                {
                    // The root node takes the filesystem's display name and the favorite and
                    // default flags. Other non-file nodes are folders, and they are invite-only
                    // when the default mapping type is None.
                    identityToJs[node.Identity] = new TreeNodeWorkspaceJs
                    {
                        name = node.IsRoot ? filesystem.DisplayName ?? "" : node.Name,
                        id = node.Id.ToString(),
                        explicitlyJoined = explicitlyJoined,
                        isFavorite = node.IsRoot && filesystem.IsFavorite,
                        defaultWorkspace = node.IsRoot && filesystem.IsDefaultFs,
                        isFolder = !node.IsRoot,
                        inviteOnly = !node.IsRoot && filesystem.DefaultMappingType == FilesystemDefaultMappingType.None
                    };
                }
            }

            /*
             Step 2:

             Iterate through all nodes and load the Js nodes into each parent's list
            */
            var parentNodes = hierarchy.AllNodes.Where(n => n.Children.Count > 0);
            foreach (var parentNode in parentNodes)
            {
                if (identityToJs.TryGetValue(parentNode.Identity, out var parentJsNode))
                {
                    // Child identities with no JS node, meaning hidden files, are skipped. The
                    // order follows parentNode.Children.
                    var children = parentNode.Children.Where(childIdentity => identityToJs.ContainsKey(childIdentity)).Select(childIdentity => identityToJs[childIdentity]);
                    parentJsNode.children = [.. children];
                }
            }
            // Through the children lists, the root's JS node now reaches the whole tree.
            return identityToJs[hierarchy.GetRoot().Identity];
        }

        /// <summary>
        /// Wraps the given workspace trees as children of a synthetic top node named Workspaces,
        /// which is neither a folder nor invite-only.
        /// </summary>
        public static TreeNodeJs GetRootWorkspaceNode(List<TreeNodeJs> workspaceNodes)
        {
            return new TreeNodeWorkspaceJs
            {
                name = "Workspaces",
                children = workspaceNodes,
                id = Guid.Empty.ToString(),
                isFolder = false,
                inviteOnly = false
            };
        }
    }
}
