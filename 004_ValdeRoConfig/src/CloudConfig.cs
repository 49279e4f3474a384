/*
 * Holds application settings as plain mutable objects with public getters and setters and no
 * validation; the only member with logic is the read-only Locations iterator. Value-type
 * properties start at their type defaults unless initialized, and nullable ones start null so an
 * unset value stays distinguishable from zero or false. Nested settings objects and the release
 * list are created empty up front, so chained reads like AWS.Region do not hit a null parent
 * unless someone assigns null. Overlapping values, such as the flat Aws* strings and the nested
 * AWS object, are separate properties that nothing here keeps in sync.
 */
using System;
using System.Collections.Generic;

namespace ValdeRo.Config;

/// <summary>
/// Top-level settings. Nothing here checks that related values agree, so HttpPortDefined can be
/// true while HttpPort is still 0.
/// </summary>
public class CloudConfig
{
    public DbDialect DbDialect { get; set; }
    public int MinThreadCount { get; set; }
    /// <summary>
    /// Nullable, unlike MinThreadCount above, so only this thread count can express "not set"
    /// separately from 0.
    /// </summary>
    public int? MinIOThreadCount { get; set; }
    public bool IsDbSetup { get; set; }
    public string? SchemaVersion { get; set; }
    public string? ServerVersion { get; set; }
    public bool AxShareHostDefined { get; set; }
    public bool SkipAxShareHostCheck { get; set; }
    public string? AxShareHost { get; set; }
    public string? AlternateHost { get; set; }
    public bool MatchProtocolMode { get; set; }
    public bool UsingDevPorts { get; set; }
    /// <summary>
    /// HttpPort and HttpsPort are plain ints, so their default 0 cannot by itself tell an unset
    /// port from an explicit 0. These flags carry that fact separately and are assigned
    /// independently of the ports.
    /// </summary>
    public bool HttpPortDefined { get; set; }
    public int HttpPort { get; set; }
    public bool HttpsPortDefined { get; set; }
    public int HttpsPort { get; set; }
    public string? AxShareHostSecureUrl { get; set; }
    public string? AxShareHostUrl { get; set; }
    public string? VNextUrl { get; set; }
    public string? QuaratiaPortalUrl { get; set; }
    public string? AxSitesPrototypeDomain { get; set; }
    public string? AxSitesFramedPrototypeDomain { get; set; }
    public bool ReadOnlyMode { get; set; }
    public string? ReadOnlyMessage { get; set; }
    public bool AllowOnDemandInReadOnly { get; set; }
    public string? ManagePageMessage { get; set; }
    public bool PreventNewUsers { get; set; }
    public bool EnablePlugins { get; set; }
    public bool CloudRequestTrackingDisabled { get; set; }
    public int MaxFileSize { get; set; }
    public string? S3ResourcesHost { get; set; }
    public string? FontHost { get; set; }
    /// <summary>
    /// The three generator version numbers are nullable, so null (not set) and 0 are distinct
    /// values.
    /// </summary>
    public int? LiveGenVersion { get; set; }
    public int? ExpoGenVersion { get; set; }
    public int? ExpoGenQuaratiaVersion { get; set; }
    public bool HostExpoFilesLocally { get; set; }
    public string? GeneratorHost { get; set; }
    public string? GeneratorController { get; set; }
    public string? SecurityToken { get; set; }
    public string? S3ContentBucket { get; set; }
    public string? S3ResourcesBucket { get; set; }
    public string? S3StaticBucket { get; set; }
    public string? S3RpFileBucket { get; set; }
    public string? S3CacheBucket { get; set; }
    public string? S3UserContentBucket { get; set; }
    public string? S3FbImgPreupload { get; set; }
    public string? S3FbImgPersist { get; set; }
    public string? VersionsDataBucket { get; set; }
    public string? VersionsManifestBucket { get; set; }
    public string? VersionsPreUploadBucket { get; set; }
    public string? ActivityFeedDynamoTable { get; set; }
    public string? AiMessageEntryDynamoTable { get; set; }
    public string? ReportPrototypeEmail { get; set; }
    public int MinFreeDiskSpaceMb { get; set; }
    public int XRegionS3ProxyingLevel { get; set; }
    public string? GeneratorName { get; set; }
    public string? GeneratorTempOutput { get; set; }
    public string? GeneratorLogFilePath { get; set; }
    /// <summary>
    /// Null and 0 are distinct here, so a reader needs HasValue to tell an unassigned timeout from
    /// a zero one.
    /// </summary>
    public int? GenerationTimeoutSeconds { get; set; }
    public int? TotalTimeoutSeconds { get; set; }
    public string? ResourcesDirVersion { get; set; }
    public string? GenCloudWatchLogGroup { get; set; }
    public string? SuppressNewerProtoExcepLogfiles { get; set; }
    public int? GenOptimizePngLevel { get; set; }
    public int? GenOptimizePngParallelism { get; set; }
    public int MaxParallelNetworkOps { get; set; }
    public bool HasReadDbDefined { get; set; }
    public bool AccountServiceOnly { get; set; }
    public bool AccountServiceOnlyEnableSpa { get; set; }
    public string? AccountServiceHost { get; set; }
    public string? AccountServiceUrl { get; set; }
    public string? AccountServiceSecureUrl { get; set; }
    public string? LocalAccountsServiceUrl { get; set; }
    public string? LicensingServiceHost { get; set; }
    public string? AwsDataProtectionKeysPath { get; set; }
    public int PartitionSize { get; set; }
    public int BatchSize { get; set; }
    public int PrototypeDeleteBatchSize { get; set; }
    public int ShortcutDeleteBatchSize { get; set; }
    public int FilesystemDeleteBatchSize { get; set; }
    public int FilesystemNodeDeleteBatchSize { get; set; }
    public int OrganizationDeleteBatchSize { get; set; }
    public int CleanupQueryDaysWindow { get; set; }
    public int CleanupDaysBack { get; set; }
    public int FullDeleteDaysBack { get; set; }
    public int? NHibernate_Timeout { get; set; }
    public bool NHShowSql { get; set; }
    public int MaxParallelEmailThreads { get; set; }

