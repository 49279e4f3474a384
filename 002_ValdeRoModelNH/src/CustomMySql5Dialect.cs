/*
 * Extends NHibernate's MySQL 5 dialect so Guid columns map to BINARY(16).
 */
using System;
using NHibernate;
using NHibernate.Dialect;

namespace ValdeRo.Model.NH
{
    public class CustomMySql5Dialect : MySQL5Dialect
    {
        public CustomMySql5Dialect()
        {
            RegisterColumnType(System.Data.DbType.Guid, "BINARY(16)");
        }
    }
}
