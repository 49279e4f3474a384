/*
 * Builds an application configuration object from two setting dictionaries, one of general
 * settings and one of connection strings. The constructor caches values that depend on one
 * another: the account-service host, ports and URLs, the build version, the storage-encryption
 * flag and the static-content URL. It also collects the prefixed SSO and generator entries and
 * picks a database config by dialect, while the remaining setting-backed properties read their
 * setting through the overridable AppSettings each time they are accessed. MySQL connection
 * strings can be rebuilt with short-lived credentials, either an RDS IAM token or a user and
 * password fetched from SSM Parameter Store, and these are cached separately for read and write
 * connections until a timeout passes. Generator folders are chosen by matching a file's major
 * version against the numbered generator table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MySqlConnector;
using Amazon.RDS.Util;
using Amazon.SimpleSystemsManagement;
using ValdeRo.Config.Utils;
using ValdeRo.Utility;

namespace ValdeRo.Config
{
    /// <summary>
    /// Several members read AxConfig.Current instead of this instance (EnablePushNotifications,
    /// UseDynamicConnectionString, ParseConnectionString), so their results follow whichever
    /// configuration that returns.
    /// </summary>
    public class PublicConfiguration
    {
        /// <summary>
        /// Database user from the latest credential refresh. Read and write connections share it;
        /// it comes from the connection string under IAM auth, or from the SSM parameter value
        /// otherwise.
        /// </summary>
        private string AwsDbUser { get; set; }
        /// <summary>
        /// Password or IAM token last issued for the read connection, reused while
        /// LastReadCredentialUpdateTime is within the credential timeout.
        /// </summary>
        private string AwsReadDbPassword { get; set; }
        /// <summary>
        /// Write-connection counterpart of AwsReadDbPassword, paired with
        /// LastWriteCredentialUpdateTime.
        /// </summary>
        private string AwsWriteDbPassword { get; set; }

        /// <summary>
        /// MinValue marks that no credential has been fetched yet, so the first dynamic-credential
        /// call in read mode refreshes. CleanupDbSettingsCache resets it to this value.
        /// </summary>
        public DateTime LastReadCredentialUpdateTime { get; private set; } = DateTime.MinValue;
        public DateTime LastWriteCredentialUpdateTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Set in the constructor from DbDialect and IsProfilingEnabled; it stays null if an
        /// override of DbDialect returns a value other than the two tested.
        /// </summary>
        public DatabaseConfig Database { get; private set; }

        /// <summary>
        /// CacheConfigs and the properties it reads are virtual, so overrides in a derived class
        /// run during this constructor, before the derived constructor's own body has run.
        /// </summary>
        public PublicConfiguration(ISettingDictionary configuration, ISettingDictionary connectionStrings)
        {
            // Stored first because AppSettings returns _Settings, and every step below reads
            // through it.
            _Settings = configuration;
            _ConnectionStrings = connectionStrings;
            // Caches the account-service, build-version, encryption and static-URL values.
            // Afterwards, values whose keys start with SsoTargetUrl_ fill _SsoTargetUrls, and
            // Generator_ entries fill _Generators, all read from the same settings.
            CacheConfigs();

            // redirect list
            PopulateListConfig("SsoTargetUrl_", _SsoTargetUrls);

            // generators
            PopulateGenTable("Generator_", _Generators);

            // A missing or non-integer MinFreeDiskSpaceMb falls back to 200. TryParse writes 0 to
            // the field on failure, so it is the reassignment that applies the default.
            if (!Int32.TryParse(AppSettings["MinFreeDiskSpaceMb"], out _MinFreeDiskSpaceMb))
            {
                _MinFreeDiskSpaceMb = 200;
            }

            // set db assembly
            if (DbDialect == DbDialect.SqlServer)
            {
                // SQL Server has no profiled variant; IsProfilingEnabled is consulted only for
                // MySQL.
                Database = new SqlServerConfig();
            }
            else if (DbDialect == DbDialect.MySql)
            {
                if (IsProfilingEnabled)
                {
                    // Profiling:Enabled set to true selects the profiled MySQL config; otherwise
                    // the plain one is used.
                    Database = new ProfiledMySqlConfig();
                }
                else
                {
                    Database = new MySqlConfig();
                }
            }
        }

        /// <summary>
        /// Computes values derived from several settings once, at construction, and stores them in
        /// private-set properties, so later setting changes are not picked up. AccountServiceOnly
        /// must be assigned before the port defaults, because HttpPort and HttpsPort read it.
        /// </summary>
        private void CacheConfigs()
        {
            // With no settings dictionary, every property cached here keeps its type default
            // (false or null).
            if (AppSettings == null)
            {
                return;
            }

            string setting = AppSettings["AccountServiceOnly"];
            // Only a present key is parsed. Boolean.Parse accepts true or false in any case and
            // throws FormatException on anything else, which fails construction.
            AccountServiceOnly = setting != null && Boolean.Parse(setting);
            string enableSpaSetting = AppSettings["AccountServiceOnlyEnableSpa"];
            // A missing key, or a null from TypeConverter.ToBool, becomes false through the ??
            // operator.
            AccountServiceOnlyEnableSpa = (enableSpaSetting == null ? null : TypeConverter.ToBool(enableSpaSetting)) ?? false;

            // Without an AccountServiceHost setting, the account service is taken to be this same
            // host.
            AccountServiceHost = AppSettings["AccountServiceHost"] ?? AxShareHost;
            // External means a host different from AxShareHost while not running as the account
            // service itself. LocalAccountsServiceUrl can later force this to true.
            UsingExternalAccountService = !AccountServiceOnly && AccountServiceHost != AxShareHost;

            string httpPortSetting = AppSettings["AccountServiceHttpPort"];
            // A missing key stays null here, so the defaults below can tell an unset port from a
            // set one.
            int? accountServiceHttpPort = httpPortSetting == null ? null : TypeConverter.ToInt(httpPortSetting);
            string httpsPortSetting = AppSettings["AccountServiceHttpsPort"];
            int? accountServiceHttpsPort = httpsPortSetting == null ? null : TypeConverter.ToInt(httpsPortSetting);
            bool accountServiceHttpsPortSet = accountServiceHttpsPort.HasValue;
            // True only when neither port key is present.
            bool accountServicePortSet = !accountServiceHttpPort.HasValue &&
                                         !accountServiceHttpsPortSet;

            // must set ports first
            AccountServiceHttpPort = accountServiceHttpPort ?? (UsingCustomPorts ? HttpPort : 80);
            // Unset ports default to HttpPort and HttpsPort when UsingCustomPorts is true,
            // otherwise to 80 and 443. Example: with AxShareHost unset the host is localhost,
            // UsingCustomPorts is true, and outside account-service-only mode the ports become
            // 50626 and 44300.
            AccountServiceHttpsPort = accountServiceHttpsPort ?? (UsingCustomPorts ? HttpsPort : 443);

            // An empty AccountServiceHost setting (as opposed to a missing one) leaves both URLs
            // null at this point.
            if (!String.IsNullOrEmpty(AccountServiceHost))
            {
                AccountServiceUrl = "http://" + AccountServiceHost;
                if (AccountServiceHttpPort != 80)
                {
                    AccountServiceUrl = AccountServiceUrl + ":" + AccountServiceHttpPort;
                }

                // && binds tighter than ||, so the https URL is built when no port keys are set
                // and MatchProtocolMode is off, or whenever an https port is set. If only an http
                // port is set, or no ports are set with MatchProtocolMode on, the else branch
                // reuses the http URL.
                if (accountServicePortSet && !MatchProtocolMode || accountServiceHttpsPortSet)
                {
                    AccountServiceSecureUrl = "https://" + AccountServiceHost;
                    if (AccountServiceHttpsPort != 443)
                    {
                        AccountServiceSecureUrl = AccountServiceSecureUrl + ":" + AccountServiceHttpsPort;
                    }
                }
                else
                {
                    // just use the standard url with warnings
                    AccountServiceSecureUrl = AccountServiceUrl;
                }
            }

            // Support legacy account service urls for local dev using vNext host
            if (!String.IsNullOrEmpty(LocalAccountsServiceUrl))
            {
                // This runs after the host-based URLs are computed, so a LocalAccountsServiceUrl
                // replaces both URLs and marks the service external even when AccountServiceOnly
                // is set.
                UsingExternalAccountService = true;
                AccountServiceUrl = LocalAccountsServiceUrl;
                AccountServiceSecureUrl = LocalAccountsServiceUrl;
            }

            // Stays null if the log file is missing. The loop also ends with null when no line
            // matches, and in both cases BuildVersion becomes empty.
            string buildVersion = null;
            try
            {
                // The file is looked up under GetWebSiteDir, which is the process's current
                // directory unless a derived class overrides it.
                var logFile = new FileInfo(Path.Combine(GetWebSiteDir(), "axshareRepoLog.txt"));
                if (logFile.Exists)
                {
                    var stream = new StreamReader(logFile.OpenRead());
                    // Matches a line that starts with "commit " followed by exactly 40 lowercase
                    // hex characters, as git log prints, and captures the hash.
                    var rgx = new Regex("^commit ([0-9a-f]{40})");

                    // buildVersion doubles as the line buffer. On a match it is overwritten with
                    // the captured hash before break; otherwise the final ReadLine leaves it null.
                    while ((buildVersion = stream.ReadLine()) != null)
                    {
                        Match match = rgx.Match(buildVersion);
                        if (match.Success)
                        {
                            buildVersion = match.Groups[1].Value;
                            break;
                        }
                    }
                    stream.Close();
                }
            }
            catch
            {
                // Any failure while opening or reading the file leaves an empty version instead of
                // failing construction.
                buildVersion = "";
            }

            // Takes the first 6 characters, so a 40-character hash yields its 6-character prefix,
            // and an empty or null version yields an empty string.
            string shortBuildVersion = String.IsNullOrEmpty(buildVersion) ? "" : buildVersion.Substring(0, 6);

            // Joins the host and the short version with a space: "localhost" and a prefix of
            // "abc123" give "localhost abc123". With no version, the result is the host followed
            // by a trailing space.
            InternalUserAgent = string.Join(
                " ",
                AxShareHost,
                shortBuildVersion);

            // A null left by the loop or a missing file is normalized to an empty string.
            BuildVersion = buildVersion ?? "";

            // Default to disabled if not explicitly enabled
            UseStorageEncryption = false;
            // The key must exist and parse as a bool. An unparseable value keeps the false default
            // rather than throwing.
            if (AppSettings.AllKeys.Contains("UseStorageEncryption"))
            {
                bool useEncryption;
                if (bool.TryParse(AppSettings["UseStorageEncryption"], out useEncryption))
                {
                    UseStorageEncryption = useEncryption;
                }
            }

            // Starts from the plain host URL and is replaced by StaticContentBaseCdnUrl whenever
            // that key returns a non-null value, including an empty string.
            _StaticContentBaseUrl = AxShareHostUrl;
            var staticCdnUrl = AppSettings["StaticContentBaseCdnUrl"];
            if (staticCdnUrl != null)
            {
                _StaticContentBaseUrl = staticCdnUrl;
            }
        }

        /// <summary>
        /// Virtual, so a derived class can point the build-log lookup at another directory.
        /// </summary>
        protected virtual string GetWebSiteDir()
        {
            return Environment.CurrentDirectory;
        }

        public virtual DbDialect DbDialect
        {
            get
            {
                string dbDialect = AppSettings["DbDialect"];
                // Only the exact, case-sensitive text SqlServer selects SQL Server. A missing,
                // misspelled or differently cased value falls to MySql.
                return dbDialect == DbDialect.SqlServer.ToString() ? DbDialect.SqlServer : DbDialect.MySql;
            }
        }

        // The default MinThreadCount that ships with the Framework is way too low for our webserver
        // use in IIS. At the very least, we need many more IO threads so we can connect to the DB
        // and do file IO, in a given request
        public virtual Int32 MinThreadCount
        {
            get { return AppSettings.GetInt("MinThreadCount", 1000); }
        }

        public virtual Int32? MinIOThreadCount
        {
            get { return AppSettings.GetIntOptional("MinIOThreadCount"); }
        }

        /// <summary>
        /// Returns null when the named connection string is missing or empty; otherwise returns the
        /// result of ParseConnectionString, which may have replaced the credentials.
        /// </summary>
        public virtual string GetConnectionString(bool readOnly)
        {
            // Read-only callers get the ApplicationServices_Read entry. There is no fallback to
            // the write string when that entry is absent; the method returns null instead.
            string connectionStringName = readOnly ? "ApplicationServices_Read" : "ApplicationServices";

            string connectionString = _ConnectionStrings[connectionStringName];
            if (String.IsNullOrEmpty(connectionString))
            {
                return null;
            }

            return ParseConnectionString(connectionString, readOnly);
        }

        /// <summary>
        /// Collects the non-empty values of every key that starts with the prefix, sorts them by
        /// value (not by key) and appends them to the list. Example: SsoTargetUrl_2 = b and
        /// SsoTargetUrl_1 = c yield b, c. The list is only appended to, so a second call would add
        /// duplicates.
        /// </summary>
        private void PopulateListConfig(string key, List<string> queue)
        {
            var tempList = new List<string>();
            foreach (string setting in AppSettings.AllKeys)
            {
                // Null keys are skipped, and the prefix test is case-sensitive, so a key in a
                // different case is ignored.
                if (setting != null && setting.StartsWith(key))
                {
                    string value = AppSettings[setting];
                    if (!string.IsNullOrEmpty(value))
                    {
                        tempList.Add(value);
                    }
                }
            }

            queue.AddRange(tempList.Order());
        }

        /// <summary>
        /// Each key with the prefix and a non-null value maps the integer after Generator_ to that
        /// value. A non-integer suffix makes Int32.Parse throw, and two keys that parse to the same
        /// number (Generator_5 and Generator_05) make Dictionary.Add throw; either one fails
        /// construction. Empty values are kept here, unlike in PopulateListConfig.
        /// </summary>
        private void PopulateGenTable(string key, Dictionary<int, string> valuePairs)
        {
            foreach (string setting in AppSettings.AllKeys)
            {
                if (setting != null && setting.StartsWith(key))
                {
                    string value = AppSettings[setting];
                    if (value != null)
                    {
                        // The suffix is cut by the length of Generator_, so Generator_9001 gives
                        // 9001.
                        int version = Int32.Parse(setting.Substring("Generator_".Length));
                        valuePairs.Add(version, value);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole generator table with entries whose keys carry the Generator_ prefix;
        /// null values are accepted. The table is cleared first, so a key that fails to parse
        /// throws after the earlier entries have been removed, leaving only the entries added
        /// before it.
        /// </summary>
        public void RepopulateGenTable(Dictionary<string, string> generatorSettings)
        {
            _Generators.Clear();

            foreach (var setting in generatorSettings)
            {
                string value = setting.Value;
                // The prefix is skipped by length rather than checked, so any key at least as long
                // as Generator_ has its first ten characters dropped before parsing.
                int version = Int32.Parse(setting.Key.Substring("Generator_".Length));
                _Generators.Add(version, value);
            }
        }

        /// <summary>
        /// Every general setting read in this class goes through here, so overriding it changes the
        /// source for all properties, including those cached at construction. Connection strings
        /// come from _ConnectionStrings instead.
        /// </summary>
        protected virtual ISettingDictionary AppSettings
        {
            get
            {
                return _Settings;
            }
        }

        /// <summary>
        /// Set once in the constructor; 200 when the setting is missing or not an integer.
        /// </summary>
        private readonly int _MinFreeDiskSpaceMb;
        protected readonly ISettingDictionary _Settings;
        private readonly ISettingDictionary _ConnectionStrings;
        /// <summary>
        /// Filled once at construction and returned as-is by SsoTargetUrls, so every caller shares,
        /// and can change, this same list.
        /// </summary>
        private readonly List<string> _SsoTargetUrls = new List<string>();
        /// <summary>
        /// Maps generator version numbers to folder names. RepopulateGenTable rebuilds it, and
        /// GetAllGenerators hands out copies.
        /// </summary>
        private readonly Dictionary<int, string> _Generators = new Dictionary<int, string>();
        /// <summary>
        /// Null only if CacheConfigs returned early, in which case GetStaticContentUrl falls back
        /// to AxShareHostUrl.
        /// </summary>
        private string _StaticContentBaseUrl;

        public const string LOCAL_SETTINGS_FILE_NAME = "customsettings.json";

        public virtual bool IsDbSetup
        {
            get { return true; }
        }

        public virtual Version SchemaVersion
        {
            get
            {
                return CURRENT_SCHEMA_VERSION;
            }
        }

        public virtual bool AxShareHostDefined
        {
            get
            {
                // Whitespace-only counts as undefined here, while AxShareHost falls back to
                // localhost only for null or empty. A value of spaces is therefore used as the
                // host but reported as undefined.
                return !String.IsNullOrWhiteSpace(AppSettings["AxShareHost"]);
            }
        }

        public virtual bool SkipAxShareHostCheck
        {
            get
            {
                return false;
            }
        }

        public virtual string AxShareHost
        {
            get
            {
                string axShareHost = AppSettings["AxShareHost"];
                if (!String.IsNullOrEmpty(axShareHost))
                {
                    return axShareHost;
                }
                return "localhost";
            }
        }

        public virtual string LastUsedHost
        {
            get
            {
                return String.Empty;
            }
        }

        public virtual string AlternateHost
        {
            get
            {
                return AppSettings.Get("AlternateHost", String.Empty);
            }
        }

        public virtual bool MatchProtocolMode
        {
            get
            {
                return AppSettings.GetBool("MatchProtocolMode", false);
            }
        }

        public virtual bool UsingCustomPorts
        {
            get
            {
                // A present UsingDevPorts key decides outright and must be true or false, or
                // Boolean.Parse throws. Without it, custom ports apply exactly when the host is
                // localhost, which includes an unset AxShareHost.
                string usingDevPorts = AppSettings["UsingDevPorts"];
                if (usingDevPorts != null)
                {
                    return Boolean.Parse(usingDevPorts);
                }
                return AxShareHost == "localhost";
            }
        }

        public virtual bool HttpPortDefined
        {
            get { return !String.IsNullOrWhiteSpace(AppSettings["HttpPort"]); }
        }

        public virtual int HttpPort
        {
            get
            {
                // The port comes only from AccountServiceOnly: 50627 for account-service-only,
                // 50626 otherwise. The HttpPort setting is read only by HttpPortDefined.
                return AccountServiceOnly ? 50627 : 50626;
            }
        }

        public virtual bool HttpsPortDefined
        {
            get { return !String.IsNullOrWhiteSpace(AppSettings["HttpsPort"]); }
        }

        public virtual int HttpsPort
        {
            // 44301 for account-service-only, 44300 otherwise; as with HttpPort, the HttpsPort
            // setting is not read here.
            get { return  AccountServiceOnly ? 44301 : 44300; }
        }

        public virtual string AxShareHostSecureUrl
        {
            get
            {
                // With MatchProtocolMode on, the secure URL is simply the http URL.
                if (MatchProtocolMode)
                {
                    return AxShareHostUrl;
                }

                string url = "https://" + AxShareHost;
                if (UsingCustomPorts)
                {
                    url = url + ":" + HttpsPort;
                }

                return url;
            }
        }

        public virtual string AxShareHostUrl
        {
            get
            {
                string url = "http://" + AxShareHost;
                if (UsingCustomPorts)
                {
                    url = url + ":" + HttpPort;
                }

                return url;
            }
        }

        public virtual string AxShareClientUrl
        {
            get { return AppSettings.Get("VNextUrl", String.Empty); }
        }

        public virtual string QuaratiaPortalUrl
        {
            get
            {
                // A missing setting yields an empty string. Exactly one trailing slash is removed,
                // so a value ending in two slashes keeps one.
                string rawUrl = (AppSettings["QuaratiaPortalUrl"] ?? "");
                if (rawUrl.EndsWith("/"))
                {
                    rawUrl = rawUrl.Substring(0,rawUrl.Length-1);
                }

                return rawUrl;
            }
        }

        public virtual string AxSitesPrototypeDomain
        {
            get
            {
                return AppSettings.Get("AxSitesPrototypeDomain", String.Empty);
            }
        }

        public virtual string AxSitesFramedPrototypeDomain
        {
            get
            {
                return AppSettings.Get("AxSitesFramedPrototypeDomain", String.Empty);
            }
        }

        public virtual bool ReadOnlyMode
        {
            get
            {
                return AppSettings.GetBool("ReadOnlyMode", false);
            }
        }

        public virtual string ReadOnlyMessage
        {
            get
            {
                return AppSettings.Get("ReadOnlyMessage", String.Empty);
            }
        }

        public virtual bool AllowOnDemandInReadOnly
        {
            get
            {
                return AppSettings.GetBool("AllowOnDemandInReadOnly", false);
            }
        }

        public virtual string ManagePageMessage
        {
            get
            {
                return AppSettings.Get("ManagePageMessage", String.Empty);
            }
        }

        public virtual bool PreventNewUsers
        {
            get
            {
                return AppSettings.GetBool("PreventNewUsers", false);
            }
        }

        public virtual bool EnablePlugins
        {
            get { return true; }
        }

        public virtual bool CloudRequestTrackingDisabled
        {
            get { return AppSettings.GetBool("CloudRequestTrackingDisabled", false); }
        }

        public virtual int MaxFileSize
        {
            // The default is 400 * 1024 * 1024 = 419,430,400, which fits in an int.
            get { return AppSettings.GetInt("MaxFileSize", 400 * 1024 * 1024); }
        }

        public virtual string GetStaticContentUrl()
        {
            // Null only when CacheConfigs returned early; otherwise this is the CDN URL or the
            // host URL cached at construction.
            return _StaticContentBaseUrl ?? AxShareHostUrl;
        }

        public virtual string GetCloudfrontCacheUrl()
        {
            // Falls back to the host URL when no CloudfrontPrototypeCacheUrl value is returned.
            return CloudfrontPrototypeCacheUrl ?? AxShareHostUrl;
        }

        /// <summary>
        /// Compares versions by major through AxVersion.ParseFromRevision. It picks the highest key
        /// with the same major, else the highest key with a smaller major, else the highest key
        /// overall; an empty table gives defaultFolderName. Example: keys 10, 20 and 30 with majors
        /// 1, 2 and 4. A file of major 3 finds no exact match and gets 20's folder in the second
        /// pass. Major 0 matches neither pass and gets 30, and major 4 gets 30 in the first pass.
        /// </summary>
        protected static string ResolveGeneratorFolder(
            int fileVersion,
            IReadOnlyDictionary<int, string> generators,
            string defaultFolderName)
        {
            if (generators.Count == 0)
                return defaultFolderName;

            int fileMajor = AxVersion.ParseFromRevision(fileVersion).Major;

            // Pass 1: exact same-major match (highest version wins)
            string match = null;
            // int.MinValue lets the first qualifying entry win; later entries replace it only with
            // a larger key.
            int bestVersion = int.MinValue;
            foreach (KeyValuePair<int, string> entry in generators)
            {
                if (AxVersion.ParseFromRevision(entry.Key).Major == fileMajor
                    && entry.Key > bestVersion)
                {
                    bestVersion = entry.Key;
                    match = entry.Value;
                }
            }

            // A same-major match wins even when a generator with a higher major exists.
            if (match != null)
                return match;

            // Pass 2: latest version whose major <= fileMajor (forward compat)
            bestVersion = int.MinValue;
            // Lets a file newer than every generator's major resolve to the newest generator below
            // it. match is still null here, because the first pass found nothing.
            foreach (KeyValuePair<int, string> entry in generators)
            {
                if (AxVersion.ParseFromRevision(entry.Key).Major <= fileMajor
                    && entry.Key > bestVersion)
                {
                    bestVersion = entry.Key;
                    match = entry.Value;
                }
            }

            // Reached only when every generator's major is greater than the file's; the newest
            // generator overall is then used.
            return match ?? generators.OrderByDescending(entry => entry.Key).First().Value;
        }

        public virtual string GetGeneratorFolderName(int fileVersion, string contentRoot)
        {
            // Resolves against the live table, so the result changes after RepopulateGenTable, and
            // the AxShare.Generator default applies when the table is empty.
            return ResolveGeneratorFolder(fileVersion, _Generators, "AxShare.Generator");
        }

        public virtual Dictionary<int, string> GetAllGenerators(string contentRoot)
        {
            // Returns a copy, so callers can modify it without affecting the table used for
            // resolution.
            return new Dictionary<int, string>(_Generators);
        }

        public virtual string ResourcesHost
        {
            get
            {
                return AppSettings.Get("S3ResourcesHost", null);
            }
        }

        public virtual string EfsRootStoragePath
        {
            get
            {
                return AppSettings.Get("EfsRootStoragePath", null);
            }
        }

        public virtual string FontHost
        {
            get
            {
                return AppSettings.Get("FontHost", null);
            }
        }

        public virtual Int32? LiveGenVersion
        {
            get
            {
                return AppSettings.GetIntOptional("LiveGenVersion");
            }
        }

        public virtual Int32? ExpoGenVersion
        {
            get
            {
                return AppSettings.GetIntOptional("ExpoGenVersion");
            }
        }

        public virtual Int32? ExpoGenQuaratiaVersion
        {
            get
            {
                return AppSettings.GetIntOptional("ExpoGenQuaratiaVersion");
            }
        }

        public virtual bool HostExpoFilesLocally
        {
            get
            {
                return AppSettings.GetBool("HostExpoFilesLocally", false);
            }
        }

        public virtual string GeneratorHost
        {
            get
            {
                return AppSettings.Get("GeneratorHost", null);
            }
        }

        public virtual string GeneratorController
        {
            get
            {
                return AppSettings.Get("GeneratorController", "generator");
            }
        }

        public virtual string SecurityToken
        {
            get
            {
                return AppSettings.Get("SecurityToken", null);
            }
        }

        public virtual string RootStoragePath
        {
            // Any read throws NotSupportedException.
            get { throw new NotSupportedException();}
        }

        public virtual string S3ContentBucket
        {
            get
            {
                return AppSettings.Get("S3ContentBucket", null);
            }
        }

        public virtual string S3ResourcesBucket
        {
            get
            {
                return AppSettings.Get("S3ResourcesBucket", null);
            }
        }

        public virtual string S3StaticBucket
        {
            get
            {
                return AppSettings.Get("S3StaticBucket", null);
            }
        }

        public virtual string S3RpFileBucket
        {
            get
            {
                return AppSettings.Get("S3RpFileBucket", null);
            }
        }

        public virtual string S3CacheBucket
        {
            get
            {
                return AppSettings.Get("S3CacheBucket", null);
            }
        }

        public virtual string S3UserContentBucket
        {
            get
            {
                return AppSettings.GetRequired("S3UserContentBucket");
            }
        }

        public virtual string S3FbImgPreupload
        {
            get
            {
                return AppSettings.Get("S3FbImgPreupload", null);
            }
        }

        public virtual string S3FbImgPersist
        {
            get
            {
                return AppSettings.Get("S3FbImgPersist", null);
            }
        }

        public virtual string VersionsDataBucket
        {
            get
            {
                return AppSettings.Get("VersionsDataBucket", null);
            }
        }

        public virtual string VersionsManifestBucket
        {
            get
            {
                return AppSettings.Get("VersionsManifestBucket", null);
            }
        }

        public virtual string VersionsPreUploadBucket
        {
            get
            {
                return AppSettings.Get("VersionsPreUploadBucket", null);
            }
        }

        public string ActivityFeedDynamoTable
        {
            get { return AppSettings.Get("ActivityFeedDynamoTable", null); }
        }

        public string AiMessageEntryDynamoTable
        {
            get { return AppSettings.Get("AiMessageEntryDynamoTable", null); }
        }

        public virtual string ReportPrototypeEmail
        {
            get
            {
                string answer = AppSettings.Get("ReportPrototypeEmail", null);
                if (String.IsNullOrEmpty(answer))
                {
                    // A null or empty setting falls back to a built-in support address.
                    answer = "support@protoshare.example";
                }
                return answer;
            }
        }

        public virtual int MinFreeDiskSpaceMb
        {
            get
            {
                return _MinFreeDiskSpaceMb;
            }
        }

        public virtual Int32 XRegionS3ProxyingLevel
        {
            get
            {
                return AppSettings.GetInt("XRegionS3ProxyingLevel", 0);
            }
        }

        /// <summary>
        /// Uniquely identifies the generator running in this instance
        /// </summary>
        public virtual string GeneratorName
        {
            get
            {
                return AppSettings.Get("GeneratorName");
            }
        }

        public virtual string GeneratorTempOutput
        {
            get
            {
                return AppSettings.Get("GeneratorTempOutput");
            }
        }

        public virtual string GeneratorLogFilePath
        {
            get
            {
                return AppSettings.Get("GeneratorLogFilePath");
            }
        }

        public virtual Int32? GenerationTimeoutSeconds
        {
            get
            {
                return AppSettings.GetIntOptional("GenerationTimeoutSeconds");
            }
        }

        public virtual Int32? TotalTimeoutSeconds
        {
            get
            {
                return AppSettings.GetIntOptional("TotalTimeoutSeconds");
            }
        }

        public virtual string ResourcesDirVersion
        {
            get
            {
                return AppSettings.Get("ResourcesDirVersion");
            }
        }

        public virtual string GenCloudWatchLogGroup
        {
            get
            {
                return AppSettings.Get("GenCloudWatchLogGroup");
            }
        }

        public virtual string SuppressNewerProtoExcepLogfiles
        {
            get
            {
                return AppSettings.Get("SuppressNewerProtoExcepLogfiles");
            }
        }

        public virtual Int32? GenOptimizePngLevel
        {
            get
            {
                return AppSettings.GetIntOptional("GenOptimizePngLevel");
            }
        }

        public virtual Int32? GenOptimizePngParallelism
        {
            get
            {
                return AppSettings.GetIntOptional("GenOptimizePngParallelism");
            }
        }

        public virtual Int32 MaxParallelNetworkOps
        {
            get
            {
                // The default depends on storage: 10 for Database storage, 25 otherwise. The
                // default argument is evaluated before the lookup, so AxStorageType is read, and
                // can throw on an unknown StorageType, even when MaxParallelNetworkOps itself is
                // set.
                return AppSettings.GetInt("MaxParallelNetworkOps", AxStorageType == StorageType.Database ? 10 : 25);
            }
        }

        public virtual bool HasReadDbDefined
        {
            get
            {
                // Reads the connection strings, not AppSettings. An empty string counts as
                // undefined, matching GetConnectionString, which returns null for it.
                return !string.IsNullOrEmpty(_ConnectionStrings["ApplicationServices_Read"]);
            }
        }

        /// <summary>
        /// Set in CacheConfigs. It also decides HttpPort and HttpsPort and feeds the
        /// external-service check.
        /// </summary>
        public virtual bool AccountServiceOnly { get; private set; }

        public virtual bool AccountServiceOnlyEnableSpa { get; private set; }

        public bool UsingExternalAccountService { get; private set; }

        public virtual string AccountServiceHost { get; private set; }
        /// <summary>
        /// Resolved ports used only to build the account-service URLs in CacheConfigs.
        /// </summary>
        private int AccountServiceHttpPort { get; set; }
        private int AccountServiceHttpsPort { get; set; }
        /// <summary>
        /// Null when CacheConfigs saw an empty host setting and no LocalAccountsServiceUrl, or
        /// returned early.
        /// </summary>
        public virtual string AccountServiceUrl { get; private set; }
        public virtual string AccountServiceSecureUrl { get; private set; }

        public virtual string LocalAccountsServiceUrl
        {
            get
            {
                return AppSettings.Get("LocalAccountsServiceUrl", null);
            }
        }

        public virtual string LicensingServiceHost
        {
            get { return AppSettings.Get("LicensingServiceHost", null); }
        }

        public virtual IList<string> SsoTargetUrls
        {
            get
            {
                return _SsoTargetUrls;
            }
        }

        /// <summary>
        /// Host plus short build version, computed once in CacheConfigs.
        /// </summary>
        public string InternalUserAgent { get; private set; }

        public string BuildVersion { get; private set; }

        public virtual string AwsDataProtectionKeysPath
        {
            get { return AppSettings.Get("AwsDataProtectionKeysPath", null); }
        }
        public virtual Int32 PartitionSize { get { return AppSettings.GetInt("PartitionSize", 0); } }
        public virtual Int32 BatchSize { get { return AppSettings.GetInt("BatchSize", 0); } }
        public virtual Int32 PrototypeDeleteBatchSize { get { return AppSettings.GetInt("PrototypeDeleteBatchSize", 0); } }
        public virtual Int32 ShortcutDeleteBatchSize { get { return AppSettings.GetInt("ShortcutDeleteBatchSize", 0); } }
        public virtual Int32 FilesystemDeleteBatchSize { get { return AppSettings.GetInt("FilesystemDeleteBatchSize", 100); } }
        public virtual Int32 FilesystemNodeDeleteBatchSize { get { return AppSettings.GetInt("FilesystemNodeDeleteBatchSize", 100); } }
        public virtual Int32 OrganizationDeleteBatchSize { get { return AppSettings.GetInt("OrganizationDeleteBatchSize", 20); } }
        public virtual Int32 NotificationEventDeleteBatchSize { get { return AppSettings.GetInt("NotificationEventDeleteBatchSize", 1000); } }
        public virtual Int32 CleanupQueryDaysWindow { get { return AppSettings.GetInt("CleanupQueryDaysWindow", 0); } }
        public virtual Int32 CleanupDaysBack { get { return AppSettings.GetInt("CleanupDaysBack", 0); } }
        public virtual Int32 FullDeleteDaysBack { get { return AppSettings.GetInt("FullDeleteDaysBack", 0); } }
        /// <summary>
        /// Any read throws NotSupportedException, as does GeneratorTempCleanupDaysBack below.
        /// </summary>
        public virtual Int32 PreUploadCleanupDaysBack { get { throw new NotSupportedException();} }
        public virtual Int32 GeneratorTempCleanupDaysBack { get { throw new NotSupportedException();} }
        /// <summary>
        /// Reads the NHibernate_Timeout key, whose name differs from the property.
        /// </summary>
        public virtual Int32 NHibernateTimeout { get { return AppSettings.GetInt("NHibernate_Timeout", 0); } }
        /// <summary>
        /// Reads the MaxParallelEmailThreads key, whose name differs from the property.
        /// </summary>
        public virtual Int32 MaxParallelEmails { get { return AppSettings.GetInt("MaxParallelEmailThreads", 0); } }

        public virtual string MandrillApiKey
        {
            get
            {
                return AppSettings.Get("MandrillApiKey", null);
            }
        }

        public virtual string EmailSender
        {
            get
            {
                return AppSettings.Get("EmailSender", "Quaratia");
            }
        }

        public virtual string LogFileBucket
        {
            get
            {
                return AppSettings.Get("LogFileBucket");
            }
        }

        public virtual bool EmailsEnabled
        {
            get
            {
                return true;
            }
        }

        public virtual string EmailProvider {
            get
            {
                return AppSettings.Get("EmailProvider", null);
            }
        }

        public string SmtpHost { get { return AppSettings.Get("SmtpHost", null); } }

        public int? SmtpPort { get { return AppSettings.GetIntOptional("SmtpPort"); } }

        public bool SmtpSsl { get { return AppSettings.GetBool("SmtpSsl", true); } }

        public string SmtpLogin { get { return AppSettings.Get("SmtpLogin", null); } }

        public string SmtpPassword { get { return AppSettings.Get("SmtpPassword", null); } }

        public virtual string EmailReplyAddress
        {
            get
            {
                // Falls back to the raw EmailSenderAddress setting, which may be null; unlike
                // EmailSenderAddress, there is no built-in default here.
                if (!string.IsNullOrEmpty(AppSettings["EmailReplyAddress"]))
                {
                    return AppSettings["EmailReplyAddress"];
                }
                else
                {
                    return AppSettings["EmailSenderAddress"];
                }
            }
        }

        public virtual string EmailSenderAddress
        {
            get
            {
                // Tries the sender setting, then the reply setting, then a built-in address; an
                // empty value counts as missing at each step.
                var address = AppSettings["EmailSenderAddress"];
                if (string.IsNullOrEmpty(address))
                {
                    address = AppSettings["EmailReplyAddress"];
                }
                if (string.IsNullOrEmpty(address))
                {
                    address = "notifications@protoshare.example";
                }
                return address;
            }
        }

        public virtual bool SendErrorGeneratingEmailToUsers
        {
            get
            {
                return AppSettings.GetBool("SendErrorGeneratingEmailToUsers", true);
            }
        }

        public virtual string CdnUrl
        {
            get
            {
                return AppSettings.Get("CdnUrl", "https://static.protoshare.example/");
            }
        }

        public virtual bool IsUsingMandrill
        {
            get
            {
                return AppSettings.GetBool("IsUsingMandrill", false);
            }
        }

        public virtual bool SendSlack { get { return AppSettings.GetBool("SendSlack", false); } }

        public virtual bool SendMsTeams { get { return AppSettings.GetBool("SendMsTeams", false); } }

        public virtual string TeamsAppId
        {
            get
            {
                return AppSettings.Get("TeamsAppId", null);
            }
        }

        public virtual string SlackClientId
        {
            get
            {
                return AppSettings.Get("SlackClientId", null);
            }
        }

        public virtual string SlackClientSecret
        {
            get
            {
                return AppSettings.Get("SlackClientSecret", null);
            }
        }

        public virtual bool EnableFbPolling
        {
            get
            {
                return AppSettings.GetBool("EnableFbPolling", false);
            }
        }

        public string AwsDbCredential
        {
            get
            {
                return AppSettings.Get("AwsDbCredential", null);
            }
        }

        public bool UseAwsIamDbAuth
        {
            get
            {
                return AppSettings.GetBool("UseAwsIamDbAuth", false);
            }
        }

        public int AwsDbCredentialTimeoutSeconds
        {
            get
            {
                // 840 seconds is 14 minutes; ParseConnectionString reuses a cached database
                // credential for up to this long.
                return AppSettings.GetInt("AwsDbCredentialTimeoutSeconds", 840);
            }
        }

        public int SmtpTimeoutSeconds
        {
            get { return AppSettings.GetInt("SmtpTimeoutSeconds", 5); }
        }

        /// <summary>
        /// Indicates that a Prototype Diff should be downloaded when Annotations are generated, and that prototype diffing is enabled.
        /// </summary>
        public virtual bool DiffGenEnabled
        {
            get
            {
                return true;
            }
        }

        public virtual bool DisableSetup
        {
            get
            {
                return true;
            }
        }

        public virtual bool NeedsSetup
        {
            get { return false; }
        }

        public virtual bool NeedsDbUpgrade
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public virtual bool IsDbReady
        {
            get
            {
                return true;
            }
        }

        public virtual bool RequiredSettingsMissing
        {
            get
            {
                return false;
            }
        }

        public readonly static Version CURRENT_SCHEMA_VERSION = new Version(1, 0, 0, 1);
        /// <summary>
        /// Version of the assembly that contains this class, read once when the type is
        /// initialized.
        /// </summary>
        public readonly static Version _ServerVersion = Assembly.GetExecutingAssembly().GetName().Version;

        public static Version ServerVersion
        {
            get { return _ServerVersion;  }
        }

        public virtual string GoogleReCaptchaSecret
        {
            get { return AppSettings.Get("GoogleReCaptcha:Secret", null); }
        }

        public virtual string GoogleReCaptchaSiteKey
        {
            get { return AppSettings.Get("GoogleReCaptcha:SiteKey", null); }
        }

        public virtual bool IsProfilingEnabled
        {
            get { return AppSettings.GetBool("Profiling:Enabled", false); }
        }

        public virtual string AwsAccessKey
        {
            get
            {
                // The AwsAccessKey key wins when it is non-empty; otherwise the AWS:AccessKey form
                // is returned, which may be null. The secret key, region and profile below follow
                // the same order.
                return !string.IsNullOrEmpty(AppSettings["AwsAccessKey"])
                    ? AppSettings["AwsAccessKey"]
                    : AppSettings["AWS:AccessKey"];
            }
        }

        public virtual string AwsSecretKey
        {
            get
            {
                return !string.IsNullOrEmpty(AppSettings["AwsSecretKey"])
                    ? AppSettings["AwsSecretKey"]
                    : AppSettings["AWS:SecretKey"];
            }
        }

        public virtual string AwsRegion
        {
            get
            {
                // Note the key spellings: AWSRegion first, then AWS:Region.
                return !string.IsNullOrEmpty(AppSettings["AWSRegion"])
                    ? AppSettings["AWSRegion"]
                    : AppSettings["AWS:Region"];
            }
        }

        public virtual string AwsProfileName
        {
            get
            {
                return !string.IsNullOrEmpty(AppSettings["AWSProfileName"])
                    ? AppSettings["AWSProfileName"]
                    : AppSettings["AWS:Profile"];
            }
        }

        public virtual StorageType AxStorageType
        {
            get
            {
                // A missing or empty setting gives FileSystem when AxConfig.ON_PREM is set, and S3
                // otherwise.
                string setting = AppSettings["StorageType"];
                if (String.IsNullOrEmpty(setting))
                {
                    return AxConfig.ON_PREM ? StorageType.FileSystem : StorageType.S3;
                }
                // Enum.Parse is case-sensitive here and throws ArgumentException on unknown names.
                // The aliases File and Db parse to FileSystem and Database, and numeric text
                // parses to that underlying value even when no member has it.
                return (StorageType)Enum.Parse(typeof(StorageType), setting);
            }
        }

        public virtual bool SubInstancesSupported
        {
            get { return AppSettings.GetBool("SubInstancesSupported", false); }
        }

        public virtual string SubInstanceTopLevelDomain
        {
            get { return AppSettings.Get("SubInstanceTopLevelDomain", null); }
        }

        public virtual string IndexQueueUrl
        {
            get { return AppSettings.Get("IndexQueueUrl", null); }
        }

        // This is a temporary control we can set to force compression on/off
        public bool? UseCompression { get { return AppSettings.GetBoolOptional("UseCompression"); } }

        // This is a temporary control we can set to force encryption on/off
        // Enables checking for chunk encryption from the generator
        // Enables encrypting chunks in live-api
        public bool UseStorageEncryption { get; private set; }

        public bool EnableBetaFeatures
        {
            get { return AppSettings.GetBool("EnableBetaFeatures", false); }
        }

        public bool EnableWhiteboardPrototyping
        {
            get { return AppSettings.GetBool("EnableWhiteboardPrototyping", false); }
        }

        public virtual bool JiraIntegrationEnabled
        {
            get { return AppSettings.GetBool("JiraIntegrationEnabled", true); }
        }

        public virtual bool ConfluenceIntegrationEnabled
        {
            get { return AppSettings.GetBool("ConfluenceIntegrationEnabled", true); }
        }

        public virtual bool UseForwardedHeaders
        {
            get { return AppSettings.GetBool("UseForwardedHeaders", true); }
        }

        public virtual bool AllowSinglePageGenerator
        {
            get { return AppSettings.GetBool("AllowSinglePageGenerator", false); }
        }

        public virtual bool AllowBundleGenerator
        {
            get { return AppSettings.GetBool("AllowBundleGenerator", false); }
        }

        public virtual bool AllowLegacyGenerator
        {
            get { return AppSettings.GetBool("AllowLegacyGenerator", true); }
        }

        public virtual bool UsePageBundles
        {
            get { return AppSettings.GetBool("UsePageBundles", false); }
        }

        public virtual bool EnableLicenseAuditing
        {
            get { return AppSettings.GetBool("EnableLicenseAuditing", false); }
        }

        public virtual bool EnableLegacyRP9LicenseAuditing
        {
            get { return AppSettings.GetBool("EnableLegacyRP9LicenseAuditing", false); }
        }

        public bool PasswordUseExtraRules {
            get { return AppSettings.GetBool("PasswordUseExtraRules"); }
        }

        public int PasswordMinLength {
            get { return AppSettings.GetInt("PasswordMinLength", 8); }
        }

        public virtual bool EnableGoogleFonts
        {
            get
            {
                return true;
            }
        }

        public virtual string RedisConnectionString
        {
            get { return AppSettings.Get("RedisConnectionString", ""); }
        }

        public virtual int CacheJobPollIntervalMilliseconds
        {
            get
            {
                return AppSettings.GetInt("CacheJobPollIntervalMilliseconds", 1000);
            }
        }

        public virtual double CacheJobTimeoutSeconds
        {
            get
            {
                return AppSettings.GetDouble("CacheJobTimeoutSeconds", 20);
            }
        }

        public virtual string PrototypeCacheServiceUrl
        {
            get
            {
                return AppSettings.Get("PrototypeCacheServiceUrl", null);
            }
        }

        public virtual int CacheObjectValiditySeconds
        {
            get
            {
                return AppSettings.GetInt("CacheObjectValiditySeconds", 60);
            }
        }

        public int MaxParallelSinglePageProcesses
        {
            get
            {
                // Missing or non-integer values give 5. There is no range check, so 0 or a
                // negative number passes through.
                return int.TryParse(AppSettings["MaxParallelSinglePageProcesses"], out var maxProcesses) ? maxProcesses : 5;
            }
        }

        public bool CacheAllPrototypePages
        {
            get { return AppSettings.GetBool("CacheAllPrototypePages", false); }
        }

        public virtual bool UseCloudfrontPrototypeCache
        {
            get { return AppSettings.GetBool("UseCloudfrontPrototypeCache", false); }
        }

        public virtual string CloudfrontPrototypeCacheUrl
        {
            get
            {
                return AppSettings.Get("CloudfrontPrototypeCacheUrl", null);
            }
        }

        public virtual string ClientStaticResourcesCacheUrl
        {
            get
            {
                return AppSettings.Get("ClientStaticResourcesCacheUrl", null);
            }
        }

        public bool SkipSecureWebfonts
        {
            get { return AppSettings.GetBool("SkipSecureWebfonts", false); }
        }

        public bool ForceSinglePageParallelGeneration
        {
            get { return AppSettings.GetBool("ForceSinglePageParallelGeneration", false); }
        }

        public int SinglePageRequestTimeout {
            get { return AppSettings.GetInt("SinglePageRequestTimeout", 60000); }
        }

        // this is used for the prototype cache to avoid s3 hits for every asset request
        public int S3BulkExistsCacheSeconds
        {
            get { return AppSettings.GetInt("S3BulkExistsCacheSeconds", 10); }
        }

        public bool EnablePushNotifications
        {
            // False whenever AxConfig.Current is account-service-only; that check reads that
            // instance, not this one. Otherwise the setting applies, defaulting to enabled.
            get { return AxConfig.Current.AccountServiceOnly ? false : AppSettings.GetBool("EnablePushNotifications", true); }
        }

        public virtual bool EnableWorkspacesMigration
        {
            get { return AppSettings.GetBool("EnableWorkspacesMigration", true); }
        }

        public virtual bool EnableActivityFeed
        {
            get { return AppSettings.GetBool("EnableActivityFeed", true); }
        }

        public virtual bool EnableActivityFeedUI
        {
            get
            {
                bool result;
                // True unless the setting parses as false; missing, empty or unparseable values
                // all leave the UI enabled.
                return !Boolean.TryParse(AppSettings["EnableActivityFeedUI"], out result) || result;
            }
        }

        public virtual bool EnableSpecsForAll
        {
            get { return AppSettings.GetBool("EnableSpecsForAll", false); }
        }

        public virtual bool EnableSimsForAll
        {
            get { return AppSettings.GetBool("EnableSimsForAll", false); }
        }

        public virtual string CloudfrontDistributionId
        {
            get
            {
                return AppSettings.Get("CloudfrontDistributionId", null);
            }
        }

        public virtual string PrototypeCacheCloudfrontDistributionId
        {
            get { return AppSettings.Get("PrototypeCacheCloudfrontDistributionId", null); }
        }

        public virtual string PostHogApiKey
        {
            get { return AppSettings.Get("AnalyticsConfig:PostHogApiKey", null); }
        }

        public virtual string PostHogApiHost
        {
            get { return AppSettings.Get("AnalyticsConfig:PostHogApiHost", null); }
        }

        public virtual string AnalyticsIgnoredEmailDomains
        {
            get { return AppSettings.Get("AnalyticsConfig:IgnoredEmailDomains", null); }
        }

        public virtual AxVersion MinimalSupportedRpVersion
        {
            get
            {
                var rawValue = AppSettings.Get("MinimalSupportedRpVersion", null);
                // A missing or empty setting gives null; otherwise AxVersion parses the text.
                return string.IsNullOrEmpty(rawValue) ? null : new AxVersion(rawValue);
            }
        }

        public virtual AxVersion MinimalSupportedRpVersionHeader
        {
            get
            {
                var rawValue = AppSettings.Get("MinimalSupportedRpVersionHeader", null);
                // Falls back to MinimalSupportedRpVersion, so when both settings are unset the
                // result is null.
                return string.IsNullOrEmpty(rawValue) ? MinimalSupportedRpVersion : new AxVersion(rawValue);
            }
        }

        public virtual int StartingFsConversionIdentity
        {
            get { return AppSettings.GetInt("StartingFsConversionIdentity", 0); }
        }

        public int FsConversionBatchSize
        {
            get { return AppSettings.GetInt("FsConversionBatchSize", 10); }
        }

        public int FsConversionPersistBatchSize
        {
            get { return AppSettings.GetInt("FsConversionPersistBatchSize", 500); }
        }

        public virtual string OpenAiApiKey
        {
            get { return AppSettings.Get("OpenAiApiKey", null); }
        }

        /// <summary>
        /// Determines whether we need to use a dynamically generated connection string.
        /// </summary>
        public bool UseDynamicConnectionString()
        {
            // Both checks read AxConfig.Current, not this instance.
            if (AxConfig.Current.UseAwsIamDbAuth)
            {
                return true;
            }

            string credential = AxConfig.Current.AwsDbCredential;
            // A credential reference starting with awsParameterStore selects the SSM path in
            // ParseConnectionString. Any other non-empty value returns false, and the connection
            // string is then used unchanged.
            if (!string.IsNullOrEmpty(credential) && credential.StartsWith("awsParameterStore"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the original string for empty input, for SQL Server, or when no dynamic
        /// credential source is configured. Otherwise it rewrites the user and password of a MySQL
        /// string. The read or write credential is reused while it is younger than
        /// AwsDbCredentialTimeoutSeconds, and a new one is fetched once it is older. The two modes
        /// keep separate passwords and timestamps but share AwsDbUser.
        /// </summary>
        protected virtual string ParseConnectionString(string originalConnectionString, bool readOnly)
        {
            if (string.IsNullOrEmpty(originalConnectionString))
            {
                return originalConnectionString;
            }

            // The dialect comes from AxConfig.Current, not from this instance's DbDialect.
            if (AxConfig.Current.DbDialect == DbDialect.SqlServer)
            {
                return originalConnectionString;
            }

            if (!UseDynamicConnectionString())
            {
                return originalConnectionString;
            }

            var lastCredentialUpdate = readOnly ? LastReadCredentialUpdateTime : LastWriteCredentialUpdateTime;

            // Reuse cached credential if not expired
            bool isAuthTokenFresh = DateTime.UtcNow - lastCredentialUpdate <= TimeSpan.FromSeconds(AxConfig.Current.AwsDbCredentialTimeoutSeconds);
            // Example: with the 840-second default, a credential stored 800 s ago is reused and
            // one stored 900 s ago is refreshed. The initial MinValue always counts as expired.
            if (isAuthTokenFresh)
            {
                string password = readOnly ? AwsReadDbPassword : AwsWriteDbPassword;
                // Under IAM auth the user comes from the connection string itself; otherwise the
                // cached AwsDbUser, shared by both modes, is used.
                string user = AxConfig.Current.UseAwsIamDbAuth ? new MySqlConnectionStringBuilder(originalConnectionString).UserID : AwsDbUser;
                return GetCombinedConnectionString(originalConnectionString, user, password);
            }

            // Credential is expired (or missing). Start building a fresh connection string.
            MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder(originalConnectionString);
            var dbPassword = "";

            if (AxConfig.Current.UseAwsIamDbAuth)
            {
                var awsOptions = AwsHelpers.GetAwsOptions(AxConfig.Current.AwsRegion);

                // Stored so that the combine step at the end uses the connection string's own
                // user.
                AwsDbUser = settings.UserID;

                // If awsOptions carries explicit credentials they sign the token; otherwise the
                // overload without credentials is called.
                if (awsOptions.Credentials != null)
                {
                    // The token is issued for this connection string's server, port and user, and
                    // is used as the password.
                    dbPassword = RDSAuthTokenGenerator.GenerateAuthToken(awsOptions.Credentials, awsOptions.Region, settings.Server, (int)settings.Port, settings.UserID);
                }
                else
                {
                    dbPassword = RDSAuthTokenGenerator.GenerateAuthToken(awsOptions.Region, settings.Server, (int)settings.Port, settings.UserID);
                }
            }
            else
            {
                var credential = AxConfig.Current.AwsDbCredential;
                if (string.IsNullOrEmpty(credential))
                {
                    // Throws when no credential reference is configured.
                    throw new InvalidOperationException("AWS DB Credential reference is not set in configuration.");
                }

                // Expects three '|'-separated parts: a marker, the SSM region and the parameter
                // name, as in awsParameterStore|region|name. Fewer than three parts throws
                // IndexOutOfRangeException.
                var credentialParts = credential.Split('|');
                var dbCredsAwsRegion = credentialParts[1];
                var dbCredsParameter = credentialParts[2];

                Amazon.SimpleSystemsManagement.Model.GetParameterResponse dbCredsResponse = null;
                IAmazonSimpleSystemsManagement ssmClient = null;
                try
                {
                    ssmClient = AwsHelpers.SsmClient(dbCredsAwsRegion);
                    // The fetch is wrapped in Utility.RetryAction, and AsyncHelper.RunSync turns
                    // the async SSM call into a blocking one. WithDecryption returns the plaintext
                    // of a SecureString parameter.
                    Utility.Utility.RetryAction(() =>
                    {
                        dbCredsResponse = AsyncHelper.RunSync(async () => await ssmClient.GetParameterAsync(
                            new Amazon.SimpleSystemsManagement.Model.GetParameterRequest
                            {
                                Name = dbCredsParameter,
                                WithDecryption = true
                            }));
                    });
                }
                finally
                {
                    // The client is disposed whether the fetch succeeds or throws.
                    ssmClient?.Dispose();
                }

                // Null here means no response was stored by the fetch.
                if (dbCredsResponse == null)
                {
                    throw new InvalidOperationException("Failed to retrieve AWS DB credentials from SSM.");
                }

                // The parameter value holds user|password. The user goes into the shared
                // AwsDbUser, and the password into the cache for this mode below. A value without
                // '|' throws IndexOutOfRangeException.
                var dbCreds = dbCredsResponse.Parameter.Value.Split('|');
                AwsDbUser = dbCreds[0];
                dbPassword = dbCreds[1];
            }

            // The timestamp is taken after the fetch, so the timeout counts from retrieval.
            if (readOnly)
            {
                AwsReadDbPassword = dbPassword;
                LastReadCredentialUpdateTime = DateTime.UtcNow;
            }
            else
            {
                AwsWriteDbPassword = dbPassword;
                LastWriteCredentialUpdateTime = DateTime.UtcNow;
            }

            // settings still carries the original server and options; only the user and password
            // are replaced.
            return GetCombinedConnectionString(settings, AwsDbUser, dbPassword);
        }

        /// <summary>
        /// Parses the string again, so the cached-credential path gets a fresh builder.
        /// </summary>
        private string GetCombinedConnectionString(string originalConnectionString, string userId, string password)
        {
            var settings = new MySqlConnectionStringBuilder { ConnectionString = originalConnectionString };
            return GetCombinedConnectionString(settings, userId, password);
        }

        private string GetCombinedConnectionString(MySqlConnectionStringBuilder connectionBuilder, string userId, string password)
        {
            // Overwrites any user and password already present in the string.
            connectionBuilder.UserID = userId;
            connectionBuilder.Password = password;
            return connectionBuilder.ConnectionString;
        }

        /// <summary>
        /// Resetting to MinValue makes the next dynamic ParseConnectionString call in each mode
        /// fetch new credentials; the cached passwords stay until they are overwritten.
        /// </summary>
        public void CleanupDbSettingsCache()
        {
            LastReadCredentialUpdateTime = DateTime.MinValue;
            LastWriteCredentialUpdateTime = DateTime.MinValue;
        }

        public int PercentOfProcessors
        {
            get
            {
                // A missing or invalid value gives 100; the value is not clamped.
                return int.TryParse(AppSettings["PercentOfProcessors"], out var cpus) ? cpus : 100;
            }
        }

        private Dictionary<string, string> _CustomHeaders;
        /// <summary>
        /// Built on first read and cached, so settings changed afterwards are not reflected.
        /// </summary>
        public Dictionary<string, string> CustomHeaders
        {
            get
            {
                if (_CustomHeaders == null)
                {
                    _CustomHeaders = new Dictionary<string, string>();
                    // A key such as CustomHeaders:X-Frame-Options yields the header
                    // X-Frame-Options. The prefix match is case-sensitive, and null values are
                    // skipped.
                    var settingName = "CustomHeaders:";
                    foreach (string setting in AppSettings.AllKeys)
                    {
                        if (!String.IsNullOrEmpty(setting) && setting.StartsWith(settingName))
                        {
                            string value = AppSettings[setting];
                            if (value != null)
                            {
                                string headerName = setting.Substring(settingName.Length);
                                _CustomHeaders.Add(headerName, value);
                            }
                        }
                    }
                }
                return _CustomHeaders;
            }
        }

        public virtual string DiskoApiUrl
        {
            get { return AppSettings.Get("DiskoApiUrl", null); }
        }

        public virtual string DiskoMcpSecret
        {
            get { return AppSettings.Get("DiskoMcpSecret", null); }
        }

        public virtual bool EnableMcp
        {
            get { return AppSettings.GetBool("EnableMcp", false); }
        }

        public virtual int SharedSecretExpirySeconds
        {
            // The default is one hour, which is 3600 seconds.
            get { return AppSettings.GetInt("SharedSecretExpirySeconds", (int)TimeSpan.FromHours(1).TotalSeconds); }
        }
    }

    /// <summary>
    /// File and Db share values with FileSystem and Database. Enum.Parse therefore accepts either
    /// name, == treats them as equal, and ToString on a shared value may return either name.
    /// </summary>
    public enum StorageType
    {
        FileSystem,
        S3,
        Database,
        InMemory,
        // Shorter names callers use for the same stores.
        File = FileSystem,
        Db = Database
    }
}
