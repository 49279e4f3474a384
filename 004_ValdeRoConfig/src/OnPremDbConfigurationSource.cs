/*
 * Feeds the on-premises database settings into Microsoft configuration: each Load takes the cached
 * DatabaseSettings, or queries the table when that is null, and then signals a reload.
 */
using Microsoft.Extensions.Configuration;

namespace ValdeRo.Config;

public class OnPremDbConfigurationSource : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new OnPremDbConfigurationProvider();
    }
}

public class OnPremDbConfigurationProvider : ConfigurationProvider
{
    public override void Load()
    {
        Data = OnPremSettingsDictionary.DatabaseSettings ?? OnPremSettingsDictionary.GetSettings();

        OnReload();
    }
}
