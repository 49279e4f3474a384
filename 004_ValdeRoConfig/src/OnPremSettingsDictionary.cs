/*
 * Holds process-wide on-premises settings state and looks keys up in three layers. InitKeys,
 * called at startup, picks the dialect and connection string, either from the site's JSON files
 * when not in web mode or from the configuration passed in. It then loads the
 * valdero_OnPremSetting table into the static DatabaseSettings and records any connection failure.
 * Instances share that static state and add their own backup dictionary: the indexer returns the
 * database value, else the backup value, else the root JSON value. GetWebSiteDir decides where
 * those JSON files are found.
 */
using ValdeRo.Config.Utils;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Diagnostics;
using System.Reflection;

namespace ValdeRo.Config;

public class OnPremSettingsDictionary : ISettingDictionary
{
    /// <summary>
    /// Keys skipped while reading the settings table, so these values always come from the backup
    /// or root layers even when a row exists; matching is exact and case-sensitive.
    /// </summary>
    public static readonly string[] DB_SETTINS_TO_IGNORE =
    {
        "GenerationTimeoutSeconds",
        "MaxFileSize",
        "AxSitesPrototypeDomain",
        "AxShareHost",
        "EnablePlugins",
        "HostHttpOnly",
        "MatchProtocolMode",
        "RootStoragePath",
    };

    public const string GET_SETTINGS_QUERY = "SELECT SettingKey, SettingValue from valdero_OnPremSetting";

    /// <summary>
    /// Set by InitKeys and read by GetWebSiteDir; until InitKeys runs, the web-mode branch is used.
    /// </summary>
    static bool _IsAxShareWeb = true;
    public static Exception DbConnectionError { get; set; }
    public static DbDialect Dialect { get; set; }
    public static string ConnectionString { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, and every path through InitKeys assigns a non-null one, so
    /// the indexer reads it without a null check.
    /// </summary>
    public static Dictionary<string, string> DatabaseSettings { get; private set; } = new();
    /// <summary>
    /// Holds an empty collection until InitKeys runs in non-web mode, so lookups in this layer
    /// return null before then.
    /// </summary>
    private static ISettingDictionary RootSettings { get; set; } = new NameValueSettingManager(new System.Collections.Specialized.NameValueCollection());
    private ISettingDictionary BackupSettings { get; set; }


    public OnPremSettingsDictionary(ISettingDictionary backupSettings)
    {
        BackupSettings = backupSettings;
    }

    /// <summary>
    /// A whitespace-only connection string also counts as missing.
    /// </summary>
    public static bool NeedsSetup => string.IsNullOrWhiteSpace(ConnectionString);
    public static DirectoryInfo GetExecutableDirInfo()
    {
        Assembly assembly = AssemblyHelper.GetEntryAssembly();
        return Directory.GetParent(assembly != null ? assembly.Location : AppDomain.CurrentDomain.BaseDirectory.Replace("file:///", ""));
    }

    public static bool InitKeys(ISettingDictionary configuration, ISettingDictionary connectionStrings, bool isAxshareWeb = true)
    {
        _IsAxShareWeb = isAxshareWeb;
        var dialectFound = false;
        var connectionStringsFound = false;
        try
        {
            // Non-web mode reads appsettings.json and customsettings.json from the website
            // directory; both files are optional.
            if (!isAxshareWeb)
            {
                var path = GetWebSiteDir();
                var appsettings = Path.Combine(path, "appsettings.json");
                var customsettings = Path.Combine(path, "customsettings.json");
                var rootSettings = new ConfigurationBuilder()
                   .AddJsonFile(appsettings, true)
                   .AddSafeJsonFile(customsettings, true)
                   .Build();
                RootSettings = new NameValueSettingManager(rootSettings);
                var dialect = rootSettings["DbDialect"];
                if (!string.IsNullOrEmpty(dialect))
                {
                    // Any non-empty value other than SqlServer (ignoring case) selects MySql, e.g.
                    // postgres gives MySql.
                    Dialect = dialect.Equals(DbDialect.SqlServer.ToString(), StringComparison.OrdinalIgnoreCase)
                        ? DbDialect.SqlServer
                        : DbDialect.MySql;
                    dialectFound = true;
                }
                var connection = new NameValueSettingManager(rootSettings.GetSection("ConnectionStrings"));
                // The found flags stop the configuration arguments below from replacing values
                // already taken from the JSON files.
                if (connection != null && !string.IsNullOrEmpty(connection["ApplicationServices"]))
                {
                    ConnectionString = connection["ApplicationServices"];
                    connectionStringsFound = true;
                }
            }
            if (!dialectFound)
            {
                var dia = configuration["DbDialect"];
                if (!string.IsNullOrEmpty(dia))
                {
                    Dialect = dia.Equals(DbDialect.SqlServer.ToString(), StringComparison.OrdinalIgnoreCase)
                        ? DbDialect.SqlServer
                        : DbDialect.MySql;
                }
            }
            if (!connectionStringsFound)
            {
                ConnectionString = connectionStrings["ApplicationServices"];
            }
        }
        catch { }
        // Any failure in the block above is swallowed; whatever was assigned before it stands, and
        // this step still runs. Success clears the stored error and returns true. A failure stores
        // the exception, empties the settings and returns false. With no connection string, it
        // returns false and leaves DbConnectionError unchanged.
        if (!string.IsNullOrWhiteSpace(ConnectionString))
        {
            try
            {
                DatabaseSettings = GetSettings();
                DbConnectionError = null;
                return true;
            }
            catch (Exception e)
            {
                DatabaseSettings = new Dictionary<string, string>();
                DbConnectionError = e;
                return false;
            }
        }
        DatabaseSettings = new Dictionary<string, string>();
        return false;
    }

    public static Dictionary<string, string> GetSettings()
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(ConnectionString))
            return result;

