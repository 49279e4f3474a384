/*
 * Declares a cached-response store with bool-returning save and delete, lookup by tag, and a Flush
 * call.
 */
using ValdeRo.Model.NH;

namespace zalledor.Utils
{
    public interface ICachedResponseStore
    {
        public bool Save(CachedResponse cachedResponse);
        public bool Delete(CachedResponse cachedResponse);
        public CachedResponse GetByTag(string tag);
        public void Flush();

    }
}
