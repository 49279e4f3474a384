/*
 * MySQL settings for NHibernate: IF as the SQL conditional, with custom driver and provider types
 * named by assembly-qualified strings.
 */
namespace ValdeRo.Config;

public class MySqlConfig : DatabaseConfig
{
    public override DbDialect Dialect => DbDialect.MySql;
    public override string IfFunction => "IF";
    public override string NHibernateDialect => "NHibernate.Dialect.MySQL8Dialect";
    public override string ConnectionDriver => "ValdeRo.Model.NH.MySqlConnectorDriver, ValdeRo.Model.NH";
    public override string ConnectionProvider => "ValdeRo.Model.NH.DynamicConnectionProvider, ValdeRo.Model.NH";
}

/// <summary>
/// Overrides only ConnectionDriver, so the dialect, IF function and provider stay inherited from
/// MySqlConfig.
/// </summary>
public class ProfiledMySqlConfig : MySqlConfig
{
    public override string ConnectionDriver => "ValdeRo.Model.NH.ProfiledMySqlConnectorDriver, ValdeRo.Model.NH";
}
