/*
 * Exposes the static Db class as an instance service: the constructor passes the cache services to
 * Db.Configure, session calls forward to Db, and Dispose and Rebuild both run Db.Cleanup. Because
 * the state lives in static fields, all instances share the same factories.
 */
using System;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;
using System.Linq.Expressions;
using ValdeRo.Model.NH.Caching.Services;

namespace ValdeRo.Model.NH
{
    public class DbSessionFactory : IDbSessionFactory, IDisposable
    {
        public DbSessionFactory(CacheUserService cacheUserService, CacheSessionService cacheSessionService)
        {
            Db.Configure(cacheUserService, cacheSessionService);
        }

        public void Dispose()
        {
            Db.Cleanup();
        }

        public ISession CreateReadSession()
        {
            return Db.CreateReadSession();
        }

        public ISession CreateSession()
        {
            return Db.CreateSession();
        }

        public void Rebuild()
        {
            Db.Cleanup();
        }
    }
}
