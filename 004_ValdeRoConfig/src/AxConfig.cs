using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace ValdeRo.Config;

/// <summary>
/// Static holder for the loaded settings and the current configuration object. Every member is
/// static, so one process shares a single configuration.
/// </summary>
public class AxConfig
{
    /// <summary>
    /// Initialize the properties
    /// </summary>
    /// <param name="configuration">IConfiguration with keys from the config file being used</param>
    /// <param name="isAxShareWeb">Are we currently initializing the AxShare Web project?
    ///  In some cases, the configs need to initialize differently</param>
    public static bool Init(IConfiguration configuration, bool isAxShareWeb = true)
    {
        //Clear any previously loaded settings before we mess with the config keys
        OnPremSettingsDictionary.ClearSettings();

        //If the config has this provider (it will be in the Dev/Stag/Prod products, but not the operator),
        //Make sure it's fully loaded before we get any settings values
        if (configuration is IConfigurationRoot config)
        {
            // Only a root exposes its providers. A plain section or view skips this step, and that
            // provider's values are then whatever it already held.
            var operatorConfigProvider = config.Providers.OfType<OnPremDbConfigurationProvider>().FirstOrDefault();
            operatorConfigProvider?.Load();
        }

        // The stored configuration is reused later by Current for re-initialization. Only this
        // overload sets it.
        _Configuration = configuration;
        _configurationSettings = new NameValueSettingManager(configuration);
        // Connection strings are read from the "ConnectionStrings" section of the same
        // configuration. An absent section yields an empty set rather than an error.
        _connectionStrings = new NameValueSettingManager(configuration.GetSection("ConnectionStrings"));

        SubscribeToConfigurationChanges();
        return InitImpl(isAxShareWeb);
    }

    /// <summary>
    /// Classic config file path. It reads appSettings and connectionStrings through
    /// ConfigurationManager and does not set _Configuration.
    /// </summary>
    public static bool Init(bool isAxShareWeb = true)
    {
        NameValueCollection appSettings = System.Configuration.ConfigurationManager.AppSettings;
        ConnectionStringSettingsCollection connectionStrings = System.Configuration.ConfigurationManager.ConnectionStrings;

        // ConnectionStringSettingsCollection is copied into a NameValueCollection so both Init
        // paths hand the same shape to NameValueSettingManager.
        var connectionStringsDict = new NameValueCollection();

        foreach (ConnectionStringSettings value in connectionStrings)
        {
            // NameValueCollection.Add keeps duplicate names by joining their values with commas
            // rather than replacing them.
            connectionStringsDict.Add(value.Name, value.ConnectionString);
        }

        _configurationSettings = new NameValueSettingManager(appSettings);
        _connectionStrings = new NameValueSettingManager(connectionStringsDict);

        // This returns at once when _Configuration is null, which is always the case on this path
        // unless the other overload ran earlier in the process.
        SubscribeToConfigurationChanges();
        return InitImpl(isAxShareWeb);
    }

    public static bool IsInitialized { get; private set; } = false;
    public static bool IsInitializing { get; private set; } = false;
    /// <summary>
    /// Shared tail of both Init overloads. IsInitializing stays true if InitKeys or SetCurrent
    /// throws, and Current then throws on every later call.
    /// </summary>
    private static bool InitImpl(bool isAxShareWeb = true)
    {
        IsInitializing = true;
        if (_configurationSettings is null || _connectionStrings is null)
        {
            throw new InvalidOperationException("Configuration settings and connection strings must be initialized before calling Init.");
        }
        
        // The result of InitKeys becomes IsInitialized and the return value of Init. SetCurrent
        // still runs when it is false.
        IsInitialized = OnPremSettingsDictionary.InitKeys(_configurationSettings, _connectionStrings, isAxShareWeb);
        SetCurrent();
        IsInitializing = false;
        return IsInitialized;
    }

    public static bool ON_PREM => true;

    private static PublicConfiguration? _Current;
    private static NameValueSettingManager? _configurationSettings;
    private static NameValueSettingManager? _connectionStrings;
    private static IConfiguration? _Configuration;

    /// <summary>
    /// WARNING: DO NOT CALL THIS METHOD BEFORE INIT!!! This can have unintended consequences!
    /// </summary>
    public static PublicConfiguration Current
    {
        get
        {
            // Current is cached once built. Only SetCurrent replaces it, whether from Init or from
            // a change callback.
            if (_Current is not null)
            {
                return _Current;
            }

            // This guard stops re-entry. Code run by InitKeys that reads Current would otherwise
            // start Init again from inside Init.
            if (IsInitializing)
            {
                throw new InvalidOperationException(
                    "Configuration is currently initializing. Accessing Current configuration is not allowed during initialization."
                );
            }

            // This really shouldn't have to fire in production, but for sanity sake it's here.
            if (_Configuration is not null)
            {
                // Lazy fallback for a Current read before any Init call. A configuration seen
                // earlier is preferred over the classic config files.
                Init(_Configuration, isAxShareWeb: true);
            }
            else
            {
                Init(isAxShareWeb: true);
            }

            // Init has already called SetCurrent, so this builds a second instance. The
            // MemberNotNull attribute is what lets the next line return _Current without a null
            // warning.
            SetCurrent();

            return _Current;
        }
    }

    /// <summary>
    /// The attribute tells the compiler _Current is non-null after a normal return. The method
    /// throws instead of returning when settings are missing.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_Current))]
    private static void SetCurrent()
    {
        if (_configurationSettings is null || _connectionStrings is null)
        {
            throw new InvalidOperationException(
                "Configuration has not been initialized. Make sure to call AxConfig.Init() before accessing the Current configuration.");
        }

        // If this ever needs to be able to change back and forth between OnPrem and "Cloud" we should make this non-static 
        // and manage the instances with IOptions<T> or something similar
        _Current = ON_PREM
            ? new OnPremConfiguration(_configurationSettings, _connectionStrings)
            : new PublicConfiguration(_configurationSettings, _connectionStrings);
    }

    /// <summary>
    /// Subscribes to changes in the configuration to ensure that <see cref="_Current"/> stays up to date.
    /// </summary>
    private static void SubscribeToConfigurationChanges()
    {
        // A null configuration makes this a no-op, so no reload subscription exists.
        if (_Configuration is null) return;
        
        // Dispose of any previous subscription
        _ChangeTokenRegistration?.Dispose();
        
        // Subscribe to the configuration change token - calls SetCurrent when config changes
        _ChangeTokenRegistration = ChangeToken.OnChange(() => _Configuration.GetReloadToken(), SetCurrent);
    }

    /// <summary>
    /// Only one subscription is held at a time. Subscribing again disposes the previous one first.
    /// </summary>
    private static IDisposable? _ChangeTokenRegistration;
}
