using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Provides O(1) hierarchical queries using preorder/postorder numbering from O(N) index build
    /// </summary>
    public class FilesystemNodeHierarchy
    {
        /// <summary>
        /// Keyed by node Identity; building throws on duplicate identities because ToDictionary
        /// rejects repeated keys.
        /// </summary>
        private readonly Dictionary<int, FilesystemNode> _NodesById;
        /// <summary>
        /// Pre and Post come from one shared counter, so a node's descendants are exactly the nodes
        /// whose Pre and Post both fall strictly between its own. Order is the index within the
        /// parent's Children list, and Level is the depth below the root that started the walk.
        /// </summary>
        private readonly Dictionary<int, (int Pre, int Post, int Order, int Level)> _NodeInfos = new Dictionary<int, (int Pre, int Post, int Order, int Level)>();
        /// <summary>
        /// Cached by GetRoot on first call and never cleared.
        /// </summary>
        private int? _RootIdentity;
        /// <summary>
        /// Starts at 1 and is never reset, so each node takes two consecutive-or-spaced numbers
        /// across all roots.
        /// </summary>
        private int _Counter = 1;

        public IEnumerable<FilesystemNode> AllNodes => _NodesById.Values;

        public IEnumerable<FilesystemNode> Files => AllNodes.Where(n => n.IsFile);

        public IEnumerable<FilesystemNode> Folders => AllNodes.Where(n => n.IsFolder);

        public static FilesystemNodeHierarchy Build(Filesystem fs, NHibernate.ISession session, bool includeDeleted = false)
        {
            return Build(FilesystemNode.GetRootFolderForFilesystem(fs, session), session, includeDeleted);
        }

        public static FilesystemNodeHierarchy Build(System.Guid filesystemId, NHibernate.ISession session, bool includeDeleted = false)
        {
            var nodes = FilesystemNode.GetNodesForFilesystem(filesystemId, includeDeleted, session);
            return Build(nodes);
        }

        public static FilesystemNodeHierarchy Build(FilesystemNode root, NHibernate.ISession session, bool includeDeleted = false)
        {
            // The root is appended after its descendants; the constructor finds it again as the
            // node whose parent is missing from the set.
            var nodes = FilesystemNode.GetAllDescendantsOrdered(root, includeDeleted, includeFolders: true, session).Append(root);
            return Build(nodes);
        }

        public static Dictionary<System.Guid, FilesystemNodeHierarchy> Build(
            IEnumerable<System.Guid> filesystemIds, NHibernate.ISession session, bool includeDeleted = false)
        {
            var nodes = FilesystemNode.GetNodesForFilesystems(filesystemIds, includeDeleted, session);
            // Filesystems that return no nodes get no entry in the dictionary.
            return nodes.GroupBy(n => n.Filesystem.Id, n => n).ToDictionary(g => g.Key, Build);
        }

        public static FilesystemNodeHierarchy Build(IEnumerable<FilesystemNode> nodes)
        {
            return new FilesystemNodeHierarchy(nodes);
        }

        private FilesystemNodeHierarchy(IEnumerable<FilesystemNode> nodes)
        {
            var nodeList = nodes.ToList();
            _NodesById = nodeList.ToDictionary(n => n.Identity);

            // A node counts as a root when its parent is null or not loaded, so a partial load
            // yields several roots, each numbered as a separate tree.
            var rootNodes = nodeList.Where(n => n.Parent == null || !_NodesById.ContainsKey(n.Parent.Identity)).ToList();
            if (rootNodes.Count == 0)
                throw new ArgumentException("No root nodes found. The provided nodes form a cycle or all nodes have parents outside the provided set.");

            // Nodes not reachable from any root through Children get no numbers, and the query
            // methods treat them as not found.
            foreach (var root in rootNodes)
                BuildRanges(root);
        }

        /// <summary>
        /// Recursive depth-first walk. A child listed in Children but not loaded is skipped, and
        /// its index is still consumed, so Order values can have gaps.
        /// </summary>
        private void BuildRanges(FilesystemNode node, int order = 0, int depth = 0)
        {
            // Example: a root with two leaf children gets root (1,6), first child (2,3) and second
            // child (4,5).
            int pre = _Counter++;
            if (node.Children != null)
            {
                for (int i = 0; i < node.Children.Count; i++)
                {
                    var childId = node.Children[i];
                    if (_NodesById.TryGetValue(childId, out var child))
                        BuildRanges(child, i, depth + 1);
                }
            }
            int post = _Counter++;
            _NodeInfos[node.Identity] = (pre, post, order, depth);
        }

        /// <summary>
        /// O(1) operation - checks if potentialDescendant is a descendant of potentialAncestor
        /// </summary>
        public bool IsDescendant(FilesystemNode potentialDescendant, FilesystemNode potentialAncestor)
        {
            if (!_NodeInfos.TryGetValue(potentialDescendant.Identity, out var descInfo) ||
                !_NodeInfos.TryGetValue(potentialAncestor.Identity, out var ancInfo))
                throw new ArgumentException("One or both nodes not found in the hierarchy");
            // Strict comparisons, so a node is never its own descendant.
            return descInfo.Pre > ancInfo.Pre && descInfo.Post < ancInfo.Post;
        }

        public bool ContainsNode(int nodeId) => _NodesById.ContainsKey(nodeId);

        /// <summary>
        /// Returns all descendants. If ordered=true, sorts by size then order. If ordered=false, returns unordered.
        /// </summary>
        public IEnumerable<FilesystemNode> GetDescendants(FilesystemNode node, bool ordered = true)
        {
            if (!_NodeInfos.TryGetValue(node.Identity, out var nodeInfo))
                throw new ArgumentException("Node not found in the hierarchy");

            // Scans every indexed node, so the cost grows with the size of the hierarchy and is
            // not constant.
            var descendants = _NodeInfos.Where(kvp => kvp.Value.Pre > nodeInfo.Pre && kvp.Value.Post < nodeInfo.Post);

            // Post minus Pre grows with subtree size, so leaves (span 1) come first, then larger
            // subtrees, with ties broken by sibling index.
            if (ordered)
                return descendants.OrderBy(kvp => kvp.Value.Post - kvp.Value.Pre)
                                 .ThenBy(kvp => kvp.Value.Order)
                                 .Select(kvp => _NodesById[kvp.Key]);

            return descendants.Select(kvp => _NodesById[kvp.Key]);
        }

        /// <summary>
        /// Returns direct children of the specified node, ordered by child order
        /// </summary>
        public IEnumerable<FilesystemNode> GetChildren(FilesystemNode node)
        {
            if (!_NodeInfos.TryGetValue(node.Identity, out var parentInfo))
                throw new ArgumentException("Node not found in the hierarchy");

            // The Level check keeps only direct children out of all descendants. Each call is a
            // full scan.
            return _NodeInfos.Where(kvp => kvp.Value.Level == parentInfo.Level + 1 &&
                                         kvp.Value.Pre > parentInfo.Pre &&
                                         kvp.Value.Post < parentInfo.Post)
                             .OrderBy(kvp => kvp.Value.Order)
                             .Select(kvp => _NodesById[kvp.Key]);
        }

        /// <summary>
        /// O(1) operation - checks if child is a direct child of parent
        /// </summary>
        public bool IsChild(FilesystemNode parent, FilesystemNode child)
        {
            if (!_NodeInfos.TryGetValue(parent.Identity, out var parentInfo) ||
                !_NodeInfos.TryGetValue(child.Identity, out var childInfo))
                throw new ArgumentException("One or both nodes not found in the hierarchy");
            // Level is measured from the root that started each walk, so this holds only within
            // one tree.
            return childInfo.Pre > parentInfo.Pre && childInfo.Post < parentInfo.Post && childInfo.Level == parentInfo.Level + 1;
        }

        /// <summary>
        /// O(1) operation - checks if node has no children (is a leaf node)
        /// </summary>
        public bool IsLeaf(FilesystemNode node)
        {
            if (!_NodeInfos.TryGetValue(node.Identity, out var info))
                throw new ArgumentException("Node not found in the hierarchy");

            // A leaf gets no numbers between its own, so Post is exactly Pre plus 1, as in (2,3)
            // above.
            return info.Post - info.Pre == 1;
        }

        /// <summary>
        /// Gets the root node of the hierarchy
        /// </summary>
        public FilesystemNode GetRoot()
        {
            // With several roots, this picks the first root walked, which has the lowest Pre. It
            // throws if nothing was indexed.
            var rootId = _RootIdentity ?? _NodeInfos.OrderBy(kvp => kvp.Value.Pre).First().Key;

            _RootIdentity = rootId;

            return _NodesById[rootId];
        }

        /// <summary>
        /// Builds a path string for the given node by traversing up the hierarchy to the root
        /// </summary>
        /// <param name="node">The node to build the path for</param>
        /// <param name="excludeSelf">Whether to exclude the node itself from the path</param>
        /// <param name="excludeRoot">Whether to exclude the root node from the path</param>
        /// <returns>The constructed path string using "/" as separator</returns>
        public string GetPath(FilesystemNode node, bool excludeSelf = false, bool excludeRoot = false)
        {
            int nodeId = node.Identity;
            if (!_NodeInfos.TryGetValue(nodeId, out var targetInfo))
                throw new ArgumentException($"Cannot build path: node {nodeId} not found in the hierarchy");

            // Get ancestors based on pre/post ordering
            var ancestors = _NodeInfos
                .Where(kvp => kvp.Value.Pre < targetInfo.Pre && kvp.Value.Post > targetInfo.Post)
                .OrderBy(kvp => kvp.Value.Pre) // Order from root to deepest ancestor
                .Select(kvp => _NodesById[kvp.Key]);

            if (!excludeSelf)
                ancestors = ancestors.Append(node);

            var pathNodes = ancestors.ToList();
            
            if (pathNodes.Count == 0)
                return string.Empty;

            // Track if this is an absolute path (starts with /)
            var firstNode = pathNodes.FirstOrDefault();
            // The path starts with "/" only when the first node reports IsRoot. When the first
            // node is just the topmost loaded node, the path is relative.
            var isAbsolutePath = firstNode?.IsRoot == true;

            // Build path from non-empty names only
            var validNames = pathNodes.Select(n => n.Name)
                                     .Where((n, i) => !string.IsNullOrEmpty(n) || (excludeRoot && i == 0));
            
            // With excludeRoot the first node's name is kept by the filter, so Skip drops exactly
            // that node. With excludeSelf and no ancestors, this point is never reached
            // because an empty list returns early.
            if (excludeRoot)
                validNames = validNames.Skip(1);
            
            var nonRootPath = string.Join("/", validNames);

            // Prefix with "/" if the original path was absolute (starts with root)
            return isAbsolutePath ? "/" + nonRootPath : nonRootPath;
        }

        /// <summary>
        /// Gets a list of ancestors for the given node
        /// </summary>
        /// <param name="node">The node to get ancestry for</param>
        /// <param name="excludeSelf">Whether to exclude the node itself from the ancestry</param>
        /// <param name="excludeRoot">Whether to exclude the root node from the ancestry</param>
        /// <returns>List of ancestor nodes ordered from root to deepest ancestor</returns>
        public IList<FilesystemNode> GetAncestry(FilesystemNode node, bool excludeSelf = false, bool excludeRoot = false)
        {
            int nodeId = node.Identity;
            if (!_NodeInfos.TryGetValue(nodeId, out var targetInfo))
                throw new ArgumentException($"Cannot get ancestry: node {nodeId} not found in the hierarchy");

            // Get ancestors based on pre/post ordering
            var ancestors = _NodeInfos
                .Where(kvp => kvp.Value.Pre < targetInfo.Pre && kvp.Value.Post > targetInfo.Post)
                .OrderBy(kvp => kvp.Value.Pre) // Order from root to deepest ancestor
                .Select(kvp => _NodesById[kvp.Key]);

            if (!excludeSelf)
                ancestors = ancestors.Append(node);

            // Unlike GetPath, this drops the first node even if it is the node itself, so
            // excludeRoot on a root returns an empty list.
            if (excludeRoot)
                ancestors = ancestors.Skip(1);

            var result = new List<FilesystemNode>();
            result.AddRange(ancestors);
            return result;
        }
    }
}
