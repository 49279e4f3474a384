/*
 * Copies folder and entry rows into a single node table, one filesystem batch at a time. Run reads
 * the current maximum node identity, lists the filesystems to process and converts each batch into
 * a tree of folder and file nodes. Every node gets a new integer identity, and each parent holds
 * its children's identities. Nodes pile up across batches until they reach the insert threshold,
 * then Persist writes them in transactional chunks with the identities set explicitly. The
 * identity counter is shared by all batches, so it has to be seeded before the first Convert call.
 */
using System.Data;
using System.Diagnostics;
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace ValdeRo.Admin.Conversions;

public class FilesystemNodeConverter
{
   /// <summary>
   /// Number of filesystems loaded and converted per query round.
   /// </summary>
   private readonly int _FsBatchSize;
   /// <summary>
   /// Node count that triggers a Persist; also the chunk size of each insert transaction.
   /// </summary>
   private readonly int _InsertBatchSize;
   private readonly string _ConnectionString;
   private readonly DbDialect _DbDialect;

   /// <summary>
   /// Next identity to hand out; it is shared across all filesystems converted in one Run.
   /// </summary>
   private int _MinIdentity;

   private void SetMinIdentity(int identity)
   {
      _MinIdentity = identity;
   }

   private int GetNextIdentity()
   {
      // Returns the current value, then increments it. A seed of 42 gives 42 to the first node and
      // 43 to the next.
      return _MinIdentity++;
   }

   private static readonly NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

   public FilesystemNodeConverter(string connectionString, DbDialect dbDialect, int fsBatchSize, int persistBatchSize)
   {
      _ConnectionString = connectionString;
      _DbDialect = dbDialect;
      _FsBatchSize = fsBatchSize;
      _InsertBatchSize = persistBatchSize;
   }

   public event EventHandler<StatementErrorEventArgs>? DbOperationError;

   /// <summary>
   /// Logs the failure and raises DbOperationError with -1 as the numeric argument.
   /// </summary>
   private void OnDbOperationError(string message, Exception? exception = null)
   {
      _Logger.Error(message, exception);
      DbOperationError?.Invoke(this, new StatementErrorEventArgs(nameof(FilesystemNodeConverter),message, -1, exception));
   }

   public event EventHandler<DbOperationEventArgs>? DbOperationInfo;

   private void OnDbOperationInfo(string message)
   {
      _Logger.Info(message);
      DbOperationInfo?.Invoke(this, new DbOperationEventArgs(message));
   }

   /// <summary>
   /// Only filesystems whose identity is strictly greater than startingFsIdentity are converted, so
   /// the default of 0 covers every filesystem with a positive identity.
   /// </summary>
   public async Task Run(int startingFsIdentity = 0)
   {
      Stopwatch totalSw = new Stopwatch();
      totalSw.Start();
      Stopwatch segmentSw = new Stopwatch();
      segmentSw.Start();

      // Adding 1 puts new identities above every existing node. An empty table gives 0 + 1, so
      // numbering starts at 1.
      int maxIdentity = await GetMaxIdentity() + 1;
      SetMinIdentity(maxIdentity);

      List<Guid> fsIds = await GetAllFilesystemIds(startingFsIdentity);
      OnDbOperationInfo($"Query all filesystems: {segmentSw.ElapsedMilliseconds} ms, {fsIds.Count} count");
      segmentSw.Restart();

      // Keeps the Guids of the current batch so the catch can report them. After the loop it still
      // holds the last batch, so a failure in the final Persist is reported against that batch.
      string logString = string.Empty;
      try
      {
         List<FilesystemNodeLight> nodes = new List<FilesystemNodeLight>();
         foreach (Guid[] batchFsIds in fsIds.Chunk(_FsBatchSize))
         {
            logString = string.Join('\n', batchFsIds);
            OnDbOperationInfo($"-----{DateTime.Now} Converting {logString}-----");
            nodes.AddRange(await Convert(batchFsIds.ToList()));

            OnDbOperationInfo($"Convert {logString} ({nodes.Count} nodes): {segmentSw.ElapsedMilliseconds} ms");
            segmentSw.Restart();
            OnDbOperationInfo($"-----{DateTime.Now} Completed {logString}-----");

            // Because whole batches are added before this check, the list can go past the
            // threshold. Persist then splits it into chunks of _InsertBatchSize.
            if (nodes.Count >= _InsertBatchSize)
            {
               OnDbOperationInfo($"-----{DateTime.Now} Persisting {nodes.Count} nodes-----");
               await Persist(nodes);
               nodes.Clear();
               OnDbOperationInfo($"-----{DateTime.Now} Persisted in {segmentSw.ElapsedMilliseconds} ms-----");
               segmentSw.Restart();
            }
         }

         // Writes whatever is left below the threshold once every batch has been converted.
         if (nodes.Count > 0)
         {
            OnDbOperationInfo($"-----{DateTime.Now} Persisting {nodes.Count} nodes-----");
            await Persist(nodes);
            OnDbOperationInfo($"-----{DateTime.Now} Persisted in {segmentSw.ElapsedMilliseconds} ms-----");
         }
      }
      catch (Exception ex)
      {
         // Rethrows after reporting. Chunks committed earlier stay in the table.
         OnDbOperationError($"Conversion failed during {logString}", ex);
         throw;
      }

      totalSw.Stop();
      OnDbOperationInfo($"Total time: {totalSw.Elapsed}");
   }

