/*
 * Keeps named XML key documents in the valdero_DataProtectionKey table through Dapper, reading
 * every row on a read connection and inserting one on a write connection.
 */
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using Dapper;
using System.Linq;

namespace ValdeRo.Model.NH
{
    [Table("valdero_DataProtectionKey")]
    public class DataProtectionKey : DapperObject
    {
        public string FriendlyName { get; set; }
        public string Xml { get; set; }

        public static IEnumerable<DataProtectionKey> GetAllItems(IDbDapper db)
        {
            using (var c = db.ConnectRead())
            {
                // A null connection gives an empty sequence instead of an error.
                if (c == null) return Enumerable.Empty<DataProtectionKey>();
                var query = "select * from valdero_DataProtectionKey";
                return c.Query<DataProtectionKey>(query);
            }
        }

        public void Insert(IDbDapper db)
        {
            using (var c = db.ConnectWrite())
            {
                // Without a write connection the insert is skipped silently.
                if (c == null) return;
                c.Insert(this);
            }
        }
    }
}
