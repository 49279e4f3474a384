using System.Data;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Hands out unopened Dapper connections; the caller opens and disposes them.
    /// </summary>
    public interface IDbDapper
    {
        IDbConnection Connect();
        IDbConnection ConnectRead();
        IDbConnection ConnectWrite();
    }
}