    public string? MandrillApiKey { get; set; }
    public string? EmailSender { get; set; }
    public string? LogFileBucket { get; set; }
    public bool EmailsEnabled { get; set; }
    public string? EmailProvider { get; set; }
    public string? SmtpHost { get; set; }
    /// <summary>
    /// SmtpPort is nullable while SmtpTimeoutSeconds below is not, so only the port can stay unset;
    /// the timeout reads as 0 until assigned.
    /// </summary>
    public int? SmtpPort { get; set; }
    public bool SmtpSsl { get; set; }
    public string? SmtpLogin { get; set; }
    public string? SmtpPassword { get; set; }
    public string? EmailReplyAddress { get; set; }
    public string? EmailSenderAddress { get; set; }
    public bool SendErrorGeneratingEmailToUsers { get; set; }
    public string? CdnUrl { get; set; }
    public bool IsUsingMandrill { get; set; }
    public bool SendSlack { get; set; }
    public bool SendMsTeams { get; set; }
    public string? TeamsAppId { get; set; }
    public string? SlackClientId { get; set; }
    public string? SlackClientSecret { get; set; }
    public bool EnableFbPolling { get; set; }
    public string? AwsDbCredential { get; set; }
    public bool UseAwsIamDbAuth { get; set; }
    public int AwsDbCredentialTimeoutSeconds { get; set; }

    public int SmtpTimeoutSeconds { get; set; }
    /// <summary>
    /// The initializer matches the bool default, so removing it changes nothing.
    /// </summary>
    public bool DiffGenEnabled { get; set; } = false;

    /// <summary>
    /// These four flags and IsDbSetup above are independent booleans. Nothing ties NeedsSetup,
    /// NeedsDbUpgrade and IsDbReady together, so any mix of values can be stored.
    /// </summary>
    public bool DisableSetup { get; set; }
    public bool NeedsSetup { get; set; }
    public bool NeedsDbUpgrade { get; set; }
    public bool IsDbReady { get; set; }

    public bool RequiredSettingsMissing { get; set; }

