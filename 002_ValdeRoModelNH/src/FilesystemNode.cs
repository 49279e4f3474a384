/*
 * Stores a tree of folder and file nodes for each filesystem through NHibernate. Each node points
 * to its Parent and also keeps an ordered list of child Identity values in Children, and sibling
 * order comes from that list. Creation saves a node first and then splices it into the parent's
 * Children through InsertRange, which also sets the node's Parent and Filesystem. Tree queries
 * load every node of a filesystem at once and rebuild the order in memory by walking Children;
 * ancestor and cycle checks use recursive SQL written for either MariaDB or a bracket-quoting
 * dialect. MarkDeleted soft-deletes nodes with their descendants, detaches them from their parents
 * and retires their shortcuts, while the remaining helpers count files and derive names.
 */
using ValdeRo.Config;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH;

public partial class FilesystemNode : IdObject
{
    /// <summary>
    /// Integer key that parents store in Children and that the raw SQL below matches against the
    /// identity column; it is separate from the Guid Id used by GetNodeById and GetNodesByIds.
    /// </summary>
    public virtual int Identity { get; set; }
    public virtual Filesystem Filesystem { get; set; } = null!;
    /// <summary>
    /// Null only for a filesystem's root folder; IsRoot and GetRootFolderForFilesystem both rely on
    /// that, together with NodeType being Folder.
    /// </summary>
    public virtual FilesystemNode? Parent { get; set; }
    /// <summary>
    /// Set for file nodes made by CreateFileNode; SetPropertiesForEntries dereferences it on every
    /// file node, and CleanUpShortcuts retires it when the node is deleted.
    /// </summary>
    public virtual ShortcutKey? TargetShortcut { get; set; }
    public virtual string Name { get; set; } = null!;
    /// <summary>
    /// New nodes default to Folder, so a file node needs this set explicitly, as
    /// CreateFileOrFolderNode does.
    /// </summary>
    public virtual Type NodeType { get; set; } = Type.Folder;
    public virtual DateTime? ModifiedOn { get; set; }
    /// <summary>
    /// A non-null value marks a soft-deleted node: queries skip it unless includeDeleted is true,
    /// and InsertRange refuses to add children under it.
    /// </summary>
    public virtual DateTime? DeletedOn { get; set; }
    /// <summary>
    /// MarkDeleted's bulk HQL update raises this by one on every descendant it marks deleted.
    /// </summary>
    public virtual int Version { get; set; }

    /// <summary>
    /// Ordered identities of this node's children, and the only source of sibling order for the
    /// ordered queries and traversals. An identity listed here whose node is not loaded, or is
    /// filtered out, is skipped during traversal together with its subtree.
    /// </summary>
    public virtual List<int> Children { get; set; } = [];

    /// <summary>
    /// Enforced when a node is created and when CleanUpShortcuts truncates a shortcut name; Rename
    /// does not check it. A 249-character name fails creation, while a 248-character name is
    /// accepted.
    /// </summary>
    public const int MAX_NAME_LENGTH = 248;
    /// <summary>
    /// InsertRange compares this with the child count before the insert, so a parent holding 4999
    /// children still accepts a whole range in a single call.
    /// </summary>
    public const int MAX_CHILDREN = 5000;
    public const int MAX_FREE_WHITEBOARDS_FOR_CLOUD = 3;
    public const int MAX_FREE_DOCUMENTS_FOR_CLOUD = 10;
    public const int MAX_FREE_TEMPLATES_FOR_CLOUD = 1;
    public const int MAX_FREE_LIBRARIES_FOR_CLOUD = 1;
    /// <summary>
    /// Joins ancestor names in GetFullPath and GetParentPath, and also stands alone as the root's
    /// path.
    /// </summary>
    public const string PATH_SEPARATOR = "/";

    public enum Type
    {
        Folder = 0,
        File = 1
    }

    /// <summary>
    /// DeletedNodes lists the descendants first and then the nodes passed in; FromFolders holds the
    /// parents the nodes were removed from, and FromFoldersParents holds those parents' own
    /// parents.
    /// </summary>
    public record MarkDeletedResult(IEnumerable<FilesystemNode> DeletedNodes, IEnumerable<FilesystemNode> FromFolders, IEnumerable<FilesystemNode> FromFoldersParents);

    /// if the node is the root folder of the filesystem
    public virtual bool IsRoot => NodeType == Type.Folder && Parent == null;

    /// if the node is a file
    public virtual bool IsFile => NodeType == Type.File;

    /// if the node is a folder
    public virtual bool IsFolder => NodeType == Type.Folder;

    /// <summary>
    /// Places the new folder at index 0 of the root folder of the given filesystem, looking the
    /// root up by Parent being null.
    /// </summary>
    public static FilesystemNode CreateFolderNode(Filesystem filesystem, string name, ISession session)
        => CreateFolderNode(GetRootFolderForFilesystem(filesystem, session), name, session: session);

    /// <summary>
    /// Shared path for file and folder creation: it checks the name length, saves the node (as the
    /// insert helpers require before insertion), and then places it. A non-null insertAfter always
    /// wins over insertLocation.
    /// </summary>
    private static FilesystemNode CreateFileOrFolderNode(FilesystemNode parent, Type nodeType, string name, ISession session, InsertLocation insertLocation = InsertLocation.Start, string? insertAfter = null, ShortcutKey? shortcutKey = null)
    {
        // Checked before anything is saved, so an overlong name leaves no row behind.
        if (name.Length > MAX_NAME_LENGTH)
            throw new ArgumentException($"Name exceeds maximum length of {MAX_NAME_LENGTH}");

        var newNode = new FilesystemNode {
            Filesystem = parent.Filesystem,
            Parent = parent,
            NodeType = nodeType,
            Name = name,
            TargetShortcut = shortcutKey
        };

        // The new node is saved before the parent's Children is changed, so the node exists in the
        // session by the time its Identity is recorded in the parent.
        session.Save(newNode);

        if (insertAfter != null) {
            FilesystemNode? afterNode = null;
            // An empty insertAfter skips the lookup and so falls through to insertion at index 0.
            if (!string.IsNullOrEmpty(insertAfter)) {
                // The value is tried as a shortcut parameter first and only then as a node Guid; a
                // value that parses as neither leaves afterNode null.
                if (Config.ShortcutParameter.TryParse(insertAfter, out var shortcut))
                    afterNode = GetFromTargetShortcut(shortcut, session);
                else if (Guid.TryParse(insertAfter, out Guid insertAfterNodeId))
                    afterNode = GetNodeById(insertAfterNodeId, session);
            }

            // An anchor that cannot be resolved places the node at the start; InsertRangeAfter
            // also uses the start when the anchor is not among this parent's children.
            if (afterNode != null) {
                parent.InsertAfter(afterNode, newNode, session);
            } else {
                parent.Insert(0, newNode, session);
            }
        } else if (insertLocation == InsertLocation.Start) {
            // InsertLocation.Start puts the node at index 0, and any other location appends it
            // after the current last child.
            parent.Insert(0, newNode, session);
        } else {
            parent.Add(newNode, session);
        }
        
        return newNode;
    }

