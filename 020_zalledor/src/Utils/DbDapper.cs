/*
 * Picks the connection for each request: the read connection when the request's Items hold
 * AllowReadOnlyMode set to true or configuration is in read-only mode, and the write connection
 * otherwise.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;
using System.Data;

namespace zalledor.Utils
{
    public class DbDapper(IHttpContextAccessor httpContextAccessor) : DbDapperBase
    {
        public override IDbConnection Connect()
        {
            var context=httpContextAccessor.HttpContext;

            bool useReadOnly = context.Items["AllowReadOnlyMode"] as bool? == true
                               || AxConfig.Current.ReadOnlyMode;

            if (!useReadOnly)
            {
                return ConnectWrite();
            }
            else
            {
                return ConnectRead();
            }
        }
    }
}