    /// <summary>
    /// Separate from Profiling.Enabled below; setting one leaves the other unchanged.
    /// </summary>
    public bool IsProfilingEnabled { get; set; }

    /// <summary>
    /// Created per instance so reads like AWS.Region work without a null check, though its members
    /// start null. It is independent of the flat AwsAccessKey, AwsSecretKey, AwsRegion and
    /// AwsProfileName properties below.
    /// </summary>
    public AwsConfig AWS { get; set; } = new();
    public ProfilingConfig Profiling { get; set; } = new();

    public string? AwsAccessKey { get; set; }
    public string? AwsSecretKey { get; set; }
    public string? AwsRegion { get; set; }
    public string? AwsProfileName { get; set; }
    public string? StorageType { get; set; }

    /// <summary>
    /// Both initializers equal the defaults: false for the bool, and null for the nullable string.
    /// </summary>
    public bool SubInstancesSupported { get; set; } = false;
    public string? SubInstanceTopLevelDomain { get; set; } = default;

    /// <summary>
    /// Three-state: null means not assigned, which is distinct from an explicit false, unlike the
    /// plain bool UseStorageEncryption.
    /// </summary>
    public bool? UseCompression { get; set; }
    public bool UseStorageEncryption { get; set; }

    public bool EnableBetaFeatures { get; set; }

    public bool JiraIntegrationEnabled { get; set; }
    public bool ConfluenceIntegrationEnabled { get; set; }
    public bool UseForwardedHeaders { get; set; }
    public bool AllowSinglePageGenerator { get; set; }
    public bool AllowBundleGenerator { get; set; }
    public bool AllowLegacyGenerator { get; set; }
    public bool UsePageBundles { get; set; }

    public bool EnableLicenseAuditing { get; set; }

    public bool EnableLegacyRP9LicenseAuditing { get; set; }

    public bool PasswordUseExtraRules { get; set; }
    public int PasswordMinLength { get; set; }

    public bool EnableGoogleFonts { get; set; }

    public string? RedisConnectionString { get; set; }

    public GoogleReCaptchaConfig GoogleReCaptcha { get; set; } = new();

    /// <summary>
    /// Created empty per instance. It holds the two connection strings as separate values, with no
    /// fallback from the read one to the main one.
    /// </summary>
    public ConnectionStringsConfig ConnectionStrings { get; set; } = new();
    /// <summary>
    /// The poll interval is an int while the timeout is a double, so the timeout can hold fractions
    /// such as 1.5.
    /// </summary>
    public int CacheJobPollIntervalMilliseconds { get; set; }
    public double CacheJobTimeoutSeconds { get; set; }

    public string? PrototypeCacheServiceUrl { get; set; }
    public int CacheObjectValiditySeconds { get; set; }
    public int MaxParallelSinglePageProcesses { get; set; }
    public bool CacheAllPrototypePages { get; set; }
    public bool UseCloudfrontPrototypeCache { get; set; }
    public string? CloudfrontPrototypeCacheUrl { get; set; }
    public string? ClientStaticResourcesCacheUrl { get; set; }
    public bool SkipSecureWebfonts { get; set; }
    public bool ForceSinglePageParallelGeneration { get; set; }
    public int SinglePageRequestTimeout { get; set; }
    public int S3BulkExistsCacheSeconds { get; set; }

    /// <summary>
    /// The property and its type share one name, which C# allows; the target-typed new() takes its
    /// type from the property declaration.
    /// </summary>
    public FreemiumWhitelistConfig FreemiumWhitelistConfig { get; set; } = new();

    public bool EnablePushNotifications { get; set; }
    public bool EnableWorkspacesMigration { get; set; }

    public bool EnableActivityFeed { get; set; }
    public bool EnableActivityFeedUI { get; set; }
    public bool EnableSpecsForAll { get; set; }
    public bool EnableSimsForAll { get; set; }
    public string? CloudfrontDistributionId { get; set; }
    public string? PrototypeCacheCloudfrontDistributionId { get; set; }

    public string? JuneAnalyticsApiUrl { get; set; }
    public string? JuneAnalyticsApiKey { get; set; }

    public string? OpenAiApiKey { get; set; }