    /// <summary>
    /// The file node takes its name from the shortcut and links to that shortcut, so renaming the
    /// shortcut later does not rename the node.
    /// </summary>
    public static FilesystemNode CreateFileNode(FilesystemNode parent, ShortcutKey shortcutKey, ISession session, InsertLocation insertLocation = InsertLocation.Start, string? insertAfter = null)
        => CreateFileOrFolderNode(parent, Type.File, shortcutKey.Name, session, insertLocation, insertAfter, shortcutKey);

    public static FilesystemNode CreateFolderNode(FilesystemNode parent, string name, ISession session, InsertLocation insertLocation = InsertLocation.Start, string? insertAfter = null)
        => CreateFileOrFolderNode(parent, Type.Folder, name, session, insertLocation, insertAfter);

    /// <summary>
    /// Builds the single parentless folder of a filesystem with an empty name. GetFullPath depends
    /// on that empty name to produce "/" for the root. The session is flushed at once so the row is
    /// written before the method returns.
    /// </summary>
    public static FilesystemNode CreateRootFolderForFilesystem(Filesystem fs, ISession session)
    {
        var rootFolder = new FilesystemNode() {
            Filesystem = fs,
            Parent = null,
            Name = "",
            NodeType = Type.Folder
        };

        session.Save(rootFolder);
        session.Flush();

        return rootFolder;
    }

    /// Gets the child node at the specified index from this node's children list.
    public virtual FilesystemNode? GetChildAt(int index, ISession session)
    {
        // An index outside 0..Count-1 returns null rather than throwing.
        if (index < 0 || index >= Children.Count) {
            return null;
        }
        int childIdentity = Children[index];
        // Looks the child up by its Identity with no filter on DeletedOn, so a soft-deleted child
        // listed here is still returned.
        return session.QueryOver<FilesystemNode>().Where(node => node.Identity == childIdentity).SingleOrDefault();
    }

    /// Does not do any validation
    public virtual void Rename(string newName, ISession session)
    {
        // Neither the length nor the uniqueness of the name is checked, unlike
        // CreateFileOrFolderNode.
        Name = newName;
        session.Save(this);
    }

    /// Returns the child nodes in the order of the parent's Children list, optionally including deleted nodes.
    public static IOrderedEnumerable<FilesystemNode> GetChildNodes(FilesystemNode parentNode, bool includeDeleted, ISession session)
    {
        // Direct children are matched on the Parent reference; sorting happens afterwards in
        // memory.
        var query = session.QueryOver<FilesystemNode>().Where(node => node.Parent == parentNode);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        // Each node is ranked by the position of its Identity in parentNode.Children. A child not
        // listed there gets -1 and sorts first, and OrderBy is stable. Example: Children [7,3] and
        // query results 3,7,9 give the order 9,7,3.
        return query.List().OrderBy(node => parentNode.Children.IndexOf(node.Identity));
    }

    /// <summary>
    /// Gathers the children of several parents in one IN query; the results are not ordered by any
    /// Children list.
    /// </summary>
    public static IList<FilesystemNode> GetChildNodes(IEnumerable<FilesystemNode> nodes, bool includeDeleted, ISession session)
    {
        var query = session.QueryOver<FilesystemNode>().WhereRestrictionOn(node => node.Parent).IsIn(nodes.ToList());

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List();
    }

    public static IOrderedEnumerable<FilesystemNode> GetFilesForNode(FilesystemNode parentNode, bool includeDeleted, ISession session)
    {
        // Matches on the parent's Identity instead of the entity reference, then keeps only file
        // nodes; the ordering works the same way as in GetChildNodes.
        var query = session.QueryOver<FilesystemNode>()
            .Where(node => node.Parent.Identity == parentNode.Identity && node.NodeType == Type.File);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List().OrderBy(node => parentNode.Children.IndexOf(node.Identity));
    }

    public static IList<FilesystemNode> GetFilesForNodes(IEnumerable<FilesystemNode> nodes, bool includeDeleted, ISession session)
    {
        // The parents are passed as their Identity values, and only file nodes are returned, in
        // query order.
        var query = session.QueryOver<FilesystemNode>()
            .WhereRestrictionOn(fsNode => fsNode.Parent.Identity)
            .IsIn(nodes.Select(n => n.Identity).ToList())
            .Where(fsNode => fsNode.NodeType == Type.File);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List();
    }

    public static IOrderedEnumerable<FilesystemNode> GetFoldersForNode(FilesystemNode parentNode, bool includeDeleted, ISession session)
    {
        // Same as GetFilesForNode but keeps only folders, with the ordering taken from
        // parentNode.Children.
        var query = session.QueryOver<FilesystemNode>().Where(node => node.Parent == parentNode && node.NodeType == Type.Folder);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List().OrderBy(node => parentNode.Children.IndexOf(node.Identity));
    }

    public static IList<FilesystemNode> GetFoldersForNodes(IEnumerable<FilesystemNode> nodes, bool includeDeleted, ISession session)
    {
        // Folder counterpart of GetFilesForNodes, matching parents by entity reference; no
        // ordering is applied.
        var query = session.QueryOver<FilesystemNode>().WhereRestrictionOn(fsNode => fsNode.Parent).IsIn(nodes.ToList()).Where(fsNode => fsNode.NodeType == Type.Folder);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List();
    }

