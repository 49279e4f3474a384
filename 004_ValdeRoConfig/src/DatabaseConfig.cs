/*
 * Per-database settings: dialect value, SQL conditional function name, and NHibernate dialect,
 * driver and provider type names.
 */
namespace ValdeRo.Config;

public abstract class DatabaseConfig
{
    public abstract DbDialect Dialect { get; }
    public abstract string IfFunction { get; }
    public abstract string NHibernateDialect { get; }

    public abstract string ConnectionDriver { get; }
    public abstract string ConnectionProvider { get; }
    
}