        // Each call opens its own connection; CommandBehavior.CloseConnection closes it when the
        // reader is disposed.
        using (var conn = DbHelpers.CreateDbConnection(DbHelpers.NormalizeConnectionString(ConnectionString, Dialect), Dialect))
        {
            conn.Open();
            using (var cmd = DbHelpers.CreateDbCommand(GET_SETTINGS_QUERY, conn, Dialect))
            using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
            {
                while (reader.Read())
                {
                    // The key cast throws on a DBNull key, while as turns a DBNull value into
                    // null. A duplicate key makes Add throw, and InitKeys then records that
                    // exception as DbConnectionError.
                    var key = (string)reader["SettingKey"];
                    var val = reader["SettingValue"] as string;
                    if (!DB_SETTINS_TO_IGNORE.Contains(key))
                        result.Add(key, val);
                }
            }
        }
        return result;
    }

    public static void ClearSettings()
    {
        // Clears the shared dictionary in place, so every instance falls through to its backup and
        // root layers.
        DatabaseSettings?.Clear();
    }

    private TVal ValueOrDefault<TKey, TVal>(Dictionary<TKey, TVal> dict, TKey key)
    {
        TVal value;
        return dict.TryGetValue(key, out value) ? value : default;
    }

    public string this[string key]
    {
        get
        {
            var environmentVar = this.ValueOrDefault(DatabaseSettings, key);
            // For example, a database value EmailsEnabled=true wins over a backup value of false.
            // A null database value falls through to the backup, since ?? cannot tell a missing
            // key from a null value.
            return environmentVar ?? BackupSettings[key] ?? RootSettings[key];
        }
    }

    /// <summary>
    /// The HashSet lists a key present in several layers only once.
    /// </summary>
    public IEnumerable<string> AllKeys => new HashSet<string>(DatabaseSettings.Keys.Concat(BackupSettings.AllKeys).Concat(RootSettings.AllKeys));

    public static string GetWebSiteDir()
    {
        string location = string.Empty;
        // Web mode uses the folder of the process executable. Otherwise it goes two levels above
        // the executable's folder and adds site, e.g. C:\prod\app\bin\Svc.dll gives C:\prod\site,
        // or just site when no such ancestor exists.
        if (_IsAxShareWeb)
        {
            var p = Process.GetCurrentProcess();
            var mainModule = p.MainModule ?? throw new InvalidOperationException("Unable to determine the main module of the current process.");
            location = Path.GetDirectoryName(mainModule.FileName);
        }
        else
        {
            var rootExe = GetExecutableDirInfo()?.Parent?.Parent;
            location = Path.Combine(rootExe != null ? rootExe.FullName : "", "site");
        }

        return location ?? string.Empty;
    }
}
