/*
 * Wraps each connection and command made by the MySQL driver in profiling wrappers, so database
 * calls made through NHibernate are measured. The underlying objects still come from the base
 * driver.
 */
using System.Data.Common;
using Quaratia.Cloud.Profiling;

namespace ValdeRo.Model.NH
{
    public class ProfiledMySqlConnectorDriver : MySqlConnectorDriver
    {
        public override DbConnection CreateConnection()
        {
            return new ProfiledDbConnection(base.CreateConnection());
        }
        
        public override DbCommand CreateCommand()
        {
            return new ProfiledDbCommand(base.CreateCommand());
        }
    }
}