    public static IList<FilesystemNode> GetNodesForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session)
        => GetNodesForFilesystem(filesystem.Id, includeDeleted, session);

    /// <summary>
    /// Returns every node of the filesystem, including its root folder, in no particular order.
    /// </summary>
    public static IList<FilesystemNode> GetNodesForFilesystem(Guid filesystemId, bool includeDeleted, ISession session)
    {
        var query = session.QueryOver<FilesystemNode>().Where(node => node.Filesystem.Id == filesystemId);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List();
    }

    public static IList<FilesystemNode> GetNodesForFilesystemWithUsers(Guid filesystemId, bool includeDeleted, ISession session)
    {
        // Eager-fetches each file's shortcut and that shortcut's user in the same query;
        // DistinctRootEntity then collapses duplicate node rows the joins can produce into one
        // entity each.
        var query = session
            .QueryOver<FilesystemNode>()
            .Where(node => node.Filesystem.Id == filesystemId)
            .Fetch(SelectMode.Fetch, n => n.TargetShortcut)
            .Fetch(SelectMode.Fetch, n => n.TargetShortcut.User)
            .TransformUsing(NHibernate.Transform.Transformers.DistinctRootEntity);

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return query.List();
    }

    public static IList<FilesystemNode> GetNodesForFilesystems(IEnumerable<Guid> filesystemIds, bool includeDeleted, ISession session)
    {
        // Duplicate ids are removed before they are put into the IN list.
        var uniqueFilesystemIds = filesystemIds.Distinct().ToList();
        var query = session.QueryOver<FilesystemNode>()
                           .WhereRestrictionOn(x => x.Filesystem.Id)
                           .IsIn(uniqueFilesystemIds.ToList());

        if (!includeDeleted) {
            query = query.Where(x => x.DeletedOn == null);
        }

        return query.List();
    }

    public static IList<FilesystemNode> GetFilesForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session, FileType? shortcutType = null)
    {
        // Matches by filesystem Id and keeps file nodes only; folders are never returned.
        var query = session.QueryOver<FilesystemNode>()
            .Where(node => node.Filesystem.Id == filesystem.Id && node.NodeType == Type.File);
        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        if (shortcutType != null) {
            ShortcutKey? shortcutKeyAlias = null;
            // JoinAlias defaults to an inner join, so once a type is given, file nodes without a
            // shortcut drop out of the result.
            query = query.JoinAlias(node => node.TargetShortcut, () => shortcutKeyAlias)
                        .Where(() => shortcutKeyAlias!.Type == shortcutType);
        }

        return query.List();
    }

    public static Dictionary<Filesystem, List<ShortcutKey>> GetFilesForFilesystems(List<Guid> filesystemIds, bool includeDeleted,
        ISession session)
    {
        // One query for all the filesystems; grouping then happens in memory.
        var query = session.QueryOver<FilesystemNode>()
                           .WhereRestrictionOn(node => node.Filesystem.Id)
                           .IsIn(filesystemIds)
                           .Where(node => node.NodeType == Type.File);
        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        // Groups by the Filesystem entity of each node, which NHibernate keeps as one instance per
        // id within a session. Each list holds the nodes' shortcuts in query order, and it can
        // include null for a file node that has none.
        return query.List()
                    .GroupBy(node => node.Filesystem, node => node.TargetShortcut)
                    .ToDictionary(group => group.Key, group => group.ToList());
    }

    /// <summary>
    /// Collects the files of filesystems the user owns and, on request, files from filesystems
    /// shared with them. The list is filled in that order and counted by GetNumberOfFilesForUser.
    /// </summary>
    public static IList<FilesystemNode> GetFilesForUser(User user, Guid subInstanceId, bool includeSharedFromOther,
        bool includeDeleted, ISession session)
    {
        List<FilesystemNode> files = new();
        var query = session.QueryOver<FilesystemNode>().Where(node => node.NodeType == Type.File);
        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        // JoinQueryOver switches the restriction to the Filesystem side, so the filter keeps the
        // owner's filesystems only.
        files.AddRange(query.JoinQueryOver(node => node.Filesystem).Where(fs => fs.User == user).List());

        if (includeSharedFromOther) {
            IEnumerable<Filesystem?> sharedFilesystems;
            var userType = user.GetType(subInstanceId);

            // Sub-instance admin roles, which also require IsSubInstanceUser, see every filesystem
            // of the sub-instance that they do not own; every other user sees only the shared
            // mappings they have accepted.
            if (user.IsSubInstanceUser && userType is User.UserType.SubInstanceAdmin or User.UserType.SubInstanceSuperAdmin or User.UserType.SubInstanceTechnicalAdmin) {
                sharedFilesystems = Filesystem.GetAllSubInstanceFilesystems(subInstanceId, false, session).Where(fs => fs.User != user);
            } else {
                sharedFilesystems = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session).Select(sfm => sfm.Filesystem);
            }

            foreach (var fs in sharedFilesystems) {
                // Runs one query for each shared filesystem, passing the same includeDeleted flag.
                files.AddRange(GetFilesForFilesystem(fs, includeDeleted, session));
            }
        }

        return files;
    }

    /// <summary>
    /// The root is the filesystem's only folder with no parent. SingleOrDefault returns null when
    /// there is none and throws when the query finds more than one.
    /// </summary>
    public static FilesystemNode GetRootFolderForFilesystem(Filesystem filesystem, ISession session)
        => session.QueryOver<FilesystemNode>()
                    .Where(node => node.Filesystem.Id == filesystem.Id && node.Parent == null && node.NodeType == Type.Folder)
                    .SingleOrDefault();

    /// <summary>
    /// Fetches the root folders of several filesystems in one query, at most one per filesystem
    /// under the single-root rule, in no particular order.
    /// </summary>
    public static IList<FilesystemNode> GetRootFoldersForFilesystems(IEnumerable<Guid> filesystemIds, ISession session)
    {
        var idList = filesystemIds.ToList();
        return session.QueryOver<FilesystemNode>()
            .WhereRestrictionOn(node => node.Filesystem.Id)
            .IsIn(idList)
            .And(node => node.Parent == null && node.NodeType == Type.Folder)
            .List<FilesystemNode>();
    }

    /// <summary>
    /// Wraps the filesystem in a one-element list and delegates to the id-based overload.
    /// </summary>
    public static IList<FilesystemNode> GetFoldersForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session)
        => GetFoldersForFilesystems([filesystem], includeDeleted, session);

    public static IList<FilesystemNode> GetFoldersForFilesystems(List<Filesystem> filesystems, bool includeDeleted, ISession session)
        => GetFoldersForFilesystems(filesystems.Select(fs => fs.Id), includeDeleted, session);

    public static IList<FilesystemNode> GetFoldersForFilesystems(IEnumerable<Guid> filesystemIds, bool includeDeleted, ISession session)
    {
        // The ids are de-duplicated before the IN query; the result holds every folder of those
        // filesystems, roots included.
        var distinctIds = filesystemIds.Distinct().ToList();

        var query = session.QueryOver<FilesystemNode>()
                        .WhereRestrictionOn(fsFolder => fsFolder.Filesystem.Id)
                        .IsIn(distinctIds)
                        .Where(node => node.NodeType == Type.Folder);

        if (!includeDeleted) {
            query = query.Where(fsFolder => fsFolder.DeletedOn == null);
        }

        return query.List();
    }

    /// <summary>
    /// Loads the full list and counts it in memory, so the cost grows with the number of files.
    /// </summary>
    public static int GetNumberOfFilesForUser(User user, Guid subInstanceId, bool includeSharedFromOther, bool includeDeleted, ISession session)
        => GetFilesForUser(user, subInstanceId, includeSharedFromOther, includeDeleted, session).Count;

    /// <summary>
    /// Counts in memory as well, after any shortcut-type filter has been applied.
    /// </summary>
    public static int GetNumberOfFilesForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session, FileType? shortcutType = null)
        => GetFilesForFilesystem(filesystem, includeDeleted, session, shortcutType).Count;

    public static int GetNumberOfFilesForNode(FilesystemNode parentNode, bool includeDescendants, bool includeDeleted, ISession session)
    {
        // With descendants, the whole subtree is walked with folders included, so that subfolders
        // are expanded, and then only files are counted.
        if (includeDescendants) {
            return GetAllDescendants(parentNode, includeDeleted, true, session).Count(node => node.IsFile);
        }

        // Without descendants, only the direct file children are counted, with a COUNT query in
        // the database.
        var query = session.QueryOver<FilesystemNode>().Where(node => node.Parent == parentNode && node.NodeType == Type.File);
        if (!includeDeleted) {
            query.Where(node => node.DeletedOn == null);
        }

        return query.RowCount();
    }

    /// Adds a node to the current node
    /// Does not do any validation; the node should be saved before calling this method
    public virtual void Add(FilesystemNode node, ISession session)
        => InsertRange(Children.Count, [node], session);
    /// <summary>
    /// Appends after the current last child, going through the same checks as InsertRange.
    /// </summary>
    public virtual void AddRange(IEnumerable<FilesystemNode> nodes, ISession session)
        => InsertRange(Children.Count, nodes, session);

    /// Inserts a node after a specific node
    /// Does not do any validation; all node should be saved before calling this method
    public virtual void InsertAfter(FilesystemNode after, FilesystemNode node, ISession session)
        => InsertRangeAfter(after, [node], session);
    /// <summary>
    /// Resolves the anchor's position in Children and inserts right after it; an anchor that is not
    /// a child gives index 0. Example: with Children [5,8,9] and anchor 8, the nodes go in at index
    /// 2.
    /// </summary>
    public virtual void InsertRangeAfter(FilesystemNode after, IEnumerable<FilesystemNode> nodes, ISession session)
    {
        int insertIndex = Children.IndexOf(after.Identity);
        if(insertIndex != -1) {
            insertIndex++;
        } else {
            insertIndex = 0;
        }
        InsertRange(insertIndex, nodes, session);
    }

    /// Inserts a node at a specific index
    /// Does not do any validation; the node should be saved before calling this method
    public virtual void Insert(int index, FilesystemNode node, ISession session)
        => InsertRange(index,[node], session);
    /// <summary>
    /// Splices the identities of nodes into Children at the given index and makes this node their
    /// parent. The index must lie in 0..Count, or List.InsertRange throws. Nothing is saved here,
    /// and the nodes' previous parents keep them in their own Children.
    /// </summary>
    public virtual void InsertRange(int index, IEnumerable<FilesystemNode> nodes, ISession session)
    {
        // Both checks run before any change, so a rejected call leaves Children and the nodes
        // untouched.
        if (Children.Count >= MAX_CHILDREN)
            throw new InvalidOperationException("Parent node has reached maximum child limit");

        if (DeletedOn != null)
            throw new InvalidOperationException("Cannot add children to a deleted node");

        // Nodes already listed in Children are skipped, and duplicates within the input keep only
        // their first occurrence. Example: Children [1,2] with input [2,3,3] inserts [3] only.
        // Moving a node within the same parent therefore needs it removed first.
        var nodeList = nodes.Where(node => !Children.Contains(node.Identity))
            .DistinctBy(c => c.Identity)
            .ToList();

        var childrenIdentities = nodeList.Select(d => d.Identity);
        Children.InsertRange(index, childrenIdentities);

        foreach (var n in nodeList) {
            // Sets the Parent and Filesystem of only the nodes that were actually inserted, so a
            // node inserted under a folder of another filesystem moves into that filesystem.
            n.Parent = this;
            n.Filesystem = Filesystem;
        }
    }

    /// <summary>
    /// Returns true when putting nodeToMove under newParent would make it its own ancestor.
    /// </summary>
    public static bool WillCreateCycle(FilesystemNode nodeToMove, FilesystemNode newParent, ISession session)
    {
        // If nodes are in different filesystems, no cycle possible
        if (nodeToMove.Filesystem != newParent.Filesystem) {
            // The filesystems are compared as references; nodes in different filesystems cannot
            // share a chain.
            return false;
        }

        // If the nodes are the same, moving would create a cycle
        if (nodeToMove.Identity == newParent.Identity) {
            // Placing a node under itself counts as a cycle and is caught here without a query.
            return true;
        }

        // Check if moving nodeToMove under newParent would create a cycle
        // by checking if nodeToMove is an ancestor of newParent

        // Determine which recursive keyword to use based on db dialect
        string withKeyword = Config.AxConfig.Current.DbDialect == DbDialect.MariaDB ? "WITH RECURSIVE" : "WITH";
        // MariaDB takes the identity column unquoted, while the other dialect needs it in
        // brackets; the CTE keyword differs between the two in the same way.
        string identityColumn = Config.AxConfig.Current.DbDialect == DbDialect.MariaDB ? "identity" : "[identity]";

        // The recursive query starts at newParent (level 1) and climbs through ParentIdentity. If
        // nodeToMove appears anywhere on that chain, the move would create a cycle. The level
        // limit of 1000 stops recursion over chains that already loop.
        string sql = $"""
                {withKeyword} ancestors AS (
                    SELECT {identityColumn}, ParentIdentity, 1 as Level
                    FROM valdero_FilesystemNode 
                    WHERE {identityColumn} = :newParentId

                    UNION ALL

                    SELECT fn.{identityColumn}, fn.ParentIdentity, a.Level + 1
                    FROM valdero_FilesystemNode fn
                    INNER JOIN ancestors a ON fn.{identityColumn} = a.ParentIdentity
                    -- Prevent infinite recursion in case of existing cycles
                    WHERE a.Level < 1000
                )
                SELECT COUNT(*)
                FROM ancestors 
                WHERE {identityColumn} = :nodeToMoveId
                """;

        // UniqueResult returns an object whose numeric type depends on the driver, so
        // Convert.ToInt32 is used instead of a cast.
        int count = Convert.ToInt32(session.CreateSQLQuery(sql).SetParameter("newParentId", newParent.Identity)
                                         .SetParameter("nodeToMoveId", nodeToMove.Identity).UniqueResult());

        return count > 0;
    }

    /// <summary>
    /// Single-node overload of MarkDeleted.
    /// </summary>
    public static MarkDeletedResult MarkDeleted(FilesystemNode node, ISession session)
        => MarkDeleted([node], session);

    /// Marks a node and all descendants as deleted
    /// This method does not call session.Delete().
    public static MarkDeletedResult MarkDeleted(IEnumerable<FilesystemNode> nodes, ISession session)
    {
        // An empty input returns empty collections without any query or change.
        var nodeList = nodes.ToList();
        if (nodeList.Count == 0) {
            return new MarkDeletedResult([], [], []);
        }

        // Cache the parent nodes before saving to make sure they're still available after deletion
        var nodesWithParent = nodeList.Where(d => d.Parent != null).ToList();
        // Groups the nodes being deleted by their parent's identity, so each parent is loaded once
        // and then loses all of its deleted children in a single pass.
        var parentIdLookup = nodesWithParent.ToLookup(n => n.Parent!.Identity);
        // Loads the parents by identity before anything is marked deleted; nodes without a parent,
        // such as a root, are not detached from anything.
        var parentNodes = GetNodesByIdentities(nodesWithParent.Select(d => d.Parent!.Identity).ToList(), session);

        var fromFolders = new HashSet<FilesystemNode>();
        var fromFoldersParents = new HashSet<FilesystemNode>();

        foreach (var parentNode in parentNodes) {
            fromFolders.Add(parentNode);

            if (parentNode.Parent != null) {
                fromFoldersParents.Add(parentNode.Parent);
            }
            
            foreach (var node in parentIdLookup[parentNode.Identity]) {
                // Only the parent's Children list changes; the deleted node keeps its Parent
                // reference.
                parentNode.Children.Remove(node.Identity);
            }
        }

        // The same timestamp goes on the given nodes here and on their descendants through the
        // bulk update below.
        var now = DateTime.UtcNow;
        foreach (var node in nodeList) {
            node.DeletedOn = now;
            node.ModifiedOn = now;
        }

        // The walk starts from the deleted nodes' own Children, which are still intact, and skips
        // descendants that are already soft-deleted. Folders are included so that their subtrees
        // are reached.
        var allDescendants = GetAllDescendants(nodeList, false, true, session).ToList();
        if (allDescendants.Any()) {
            // A bulk HQL update sets DeletedOn and bumps Version for all descendants in one
            // statement; ModifiedOn on descendants is not touched.
            session.CreateQuery("UPDATE FilesystemNode SET DeletedOn = :now, Version = Version + 1 WHERE Identity IN (:descendantIds)")
                .SetParameter("now", now)
                .SetParameterList("descendantIds", allDescendants.Select(d => d.Identity))
                .ExecuteUpdate();
            
            // Refresh to match actual data in DB
            foreach (var descendant in allDescendants) {
                // The bulk update changes rows without updating loaded entities, so each
                // descendant is refreshed to pick up the new DeletedOn and Version.
                session.Refresh(descendant);
            }
        }

        // Concat is lazy but works over two materialised lists, so enumerating it in
        // CleanUpShortcuts and again through the result yields the same nodes each time.
        var deletedNodes = allDescendants.Concat(nodeList);
        CleanUpShortcuts(deletedNodes, session);
        return new MarkDeletedResult(deletedNodes, fromFolders, fromFoldersParents);
    }

    /// <summary>
    /// For every deleted node that has a shortcut, the shortcut is marked deleted and the node is
    /// renamed after it. All notifications targeting those shortcuts are then removed in a single
    /// call.
    /// </summary>
    private static void CleanUpShortcuts(IEnumerable<FilesystemNode> deletedNodes, ISession session)
    {
        var deletedShortcutsCollection = new List<ShortcutKey>();
        foreach (var node in deletedNodes) {
            var shortcutKey = node.TargetShortcut;
            if (shortcutKey == null) continue;

            shortcutKey.MarkDeleted(session);
            // Cuts the shortcut's own name to 248 characters before it is combined into the node
            // name.
            if (shortcutKey.Name.Length > MAX_NAME_LENGTH) {
                shortcutKey.Name = shortcutKey.Name[..MAX_NAME_LENGTH];
            }
            // The node is renamed to the shortcut name, a hyphen and the shortcut value; for
            // example, name "Plan" and value "abc" give "Plan-abc".
            node.Name = shortcutKey.Name + "-" + shortcutKey.Shortcut;
            deletedShortcutsCollection.Add(shortcutKey);
        }

        Notification.DeleteAllForTargetIds(deletedShortcutsCollection.Select(c => c.Id).ToList(), session);
    }

    /// <summary>
    /// Looks the node up by its Guid Id through Criteria; UniqueResult returns null when nothing
    /// matches.
    /// </summary>
    public static FilesystemNode? GetNodeById(Guid folderId, ISession session)
        => session.CreateCriteria<FilesystemNode>().Add(Restrictions.Eq("Id", folderId)).UniqueResult<FilesystemNode?>();

    public static FilesystemNode? GetNodeByIdentity(int identity, ISession session)
        => session.CreateCriteria<FilesystemNode>().Add(Restrictions.Eq("Identity", identity)).UniqueResult<FilesystemNode?>();

    /// <summary>
    /// An empty list returns at once, so no IN clause with zero items is sent.
    /// </summary>
    public static IList<FilesystemNode> GetNodesByIds(List<Guid> nodeIds, ISession session)
    {
        if (nodeIds.Count == 0)
            return [];

        return session.QueryOver<FilesystemNode>()
            .Where(node => node.Id.IsIn(nodeIds))
            .List();
    }
    
    /// <summary>
    /// Same guard as GetNodesByIds, but matching on the integer Identity.
    /// </summary>
    public static IList<FilesystemNode> GetNodesByIdentities(List<int> folderIdentities, ISession session)
    {
        if (folderIdentities.Count == 0)
            return [];

        return session.QueryOver<FilesystemNode>()
            .Where(node => node.Identity.IsIn(folderIdentities))
            .List();
    }
    
    /// <summary>
    /// Matches by shortcut entity with no filter on DeletedOn, so a deleted node can be returned.
    /// </summary>
    public static FilesystemNode? GetFromTargetShortcut(ShortcutKey targetShortcut, ISession session) 
        => session.QueryOver<FilesystemNode>().Where(node => node.TargetShortcut == targetShortcut).SingleOrDefault();

    public static FilesystemNode? GetFromTargetShortcut(Config.ShortcutParameter shortcut, ISession session)
        => GetFromTargetShortcut(shortcut.Value, session);

    /// <summary>
    /// Joins to the shortcut and compares its Shortcut string; SingleOrDefault gives null when no
    /// node matches.
    /// </summary>
    public static FilesystemNode? GetFromTargetShortcut(string shortcut, ISession session)
        => session.QueryOver<FilesystemNode>()
            .JoinQueryOver(node => node.TargetShortcut)
            .Where(sk => sk.Shortcut == shortcut)
            .SingleOrDefault();

    /// <summary>
    /// Batch form of the shortcut-entity lookup, returning the nodes in query order.
    /// </summary>
    public static IList<FilesystemNode> GetFromTargetShortcut(IEnumerable<ShortcutKey> targetShortcuts, ISession session)
        => session.QueryOver<FilesystemNode>().WhereRestrictionOn(node => node.TargetShortcut)
                    .IsIn(targetShortcuts.ToList()).List();

    /// <summary>
    /// Batch form of the string lookup, matching shortcut values through the join.
    /// </summary>
    public static IList<FilesystemNode> GetFromTargetShortcut(IEnumerable<string> targetShortcuts, ISession session)
        => session.QueryOver<FilesystemNode>()
            .JoinQueryOver(node => node.TargetShortcut)
            .WhereRestrictionOn(sk => sk.Shortcut)
            .IsIn(targetShortcuts.ToList())
            .List();

    public static IEnumerable<FilesystemNode> GetAllDescendantsOrdered(FilesystemNode parent, bool includeDeleted, bool includeFolders, ISession session)
    {
        // Gets the breadth-first descendants and orders them once more by walking from
        // parent.Children.
        var descendants = GetAllDescendants(parent, includeDeleted, includeFolders, session);
        return EnumerateDescendantsOrdered(descendants, parent.Children);
    }

    public static IEnumerable<FilesystemNode> GetAllDescendantsOrdered(IEnumerable<FilesystemNode> parent, bool includeDeleted, bool includeFolders, ISession session)
    {
        var allParents = parent.ToList();

        var descendants = GetAllDescendants(allParents, includeDeleted, includeFolders, session);
        // The queue starts with the children of every parent, in the order the parents are given.
        var allChildrenIdentities = allParents.SelectMany(p => p.Children);
        return EnumerateDescendantsOrdered(descendants, allChildrenIdentities);
    }

    /// Returns all children, first children of current node and then all children in their entirety, then the children of the first child and so on (breadth first search).
    public static IEnumerable<FilesystemNode> GetAllDescendants(FilesystemNode parent, bool includeDeleted, bool includeFolders, ISession session)
    {
        // A parent with no children returns empty without running a query.
        if (parent.Children == null || !parent.Children.Any()) {
            return [];
        }

        // Loads every node of the filesystem that passes the filters and leaves the traversal to
        // pick out the descendants. Any node that a filter removes is not expanded, so its subtree
        // is skipped as well.
        var query = session.QueryOver<FilesystemNode>().Where(node => node.Filesystem.Id == parent.Filesystem.Id);

        if (!includeFolders) {
            query = query.Where(node => node.NodeType == Type.File);
        }

        if (!includeDeleted) {
            query = query.Where(node => node.DeletedOn == null);
        }

        return EnumerateDescendantsOrdered(query.List(), parent.Children);
    }

    public static IEnumerable<FilesystemNode> GetAllDescendants(IEnumerable<FilesystemNode> parents, bool includeDeleted, bool includeFolders, ISession session)
    {
        // Parents that are null or have no children add no filesystem; if none remain, no query is
        // run.
        var filesystems = parents
            .Where(p => p != null && p.Children.Count > 0)
            .Select(p => p.Filesystem)
            .ToList();

        if (filesystems.Count == 0) {
            return [];
        }

        // Loads all nodes of every filesystem involved; duplicate filesystems in the IN list only
        // repeat a value.
        var allNodesQuery = session.QueryOver<FilesystemNode>()
            .WhereRestrictionOn(node => node.Filesystem)
            .IsIn(filesystems);

        if (!includeDeleted) {
            allNodesQuery = allNodesQuery.Where(node => node.DeletedOn == null);
        }

        if (!includeFolders) {
            allNodesQuery = allNodesQuery.Where(node => node.NodeType == Type.File);
        }
        
        return EnumerateDescendantsOrdered(allNodesQuery.List(), parents.SelectMany(n => n.Children));
    }

    /// <summary>
    /// Breadth-first walk over identities: it yields each loaded node and then queues that node's
    /// children. Identities not found in the loaded set are dropped together with their subtrees.
    /// Example: ordered [1,2], where 1 has [3] and 2 has [4], yields 1,2,3,4. The walk is lazy and
    /// runs only when enumerated.
    /// </summary>
    private static IEnumerable<FilesystemNode> EnumerateDescendantsOrdered(IEnumerable<FilesystemNode> nodes, IEnumerable<int> ordered)
    {
        // ToDictionary would throw on a repeated Identity; a single query result holds each node
        // only once.
        var nodesDictionary = nodes.ToDictionary(n => n.Identity);
        
        var queue = new Queue<int>();
        foreach(var child in ordered) {
            queue.Enqueue(child);
        }
        
        while(queue.TryDequeue(out var nodeIdentity)) {
            if(nodesDictionary.TryGetValue(nodeIdentity, out var currentNode)) {
                yield return currentNode;
                if (currentNode.Children != null) {
                    foreach (var child in currentNode.Children) {
                        queue.Enqueue(child);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists the shortcuts of all non-deleted files below parent, depth first, in Children order.
    /// Example: Children [1,2], where folder 1 has [3], visits 1,3,2.
    /// </summary>
    public static IEnumerable<ShortcutKey> GetFlattenOrderedFilesCollection(FilesystemNode parent, ISession session)
    {
        if (parent.Children == null || parent.Children.Count == 0) {
            return [];
        }

        // All non-deleted nodes of the filesystem are loaded in one query, so the recursion below
        // needs no further queries.
        var allNodes = session.QueryOver<FilesystemNode>()
            .Where(node => node.Filesystem.Id == parent.Filesystem.Id)
            .Where(node => node.DeletedOn == null)
            .List();

        var nodesAsDictionary = allNodes.ToDictionary(n => n.Identity);

        return FlattenAndOrderCollection(nodesAsDictionary, parent.Children)
            .Where(node => node.IsFile && node.TargetShortcut != null)
            .Select(node => node.TargetShortcut!);
    }

    /// <summary>
    /// Pre-order depth-first walk: each child is yielded, followed by its whole subtree, before the
    /// next sibling. Children with no loaded node are skipped.
    /// </summary>
    private static IEnumerable<FilesystemNode> FlattenAndOrderCollection(Dictionary<int, FilesystemNode> nodesDict, List<int> children)
    {
        foreach (var childId in children) {
            if (!nodesDict.TryGetValue(childId, out var childNode)) continue;

            yield return childNode;

            if (childNode.Children is null || childNode.Children.Count == 0) continue;

            foreach (var node in FlattenAndOrderCollection(nodesDict, childNode.Children)) {
                yield return node;
            }
        }
    }

    /// Checks if a node is a descendant of another node.
    public static bool IsDescendant(FilesystemNode node, FilesystemNode potentialAncestor)
    {
        // A null argument on either side gives false.
        if (node == null || potentialAncestor == null)
            return false;

        // Check if they belong to the same filesystem
        if (node.Filesystem != potentialAncestor.Filesystem)
            return false;

        // Walk up the parent chain
        var current = node;
        // Walks up through the loaded Parent references without a query; a node is never reported
        // as a descendant of itself, because only its parents are compared.
        while (current != null) {
            if (current.Parent == potentialAncestor) {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    public static IList<FilesystemNode> GetAncestors(FilesystemNode node, ISession session)
    {
        // Builds the same recursive ancestor walk in either dialect; every variant differs only in
        // keyword, quoting and string functions.
        var isMariaDB = Config.AxConfig.Current.DbDialect == DbDialect.MariaDB;

        string withKeyword = isMariaDB ? "WITH RECURSIVE" : "WITH";
        string identityColumn = isMariaDB ? "identity" : "[identity]";
        // Path records the identities visited so far, wrapped in separators: node 42 starts as
        // "/42/", and adding parent 7 gives "/42/7/".
        string initialPath = isMariaDB ? $@"CAST(CONCAT('/', {identityColumn}, '/') AS char(2048))" : $@"'/' + CAST({identityColumn} AS varchar(max)) + '/'";
        string pathConcatenation = isMariaDB ? $@"CONCAT(na.Path, ancestor.{identityColumn}, '/')" : $@"na.Path + CAST(ancestor.{identityColumn} AS varchar(max)) + '/'";
        // An ancestor whose "/id/" is already in the path is not added again, which ends the
        // recursion if the stored parent chain loops.
        string findPosition = isMariaDB ? $@"LOCATE(CONCAT('/', ancestor.{identityColumn}, '/'), na.Path) = 0" : $@"CHARINDEX('/' + CAST(ancestor.{identityColumn} AS varchar(max)) + '/', na.Path) = 0";
        
        string sql = $@"
                {withKeyword} NodeAncestry AS (
                    SELECT
                        {identityColumn},
                        1 AS Level,
                        {initialPath} AS Path
                    FROM valdero_FilesystemNode
                    WHERE {identityColumn} = :nodeIdentity
                    
                    UNION ALL
                    
                    SELECT
                        ancestor.{identityColumn},
                        na.Level + 1,
                        {pathConcatenation} AS Path
                    FROM valdero_FilesystemNode ancestor
                    INNER JOIN NodeAncestry na
                        ON ancestor.{identityColumn} = (
                            SELECT ParentIdentity
                            FROM valdero_FilesystemNode
                            WHERE {identityColumn} = na.{identityColumn}
                        )
                    WHERE {findPosition}
                )
                SELECT {identityColumn}
                FROM NodeAncestry
                WHERE {identityColumn} != :nodeIdentity
                ORDER BY Level DESC";

        IList<int> ancestorIdentities = session.CreateSQLQuery(sql)
            .SetParameter("nodeIdentity", node.Identity)
            .List<int>();

        // A node with no ancestors, such as a root, returns empty without a second query.
        if (!ancestorIdentities.Any()) {
            return [];
        }

        var ancestors = session.QueryOver<FilesystemNode>()
            .WhereRestrictionOn(n => n.Identity)
            .IsIn(ancestorIdentities.ToList())
            .List();

        // The entities are reordered to match the SQL order, root first; First throws if an
        // identity has no loaded entity.
        return ancestorIdentities
            .Select(id => ancestors.First(n => n.Identity == id))
            .ToList();
    }

    public static string GetFullPath(FilesystemNode node, ISession session)
    {
        // For the root, the empty name leaves just "/". Any other node gets its ancestors' string
        // forms joined by "/", then "/" and its own name.
        string path = (node.IsRoot ? "/" : string.Join(PATH_SEPARATOR, GetAncestors(node, session)) + PATH_SEPARATOR) + node.Name;
        // A trailing separator marks folders; the root already ends in "/" and is skipped because
        // its name is empty.
        if (node.IsFolder && node.Name.Length > 0) {
            path += PATH_SEPARATOR;
        }

        return path;
    }

    public static string GetParentPath(FilesystemNode node, ISession session)
    {
        var ancestors = GetAncestors(node, session);
        // The ancestors are joined without the node itself; a node with no ancestors yields "//".
        var fullPath = string.Join(PATH_SEPARATOR, ancestors);
        return PATH_SEPARATOR + fullPath + PATH_SEPARATOR;
    }

    /// <summary>
    /// Adds three counts of non-deleted files in the sub-instance: those in regular filesystems,
    /// those in template filesystems and those in library filesystems. The last two each have one
    /// taken off, floored at zero. The optional type filter applies to all three.
    /// </summary>
    public static int GetNumberOfFilesForSubInstance(SubInstance subInstance, ISession session, FileType? shortcutType = null)
    {
        Filesystem? fsAlias = null;
        ShortcutKey? shortcutKeyAlias = null;
        
        var subInstanceQuery = session
            .QueryOver<FilesystemNode>()
            .Where(node => node.NodeType == Type.File && node.DeletedOn == null)
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Where(() => fsAlias!.SubInstanceIdColumn == subInstance.Id && fsAlias.Type == FilesystemType.Regular);

        if (shortcutType != null) {
            subInstanceQuery = subInstanceQuery.JoinAlias(node => node.TargetShortcut, () => shortcutKeyAlias)
                .Where(() => shortcutKeyAlias!.Type == shortcutType);
        }

        int subInstanceCount = subInstanceQuery.RowCount();

        var templateQuery = session
            .QueryOver<FilesystemNode>()
            .Where(node => node.NodeType == Type.File && node.DeletedOn == null)
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Where(() => fsAlias!.SubInstanceIdColumn == subInstance.Id && fsAlias.Type == FilesystemType.Template);

        if (shortcutType != null) {
            templateQuery = templateQuery.JoinAlias(node => node.TargetShortcut, () => shortcutKeyAlias)
                .Where(() => shortcutKeyAlias!.Type == shortcutType);
        }

        // Example: 5 regular files, 3 template files and no library files give 5 + 2 + 0 = 7.
        int numOfTemplates = Math.Max(0, templateQuery.RowCount() - 1);

        var libraryQuery = session
            .QueryOver<FilesystemNode>()
            .Where(node => node.NodeType == Type.File && node.DeletedOn == null)
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Where(() => fsAlias!.SubInstanceIdColumn == subInstance.Id && fsAlias.Type == FilesystemType.Library);

        if (shortcutType != null) {
            libraryQuery = libraryQuery.JoinAlias(node => node.TargetShortcut, () => shortcutKeyAlias)
                .Where(() => shortcutKeyAlias!.Type == shortcutType);
        }

        int numOfLibraries = Math.Max(0, libraryQuery.RowCount() - 1);

        return subInstanceCount + numOfTemplates + numOfLibraries;
    }

    /// <summary>
    /// Counts the published files in the template filesystems of a sub-instance, restricted to the given
    /// file type, or to whiteboards and documents when no type is given.
    /// </summary>
    public static int GetNumberOfPublishedTemplatesForSubInstance(SubInstance subInstance, ISession session, FileType? shortcutType = null)
    {
        Filesystem? fsAlias = null;
        ShortcutKey? shortcutKeyAlias = null;
        Template? templateAlias = null;

        // Without a type, whiteboards and documents both count; with a type, only that type
        // counts.
        List<FileType> types = shortcutType == null ? [FileType.Whiteboard, FileType.Document] : [shortcutType.Value];

        var query = session
            .QueryOver<FilesystemNode>()
            .JoinAlias(n => n.TargetShortcut, () => shortcutKeyAlias)
            .Where(() => shortcutKeyAlias!.Type.IsIn(types))
            .Where(node => node.NodeType == Type.File && node.DeletedOn == null)
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Where(() => fsAlias!.SubInstanceIdColumn == subInstance.Id && fsAlias.Type == FilesystemType.Template)
            .JoinEntityAlias(
                () => templateAlias,
                () => templateAlias!.TargetShortcut.Id == shortcutKeyAlias!.Id,
                NHibernate.SqlCommand.JoinType.InnerJoin)
            .Where(() => templateAlias!.PublishDate != null);

        return query.RowCount();
    }

    /// <summary>
    /// Counts the whiteboard files in the library filesystems of a sub-instance, optionally only the published ones.
    /// </summary>
    public static int GetNumberOfLibrariesForSubInstance(SubInstance subInstance, ISession session, bool publishedOnly)
    {
        Filesystem? fsAlias = null;
        ShortcutKey? shortcutKeyAlias = null;

        // Counts whiteboard files in the sub-instance's library filesystems, skipping deleted
        // nodes.
        var query = session
            .QueryOver<FilesystemNode>()
            .JoinAlias(n => n.TargetShortcut, () => shortcutKeyAlias)
            .Where(() => shortcutKeyAlias!.Type == FileType.Whiteboard)
            .Where(node => node.NodeType == Type.File && node.DeletedOn == null)
            .JoinAlias(node => node.Filesystem, () => fsAlias)
            .Where(() => fsAlias!.SubInstanceIdColumn == subInstance.Id && fsAlias.Type == FilesystemType.Library);

        // The Template join is added only when publishedOnly is set, so that unpublished library
        // whiteboards are counted otherwise.
        if (publishedOnly) {
            Template? templateAlias = null;
            query = query.JoinEntityAlias(
                                    () => templateAlias,
                                    () => templateAlias!.TargetShortcut.Id == shortcutKeyAlias!.Id,
                                    NHibernate.SqlCommand.JoinType.InnerJoin)
                         .Where(() => templateAlias!.PublishDate != null);
        }

        return query.RowCount();
    }

    /// <summary>
    /// Accepts every name; neither the node nor the session is consulted.
    /// </summary>
    public static bool VerifyNewNodeName(FilesystemNode node, string name, ISession session)
        => true;

    /// <summary>
    /// Returns the proposed name unchanged.
    /// </summary>
    public static string GetNextNodeName(FilesystemNode node, string name, ISession session)
        => name;

    public static string GetNextNewFileName(FilesystemNode fsFolder, FileType fileType, ISession session)
    {
        // Picks a default name from the file type; the Filesystem type uses the filesystem's
        // DisplayName, and any type not listed gets the final default.
        string nodeName = fileType switch {
            FileType.Expo => "New clickthrough",
            FileType.Document => "New document",
            FileType.Design => "New design",
            FileType.Whiteboard => "New whiteboard",
            FileType.Bookmark => "New link",
            FileType.Filesystem => fsFolder.Filesystem.DisplayName,
            _ => "New RP prototype"
        };

        return GetNextNodeName(fsFolder, nodeName, session);
    }

    /// <summary>
    /// Returns the initial name unchanged.
    /// </summary>
    public static string GetNextFileName(FilesystemNode fsFolder, string initialFileName, ISession session)
        => initialFileName;
        
    /// <summary>
    /// Checks the name against the non-deleted files of this folder (folders are not compared),
    /// ignoring case. A taken name is renumbered from its "(n)" suffix. Example: with files "Plan"
    /// and "Plan (1)", input "Plan" tries "Plan (1)" and then returns "Plan (2)".
    /// </summary>
    public static string GetDuplicateFileName(FilesystemNode fsFolder, string initialFileName, ISession session)
    {
        var filesInFolder = FilesystemNode.GetFilesForNodes([fsFolder], false, session);

        string nextFileName = initialFileName;
        bool fileNameExists = filesInFolder.Any(fe => fe.Name.Equals(initialFileName, StringComparison.InvariantCultureIgnoreCase));
        if (!fileNameExists) {
            return nextFileName;
        }

        // Check if filename already has (number) pattern and extract base name and number
        var (baseName, existingNumber) = GetNameAndIndex(initialFileName);
        // A name without a number starts at 1; input "Plan (3)" starts at 4.
        int index = existingNumber == -1 ? 1 : existingNumber + 1;
        // The number of tries equals the number of non-deleted files in the folder.
        int maxIndex = filesInFolder.Count();

        for (var c = 0; c < maxIndex; c++) {
            nextFileName = $"{baseName} ({index})";
            fileNameExists = filesInFolder.Any(fe => fe.Name.Equals(nextFileName, StringComparison.InvariantCultureIgnoreCase));
            if (!fileNameExists) {
                return nextFileName;
            }

            index++;
        }

        throw new InvalidOperationException("Could not generate new file name.");
    }
    
    public static string GetNextNewFolderName(FilesystemNode fsFolder, ISession session)
        => "New folder";

    /// <summary>
    /// Splits a trailing "(number)" off a name and trims the space in front of it. Example: "Report
    /// (2)" gives ("Report", 2), while "Report (a)" and "Report" come back unchanged with -1.
    /// </summary>
    private static (string name, int index) GetNameAndIndex(string originalFileName)
    {
        if (string.IsNullOrEmpty(originalFileName)) {
            return (originalFileName, -1);
        }

        string trimmedFileName = originalFileName.Trim();
        // The ")" test runs on the trimmed name, but the positions below are found in the
        // untrimmed one, so trailing spaces after ")" are tolerated.
        if (!trimmedFileName.EndsWith(")", StringComparison.InvariantCultureIgnoreCase)) {
            return (originalFileName, -1);
        }

        int startingParens = originalFileName.LastIndexOf("(", StringComparison.InvariantCultureIgnoreCase);
        if (startingParens == -1) {
            return (originalFileName, -1);
        }

        // +1 to exclude the "("
        int startRange = startingParens + 1;
        int endRange = originalFileName.LastIndexOf(")", StringComparison.InvariantCultureIgnoreCase);

        // The text between the last "(" and the last ")" must parse as an int. A parsed -1 cannot
        // be told apart from the marker for no number.
        if (int.TryParse(originalFileName.Substring(startRange, endRange - startRange), out int resultNumber)) {
            string newName = originalFileName.Substring(0, startingParens).TrimEnd();
            return (newName, resultNumber);
        }

        return (originalFileName, -1);
    }

    /// Updates the shortcut properties of the file nodes among the given nodes and all their descendants, and returns all of these nodes. Nothing is saved.
    public static List<FilesystemNode> SetPropertiesForEntries(List<FilesystemNode> nodes, SetPropertiesForEntriesOptions options, ISession session)
    {
        // Soft-deleted descendants are included. The descendants come first, then the given nodes,
        // and this whole list is returned for the caller to save.
        var nodesToSave = GetAllDescendants(nodes, true, true, session)
            .Concat(nodes)
            .ToList();

        foreach (var node in nodesToSave) {
            if (node.NodeType != Type.File) continue;

            // Only file nodes are changed: HttpsOnly is always overwritten, and the sub-instance
            // only when options provide one.
            node.TargetShortcut!.HttpsOnly = options.HttpsOnly;
            if (options.SubInstanceId != null) {
                node.TargetShortcut!.SubInstanceId = options.SubInstanceId.Value;
            }

            // View-only access, whether requested or already set on the shortcut, keeps an
            // existing salt. A salt is generated when there is none or when the options say the
            // nodes are not in the same filesystem; otherwise the salt is cleared.
            if (options.UserViewOnly || node.TargetShortcut!.IsUserOnly) {
                if (node.TargetShortcut.UserAccessSalt == null || !options.SameFilesystem) {
                    node.TargetShortcut.SetRandomUserAccessSalt();
                }
            } else if (!options.UserViewOnly && !node.TargetShortcut!.IsUserOnly) {
                node.TargetShortcut!.UserAccessSalt = null;
            }
        }

        return nodesToSave;
    }

    /// Updates the shortcut properties of this node and all its descendants, and returns all of these nodes. Nothing is saved.
    public virtual IList<FilesystemNode> SetPropertiesForEntries(SetPropertiesForEntriesOptions options, ISession session)
        => SetPropertiesForEntries([this], options, session);
}
