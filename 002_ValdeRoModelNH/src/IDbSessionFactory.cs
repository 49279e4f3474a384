using NHibernate;

namespace ValdeRo.Model.NH
{
    public interface IDbSessionFactory
    {
        ISession CreateSession();
        ISession CreateReadSession();
        /// <summary>
        /// Builds the session factories again from the current database settings.
        /// </summary>
        void Rebuild();
    }
}
