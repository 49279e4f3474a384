/*
 * Maps rows of valdero_ExpoAction and reads and writes them with Dapper. Each row is a rectangle
 * on an artboard or master, with an interaction type, in and out animation settings and a target:
 * a URL, a scroll position or an artboard. Most static methods open their own read or write
 * connection from IDbDapper. The IDbConnection overloads run on the caller's connection, so
 * ExpoMaster and ExpoArtboard can clear an owner's actions next to their own deletes.
 * CloneItemsToNewMaster is the only write here that runs inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH.Expo.Typings;
using Dapper;
using Dapper.Contrib.Extensions;

namespace ValdeRo.Model.NH.Expo
{
    [Table("valdero_ExpoAction")]
    public class ExpoAction : DapperObject
    {
        /// <summary>
        /// These owner ids are what the lookups and deletes below filter on: GetByArtboard and
        /// DeleteFromArtboard use ExpoArtboardId, and GetByMaster, DeleteFromMaster and the clone
        /// use ExpoMasterId.
        /// </summary>
        public Guid? ExpoArtboardId { get; set; }
        public Guid? ExpoMasterId { get; set; }
        public ActionType ActionType { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public InteractionType InteractionType { get; set; }

        public EasingType? InEasing { get; set; }
        public AnimationType? InAnimation { get; set; }
        public int? InDuration { get; set; }

        public EasingType? OutEasing { get; set; }
        public AnimationType? OutAnimation { get; set; }
        public int? OutDuration { get; set; }

        public string? Url { get; set; }
        public int? ScrollX { get; set; }
        public int? ScrollY { get; set; }
        public bool? IsSmoothScroll { get; set; }
        public Guid TargetArtboardId { get; set; }

        /// <summary>
        /// [Computed] keeps IsMaster out of Dapper.Contrib inserts and updates, so Insert, Update
        /// and the clone never write it to the table.
        /// </summary>
        [Computed]
        public bool IsMaster { get; set; }
        public int? RelativeToBottom { get; set; }
        /// <summary>
        /// Set when the object is constructed; Update below writes whatever value the object holds
        /// and does not refresh it.
        /// </summary>
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Copies every action of masterId under newMasterId and returns the copies. Each copy gets
        /// only a fresh Id and the new master id; other fields, including ExpoArtboardId, are kept.
        /// The read and all inserts share one transaction, so an exception before Commit leaves no
        /// partial copy once the transaction is disposed.
        /// </summary>
        internal static async Task<List<ExpoAction>> CloneItemsToNewMaster(IDbDapper db, Guid masterId, Guid newMasterId)
        {
            List<ExpoAction> newItems;
            using (var conn = db.ConnectWrite())
            {
                // BeginTransaction needs an open connection, so the connection is opened
                // explicitly here.
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    var oldItems = await conn.QueryAsync<ExpoAction>("select * from valdero_ExpoAction where ExpoMasterId = @masterId", new { masterId }, tx);
                    newItems = oldItems.ToList();
                    foreach (var newItem in newItems)
                    {
                        newItem.Id = Guid.NewGuid();
                        newItem.ExpoMasterId = newMasterId;
                        await conn.InsertAsync<ExpoAction>(newItem, tx);
                    }
                    tx.Commit();
                }
            }
            return newItems;
        }
        /// <summary>
        /// Runs on the caller's connection; ExpoMaster.Delete uses it so a master's actions are
        /// removed before the master row.
        /// </summary>
        public static async Task DeleteFromMaster(IDbConnection conn, Guid masterId)
        {
            await conn.ExecuteAsync("delete from valdero_ExpoAction where ExpoMasterId = @masterId", new { masterId });
        }
        /// <summary>
        /// Opens a write connection and hands off to the IDbConnection overload, which
        /// ExpoArtboard.DeleteArtboard calls directly on its own connection.
        /// </summary>
        public static async Task DeleteFromArtboard(IDbDapper db, Guid artboardId)
        {
            using (var conn = db.ConnectWrite())
            {
                await DeleteFromArtboard(conn, artboardId);
            }
        }
        public static async Task DeleteFromArtboard(IDbConnection conn, Guid artboardId)
        {
            await conn.ExecuteAsync("delete from valdero_ExpoAction where ExpoArtboardId = @artboardId", new { artboardId });
        }

        public static async Task<IEnumerable<ExpoAction>> GetByArtboard(IDbDapper db, Guid artboardId)
        { 
            using (var conn = db.ConnectRead())
            {
                var actions = await conn.QueryAsync<ExpoAction>("select * from valdero_ExpoAction where ExpoArtboardId = @artboardId", new { artboardId });                
                // AsList turns the results into a list before the connection is disposed.
                return actions.AsList();
            }
        }
        public static async Task<IEnumerable<ExpoAction>> GetByMaster(IDbDapper db, Guid masterId)
        {
            using (var conn = db.ConnectRead())
            {
                var actions = await conn.QueryAsync<ExpoAction>("select * from valdero_ExpoAction where ExpoMasterId = @masterId", new { masterId });
                return actions.AsList();
            }
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public static async Task<ExpoAction> Get(IDbDapper db, Guid assetId)
        {
            using (var conn = db.ConnectRead())
            {
                var asset = (await conn.QueryAsync<ExpoAction>("select * from valdero_ExpoAction where Id = @assetId", new { assetId })).FirstOrDefault();
                return asset;
            }
        }

        public async Task Insert(IDbDapper db)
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
        /// An id with no matching row simply affects no rows.
        /// </summary>
        public static async Task Delete(IDbDapper db, Guid actionId)
        {
            var sql = "delete from valdero_ExpoAction where id = @actionId;";
            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(sql, new { actionId });
            }
        }
    }
}
