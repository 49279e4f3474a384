using System.Data.Common;
using StackExchange.Profiling;

namespace Quaratia.Cloud.Profiling
{
    /// <summary>
    /// A connection whose commands are timed by the MiniProfiler of the current request; with no
    /// profiler running it only passes calls through.
    /// </summary>
    public class ProfiledDbConnection : StackExchange.Profiling.Data.ProfiledDbConnection
    {
        public ProfiledDbConnection(DbConnection connection) : base(connection, MiniProfiler.Current)
        {
        }
    }

    /// <summary>
    /// A command timed by the MiniProfiler of the current request. Given a ProfiledDbConnection
    /// later, it runs on the connection that one wraps.
    /// </summary>
    public class ProfiledDbCommand : StackExchange.Profiling.Data.ProfiledDbCommand
    {
        public ProfiledDbCommand(DbCommand command) : base(command, null, MiniProfiler.Current)
        {
        }
    }
}
