/*
 * Supplies the on-premises values behind the PublicConfiguration surface. Most settings are read
 * through AppSettings, which is overridden to return a lazily built OnPremSettingsDictionary. That
 * dictionary checks database settings first, then the base _Settings, then the root JSON settings.
 * The connection string, dialect and connection error come from that dictionary's static state, so
 * OnPremSettingsDictionary.InitKeys has to run first for those members to reflect the real setup.
 * Bucket names, batch sizes, cleanup windows and the disabled integrations are fixed constants
 * here.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using ValdeRo.Config.Utils;
using Microsoft.Extensions.Configuration;
using Version = System.Version;

namespace ValdeRo.Config
{
    public class OnPremConfiguration : PublicConfiguration
    {
        /// <summary>
        /// Backing field for the lazily built dictionary; it stays null until _OnPremSettings is
        /// first read.
        /// </summary>
        private OnPremSettingsDictionary _onPremSettingsCache;

        private OnPremSettingsDictionary _OnPremSettings
        {
            // The first read wraps the base _Settings as the backup layer, so a lookup tries
            // database values, then _Settings, then the root JSON settings.
            get => _onPremSettingsCache ??= new OnPremSettingsDictionary(_Settings);
            set => _onPremSettingsCache = value;
        }

        public OnPremSettingsDictionary OnPremSettings => _OnPremSettings;

        public OnPremConfiguration(ISettingDictionary configuration, ISettingDictionary connectionStrings) :
            base(configuration, connectionStrings)
        {
        }

        /// <summary>
        /// The shared instance is cast, so reading this while AxConfig.Current holds another
        /// configuration type throws InvalidCastException.
        /// </summary>
        public static new OnPremConfiguration Current => (OnPremConfiguration) AxConfig.Current;

        /// <summary>
        /// Redirecting AppSettings here sends every setting read below through the layered
        /// dictionary instead of the base settings alone.
        /// </summary>
        protected override ISettingDictionary AppSettings => _OnPremSettings;

        /// <summary>
        /// Dialect is static state set by OnPremSettingsDictionary.InitKeys and shared by all
        /// instances.
        /// </summary>
        public override DbDialect DbDialect => OnPremSettingsDictionary.Dialect;

        public override string GetConnectionString(bool readOnly)
        {
            // Returns null when no connection string has been loaded yet; otherwise the string is
            // normalized for the dialect and then passed to ParseConnectionString along with
            // readOnly.
            if(OnPremSettingsDictionary.ConnectionString == null) return null;
            var cs = DbHelpers.NormalizeConnectionString(OnPremSettingsDictionary.ConnectionString, OnPremSettingsDictionary.Dialect);
            return ParseConnectionString(cs, readOnly);
        }

        /// <summary>
        /// Either port being off its default is enough, e.g. HttpPort 8080 with HttpsPort 443 gives
        /// true.
        /// </summary>
        public override bool UsingCustomPorts => HttpPort != 80 || HttpsPort != 443;

        /// <summary>
        /// A missing key yields the default port through the null-conditional chain.
        /// </summary>
        public override int HttpPort => AppSettings["HttpPort"]?.ToInt() ?? 80;

        public override int HttpsPort => AppSettings["HttpsPort"]?.ToInt() ?? 443;

        public override string LastUsedHost => AppSettings["LastUsedHost"] ?? string.Empty;

        public override string SecurityToken => AppSettings.Get("SecurityToken") ?? "quaratia";

        /// <summary>
        /// This is false whenever AxShareHostDefined is false. Otherwise the setting must be
        /// present, and bool.Parse throws FormatException on any text other than true or false in
        /// any case, e.g. yes.
        /// </summary>
        public override bool SkipAxShareHostCheck
                            => AxShareHostDefined &&
                               AppSettings["SkipAxShareHostCheck"] is { } skip && bool.Parse(skip);

        /// <summary>
        /// Both prototype domains are empty when no share host is defined or its check is skipped;
        /// a missing key also yields empty.
        /// </summary>
        public override string AxSitesPrototypeDomain
                            => !AxShareHostDefined || SkipAxShareHostCheck ? "" : AppSettings["AxSitesPrototypeDomain"] ?? "";
        public override string AxSitesFramedPrototypeDomain
                            => !AxShareHostDefined || SkipAxShareHostCheck ? "" : AppSettings["AxSitesFramedPrototypeDomain"] ?? "";
        /// <summary>
        /// Plugins stay off whenever the prototype domain above is empty, whatever the
        /// EnablePlugins setting says.
        /// </summary>
        public override bool EnablePlugins => AxSitesPrototypeDomain != "" && (AppSettings["EnablePlugins"]?.ToBool() ?? false);

        public override string RootStoragePath => AppSettings["RootStoragePath"];
        /// <summary>
        /// Reads the static connection string rather than AppSettings, so it reflects what InitKeys
        /// found.
        /// </summary>
        public override bool IsDbSetup => !string.IsNullOrEmpty(OnPremSettingsDictionary.ConnectionString);
        /// <summary>
        /// Also false when InitKeys stored a connection error, even if neither setup nor an upgrade
        /// is pending.
        /// </summary>
        public override bool IsDbReady => !NeedsSetup && !NeedsDbUpgrade && OnPremSettingsDictionary.DbConnectionError == null;

        public override Version SchemaVersion => new Version(AppSettings["SchemaVersion"] ?? "1.0.0.0");

        public override string S3StaticBucket => "static";
        public override string S3ContentBucket => "content";
        public override string S3ResourcesBucket => "resources";

        public override string S3RpFileBucket => "uploaded-rp-files";
        public override string S3CacheBucket => "cache";
        /// <summary>
        /// An empty value falls back to the default just as a missing one does.
        /// </summary>
        public override string S3UserContentBucket => string.IsNullOrEmpty(AppSettings["S3UserContentBucket"]) ? "user-content" : AppSettings["S3UserContentBucket"];
        public override string S3FbImgPreupload => "fb-img-preupload";
        public override string S3FbImgPersist => "fb-img";
        public override string VersionsDataBucket => "axversions-data";
        public override string VersionsManifestBucket => "axversions-manifest";
        public override string VersionsPreUploadBucket => "axversions-preupload";

        /// <summary>
        /// Null when RootStoragePath is missing or empty. For example, D:\data gives D:\data\temp
        /// here and D:\data\logs below.
        /// </summary>
        public override string GeneratorTempOutput => string.IsNullOrEmpty(RootStoragePath) ? null : Path.Combine(RootStoragePath, "temp");
        public override string GeneratorLogFilePath => string.IsNullOrEmpty(RootStoragePath) ? null : Path.Combine(RootStoragePath, "logs");
        public override string GeneratorController => AppSettings.Get("GeneratorController", "prototype");

        public override string ResourcesDirVersion
        {
            get
            {
                // Going through Uri yields a forward-slash, percent-escaped path. When the base
                // directory ends with a separator, GetDirectoryName only trims that separator, so
                // Name is the base directory's own folder, e.g. .../v123/ gives v123.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                var uri = new Uri(dir);
                var path = Path.GetDirectoryName(uri.AbsolutePath);
                var fileSystemInfo = new DirectoryInfo(path);
                return fileSystemInfo.Name;
            }
        }

        public override int PartitionSize => 500;

        public override int BatchSize => 1000;

        public override int PrototypeDeleteBatchSize => 400;

        public override int ShortcutDeleteBatchSize => 15;

        public override int CleanupQueryDaysWindow => 20 * 365; // 20 Years in days
        public override int CleanupDaysBack => 2;
        public override int FullDeleteDaysBack => 5;
        public override int PreUploadCleanupDaysBack => 30;
        public override int GeneratorTempCleanupDaysBack => 1;

        // Mail seetings

        public override bool EmailsEnabled => AppSettings["EmailsEnabled"]?.ToBool() ?? false;
        public override int NHibernateTimeout => 1000000; // yep 1 million seconds
        public override int MaxParallelEmails => 50;
        public override bool IsUsingMandrill => false;
        public override bool SendSlack => false;
        public override string LogFileBucket => "EmailerLogs";

        public override bool PreventNewUsers { get; } = false;

        public override string TeamsAppId => null;
        public override string SlackClientId => null;
        public override string SlackClientSecret => null;

        // OnPrem settings
        public string LicenseKey => AppSettings["LicenseKey"];
        
        /// <summary>
        /// A missing or unrecognized value falls back to BuiltIn. The match is case-sensitive, and
        /// a numeric string parses even when it names no member.
        /// </summary>
        public AuthenticationProviderType AuthenticationProvider => Enum.TryParse(AppSettings["AuthenticationProvider"], out AuthenticationProviderType providerType) ? providerType : AuthenticationProviderType.BuiltIn;
        public bool LdapAuthenticationEnabled
        {
            get
            {
                var provider = AuthenticationProvider;
                return provider == AuthenticationProviderType.ActiveDirectory || provider == AuthenticationProviderType.Ldap;
            }
        }
        
        public string ActiveDirectoryServerName => AppSettings["ActiveDirectoryServerName"];
        public string ActiveDirectoryDomainName => AppSettings["ActiveDirectoryDomainName"];
        public bool AllowActiveDirectoryCreateNewAccountsAutomatically => AppSettings["AllowActiveDirectoryCreateNewAccountsAutomatically"]?.ToBool() ?? false;
        public string ActiveDirectoryAdminUser => AppSettings["ActiveDirectoryAdminUser"];
        public string ActiveDirectoryAdminPassword => AppSettings["ActiveDirectoryAdminPassword"];

        public string LdapForgotPasswordLink => AppSettings["LdapForgotPasswordLink"];
        public string LdapHost => AppSettings["LdapHost"];
        public string LdapUserTemplate => AppSettings["LdapUserTemplate"];
        public string LdapUserFilter => AppSettings["LdapUserFilter"];
        public string LdapUserEmailAttribute => AppSettings["LdapUserEmailAttribute"];
        public bool AllowLdapCreateNewAccountsAutomatically => AppSettings["AllowLdapCreateNewAccountsAutomatically"]?.ToBool() ?? false;
        public bool LdapUseSSL => AppSettings["LdapUseSSL"]?.ToBool() ?? false;
        public string LdapCertificate => AppSettings["LdapCertificate"];
        public string LdapAdminUser => AppSettings["LdapAdminUser"];
        public string LdapAdminPassword => AppSettings["LdapAdminPassword"];

        public bool ShowExceptionDetails => AppSettings["ShowExceptionDetails"]?.ToBool() ?? false;

        public override bool DiffGenEnabled => AppSettings["DiffGenEnabled"]?.ToBool() ?? true;

        public override bool EnableWorkspacesMigration => false;

        public override bool NeedsSetup
        {
            get
            {
                var result = false;
                // A value that does not parse leaves result false. Setup is still needed whenever
                // IsDbSetup is false, e.g. NeedsSetup=false with no connection string gives true.
                if(AppSettings["NeedsSetup"] != null)
                    Boolean.TryParse(AppSettings["NeedsSetup"], out result);
                return result || !IsDbSetup;
            }
        }
        
        /// <summary>
        /// Instance flag assigned by callers through the setter; it starts false and feeds
        /// IsDbReady.
        /// </summary>
        private bool _needsDbUpgrade;
        public override bool NeedsDbUpgrade
        {
            get { return _needsDbUpgrade; }
            set { _needsDbUpgrade = value; }
        }

        public override bool DisableSetup => AppSettings["DisableSetup"]?.ToBool() ?? false;
        
        /// <summary>
        /// Only an empty storage root counts as missing, and that same condition makes both
        /// generator paths null.
        /// </summary>
        public override bool RequiredSettingsMissing => string.IsNullOrEmpty(RootStoragePath);

        /// <summary>
        /// Maps a file version to its generator folder, given relative to the content root and
        /// written with Windows separators.
        /// </summary>
        private static readonly Dictionary<int, string> OnPrem_Generators = new Dictionary<int, string>
        {
            { 3416, @"..\generators\3416" },
            { 3781, @"..\generators\3781" },
            { 3927, @"..\generators\3927" },
            { 4137, @"..\generators\4137" }
        };
        
        /// <summary>
        /// Gets the generator folder for on-prem deployments.
        /// Relative paths are resolved against the content root.
        /// </summary>
        public override string GetGeneratorFolderName(int fileVersion, string contentRoot)
        {
            var folderName = ResolveGeneratorFolder(fileVersion, OnPrem_Generators, "AxShare.Generator");
            // A relative result is joined to contentRoot and normalized, e.g. contentRoot C:\site
            // with ..\generators\3416 becomes C:\generators\3416; a rooted result passes through
            // unchanged.
            if (!Path.IsPathRooted(folderName))
            {
                folderName = Path.GetFullPath(Path.Combine(contentRoot, folderName));
            }
            return folderName;
        }

        public override bool JiraIntegrationEnabled => false;

        public override bool ConfluenceIntegrationEnabled => false;

        public override Dictionary<int, string> GetAllGenerators(string contentRoot)
        {
            // Builds a new dictionary on each call and resolves every entry the same way
            // GetGeneratorFolderName does; keys come from the static map, so Add never meets a
            // duplicate.
            var dict = new Dictionary<int, string>();
            foreach (var kvp in OnPrem_Generators)
            {
                var folderName = kvp.Value;
                if (!Path.IsPathRooted(folderName))
                {
                    folderName = Path.GetFullPath(Path.Combine(contentRoot, folderName));
                }
                dict.Add(kvp.Key, folderName);
            }
            return dict;
        }


        private string _WebSiteDir = null;
        protected override string GetWebSiteDir()
        {
            // The first result is kept for the life of this instance. The static lookup never
            // returns null, so it runs only once, and its answer depends on the mode InitKeys had
            // set before that first call.
            if (_WebSiteDir == null)
            {
                _WebSiteDir = OnPremSettingsDictionary.GetWebSiteDir();
            }
            return _WebSiteDir;
        }

        public override bool EnableGoogleFonts => AppSettings["EnableGoogleFonts"]?.ToBool() ?? false;
        
        public override bool EnableMcp => false;
        
        public override string RedisConnectionString => string.Empty;
    }
}
