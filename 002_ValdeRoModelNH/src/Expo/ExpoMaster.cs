/*
 * Maps valdero_ExpoMaster rows, named masters in a project that own actions and are linked to
 * artboards, and reads, writes, renames, clones and deletes them with Dapper. Clone and Delete
 * also call into ExpoAction and ExpoArtboard, so a master's actions are copied or removed with it
 * and its artboard links are removed with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;

namespace ValdeRo.Model.NH.Expo
{
    [Table("valdero_ExpoMaster")]
    public class ExpoMaster : DapperObject
    {
        public string Name { get; set; }
        public Guid ExpoProjectId { get; set; }
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;

        public static async Task<ExpoMaster?> Get(IDbDapper db, Guid masterId)
        { 
           var sql = "select * from valdero_ExpoMaster where Id = @masterId";
            using (var conn = db.ConnectRead())
            {
                return (await conn.QueryAsync<ExpoMaster>(sql, new { masterId })).FirstOrDefault();
            }
        }
        public static async Task<IEnumerable<ExpoMaster>> GetByProject(IDbDapper db, Guid projectId)
        {
            var sql = "select * from valdero_ExpoMaster where ExpoProjectId = @expoProjectId";
            using (var conn = db.ConnectRead())
            {
                var items = await conn.QueryAsync<ExpoMaster>(sql, new { expoProjectId = projectId });
                return items.AsList();
            }
        }

        public async Task Create(IDbDapper db)
        {
            using (var conn = db.ConnectWrite())
            {
                await conn.InsertAsync(this);
            }
        }
        public async Task Update(IDbDapper db)
        {
            using (var conn = db.ConnectWrite())
            {
                await conn.UpdateAsync(this);
            }
        }
        /// <summary>
        /// Changes only Name; ModifiedOn is left as stored.
        /// </summary>
        public static async Task Rename(IDbDapper db, Guid masterId, string name)
        {
            var sql = "update valdero_ExpoMaster set Name = @name where id = @masterId";
            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(sql, new { name, masterId });
            }
        }

        /// <summary>
        /// masterId must exist, because Get returns null otherwise and the next line throws. The
        /// copy is inserted first and its actions are then copied in their own transaction, so a
        /// failure there leaves the new master without actions. Artboard links are not copied.
        /// Example: "Header" with the default postfix becomes "Header_copy".
        /// </summary>
        public static async Task<(ExpoMaster, List<ExpoAction>)> Clone(IDbDapper db, Guid masterId, string postfix = "_copy")
        {
            var newMaster = await Get(db, masterId);
            newMaster.Id = Guid.NewGuid();
            newMaster.Name = newMaster.Name + postfix;
            await newMaster.Create(db);
            //Get old actions
            var newActions = await ExpoAction.CloneItemsToNewMaster(db, masterId, newMaster.Id);
            return (newMaster, newActions);
        }
        /// <summary>
        /// Removes dependents before the master, all on one connection: first its actions, then its
        /// artboard links, then the master row.
        /// </summary>
        public static async Task Delete(IDbDapper db, Guid masterId)
        {
            using (var conn = db.ConnectWrite())
            {
                await ExpoAction.DeleteFromMaster(conn, masterId);
                await ExpoArtboard.DeleteAllMasters(conn, masterId);
                await conn.ExecuteAsync(@"delete from valdero_ExpoMaster where Id = @masterId", new { masterId });
            }
        }
    }
}
