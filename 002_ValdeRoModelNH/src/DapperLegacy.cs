using System;
using System.Data;
using Dapper;
using System.Threading.Tasks;

namespace ValdeRo.Model.NH
{
    public class DapperLegacy
    {
        /// <summary>
        /// Update the modified timestamps for a shortcut and its prototype
        /// to make sure the paths stay in sync with caches.
        /// </summary>
        public static async Task UpdateTimestamps(IDbDapper db, Guid shortcutId, Guid prototypeId)
        {
            string query = "update valdero_ShortcutKey set ModifiedOn = @now where id = @shortcutId; update valdero_Prototype set GenerationTimestamp = @now where id = @prototypeId;";
            using (IDbConnection conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(query, new
                {
                    now = DateTime.UtcNow,
                    shortcutId = shortcutId,
                    prototypeId = prototypeId
                });
            }
        }
    }
}
