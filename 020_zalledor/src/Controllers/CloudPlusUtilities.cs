using ValdeRo.Model.NH;

namespace zalledor.Controllers;

/// <summary>
/// Counts the documents and whiteboards (the kinds the free plan limits) carried by a move or a
/// migration, for the "MoveFilesystemItemsOperation.Move" check.
/// </summary>
public static class CloudPlusUtilities
{
    /// <summary>
    /// Files given directly count once each; a folder counts every file below it.
    /// </summary>
    public static (int DocumentCount, int WhiteboardCount) GetCloudPlusProjectCount(IEnumerable<FilesystemNode> nodes, ISession session)
    {
        var nodeList = nodes.ToList();
        var files = nodeList.Where(n => n.IsFile)
            .Concat(FilesystemNode.GetAllDescendants(nodeList.Where(n => n.IsFolder), false, false, session))
            .Distinct();
        return Count(files);
    }

    public static (int DocumentCount, int WhiteboardCount) GetCloudPlusProjectCount(IEnumerable<Filesystem> filesystems, ISession session)
    {
        return Count(filesystems.SelectMany(fs => FilesystemNode.GetFilesForFilesystem(fs, false, session)));
    }

    private static (int DocumentCount, int WhiteboardCount) Count(IEnumerable<FilesystemNode> files)
    {
        var types = files.Where(f => f.TargetShortcut != null).Select(f => f.TargetShortcut!.Type).ToList();
        return (types.Count(t => t == FileType.Document), types.Count(t => t == FileType.Whiteboard));
    }
}
