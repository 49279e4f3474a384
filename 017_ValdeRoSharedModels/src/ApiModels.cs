/*
 * Defines the shapes of data passed between the server and its callers: shortcut, filesystem, icon
 * and banner requests; response envelopes built on ResponseObject; issue and comment payloads; and
 * configuration, identity-provider, LDAP and email settings. Most types are plain property bags,
 * so any member a caller does not set keeps its type default: null for strings, lists and nullable
 * values, false, zero or Guid.Empty otherwise. The little logic there is works like this:
 * ResponseObject and AuthorizationResponseObject offer static factories that fix success and an
 * error type. EmailSettings works out whether mail can be sent. The identity-provider and LDAP
 * models copy fields from domain objects and compute a certificate thumbprint through a
 * SamlCertificate that is disposed when the constructor ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo.Typings;
using static ValdeRo.Model.NH.User;
using ValdeRo.Shared;
using ValdeRo.Shared.Models;
using ValdeRo.Shared.Models.Expo;
using Microsoft.AspNetCore.Http;
using FileType = ValdeRo.Model.NH.FileType;

namespace ValdeRo.Shared.Models
{
    /// <summary>
    /// Error payload that adds organization, file-type and filesystem details to the base
    /// authorization payload; it is meant as the T of AuthorizationResponseObject.Fail&lt;T&gt;,
    /// and RequestType is nullable so the payload can be sent without one.
    /// </summary>
    public class CloudPlusCountChangeErrorPayload : AuthorizationErrorPayload
    {
        public string OrganizationName { get; set; }
        public FileType FileType { get; set; }
        public CloudPlusCountChangeRequestType? RequestType { get; set; }
        public string FilesystemName { get; set; }
    }

    /// <summary>
    /// Failure envelope whose constraint allows only AuthorizationErrorPayload or a subclass as
    /// Payload; success, message and ErrorType come from ResponseObject, so generic response
    /// handling can read it like any other response.
    /// </summary>
    public class AuthorizationErrorResponseObject<T> : ResponseObject where T : AuthorizationErrorPayload
    {
        public T Payload { get; set; }
    }

    /// <summary>
    /// Factory pair for authorization failures; both set success to false and leave message,
    /// errorMessage and redirecturl null.
    /// </summary>
    public static class AuthorizationResponseObject
    {
        /// <summary>
        /// Builds a base payload holding only the organization id, so Fail("org-1", someType)
        /// yields success false, ErrorType someType and Payload.OrganizationId "org-1", with no
        /// other payload fields set.
        /// </summary>
        public static AuthorizationErrorResponseObject<AuthorizationErrorPayload> Fail(string organizationId, RpErrorTypes errorType)
        {
            return new AuthorizationErrorResponseObject<AuthorizationErrorPayload>()
            {
                success = false,
                ErrorType = errorType,
                Payload = new() { OrganizationId = organizationId }
            };
        }

        /// <summary>
        /// Generic form that keeps the caller's payload type, so a CloudPlusCountChangeErrorPayload
        /// passed in stays typed as such in Payload; the payload reference is stored as given, and
        /// the caller fills its fields beforehand.
        /// </summary>
        public static AuthorizationErrorResponseObject<T> Fail<T>(RpErrorTypes errorType, T payload) where T : AuthorizationErrorPayload
        {
            return new AuthorizationErrorResponseObject<T>()
            {
                Payload = payload,
                ErrorType = errorType,
                success = false,
            };
        }
    }

    /// <summary>
    /// Flat set of host URLs, mode switches, version strings and feature flags with no logic of its
    /// own; every value is whatever the code building it assigns. Unset flags read false, strings
    /// null, SubInstanceId Guid.Empty and MaxFileSize zero.
    /// </summary>
    public class AxShareConfigModel
    {
        public string AxShareClientUrl { get; set; }
        public string AxSharePublicClientUrl { get; set; }
        public string AxShareHost { get; set; }
        public string AxShareHostUrl { get; set; }
        public string AxShareHostSecureUrl { get; set; }
        public string AxSitesPrototypeDomain { get; set; }
        public string AxSitesFramedPrototypeDomain { get; set; }

        public string AccountServiceUrl { get; set; }
        public string AccountServiceSecureUrl { get; set; }
        public string ClientStaticResourcesCacheUrl { get; set; }
        public string LicensingServiceHost { get; set; }

        public bool MatchProtocolMode { get; set; }
        public bool AxShareOnPrem { get; set; }
        public bool NeedsSetup { get; set; }
        public bool NeedsDbUpgrade { get; set; }
        public bool DisableSetup { get; set; }
        public bool LdapAuthenticationEnabled { get; set; }

        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string SchemaVersion { get; set; }
        public bool IsSubInstance { get; set; }
        /// <summary>
        /// Only meaningful alongside IsSubInstance; nothing here ties the two together, so a
        /// Guid.Empty value may appear whether or not IsSubInstance is set.
        /// </summary>
        public Guid SubInstanceId { get; set; }
        public int MaxFileSize { get; set; }
        public bool SubInstancesSupported { get; set; }
        public string SubInstanceTopLevelDomain { get; set; }
        public string SamlUrl { get; set; }
        public bool EnablePlugins { get; set; }
        public bool EnableBetaFeatures { get; set; }
        public bool PasswordUseExtraRules { get; set; }
        public string ManagePageMessage { get; set; }
        public bool ReadOnlyMode { get; set; }
        public string ReadOnlyMessage { get; set; }
        public string GoogleReCaptchaSiteKey { get; set; }
        public bool EnablePushNotifications { get; set; }
        /// <summary>
        /// Sets value of EnableWorkspacesMigration feature flag for FE
        /// </summary>
        public bool EnableWorkspacesMigration { get; set; }
        /// <summary>
        /// Sets value of EnableActivityFeedUI feature flag for FE
        /// </summary>
        public bool EnableActivityFeedUI { get; set; }

        public bool AllowOndemand { get; set; }
        public bool AllowProfiling { get; set; }
        public bool EnableProfiling { get; set; }
        public string PortalUrl { get; set; }
        public bool EnableWhiteboardPrototyping { get; set; }
        public bool DisableAi { get; set; }
        public string PostHogApiKey { get; set; }
        public string PostHogApiHost { get; set; }
        public string MinimalSupportedRpVersion { get; set; }
    }

    /// <summary>
    /// Describes the signed-in user through three separate role values plus an access level; the
    /// class does not check that they agree with each other.
    /// </summary>
    public class AxShareCurrentUserInfo
    {
        public Guid UserId { get; set; }
        public UserType AccessLevel { get; set; }
        public bool SubInstanceProviderExists { get; set; }

        public UserQuaratiaRpRole QuaratiaRpRole { get; set; }

        public UserCloudRole CloudRole { get; set; }
    }


    /// <summary>
    /// Identity-provider view model; the parameterless constructor leaves every member at its
    /// default, and the other copies from a domain IdentityProvider.
    /// </summary>
    public class AxShareIdentityProvider
    {
        public Guid Id { get; set; }
        public Guid SubInstanceId { get; set; }
        public string Certificate { get; set; }
        public string SignOnUrl { get; set; }
        public string LogOutUrl { get; set; }
        public string CertMeta { get; set; }
        public string LogOnLink { get; set; }

        /// <summary>
        /// The explicit false matches the bool default; the copying constructor does not touch it,
        /// so it stays false unless set afterwards.
        /// </summary>
        public bool SamlLdapConflictDetected { get; set; } = false;

        public bool AllowCreateNewAccountsAutomatically { get; set; }

        public AxShareIdentityProvider()
        {
        }

        /// <summary>
        /// Copies six fields from the domain object; CertMeta, LogOnLink and
        /// SamlLdapConflictDetected keep their defaults. Certificate is copied as the raw string,
        /// and no thumbprint is computed here, unlike IdentityProviderResponse.
        /// </summary>
        public AxShareIdentityProvider(IdentityProvider identityProvider)
        {
            Id = identityProvider.Id;
            SubInstanceId = identityProvider.SubInstanceId;
            Certificate = identityProvider.Certificate;
            SignOnUrl = identityProvider.SignOnUrl;
            LogOutUrl = identityProvider.LogOutUrl;
            AllowCreateNewAccountsAutomatically = identityProvider.AllowCreateNewAccountsAutomatically;
        }
    }

    /// <summary>
    /// Seat total and seats-in-use count are independent integers; this type does not check that
    /// the count stays within the total.
    /// </summary>
    public class AxShareSubInstanceInfo
    {
        public int RpPublisherSeatsTotal { get; set; }
        public string OwnerEmail { get; set; }
        public bool MemberAllowGuestCreation { get; set; }
        public bool GuestAllowGuestCreation { get; set; }
        public bool DisableAi { get; set; }
        public string Name { get; set; }
        public int RpPublisherUsersWithSeatCount { get; set; }
        public bool IdentityProviderExists { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>
    /// Carries only the three switches that AxShareSubInstanceInfo also exposes, with the same
    /// names and types, so values can be copied between them one by one.
    /// </summary>
    public class SubInstanceOptions
    {
        public bool MemberAllowGuestCreation { get; set; }
        public bool GuestAllowGuestCreation { get; set; }
        public bool DisableAi { get; set; }
    }

    /// <summary>
    /// Entries is an array with no default, so a changeset built without it has null Entries rather
    /// than an empty array.
    /// </summary>
    public class Changeset
    {
        public ChangesetEntry[] Entries { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Each entry names its package by both a Guid and a ShortId string; OperationType says what
    /// was done to that package.
    /// </summary>
    public class ChangesetEntry
    {
        public Guid PackageId { get; set; }
        public PackageType PackageType { get; set; }
        public string ShortId { get; set; }
        public string PackageName { get; set; }
        public OperationType OperationType { get; set; }
    }

    /// <summary>
    /// FileType is nullable so the tags can be produced when no file type applies.
    /// </summary>
    public class ClientAppMetaTags
    {
        public string OGTitle { get; set; }
        public FileType? FileType { get; set; }
    }

    /// <summary>
    /// Contains constants used throughout the application.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Error message when account server is unavailable
        /// </summary>
        public static string AccountServerErrorMessage { get { return "Login is disabled. Please try again later."; } }

        /// <summary>
        /// Contains HTTP content type constants.
        /// </summary>
        public class ContentType
        {
            /// <summary>
            /// JSON content type string.
            /// </summary>
            public const string Json = "application/json";

            /// <summary>
            /// URL-encoded form data content type string.
            /// </summary>
            public const string WwwFormUrlEncoded = "application/x-www-form-urlencoded";
        }
    }

    /// <summary>
    /// Base shortcut-creation request; Type is virtual with an init accessor, so a subclass can pin
    /// it while the base can be set only during construction or deserialization.
    /// </summary>
    public class CreateShortcutRequest : IWithPublishNote
    {
        public virtual FileType Type { get; init; }
        public string Name { get; set; }
        /// <summary>
        /// With ConvertEmptyStringToNull false, ASP.NET Core model binding keeps a posted empty
        /// string as "" rather than turning it into null.
        /// </summary>
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Password { get; set; }
        /// <summary>
        /// InsertLocation is not nullable here, so an omitted value becomes the enum's zero member;
        /// MoveFilesystemItemsRequest uses a nullable one instead.
        /// </summary>
        public InsertLocation InsertLocation { get; set; }
        public string InsertAfter { get; set; }
        /// <summary>
        /// Nullable so that "not supplied" (null) stays distinct from an explicit false.
        /// </summary>
        public bool? FeedbackEnabled { get; set; }
        public string PublishNote { get; set; }
        public string PublishNoteRichText { get; set; }
    }

    public class CreateExpoShortcutRequest : CreateShortcutRequest
    {
        /// <summary>
        /// Overrides only the getter, so reading Type on this class always returns FileType.Expo,
        /// whatever is assigned through the inherited init accessor.
        /// </summary>
        public override FileType Type => FileType.Expo;
        public DeviceType? Platform { get; set; }
        /// <summary>
        /// Plain ints with no default; an unsent size reads zero.
        /// </summary>
        public int Height { get; set; }
        public int Width { get; set; }
    }

    /// <summary>
    /// Implements IUpdateShortcutRequest directly instead of extending CreateShortcutRequest, so it
    /// has no Type property but carries IsUserOnly, ConfigId and Description.
    /// </summary>
    public class CreateRpShortcutRequest : IUpdateShortcutRequest
    {
        public string Name { get; set; }
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Password { get; set; }
        public bool? IsUserOnly { get; set; }
        public InsertLocation InsertLocation { get; set; }
        public string InsertAfter { get; set; }
        public bool? FeedbackEnabled { get; set; }
        public string ConfigId { get; set; }
        public string PublishNote { get; set; }
        public string PublishNoteRichText { get; set; }
        /// <summary>
        /// Same empty-string binding rule as Password, so an empty description arrives as "" rather
        /// than null.
        /// </summary>
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Description { get; set; }
    }

    /// <summary>
    /// Extends the create request with account credentials, a target folder and uploaded-file
    /// details; FileLength is nullable so a missing length stays null rather than reading zero.
    /// </summary>
    public class CreateRpShortcutFromQuaratiaRpRequest : CreateRpShortcutRequest
    {
        public bool Create { get; set; }
        public string Email { get; set; }
        public string AccountPassword { get; set; }
        public string AltPassword { get; set; }
        public string FolderId { get; set; }
        public string Filename { get; set; }
        public int? FileLength { get; set; }
        public string PrototypeId { get; set; }
    }

    /// <summary>
    /// Shares the IUpdateShortcutRequest members with CreateRpShortcutRequest but has no insert
    /// position and no feedback flag.
    /// </summary>
    public class UpdateShortcutRequest : IUpdateShortcutRequest
    {
        public string Name { get; set; }
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Password { get; set; }
        public bool? IsUserOnly { get; set; }
        public string ConfigId { get; set; }
        public string PublishNote { get; set; }
        public string PublishNoteRichText { get; set; }
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string Description { get; set; }
    }

    /// <summary>
    /// Mail settings; SmtpPort is nullable, so an unset port stays null rather than zero.
    /// </summary>
    public class EmailSettings
    {
        public bool EmailsEnabled { get; set; }
        public string EmailSender { get; set; }
        public string EmailSenderAddress { get; set; }
        public bool SmtpSsl { get; set; }
        public string SmtpHost { get; set; }
        public int? SmtpPort { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public bool TraceEnabled { get; set; }

        /// <summary>
        /// True only when sending is enabled and sender address, host and login are all non-empty;
        /// port, password and display name are not checked. Example: EmailsEnabled true, address
        /// and host set, SmtpLogin "" gives false.
        /// </summary>
        public bool SmtpConfigured
        {
            get
            {
                return EmailsEnabled && !string.IsNullOrEmpty(EmailSenderAddress) && !string.IsNullOrEmpty(SmtpHost) && !string.IsNullOrEmpty(SmtpLogin);
            }
        }
    }

    /// <summary>
    /// Lower-case property names, unlike most types above; the same casing runs through the
    /// feedback types below.
    /// </summary>
    public class FbEnabledJs
    {
        public bool feedbackEnabled { get; set; }
        public bool passwordProtected { get; set; }
        public string viewCookieName { get; set; }
        public string userCookieName { get; set; }
        public bool isSubInstance { get; set; }
    }

    /// <summary>
    /// originalPollTime is kept as a string while lastPollTime is a DateTime; continuePolling and
    /// hasChanges are independent flags.
    /// </summary>
    public class FeedbackPollingInfoJs
    {
        public bool success { get; set; }
        public bool hasChanges { get; set; }
        public int unreadIssueMentionsCount { get; set; }
        public int unreadCommentMentionsCount { get; set; }
        public string originalPollTime { get; set; }
        public DateTime lastPollTime { get; set; }
        public bool continuePolling { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Single comment plus a profile map keyed by string; the timestamp is nullable so it can be
    /// left out.
    /// </summary>
    public class GetIssueCommentJs
    {
        public IssueCommentJs comment { get; set; }
        public string pageId { get; set; }
        public Dictionary<string, UserProfileJs> profile { get; set; }
        public DateTime? mostRecentCommentTimestamp { get; set; }
    }

    /// <summary>
    /// Deletion result that names the removed issue by its code only, wrapped in DeletedIssueCode.
    /// </summary>
    public class DeleteIssueJs
    {
        public DeletedIssueCode issue { get; set; }
        public DateTime? mostRecentCommentTimestamp { get; set; }
    }

    public class DeletedIssueCode
    {
        public string code { get; set; }
    }

    /// <summary>
    /// After deleting a comment, returns the parent issue in full but the removed comment only as
    /// its id.
    /// </summary>
    public class DeleteCommentJs
    {
        public IssueJs issue { get; set; }
        public DeletedIssueCommentId comment { get; set; }
        public Dictionary<string, UserProfileJs> profiles { get; set; }
        public DateTime? mostRecentCommentTimestamp { get; set; }
    }

    public class DeletedIssueCommentId
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Same shape as GetIssueCommentJs but carries a whole issue.
    /// </summary>
    public class GetIssueJs
    {
        public IssueJs issue { get; set; }
        public string pageId { get; set; }
        public Dictionary<string, UserProfileJs> profile { get; set; }
        public DateTime? mostRecentCommentTimestamp { get; set; }
    }

    /// <summary>
    /// Its timestamps are non-nullable, so unset values read DateTime.MinValue, while the
    /// single-issue responses use nullable ones.
    /// </summary>
    public class IssueListJs
    {
        public IEnumerable<IssueJs> issues { get; set; }
        public Dictionary<string, UserProfileJs> profiles { get; set; }
        public DateTime lastPollTime { get; set; }
        public DateTime mostRecentCommentTimestamp { get; set; }
        public bool hasCommentsOnDeletedPages { get; set; }
    }

    /// <summary>
    /// Wraps an issue list in a success flag together with the read-only and feedback switches.
    /// </summary>
    public class IssueByShortcutListJs
    {
        public IssueByShortcutListItemsJs data { get; set; }
        public bool success { get; set; }
        public bool readOnlyMode { get; set; }
        public string readOnlyMessage { get; set; }
        public bool feedbackEnabled { get; set; }
    }

    public class IssueByShortcutListItemsJs
    {
        public IEnumerable<IssueJs> issues { get; set; }
        public Dictionary<string, UserProfileJs> profiles { get; set; }
        /// <summary>
        /// totalIssueCount is a separate number, not computed from issues, so it can exceed the
        /// number of issues returned.
        /// </summary>
        public int totalIssueCount { get; set; }
    }

    public class IssueCommentListJs
    {
        public IEnumerable<IssueCommentJs> comments { get; set; }
        public Dictionary<string, UserProfileJs> profiles { get; set; }
        public bool isUnresolved { get; set; }
    }

    /// <summary>
    /// Full issue view; comments, numComments and lastIssueComment are independent members and none
    /// is derived from another.
    /// </summary>
    public class IssueJs
    {
        public Guid id { get; set; }
        public string code { get; set; }
        public string shortPageId { get; set; }
        public Guid pageId { get; set; }
        public string pageName { get; set; }
        public string fileName { get; set; }
        public string description { get; set; }
        public bool? isRichText { get; set; }
        public Guid? userId { get; set; }
        public string creator { get; set; }
        public DateTime createdDate { get; set; }
        public string modifier { get; set; }
        public DateTime? modifiedDate { get; set; }
        public DateTime changedDate { get; set; }
        public List<IssueCommentJs> comments { get; set; }
        public int numComments { get; set; }
        public IssueCommentJs lastIssueComment { get; set; }
        public List<Guid> screenshotIds { get; set; }
        public List<string> screenshotUrls { get; set; }
        public List<string> fullsizeUrls { get; set; }
        /// <summary>
        /// Absolute (int) and relative (float) pin coordinates are both nullable, so either pair
        /// can be absent.
        /// </summary>
        public int? x { get; set; }
        public int? y { get; set; }
        public float? relativeX { get; set; }
        public float? relativeY { get; set; }
        public string color { get; set; }
        public int? pinNumber { get; set; }
        /// <summary>
        /// A null resolvedDate means no resolution date is present.
        /// </summary>
        public DateTime? resolvedDate { get; set; }
        public bool isUnread { get; set; }
        public bool hasUnreadMention { get; set; }
    }

    /// <summary>
    /// Comment id is a string while userId is a nullable Guid; the screenshot lists default to
    /// null.
    /// </summary>
    public class IssueCommentJs
    {
        public string id { get; set; }
        public string issueCode { get; set; }
        public Guid? userId { get; set; }
        public string commenter { get; set; }
        public string commentText { get; set; }
        public bool? isRichText { get; set; }
        public DateTime commentDate { get; set; }
        public DateTime? commentModifiedDate { get; set; }
        public List<Guid> screenshotIds { get; set; }
        public List<string> screenshotUrls { get; set; }
        public List<string> fullsizeUrls { get; set; }
        public bool hasUnreadMention { get; set; }
    }

    /// <summary>
    /// Pairs a success flag with the id assigned to the uploaded image.
    /// </summary>
    public class ImagePreUploadJs
    {
        public bool success { get; set; }
        public Guid id { get; set; }
    }

    public class FrequentlyUsedEmojisJs
    {
        /// <summary>
        /// Starts as an empty list, so a new instance serializes an empty array rather than null.
        /// </summary>
        public List<string> LastUsed { get; set; } = new List<string>();
    }

    /// <summary>
    /// Identity-provider response that exposes a certificate thumbprint instead of the certificate
    /// itself.
    /// </summary>
    public class IdentityProviderResponse : ResponseObject
    {
        public IdentityProviderResponse()
        {

        }

        /// <summary>
        /// Marks success true and copies the scalar fields; CurrentAxShareHostSecureUrl is left
        /// null for the caller to set.
        /// </summary>
        public IdentityProviderResponse(IdentityProvider idp)
        {
            success = true;
            Id = idp.Id;
            Name = idp.Name;
            SubInstanceId = idp.SubInstanceId;
            SignOnUrl = idp.SignOnUrl;
            LogOutUrl = idp.LogOutUrl;
            Exclusive = idp.Exclusive;
            // The using block disposes the SamlCertificate when the thumbprint has been read, even
            // if formatting throws.
            using (var certUtils = new SamlCertificate())
            {
                certUtils.LoadCertificate(idp.Certificate);
                // When loading leaves Cert null the thumbprint is the empty string, so the
                // property is non-null after this constructor.
                CertThumbprint = certUtils.Cert == null ? "" : certUtils.FormatThumbprint();
            }
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid SubInstanceId { get; set; }
        public string SignOnUrl { get; set; }
        public string CertThumbprint { get; set; }
        public bool Exclusive { get; set; }
        public string LogOutUrl { get; set; }
        public string CurrentAxShareHostSecureUrl { get; set; }
    }

    /// <summary>
    /// LDAP and directory settings; the parameterless constructor leaves everything at defaults,
    /// the other copies from OnPremConfiguration.
    /// </summary>
    public class LdapSettings
    {
        public LdapSettings()
        {

        }

        public LdapSettings(OnPremConfiguration config)
        {
            using (var certUtils = new SamlCertificate())
            {
                // The certificate is loaded only when the configured string is non-empty; all
                // other fields are copied either way.
                if (!string.IsNullOrEmpty(config.LdapCertificate))
                {
                    certUtils.LoadCertificate(config.LdapCertificate);
                }

                AuthenticationProvider = config.AuthenticationProvider;
                ActiveDirectoryServerName = config.ActiveDirectoryServerName;
                ActiveDirectoryDomainName = config.ActiveDirectoryDomainName;
                ActiveDirectoryAdminUser = config.ActiveDirectoryAdminUser;
                ActiveDirectoryAdminPassword = config.ActiveDirectoryAdminPassword;
                AllowActiveDirectoryCreateNewAccountsAutomatically = config.AllowActiveDirectoryCreateNewAccountsAutomatically;
                LdapHost = config.LdapHost;
                LdapUserTemplate = config.LdapUserTemplate;
                LdapUserFilter = config.LdapUserFilter;
                LdapUserEmailAttribute =config.LdapUserEmailAttribute;
                LdapUseSSL = config.LdapUseSSL;
                LdapCertificate = config.LdapCertificate;
                // Thumbprint text comes from the SamlCertificate instance, whichever branch the
                // load check took.
                LdapCertMeta = certUtils.FormatThumbprint();
                LdapAdminUser = config.LdapAdminUser;
                LdapAdminPassword = config.LdapAdminPassword;
                AllowLdapCreateNewAccountsAutomatically = config.AllowLdapCreateNewAccountsAutomatically;
            }
        }

        public AuthenticationProviderType AuthenticationProvider { get; set; }
        public string ActiveDirectoryServerName { get; set; }
        public string ActiveDirectoryDomainName { get; set; }
        public bool AllowActiveDirectoryCreateNewAccountsAutomatically { get; set; }
        public string ActiveDirectoryAdminUser { get; set; }
        public string ActiveDirectoryAdminPassword { get; set; }
        public string LdapHost { get; set; }
        public string LdapUserTemplate { get; set; }
        public string LdapUserFilter { get; set; }
        public string LdapUserEmailAttribute { get; set; }
        public bool LdapUseSSL { get; set; }
        public string LdapCertificate { get; set; }
        public string LdapAdminUser { get; set; }
        public string LdapAdminPassword { get; set; }
        public string LdapCertMeta { get; set; }
        public bool AllowLdapCreateNewAccountsAutomatically { get; set; }
        /// <summary>
        /// The constructor does not set LdapForgotPasswordLink or SamlLdapConflictDetected, so they
        /// keep null and false.
        /// </summary>
        public string LdapForgotPasswordLink { get; set; }
        public bool SamlLdapConflictDetected { get; set; } = false;
    }

    /// <summary>
    /// Lists start null, not empty; readers must handle a missing SystemAdmins list.
    /// </summary>
    public class MigrateFromCloudToAcbResult
    {
        public bool UserActivationRequired { get; set; }
        public List<SsoResponse> SystemAdmins { get; set; }
    }

    /// <summary>
    /// Splits users into those already migrated and those that can be; both lists start null.
    /// </summary>
    public class UsersForMigrate
    {
        public List<SsoResponse> AlreadyMigrated { get; set; }
        public List<SsoResponse> CanBeMigrated { get; set; }
    }

    public class NewUserInviteData
    {
        public string userEmail { get; set; }
        public string workspaceId { get; set; }
        public string workspaceName { get; set; }
        public string organizationId { get; set; }
        public string organizationName { get; set; }
    }

    /// <summary>
    /// Id is a string while OriginalId is a Guid; Thumbnails starts empty and FailedToGenerate
    /// false.
    /// </summary>
    public class ProjectPage
    {
        public string Id { get; set; }
        public Guid OriginalId { get; set; }
        public string Name { get; set; }
        public List<ResponsiveImage> Thumbnails { get; set; } = new List<ResponsiveImage>();
        public bool FailedToGenerate { get; set; } = false;
    }

    public class ShortcutPagesResponse
    {
        public ShortcutJs Shortcut { get; set; }
        public List<ProjectPage> Pages { get; set; }
    }

    /// <summary>
    /// Adds only a Url to ProjectPage, so it can be used wherever a ProjectPage is expected.
    /// </summary>
    public class ExtendedProjectPage : ProjectPage
    {
        public string Url { get; set; }
    }

    public class PromotedRelease
    {
        public string Title { get; set; }
        public string Link { get; set; }
        public string Date { get; set; }
    }

    public class PrototypeViewerParams
    {
        public Dictionary<string, string> Params { get; set; }
    }

    /// <summary>
    /// Move request: the folder and shortcut lists start empty, so an omitted list means "move none
    /// of that kind" rather than null.
    /// </summary>
    public class MoveFilesystemItemsRequest
    {
        public Guid FilesystemId { get; set; }
        /// <summary>
        /// The required modifier makes every object initializer set To.
        /// </summary>
        public required string To { get; set; }
        public List<Guid> Folders { get; set; } = new();
        public List<string> Shortcuts { get; set; } = new();
        /// <summary>
        /// InsertOrder has no default and stays null when not sent; InsertLocation is nullable
        /// here, unlike in the create requests.
        /// </summary>
        public List<string> InsertOrder { get; set; }
        public string InsertAfter { get; set; }
        public InsertLocation? InsertLocation { get; set; }
    }

    public class MoveFilesystemItemsResponse
    {
        /// <summary>Source filesystem for moving items from</summary>
        public required Guid FromFilesystemId { get; set; }

        /// <summary>Destination filesystem for moving items to</summary>
        public required Guid ToFilesystemId { get; set; }

        /// <summary>Name of filesystem where items are moved</summary>
        public required string ToFilesystemName { get; set; }

        /// <summary>Folder Id related to ToFilesystemId</summary>
        public required string ToFolderId { get; set; }

        /// <summary>Name of folder in ToFilesystemId</summary>
        public required string ToFolderName { get; set; }

        /// <summary>Where folder resides</summary>
        public required string ToFolderParentId { get; set; }

        /// <summary>
        /// Required like the other members, so every response states whether the destination folder
        /// is the filesystem's root.
        /// </summary>
        public required bool ToFilesystemRootFolder { get; set; }

        /// <summary>Where original items are moved from</summary>
        public required List<string> FromFolders { get; set; }

        /// <summary>Where original items were before moving items</summary>
        public required List<string> FromFoldersParents { get; set; }
    }

    /// <summary>
    /// Deletion counterpart of the move request; lists start empty, and the filesystem id defaults
    /// to Guid.Empty when unset.
    /// </summary>
    public class DeleteFilesystemItemsRequest
    {
        public Guid FilesystemId { get; set; }
        public List<Guid> Folders { get; set; } = new();
        public List<string> Shortcuts { get; set; } = new();
    }

    /// <summary>
    /// Reports the source filesystem and the folders and parents affected, mirroring the From
    /// members of the move response.
    /// </summary>
    public class DeleteFilesystemItemsResponse
    {
        /// <summary>Source filesystem for deleting items from</summary>
        public required Guid FromFilesystemId { get; set; }
      
        /// <summary>Where original items are deleted from</summary>
        public required List<string> FromFolders { get; set; }

        /// <summary>Where original items were before deleting items</summary>
        public required List<string> FromFoldersParents { get; set; }
    }

    public class ChangeGuestsToMembersRequest
    {
        /// <summary>
        /// Required even though it has an initializer, so object initializers must still assign
        /// UserEmails.
        /// </summary>
        public required List<string> UserEmails { get; set; } = new();
    }

    /// <summary>
    /// Name and OrganizationId are required; UserViewOnly defaults to false, and the icon can come
    /// either as ChangeIconRequest fields or as an uploaded file.
    /// </summary>
    public class CreateFilesystemRequest
    {
        public required string Name { get; set; }
        public required string OrganizationId { get; set; }
        public bool UserViewOnly { get; set; } = false;
        public ChangeIconRequest Icon { get; set; }
        public IFormFile IconFile { get; set; }
    }

    /// <summary>
    /// Same icon pair as CreateFilesystemRequest, with only Name required.
    /// </summary>
    public class CreateOrganizationRequest
    {
        public required string Name { get; set; }
        public ChangeIconRequest Icon { get; set; }
        public IFormFile IconFile { get; set; }
    }

    /// <summary>
    /// IconType is required; the colors, native value, id and file are all optional strings or an
    /// uploaded file.
    /// </summary>
    public class ChangeIconRequest
    {
        public required IconType IconType { get; set; }
        public string IconId { get; set; }
        public string IconColor { get; set; }
        public string BgColor { get; set; }
        public string Native { get; set; }
        public IFormFile IconFile { get; set; }
    }

    /// <summary>
    /// BannerType is required; color and file are optional.
    /// </summary>
    public class ChangeBannerRequest
    {
        public required BannerType BannerType { get; set; }
        public string BannerColor { get; set; }
        public IFormFile BannerFile { get; set; }
    }

    /// <summary>
    /// All paging members are nullable, so each filter applies only when it is sent.
    /// </summary>
    public class GetItemsForFilesystemRequest
    {
        public DateTime? UntilTime { get; set; }
        public DateTime? AfterTime { get; set; }
        public int? PageSize { get; set; }
        public bool? HighlightsOnly { get; set; }
    }

    /// <summary>
    /// Common response envelope: success, messages, optional redirect and error type; forceRedirect
    /// and ErrorType are nullable so they can be absent.
    /// </summary>
    public class ResponseObject
    {
        public bool success { get; set; }
        public string message { get; set; }
        public string errorMessage { get; set; }
        public string redirecturl { get; set; }
        public bool? forceRedirect { get; set; }
        public RpErrorTypes? ErrorType { get; set; }
        /// <summary>
        /// Expression-bodied properties, so each read of Success or Fail builds a new instance and
        /// changing one result never affects another.
        /// </summary>
        public static ResponseObject Success => new() { success = true };
        public static ResponseObject Fail => new() { success = false };
        /// <summary>
        /// Sets message rather than errorMessage, so callers reading errorMessage see null from
        /// these factories.
        /// </summary>
        public static ResponseObject SuccessWithMessage(string message) => new ResponseObject
        {
            success = true,
            message = message
        };

        public static ResponseObject FailWithMessage(string message) => new ResponseObject
        {
            success = false,
            message = message
        };

        /// <summary>
        /// message is optional, so FailWithErrorType(type) gives success false, ErrorType set and
        /// message null.
        /// </summary>
        public static ResponseObject FailWithErrorType(RpErrorTypes errorType, string message = null) => new ResponseObject
        {
            success = false,
            ErrorType = errorType,
            message = message
        };
    }


    /// <summary>
    /// Adds a typed data member; the inherited static factories still return plain ResponseObject
    /// instances without it.
    /// </summary>
    public class ResponseObject<T> : ResponseObject
    {
        public T data { get; set; }
    }

    public class CreateMasterJs
    {
        public Master Master { get; set; }
    }

    public class ValidateRequestJs
    {
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// Pairs filesystem info with its root listing.
    /// </summary>
    public class FilesystemRootListingJs
    {
        public FilesystemJs FilesystemInfo { get; set; }
        public ListingJs Listing { get; set; }
    }

    public class VarsJs
    {
        /// <summary>
        /// Starts Vars as an empty dictionary, so callers can add entries without a null check
        /// unless Vars is replaced.
        /// </summary>
        public VarsJs()
        {
            Vars = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Vars { get; set; }
    }
}
