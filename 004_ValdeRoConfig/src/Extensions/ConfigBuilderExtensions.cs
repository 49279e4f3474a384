/*
 * Adds one of two configuration sources to a builder, chosen by AxConfig.ON_PREM: AWS AppConfig
 * when it is false, an on-premises database source when it is true. AddAwsAppConfig gets its
 * settings from environment variables through GetAppConfigSource. When any required variable is
 * missing it leaves the builder unchanged. AddOnPremDbConfig does nothing off-premises, so calling
 * both methods adds at most one source.
 */
using Amazon.Extensions.Configuration.SystemsManager.AppConfig;
using ValdeRo.Config.Extensions;
using Microsoft.Extensions.Configuration;

namespace ValdeRo.Config.Extensions;

public static class ConfigBuilderExtensions
{
    public const string APP_ID = "CONFIG_APP_ID";
    public const string ENV_ID = "CONFIG_ENV_ID";
    public const string PROFILE_ID = "CONFIG_PROFILE_ID";
    public const string REFRESH_SECONDS = "CONFIG_REFRESH_SECONDS";

    /// <summary>
    /// Only these three must be present and non-blank; REFRESH_SECONDS is left out because it falls
    /// back to a default.
    /// </summary>
    private static readonly string[] CONFIG_VARS =
    [
        APP_ID,
        ENV_ID,
        PROFILE_ID
    ];

    public static IConfigurationBuilder AddAwsAppConfig(this IConfigurationBuilder builder)
    {
        if (AxConfig.ON_PREM)
        {
            return builder;
        }
        
        var appConfigSource = GetAppConfigSource();
        if (appConfigSource == null)
        {
            // The failure is printed only when running in a container, so a local run without the
            // variables stays quiet while still getting the unchanged builder.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                Console.WriteLine("Failed to get AwsAppConfig configuration!");
            }

            return builder;
        }

        return builder.AddAppConfig(appConfigSource);
    }

    private static AppConfigConfigurationSource? GetAppConfigSource()
    {
        var foundEnvVars = CONFIG_VARS.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        // A value made only of whitespace counts as missing, just like an unset variable.
        if (foundEnvVars.Values.Any(v => v == null || v.Trim() == ""))
        {
            return null;
        }

        // An unset or non-numeric value gives 60 seconds, so "abc" yields a 60-second reload and
        // "30" yields 30.
        if (!int.TryParse(Environment.GetEnvironmentVariable(REFRESH_SECONDS), out var refreshSeconds))
        {
            refreshSeconds = 60;
        }
        
        return new AppConfigConfigurationSource
        {
            ApplicationId = foundEnvVars[APP_ID],
            EnvironmentId = foundEnvVars[ENV_ID],
            ConfigProfileId = foundEnvVars[PROFILE_ID],
            ReloadAfter = TimeSpan.FromSeconds(refreshSeconds)
        };
    }

    public static IConfigurationBuilder AddOnPremDbConfig(this IConfigurationBuilder builder)
    {
        if (AxConfig.ON_PREM)
        {
            builder.Add(new OnPremDbConfigurationSource());
        }

        return builder;
    }
}
