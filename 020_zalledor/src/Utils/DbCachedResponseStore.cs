/*
 * Stores cached responses as database entities through the current write session. In read-only
 * mode, reads return null and writes return false without touching the database. Saves and deletes
 * stay pending in the session until Flush is called or the session flushes on its own.
 */
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Config;
using NHibernate;
using System.Linq;

namespace zalledor.Utils
{
    public class DbCachedResponseStore : ICachedResponseStore
    {
        private readonly DbSessionManager _DbSessionManager;

        public DbCachedResponseStore(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        public ValdeRo.Model.NH.CachedResponse GetByTag(string tag)
        {
            if (AxConfig.Current.ReadOnlyMode)
            {
                return null;
            }
            var session = _DbSessionManager.CurrentWrite();
            if (session == null)
            {
                return null;
            }

            // SingleOrDefault throws if several rows share the tag, and the Tag != null condition
            // keeps a null tag from matching anything.
            return session.QueryOver<CachedResponse>().Where(x => x.Tag != null && x.Tag == tag).SingleOrDefault();
        }

        public bool Save(CachedResponse cachedResponse)
        {
            if (AxConfig.Current.ReadOnlyMode)
            {
                return false;
            }
            var session = _DbSessionManager.CurrentWrite();
            // Unlike GetByTag, this assumes a write session exists.
            session.Save(cachedResponse);
            return true;
        }

        public bool Delete(CachedResponse cachedResponse)
        {
            if (AxConfig.Current.ReadOnlyMode)
            {
                return false;
            }
            var session = _DbSessionManager.CurrentWrite();
            session.Delete(cachedResponse);
            return true;
        }

        public void Flush()
        {
            var session = _DbSessionManager.CurrentWrite();
            // A missing session is tolerated, and no read-only check applies here.
            session?.Flush();
        }
    }
}
