/*
 * Keeps a project's artboards as a singly linked list in the database: each row's NextArtboardId
 * names the artboard after it, and the last row has none. GetSorted rebuilds the order from those
 * links. GetByProject reads and sorts a project's rows and, through Resequence, rewrites links
 * that no longer form one chain. DeleteArtboard points an artboard's predecessor past it before
 * removing the row. Links between artboards and masters live in valdero_ExpoArtboardMaster.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using Dapper;
using Dapper.Contrib.Extensions;

namespace ValdeRo.Model.NH.Expo
{
    /// <summary>
    /// Holds the ordering extension that GetByProject uses.
    /// </summary>
    public static class ArtboardFunctions
    {
        // This is used to sort the expoartboards returned in a list
        public static List<ExpoArtboard> GetSorted(this IEnumerable<ExpoArtboard> artboards, out bool shouldReSort)
        {
            // Builds the order backward from the chain ends. nextDict maps each NextArtboardId to
            // the artboard pointing at it, so looking up an artboard's Id finds its predecessor.
            // If two artboards point at the same next one, the later one in the input takes the
            // slot and is picked up by the leftover pass below.
            var results = new List<ExpoArtboard>();
            var nextDict = new Dictionary<Guid, ExpoArtboard>();
            foreach (var item in artboards)
            {
                if (item.NextArtboardId.HasValue) nextDict[item.NextArtboardId.Value] = item;
            }

            // Artboards with no next link are chain ends, and each one is walked back through its
            // predecessors until none is found.
            var withoutNext = artboards.Where(x => !x.NextArtboardId.HasValue);
            foreach (var item in withoutNext)
            {
                var cur = item;
                while (cur != null)
                {
                    results.Add(cur);
                    nextDict.TryGetValue(cur.Id, out cur);
                }
            }

            // Reversing turns the tail-first walk into head-first order. Example: A→B, B→C, C end
            // gives nextDict {B:A, C:B}; the walk from C adds C, B, A, and the reverse yields A,
            // B, C with shouldReSort false. With several ends the whole list is reversed, so the
            // chain walked last comes first.
            results.Reverse();
            var set = new HashSet<ExpoArtboard>(results);
            // More than one end means the links form separate chains that should be joined into
            // one. An empty input returns an empty list with shouldReSort false, so GetByProject
            // never passes an empty list to Resequence.
            shouldReSort = withoutNext.Count() > 1;

            // Add on any artboards that had some sort of dangling reference cycle
            // Could happen if database was corrupted outside of our software
            foreach (var item in artboards)
            {
                // Artboards not reached from any end are appended in input order and force a
                // resort. These are artboards in a cycle, pointing at an id outside the input, or
                // losing a shared next link.
                if (!set.Contains(item))
                {
                    shouldReSort = true;
                    results.Add(item);
                }
            }

            return results;
        }
    }

    [Table("valdero_ExpoArtboard")]
    public class ExpoArtboard : DapperObject
    {
        public Guid ExpoProjectId { get; set; }
        public string SourceId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Id of the following artboard in the project's order; null marks the last one.
        /// </summary>
        public Guid? NextArtboardId { get; set; }
        public int HeaderHeight { get; set; }
        public int FooterHeight { get; set; }
        /// <summary>
        /// HasHeader and HasFooter are derived from the heights and, being [Computed], are never
        /// written; a height of 0 means no header or footer.
        /// </summary>
        [Computed]
        public bool HasHeader => HeaderHeight != 0;
        [Computed]
        public bool HasFooter => FooterHeight != 0;
        public int CurrentRevisionNumber { get; set; }
        public DateTime? ArchiveDate { get; set; }
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// [Computed] keeps MasterIds and SubAssetIds out of Dapper.Contrib inserts and updates;
        /// nothing in this class fills them.
        /// </summary>
        [Computed]
        public List<Guid> MasterIds { get; set; }
        [Computed]
        public List<Guid> SubAssetIds { get; set; }

        /// <summary>
        /// Reading can also repair the links: when all of the project's artboards are read, the order
        /// was broken and writes are allowed, the
        /// stored NextArtboardId values are rewritten to match the returned order.
        /// </summary>
        public static async Task<IEnumerable<ExpoArtboard>> GetByProject(IDbDapper db, Guid projectId, bool archivedOnly = false)
        {
            List<ExpoArtboard> artboards;
            using (var conn = db.ConnectRead())
            {
                var query = "select * from valdero_ExpoArtboard where ExpoProjectId = @expoProjectId";
                var filteredQuery = "select * from valdero_ExpoArtboard where ExpoProjectId = @expoProjectId and ArchiveDate is not null";

                // With archivedOnly only archived rows are read; otherwise archived and unarchived
                // rows are both returned.
                query = archivedOnly ? filteredQuery : query;

                var items = await conn.QueryAsync<ExpoArtboard>(query, new { expoProjectId = projectId });
                artboards = items.AsList();
            }

            var results = artboards.GetSorted(out bool shouldResort);

            // The read connection is already closed here. Resequence sets NextArtboardId on the
            // returned objects themselves, so callers see the repaired links.
            if (shouldResort && !archivedOnly && !AxConfig.Current.ReadOnlyMode) await Resequence(db, results);
            return results;
        }
        /// <summary>
        /// Returns the ids of masters linked to this artboard.
        /// </summary>
        public static async Task<IEnumerable<Guid>> GetUsedMasters(IDbDapper db, Guid artboardId)
        {
            using var conn = db.ConnectRead();
            var masterIds = await conn.QueryAsync<Guid>("select ExpoMasterId from valdero_ExpoArtboardMaster where ExpoArtboardId = @artboardId", new { artboardId });
            return masterIds.AsList();
        }

        /// <summary>
        /// Adds one link row; nothing here checks whether the link already exists.
        /// </summary>
        public static async Task AddMaster(IDbDapper db, Guid artboardId, Guid masterId)
        {
            using var conn = db.ConnectWrite();
            await conn.ExecuteAsync("insert into valdero_ExpoArtboardMaster(ExpoArtboardId, ExpoMasterId) values(@artboardId, @masterId)", new { artboardId, masterId });
        }

        public static async Task DeleteMaster(IDbDapper db, Guid artboardId, Guid masterId)
        {
            using var conn = db.ConnectWrite();
            await conn.ExecuteAsync("delete from valdero_ExpoArtboardMaster where ExpoArtboardId = @artboardId and ExpoMasterId = @masterId", new { artboardId, masterId });
        }
        /// <summary>
        /// Removes a master's links from every artboard on the caller's connection;
        /// ExpoMaster.Delete calls it before deleting the master row.
        /// </summary>
        public static async Task DeleteAllMasters(IDbConnection conn, Guid masterId)
        {
            await conn.ExecuteAsync("delete from valdero_ExpoArtboardMaster where ExpoMasterId = @masterId", new { masterId });
        }

        /// <summary>
        /// Removes every master link of one artboard; DeleteArtboard calls it.
        /// </summary>
        public static async Task DeleteAllMastersFromArtboard(IDbConnection conn, Guid artboardId)
        {
            await conn.ExecuteAsync("delete from valdero_ExpoArtboardMaster where ExpoArtboardId = @artboardId", new { artboardId });
        }
        public static async Task<ExpoArtboard?> Get(IDbDapper db, Guid artboardId)
        {
            using (var conn = db.ConnectRead())
            {
                var artboard = (await conn.QueryAsync<ExpoArtboard>("select * from valdero_ExpoArtboard where id = @artboardId", new { artboardId })).FirstOrDefault();
                return artboard;
            }
        }
        /// <summary>
        /// Finds the artboard whose next link is artboardId, in any project. A null id switches the
        /// query to 'is null', because '= NULL' matches no row in SQL.
        /// </summary>
        public static async Task<ExpoArtboard?> GetByNextArtboard(IDbDapper db, Guid? artboardId)
        {
            using (var conn = db.ConnectRead())
            {
                var query = artboardId.HasValue ? "select * from valdero_ExpoArtboard where NextArtboardId = @artboardId" : "select * from valdero_ExpoArtboard where NextArtboardId is null";
                var artboard = (await conn.QueryAsync<ExpoArtboard>(query, new { artboardId })).FirstOrDefault();
                return artboard;
            }
        }
        /// <summary>
        /// Finds the predecessor within one project; a null id returns an artboard that ends the
        /// chain. When several rows match, the first one returned is used.
        /// </summary>
        public static async Task<ExpoArtboard?> GetByNextArtboard(IDbDapper db, Guid? artboardId, Guid projectId)
        {
            using (var conn = db.ConnectRead())
            {
                var query = artboardId.HasValue ?
                    "select * from valdero_ExpoArtboard where NextArtboardId = @artboardId and ExpoProjectId = @expoProjectId" :
                    "select * from valdero_ExpoArtboard where NextArtboardId is null and ExpoProjectId = @expoProjectId";
                var artboard = (await conn.QueryAsync<ExpoArtboard>(query, new { artboardId, expoProjectId = projectId })).FirstOrDefault();
                return artboard;
            }
        }

        /// <summary>
        /// Returns an artboard with no next link; a split chain can have several, and then the
        /// first one returned is used.
        /// </summary>
        public static async Task<ExpoArtboard?> GetLastArtboardInProject(IDbDapper db, Guid projectId)
        {
            var query = "select * from valdero_ExpoArtboard where ExpoProjectId = @projectId and NextArtboardId is NULL";
            using (var conn = db.ConnectRead())
            {
                var artboard = (await conn.QueryAsync<ExpoArtboard>(query, new { projectId })).FirstOrDefault();
                return artboard;
            }
        }

        /// <summary>
        /// SourceId is matched within one project only.
        /// </summary>
        public static async Task<ExpoArtboard?> GetBySourceId(IDbDapper db, string sourceId, Guid projectId)
        {
            using (var conn = db.ConnectRead())
            {
                var artboard = (await conn.QueryAsync<ExpoArtboard>("select * from valdero_ExpoArtboard where SourceId = @sourceId and ExpoProjectId = @projectId", new { sourceId, projectId })).FirstOrDefault();
                return artboard;
            }
        }

        /// <summary>
        /// Removes an artboard and what hangs off it. First its actions and master links go on one
        /// write connection. Then its predecessor is pointed at the artboard's own next, so A→B→C
        /// becomes A→C. Last the row itself is deleted. These are separate statements, not one
        /// transaction. The relink uses the NextArtboardId on the passed object, and an artboard
        /// with no predecessor needs no relink.
        /// </summary>
        public static async Task DeleteArtboard(IDbDapper db, ExpoArtboard artboard)
        {
            using (var conn = db.ConnectWrite())
            {
                await ExpoAction.DeleteFromArtboard(conn, artboard.Id);
                await DeleteAllMastersFromArtboard(conn, artboard.Id);
            }
            var prev = await GetByNextArtboard(db, artboard.Id, artboard.ExpoProjectId);
            if (prev != null)
            {
                prev.NextArtboardId = artboard.NextArtboardId;
                await prev.Update(db);
            }
            await Delete(db, artboard.Id);
        }
        /// <summary>
        /// Rewrites NextArtboardId so the given order becomes one chain, saving only the artboards
        /// whose link changed. Example: for [A, B, C] with A→C and B and C both ends, A is set to B
        /// and B to C; C is already null, so only A and B are saved. Expects at least one artboard,
        /// since the last-item check indexes Count - 1. Each save goes through Update, which also
        /// refreshes ModifiedOn.
        /// </summary>
        public static async Task Resequence(IDbDapper db, IEnumerable<ExpoArtboard> artboards)
        {

            List<ExpoArtboard> toUpdateList = new List<ExpoArtboard>();
            var arr = artboards.ToList();
            for (int i = 1; i < arr.Count; i++)
            {
                var prev = arr[i - 1].NextArtboardId;
                var cur = arr[i].Id;
                if (prev == null || prev.Value != cur)
                {
                    arr[i - 1].NextArtboardId = arr[i].Id;
                    toUpdateList.Add(arr[i - 1]);
                }
            }
            // The last artboard must end the chain, so any link it still holds is cleared.
            if (arr[arr.Count - 1].NextArtboardId != null)
            {
                arr[arr.Count - 1].NextArtboardId = null;
                toUpdateList.Add(arr[arr.Count - 1]);
            }

            foreach (var update in toUpdateList)
            {
                await update.Update(db);
            }
        }
        /// <summary>
        /// Both stamps get the same local DateTime.Now value before the insert.
        /// </summary>
        public async Task Create(IDbDapper db)
        {
            CreatedOn = ModifiedOn = DateTime.Now;
            using (var conn = db.ConnectWrite())
            {
                await conn.InsertAsync(this);
            }
        }
        /// <summary>
        /// Refreshes ModifiedOn, then returns Dapper.Contrib's result, which is true when a row was
        /// updated.
        /// </summary>
        public async Task<bool> Update(IDbDapper db)
        {
            ModifiedOn = DateTime.UtcNow;
            using (var conn = db.ConnectWrite())
            {
                return await conn.UpdateAsync(this);
            }
        }
        /// <summary>
        /// Removes only the row and leaves its actions, master links and the predecessor's link in
        /// place; DeleteArtboard takes care of those.
        /// </summary>
        public static async Task Delete(IDbDapper db, Guid artboardId)
        {
            var sql = "delete from valdero_ExpoArtboard where id = @artboardId;";
            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(sql, new { artboardId });
            }
        }
        /// <summary>
        /// Deletes every artboard row of the project in one statement, with no relinking or
        /// dependent cleanup.
        /// </summary>
        public static async Task DeleteAllForProject(IDbDapper db, Guid projectId)
        {
            var sql = "delete from valdero_ExpoArtboard where ExpoProjectId = @expoProjId";
            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(sql, new { expoProjId = projectId });
            }
        }
        /// <summary>
        /// The row keeps its place in the chain. ArchiveDate and ModifiedOn take the database's
        /// CURRENT_TIMESTAMP, not the application clock.
        /// </summary>
        public static async Task Archive(IDbDapper db, Guid artboardId)
        {
            using (var conn = db.ConnectWrite())
            {
                var sql = "update valdero_ExpoArtboard set ArchiveDate = CURRENT_TIMESTAMP, ModifiedOn = CURRENT_TIMESTAMP where id = @artboardId";
                await conn.ExecuteAsync(sql, new { artboardId });
            }
        }
        /// <summary>
        /// Clearing ArchiveDate takes the artboard out of GetByProject's archived-only results.
        /// </summary>
        public static async Task UnArchive(IDbDapper db, Guid artboardId)
        {
            using (var conn = db.ConnectWrite())
            {
                var sql = "update valdero_ExpoArtboard set ArchiveDate = NULL, ModifiedOn = CURRENT_TIMESTAMP where id = @artboardId";
                await conn.ExecuteAsync(sql, new { artboardId });
            }
        }
        /// <summary>
        /// Setting 0 makes HasHeader false; SetFooterHeight does the same for HasFooter.
        /// </summary>
        public static async Task SetHeaderHeight(IDbDapper db, Guid artboardId, int height)
        {
            using (var conn = db.ConnectWrite())
            {
                var sql = "update valdero_ExpoArtboard set HeaderHeight = @height, ModifiedOn = CURRENT_TIMESTAMP where id = @artboardId";
                await conn.ExecuteAsync(sql, new { height, artboardId });
            }
        }
        public static async Task SetFooterHeight(IDbDapper db, Guid artboardId, int height)
        {
            using (var conn = db.ConnectWrite())
            {
                var sql = "update valdero_ExpoArtboard set FooterHeight = @height, ModifiedOn = CURRENT_TIMESTAMP where id = @artboardId";
                await conn.ExecuteAsync(sql, new { height, artboardId });
            }
        }

    }
}