   /// <summary>
   /// A filesystem with no folder rows yields no nodes. One with folders but no entries is
   /// converted with an empty entry list.
   /// </summary>
   private async Task<List<FilesystemNodeLight>> Convert(List<Guid> fsIds)
   {
      var fsToEntries = await GetAndLoadEntriesForFilesystems(fsIds);
      var fsToFolders = await GetAndLoadFoldersForFilesystems(fsIds);

      List<FilesystemNodeLight> nodes = new List<FilesystemNodeLight>();
      foreach (var fsId in fsIds)
      {
         if (fsToFolders.TryGetValue(fsId, out List<FilesystemFolderLight>? folders))
         {
            fsToEntries.TryGetValue(fsId, out var entries);
            nodes.AddRange(Convert(folders, entries ?? new List<FilesystemEntryLight>()));
         }
      }

      return nodes;
   }

   /// <summary>
   /// Builds one filesystem's tree depth-first from its root folder. Each subfolder gets its
   /// identity when its parent is visited, so a folder's direct subfolders get consecutive
   /// identities in name order, and that folder's entries come right after them. The result lists
   /// the root first.
   /// </summary>
   private List<FilesystemNodeLight> Convert(IList<FilesystemFolderLight> folders, IList<FilesystemEntryLight> entries)
   {
      var folderToEntries = entries
         .GroupBy(e => e.FolderId)
         .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Name).ToList());

      // A folder's level is its count of '/' characters: "/" is level 1 and "/docs/" is level 2.
      // Only level 1 counts as a root.
      var pathLvlToFolders = folders
         .GroupBy(f => f.Path.Count(c => c == '/'))
         .ToDictionary(g => g.Key, g => g.OrderBy(f => f.GetName()).ToList());

      // Exactly one level-1 folder is required; otherwise the whole Run stops with an exception.
      if (!pathLvlToFolders.TryGetValue(1, out var rootFolders))
      {
         throw new Exception($"Could not find root folder for filesystem");
      }

      if (rootFolders.Count != 1)
      {
         throw new Exception("Found more than one root folder for filesystem");
      }

      var firstFolder = rootFolders.First();

      var fsNode = GetNode(firstFolder, null, GetNextIdentity());
      Stack<(FilesystemNodeLight, FilesystemFolderLight, int)> foldersToVisit = new();
      // Each stack item holds the node built, the folder it came from and that folder's level, so
      // children are looked up only at level + 1.
      foldersToVisit.Push((fsNode, firstFolder, 1));

      List<FilesystemNodeLight> convertedNodes = new() { fsNode };
      while (foldersToVisit.TryPop(out var t))
      {
         var (currentNode, currentFolder, currentLvl) = t;
         if (pathLvlToFolders.TryGetValue(currentLvl + 1, out var subFolders))
         {
            // A candidate one level deeper is accepted only when its path directly extends the
            // current folder's path.
            foreach (var subFolder in subFolders.Where(f =>
                         FilesystemFolderLight.IsSubfolderOrFilePath(currentFolder.Path, f.Path)))
            {
               var node = GetNode(subFolder, currentNode, GetNextIdentity());
               convertedNodes.Add(node);
               currentNode.Children.Add(node.Identity);
               // Pushed after its identity is assigned. Because the stack is last-in-first-out,
               // the last sibling in name order has its own children numbered first.
               foldersToVisit.Push((node, subFolder, currentLvl + 1));
            }
         }

         // Entries become File leaf nodes and are never pushed, because they have no children.
         if (folderToEntries.TryGetValue(currentFolder.Id, out var subEntries))
         {
            foreach (var subEntry in subEntries)
            {
               var node = GetNode(subEntry, currentNode, GetNextIdentity());
               convertedNodes.Add(node);
               currentNode.Children.Add(node.Identity);
            }
         }
      }

      return convertedNodes;
   }

   private async Task Persist(IList<FilesystemNodeLight> nodes)
   {
      foreach (FilesystemNodeLight[] batchNodes in nodes.Chunk(_InsertBatchSize))
      {
         // We need to ensure that all nodes are persisted together to ensure valid parent identities exist
         await PersistBatch(batchNodes);
      }
   }

   /// <summary>
   /// Opens its own connection and transaction and runs one parameterized INSERT per node with the
   /// identity value supplied. On MsSql the statement is wrapped in IDENTITY_INSERT ON/OFF so the
   /// explicit identity is accepted.
   /// </summary>
   private async Task PersistBatch(IList<FilesystemNodeLight> nodes)
   {
      // The identity column name is escaped in the dialect's own way before it is placed in the
      // SQL.
      string identityColumn = DbUtils.EscapeColumnName("identity", _DbDialect);
      string insertBodySql = $"INSERT INTO valdero_{nameof(FilesystemNode)} ({identityColumn}, " +
                         $"Id, FilesystemId, ParentIdentity," +
                         $" Children, Name, NodeType, TargetShortcut," +
                         $" CreatedOn, ModifiedOn, DeletedOn)" +
                         $" VALUES (@Identity, @Id, @FilesystemId, @ParentIdentity, @Children, @Name, @NodeType, @TargetShortcut," +
                         $" @CreatedOn, @ModifiedOn, @DeletedOn)";
      string finalQuery = insertBodySql;
      if (_DbDialect == DbDialect.MsSql)
      {
         finalQuery = "SET IDENTITY_INSERT valdero_FilesystemNode ON; " + insertBodySql +
                      "; SET IDENTITY_INSERT valdero_FilesystemNode OFF;";
      }

      using CommandWrapper cmdWrapper = DbUtils.GetCommand(_DbDialect, _ConnectionString, finalQuery, null, overrideSafetyChecks: true);
      await DbUtils.RealOpenAsync(cmdWrapper.Connection);
      await using var transaction = await cmdWrapper.Connection.BeginTransactionAsync();
      try
      {
         var cmd = cmdWrapper.Command;
         cmd.Transaction = transaction;
         foreach (var node in nodes)
         {
            // The same command is reused for every row, so the previous row's parameters are
            // cleared first.
            cmd.Parameters.Clear();
            Params ps = new Params
            {
               { "@Identity", node.Identity },
               { "@Id", Guid.NewGuid() },
               { "@FilesystemId", node.FilesystemId },
               { "@ParentIdentity", node.ParentIdentity },
               { "@Children", BinaryIntList.ToBytes(node.Children) },
               { "@Name", node.Name },
               { "@NodeType", (int)node.NodeType },
               { "@TargetShortcut", node.TargetShortcut },
               { "@CreatedOn", node.CreatedOn },
               { "@ModifiedOn", node.ModifiedOn },
               { "@DeletedOn", node.DeletedOn }
            };

            DbUtils.AddCommandParameters(_DbDialect, cmd, ps);
            await cmd.ExecuteNonQueryAsync();
         }

         await transaction.CommitAsync();
      }
      catch
      {
         // Rolls back this chunk only; chunks committed earlier by Persist are kept.
         await transaction.RollbackAsync();
         throw;
      }
      finally
      {
         if (cmdWrapper.Connection.State == ConnectionState.Open)
         {
            await cmdWrapper.Connection.CloseAsync();
         }

         await cmdWrapper.Connection.DisposeAsync();
      }
   }

   /// <summary>
   /// The root folder "/" is returned whole by GetNameCore and becomes "" after Trim('/'). The root
   /// node also has a null ParentIdentity.
   /// </summary>
   private static FilesystemNodeLight GetNode(FilesystemFolderLight folder, FilesystemNodeLight? parent, int identity)
   {
      FilesystemNodeLight node = new FilesystemNodeLight
      {
         Identity = identity,
         FilesystemId = folder.FilesystemId,
         ParentIdentity = parent?.Identity,
         NodeType = FilesystemNode.Type.Folder,
         Name = folder.GetName().Trim('/'),
         CreatedOn = folder.CreatedOn,
         ModifiedOn = folder.ModifiedOn,
         DeletedOn = folder.DeletedOn,
      };
      return node;
   }

   /// <summary>
   /// An entry takes its FilesystemId from the parent node. Its modified and deleted times come
   /// from the joined shortcut-key row, not from the entry itself.
   /// </summary>
   private static FilesystemNodeLight GetNode(FilesystemEntryLight entry, FilesystemNodeLight parent, int identity)
   {
      FilesystemNodeLight node = new FilesystemNodeLight
      {
         Identity = identity,
         FilesystemId = parent.FilesystemId,
         ParentIdentity = parent.Identity,
         NodeType = FilesystemNode.Type.File,
         Name = entry.Name,
         TargetShortcut = entry.TargetShortcut,
         CreatedOn = entry.CreatedOn,
         ModifiedOn = entry.ShortcutModifiedOn,
         DeletedOn = entry.ShortcutDeletedOn,
      };
      return node;
   }

   private async Task<int> GetMaxIdentity()
   {
      string identityColumn = DbUtils.EscapeColumnName("identity", _DbDialect);
      string sql = $"SELECT MAX({identityColumn}) " +
                            $"FROM valdero_{nameof(FilesystemNode)}";

      using CommandWrapper cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, sql, null, overrideSafetyChecks: true);
      var identity = await cmd.ExecuteScalarAsync();
      // MAX over an empty table returns NULL, which arrives as DBNull and is mapped to 0.
      return identity is DBNull ? 0 : (int)identity;
   }

   private async Task<List<Guid>> GetAllFilesystemIds(int startingFsIdentity)
   {
      string identityColumn = DbUtils.EscapeColumnName("identity", _DbDialect);
      // Ordering by identity means batches are processed in identity order.
      string sql = $"SELECT id FROM valdero_{nameof(Filesystem)} WHERE {identityColumn} > @ident ORDER BY {identityColumn}";

      Params ps = new Params { { "@ident", startingFsIdentity } };

      using CommandWrapper cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, sql, ps, overrideSafetyChecks: true);
      var reader = await cmd.ExecuteReaderAsync();
      try
      {
         List<Guid> result = new List<Guid>();
         while (await reader.ReadAsync())
         {
            var val = reader.GetGuid(0);
            result.Add(val);
         }

         return result;
      }
      finally
      {
         await reader.DisposeAsync();
      }
   }

   private async Task<Dictionary<Guid, List<FilesystemEntryLight>>> GetAndLoadEntriesForFilesystems(
      List<Guid> filesystemIds)
   {
      Params ps = DbUtils.GetArrayParams(filesystemIds, "filesystemIds");
      var paramNames = string.Join(", ", ps.Select(c => $"@{c.Key}"));

      // The inner joins drop entries whose shortcut or folder row is missing. The FilesystemId
      // used for grouping comes from the folder row.
      string sql = $"SELECT fsEntry.Id, fsEntry.FolderId, fsEntry.Name, fsEntry.TargetShortcut, fsEntry.CreatedOn," +
                   $" fsFolder.FilesystemId as FilesystemId, sk.ModifiedOn as ShortcutModifiedOn, sk.DeletedOn as ShortcutDeletedOn" +
                   $" FROM valdero_{nameof(FilesystemEntry)} as fsEntry" +
                   $" INNER JOIN valdero_{nameof(ShortcutKey)} as sk ON fsEntry.TargetShortcut = sk.Id" +
                   $" INNER JOIN valdero_{nameof(FilesystemFolder)} as fsFolder ON fsEntry.FolderId = fsFolder.Id" +
                   $" WHERE fsFolder.FilesystemId IN ({paramNames})";

      using CommandWrapper cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, sql, ps, overrideSafetyChecks: true);
      var entries = await cmd.ExecuteToResultsAsync<FilesystemEntryLight>();
      return entries.GroupBy(fsEntry => fsEntry.FilesystemId)
                    .ToDictionary(group => group.Key, group => group.ToList());
   }

   private async Task<Dictionary<Guid, List<FilesystemFolderLight>>> GetAndLoadFoldersForFilesystems(
      List<Guid> filesystemIds)
   {
      Params ps = DbUtils.GetArrayParams(filesystemIds, "filesystemIds");
      var paramNames = string.Join(", ", ps.Select(c => $"@{c.Key}"));

      string sql = $"SELECT fsFolder.Id, fsFolder.FilesystemId, fsFolder.Path, fsFolder.CreatedOn, fsFolder.ModifiedOn, fsFolder.DeletedOn" +
                   $" FROM valdero_{nameof(FilesystemFolder)} as fsFolder" +
                   $" WHERE fsFolder.FilesystemId IN ({paramNames})";

      using CommandWrapper cmd = DbUtils.GetCommand(_DbDialect, _ConnectionString, sql, ps, overrideSafetyChecks: true);
      var folders = await cmd.ExecuteToResultsAsync<FilesystemFolderLight>();
      return folders.GroupBy(fsFolder => fsFolder.FilesystemId).ToDictionary(group => group.Key, group => group.ToList());
   }

   /// <summary>
   /// Flat form of a row in the node table, built in memory before it is inserted.
   /// </summary>
   private class FilesystemNodeLight
   {
      public int Identity { get; set; }
      public Guid FilesystemId { get; set; }

      public int? ParentIdentity { get; set; }
      public Guid? TargetShortcut { get; set; }
      public required string Name { get; set; }

      public virtual FilesystemNode.Type NodeType { get; set; }
      public DateTime? CreatedOn { get; set; }
      public DateTime? ModifiedOn { get; set; }
      public DateTime? DeletedOn { get; set; }

      // NH model doesn't capture identities of children,
      // so setting this up as part of light model
      public List<int> Children { get; set; } = new List<int>();
   }

   private class FilesystemEntryLight
   {
      public Guid Id { get; set; }
      public Guid FilesystemId { get; set; }
      public Guid FolderId { get; set; }
      public String Name { get; set; }
      public Guid TargetShortcut { get; set; }
      public DateTime? CreatedOn { get; set; }
      
      public DateTime? ShortcutModifiedOn { get; set; }
      public DateTime? ShortcutDeletedOn { get;set; }
   }

   private class FilesystemFolderLight
   {
      public Guid Id { get; set; }
      public Guid FilesystemId { get; set; }
      
      public String Path { get; set; }
      public DateTime? CreatedOn { get; set; }
      public DateTime? ModifiedOn { get; set; }
      public DateTime? DeletedOn { get; set; }

      public virtual string GetName()
      {
         string path = this.Path;
         return GetNameCore(path);
      }

      // Split at the end will return character if path is only a /
      public static string GetNameCore(string path)
      {
         // A one-character path such as "/" is returned unchanged.
         if (path.Length == 1)
         {
            return path;
         }

         // "/a/b/" trims to "a/b" and yields "b". A path with no inner slash, such as "/docs/",
         // yields "docs".
         string result = path.Trim('/');
         int lastSlash = result.LastIndexOf("/",
            StringComparison.OrdinalIgnoreCase);
         if (lastSlash >= 0)
         {
            return result.Substring(lastSlash + 1);
         }

         return result;
      }

      /// <summary>
      /// Determines whether the current item path is a direct subfolder or file path of the parent folder path.
      /// </summary>
      /// <remarks>A direct subfolder or file path is defined as one that builds upon the parent folder
      /// path, with no additional nested folders in between. The comparison is case-insensitive.</remarks>
      /// <param name="parentFolderPath">The path of the parent folder to compare against.</param>
      /// <param name="currentItemPath">The path of the item to check for being a direct child of the parent folder.</param>
      /// <returns>true if the specified item path is directly within the parent folder path;
      /// otherwise, false.</returns>
      public static bool IsSubfolderOrFilePath(string parentFolderPath, string currentItemPath)
      {
         // An equal path, a path no longer than the parent, or a parent without a trailing '/' is
         // never a child.
         if (string.Equals(parentFolderPath, currentItemPath, StringComparison.OrdinalIgnoreCase) ||
             parentFolderPath.Length >= currentItemPath.Length ||
             !parentFolderPath.EndsWith("/", StringComparison.OrdinalIgnoreCase))
         {
            return false;
         }

         // With parent "/a/": "/a/b/" finds its next slash at the last index, which is true.
         // "/a/b" has no further slash, also true. "/a/b/c/" has a slash at index 4, before the
         // end, which is false.
         if (currentItemPath.StartsWith(parentFolderPath, StringComparison.OrdinalIgnoreCase))
         {
            // Check if the remainder of the path contains another slash
            var remainder = currentItemPath.IndexOf(
               '/',
               parentFolderPath.Length);
            // return if its part of the parent folder path or done
            return remainder == -1 || remainder == currentItemPath.Length - 1;
         }

         return false;
      }
   }
}
