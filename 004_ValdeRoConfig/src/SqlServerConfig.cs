/*
 * SQL Server settings: IIF as the conditional, with NHibernate's built-in driver.
 */
namespace ValdeRo.Config;

public class SqlServerConfig : DatabaseConfig
{
    public override DbDialect Dialect => DbDialect.SqlServer;
    public override string IfFunction => "IIF"; // specifically just ternaries in WHERE
    public override string NHibernateDialect => "NHibernate.Dialect.MsSql2005Dialect";
    public override string ConnectionDriver => "NHibernate.Driver.MicrosoftDataSqlClientDriver";
    /// <summary>
    /// An empty string instead of a provider type name, unlike MySqlConfig.
    /// </summary>
    public override string ConnectionProvider => string.Empty;
}