    public int StartingFsConversionIdentity { get; set; }
    public int FsConversionBatchSize { get; set; }
    public int FsConversionPersistBatchSize { get; set; }
    public int PercentOfProcessors { get; set; }
    public string? LastUsedHost { get; set; }
    public string? RootStoragePath { get; set; }
    public int PreUploadCleanupDaysBack { get; set; }
    public int GeneratorTempCleanupDaysBack { get; set; }
    public string? LicenseKey { get; set; }
    /// <summary>
    /// Created empty, so Locations on it yields nothing until a GUID is assigned.
    /// </summary>
    public PublicTemplatesLocationConfig PublicTemplatesLocation { get; set; } = new();
    /// <summary>
    /// The collection expression gives each CloudConfig its own empty List rather than a shared
    /// one.
    /// </summary>
    public List<PromotedReleaseConfig> PromotedReleases { get; set; } = [];

    public string? AuthenticationProvider { get; set; }
    public bool LdapAuthenticationEnabled { get; set; }
    public string? ActiveDirectoryServerName { get; set; }
    public string? ActiveDirectoryDomainName { get; set; }
    public bool AllowActiveDirectoryCreateNewAccountsAutomatically { get; set; }
    public string? ActiveDirectoryAdminUser { get; set; }
    public string? ActiveDirectoryAdminPassword { get; set; }

    public string? LdapForgotPasswordLink { get; set; }

    public string? LdapHost { get; set; }
    public string? LdapUserTemplate { get; set; }
    public string? LdapUserFilter { get; set; }
    public string? LdapUserEmailAttribute { get; set; }
    public bool AllowLdapCreateNewAccountsAutomatically { get; set; }
    public bool LdapUseSSL { get; set; }
    public string? LdapCertificate { get; set; }
    public string? LdapAdminUser { get; set; }
    public string? LdapAdminPassword { get; set; }

    public bool ShowExceptionDetails { get; set; }
}

/// <summary>
/// Date is kept as a raw string; nothing here parses it or checks its format.
/// </summary>
public class PromotedReleaseConfig
{
    public string? Title { get; set; }
    public string? Link { get; set; }
    public string? Date { get; set; }
}

public class GoogleReCaptchaConfig
{
    public string? Secret { get; set; }
    public string? SiteKey { get; set; }
}

/// <summary>
/// Nested AWS values; these neither read from nor write to the flat Aws* strings on CloudConfig.
/// </summary>
public class AwsConfig
{
    public string? Region { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    public string? Profile { get; set; }
}

public class ProfilingConfig
{
    public bool Enabled { get; set; }
    public string? XRaySegmentName { get; set; }
}

/// <summary>
/// The two strings are stored independently; ApplicationServices_Read takes no value from
/// ApplicationServices when left null.
/// </summary>
public class ConnectionStringsConfig
{
    public string? ApplicationServices { get; set; }
    public string? ApplicationServices_Read { get; set; }

}

/// <summary>
/// Four optional template location IDs. Each is nullable, so a missing one is skipped by Locations
/// rather than yielding Guid.Empty.
/// </summary>
public class PublicTemplatesLocationConfig
{
    public Guid? Documents { get; set; }
    public Guid? Whiteboards { get; set; }
    public Guid? Community { get; set; }
    public Guid? Libraries { get; set; }

    /// <summary>
    /// Iterator block: it runs lazily and re-reads the four properties on every enumeration, so
    /// later assignments show up. The order is fixed as Documents, Whiteboards, Community,
    /// Libraries, and null slots are skipped. For example, with only Whiteboards = A and Libraries
    /// = B it yields A then B, and with none set it yields an empty sequence (never null).
    /// Duplicates are not removed, so the same GUID in two slots comes out twice.
    /// </summary>
    public IEnumerable<Guid> Locations
    {
        get
        {
            if (Documents.HasValue)
            {
                yield return Documents.Value;
            }
            if (Whiteboards.HasValue)
            {
                yield return Whiteboards.Value;
            }
            if (Community.HasValue)
            {
                yield return Community.Value;
            }
            if (Libraries.HasValue)
            {
                yield return Libraries.Value;
            }
        }
    }
}
