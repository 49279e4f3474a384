/*
 * Serves the JSON admin endpoints for a sub-instance: on-premises email, LDAP/Active Directory and
 * license settings, SSO provider links, bulk account creation, and per-user state, role, seat,
 * email and password changes. Most actions take the request's database session from
 * _DbSessionManager and rank the caller by their user type in the current sub-instance, mostly
 * through PermissionsUtil. They then change entities or settings and wrap the outcome in a
 * ResponseObject JSON result. On-premises setting changes go through TrySaveConfig or a matching
 * block: it syncs a key/value map, commits the current transaction, opens a new one and
 * re-initializes AxConfig. Stored secrets are never sent back; _PasswordDefaultValue stands in for
 * them, and when a client echoes it back the stored value is kept. Seat actions read the licensed
 * total from _LicenseUtil and the held count from the sub-instance, then count up locally as they
 * hand seats out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Authentication;
using zalledor.Extensions;
using zalledor.Utils;
using Braintree;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using NHibernate;
using NHibernate.Mapping;
using IIdentityProvider = ValdeRo.Model.NH.IdentityProvider;

namespace zalledor.Controllers
{
    public class AdminController : BaseController
    {
        /// <summary>
        /// Carries the checked inputs from AddAccounts into AddAccountsToSubInstance; every member
        /// is required and init-only, so an instance must be filled in one object initializer and
        /// cannot change afterwards.
        /// </summary>
        public class AddAccountsToSubInstanceOptions
        {
            public required User User { get; init; }
            public required SubInstance SubInstance { get; init; }
            public required List<string> UserEmailAddresses { get; init; }
            /// <summary>
            /// Emails from UserEmailAddresses whose accounts already exist but are hidden; the
            /// creation loop clears their hidden and deactivated state.
            /// </summary>
            public required List<string> HiddenUsers { get; init; }
            public required bool UseSaml { get; init; }
            /// <summary>
            /// Used only when passwordSpecifiedByAdmin holds and neither SSO nor LDAP applies; in
            /// every other case a generated password replaces it.
            /// </summary>
            public required string Password { get; init; }
            public required bool Pending { get; init; }
            public required bool AssignRpPublisherSeats { get; init; }
            public required User.UserType UserType { get; init; }
            public required User.UserQuaratiaRpRole UserQuaratiaRpRole { get; init; }
            public required User.UserCloudRole UserCloudRole { get; init; }
        }

        /// <summary>
        /// Services supplied by the constructor; all are readonly, so none changes after
        /// construction.
        /// </summary>
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _HostingEnvironment;
        private readonly DbSessionManager _DbSessionManager;
        private readonly ILicenseUtil _LicenseUtil;
        private readonly UserAuthentication _UserAuthentication;
        private readonly OnPremAuthentication _OnPremAuthentication;
        private readonly IConfiguration _Configuration;
        private readonly Quaratia.Cloud.Mailer.Templates.IEmailService _EmailService;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly UserActions _UserActions;
        private readonly Services.NotificationService _NotificationService;
        private readonly ManageLicenseKeyUtil _ManageLicenseKeyUtil;
        private readonly Services.IPushNotificationsService _PushNotificationsService;
        /// <summary>
        /// Sentinel sent to clients in place of any stored, non-empty secret; a submitted field
        /// equal to it means the form echoed the mask, and the stored secret is kept or
        /// substituted.
        /// </summary>
        private const string _PasswordDefaultValue = "@@@__$$$__PLACEHOLDER__$$$__@@@";

        public AdminController(
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment hostingEnvironment,
            DbSessionManager dbSessionManager,
            ILicenseUtil licenseUtil,
            UserAuthentication userAuthentication,
            OnPremAuthentication onPremAuthentication,
            IConfiguration configuration,
            Quaratia.Cloud.Mailer.Templates.IEmailService emailService,
            ProxyAuthentication proxyAuthentication,
            UserActions userActions,
            Services.NotificationService notificationService,
            ManageLicenseKeyUtil manageLicenseKeyUtil,
            Services.IPushNotificationsService pushNotificationsService)
        {
            _HostingEnvironment = hostingEnvironment;
            _DbSessionManager = dbSessionManager;
            _LicenseUtil = licenseUtil;
            _UserAuthentication = userAuthentication;
            _OnPremAuthentication = onPremAuthentication;
            _Configuration = configuration;
            _EmailService = emailService;
            _ProxyAuthentication = proxyAuthentication;
            _UserActions = userActions;
            _NotificationService = notificationService;
            _ManageLicenseKeyUtil = manageLicenseKeyUtil;
            _PushNotificationsService = pushNotificationsService;
        }

        /// <summary>
        /// Deletes the sub-instance's SSO identity provider, but only once no user is still linked
        /// to it. With two linked users the call fails with a message containing 2 and nothing is
        /// deleted. The delete is issued on the request session and is not committed here.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult ClearSaml(User currentUser)
        {
            var session = _DbSessionManager.Current();
            var subInstanceId = this.HttpContext.GetSubInstanceGuid();
            var samlSetup = IIdentityProvider.GetForSubInstance(subInstanceId, session);
            if (samlSetup == null)
            {
                return Json(ResponseObject.FailWithMessage("A SSO Provider is not set up."));
            }

            var users = ValdeRo.Model.NH.User.GetUsersForIdentityProvider(samlSetup.Id, session);
            if (users.Count > 0)
            {
                return Json(ResponseObject.FailWithMessage($"There are still {users.Count} SSO users, please remove them from SSO before clearing the provider."));
            }

            session.Delete(samlSetup);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Saves the on-premises SMTP settings as a key/value map that OnPremSetting.SyncSettings
        /// writes. Only keys present in the map are handed over, which is how the stored password
        /// and unchanged sender fields are left alone.
        /// </summary>
        [IsJson]
        [OnPremOnly]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult SubmitEmail(EmailSettings settings)
        {
            var session = _DbSessionManager.Current();
            var i = OnPremConfiguration.Current;
            var values = new Dictionary<string, string>
            {
                { "EmailsEnabled", settings.EmailsEnabled.ToString() },
                { "SmtpHost", settings.SmtpHost ?? string.Empty },
                { "SmtpPort", settings.SmtpPort?.ToString() ?? string.Empty },
                { "SmtpSsl", settings.SmtpSsl.ToString() },
                { "SmtpLogin", settings.SmtpLogin ?? string.Empty },
            };

            // A null password becomes empty so Equals cannot throw. If the value is still the
            // masked sentinel, the key is left out and the stored password is not passed to
            // SyncSettings.
            settings.SmtpPassword ??= string.Empty;
            if (!settings.SmtpPassword.Equals(_PasswordDefaultValue))
                values.Add("SmtpPassword", settings.SmtpPassword);

            // The sender name is written when it is blank or differs from the current one; an
            // identical non-empty value is left out. Example: current "Ops", submitted "Ops" gives
            // no key; submitted "" writes an empty value. The sender address below follows the
            // same rule.
            if (string.IsNullOrEmpty(settings.EmailSender) || !settings.EmailSender.Equals(i.EmailSender))
                values.Add("EmailSender", settings.EmailSender ?? string.Empty);

            if (string.IsNullOrEmpty(settings.EmailSenderAddress) || !settings.EmailSenderAddress.Equals(i.EmailSenderAddress))
                values.Add("EmailSenderAddress", settings.EmailSenderAddress ?? string.Empty);

            try
            {
                OnPremSetting.SyncSettings(session, values);

                // Commits the setting rows at once and opens a fresh transaction so the rest of
                // the request still has one; AxConfig.Init then reloads configuration. An
                // exception from any of these steps rolls back and its message becomes the
                // response.
                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();

                AxConfig.Init(_Configuration, true);
            }
            catch (Exception ex)
            {
                _DbSessionManager.Rollback();
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Sends a test message with the settings as typed in the form rather than the saved ones,
        /// so they can be tried before SubmitEmail stores them.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public async Task<ActionResult> SendTestEmail(EmailSettings settings, string recipient)
        {
            if (string.IsNullOrEmpty(recipient))
                return Json(ResponseObject.FailWithMessage("Please specify recipient address."));

            // A missing port becomes 0 and a missing password becomes empty, so neither is null in
            // the model.
            var model = new SettingsTestEmailModel
            {
                SenderEmail = settings.EmailSenderAddress,
                SenderName = settings.EmailSender,
                SmtpHost = settings.SmtpHost,
                SmtpPort = settings.SmtpPort ?? 0,
                SmtpSsl = settings.SmtpSsl,
                SmtpLogin = settings.SmtpLogin,
                SmtpPassword = settings.SmtpPassword ?? string.Empty
            };

            // The form only ever held the masked sentinel, so the stored SMTP password is
            // substituted for the test to authenticate.
            if (model.SmtpPassword.Equals(_PasswordDefaultValue))
                model.SmtpPassword = OnPremConfiguration.Current.SmtpPassword;

            model.TraceEnabled = settings.TraceEnabled;

            // A send failure is logged and its message returned as a failed response instead of
            // surfacing as an error.
            try
            {
                await _EmailService.SendTestEmail(recipient, model, HttpContext.GetEmailContext());
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }

            return Json(ResponseObject.SuccessWithMessage("A test email has been successfully sent."));
        }

        /// <summary>
        /// Switches the active provider only when the settings it needs are already saved in the
        /// current configuration, not in the request. Active Directory needs a server name; LDAP
        /// needs host, user template, filter and email attribute. Any other provider value, such as
        /// BuiltIn, is saved without a check.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult SetAuthenticationProvider(AuthenticationProviderType authenticationProvider)
        {
            var i = OnPremConfiguration.Current;
            if (authenticationProvider == AuthenticationProviderType.ActiveDirectory)
            {
                if (string.IsNullOrEmpty(i.ActiveDirectoryServerName))
                    return Json(ResponseObject.FailWithMessage("Active Directory configuration must be set"));
            }
            else if (authenticationProvider == AuthenticationProviderType.Ldap)
            {
                if (string.IsNullOrEmpty(i.LdapHost) || string.IsNullOrEmpty(i.LdapUserTemplate) || string.IsNullOrEmpty(i.LdapUserFilter) || string.IsNullOrEmpty(i.LdapUserEmailAttribute))
                    return Json(ResponseObject.FailWithMessage("LDAP configuration must be set"));
            }
            var values = new Dictionary<string, string> {
                    { "AuthenticationProvider", authenticationProvider.ToString() }
            };

            return TrySaveConfig(values);
        }

        /// <summary>
        /// Saves one boolean flag through TrySaveConfig; bool.ToString writes "True" or "False".
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult UpdateAllowActiveDirectoryCreateNewAccountsAutomatically(bool allow)
        {
            var values = new Dictionary<string, string> {
                    { "AllowActiveDirectoryCreateNewAccountsAutomatically", allow.ToString() }
            };
            return TrySaveConfig(values);
        }

        /// <summary>
        /// Same pattern as the Active Directory flag above, for the LDAP auto-create setting.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult UpdateAllowLdapCreateNewAccountsAutomatically(bool allow)
        {
            var values = new Dictionary<string, string> {
                    { "AllowLdapCreateNewAccountsAutomatically", allow.ToString() }
            };
            return TrySaveConfig(values);
        }

        /// <summary>
        /// Validates and saves the directory settings for the chosen provider. The provider key is
        /// always written; only the chosen provider's fields are added, so saving Active Directory
        /// leaves every LDAP key out and the reverse. Any other provider writes the provider key
        /// alone.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult SubmitLdap(LdapSettings settings, IFormFile certFile)
        {

            var values = new Dictionary<string, string> {
                { "AuthenticationProvider", settings.AuthenticationProvider.ToString() }
            };
            if (settings.AuthenticationProvider == AuthenticationProviderType.ActiveDirectory)
            {

                // The server name is the only required Active Directory field; domain and admin
                // user may be empty.
                if (string.IsNullOrEmpty(settings.ActiveDirectoryServerName))
                    return Json(ResponseObject.FailWithMessage("Active Directory Server URL is required."));

                values.Add("ActiveDirectoryServerName", settings.ActiveDirectoryServerName ?? string.Empty);
                values.Add("ActiveDirectoryDomainName", settings.ActiveDirectoryDomainName ?? string.Empty);
                values.Add("ActiveDirectoryAdminUser", settings.ActiveDirectoryAdminUser ?? string.Empty);

                // A sentinel password means the stored one stays, so the key is left out of the
                // map.
                if (!_PasswordDefaultValue.Equals(settings.ActiveDirectoryAdminPassword))
                    values.Add("ActiveDirectoryAdminPassword", settings.ActiveDirectoryAdminPassword ?? string.Empty);

            }
            else if (settings.AuthenticationProvider == AuthenticationProviderType.Ldap)
            {

                // Only the first missing LDAP field is reported, checked in the order host, user
                // template, filter, email attribute. With host set and both template and filter
                // blank, the message is about the template.
                string res = null;

                if (string.IsNullOrEmpty(settings.LdapHost))
                    res = "LDAP Server URL is required.";
                else if (string.IsNullOrEmpty(settings.LdapUserTemplate))
                    res = "User Template is required.";
                else if (string.IsNullOrEmpty(settings.LdapUserFilter))
                    res = "Filter for user validation is required.";
                else if (string.IsNullOrEmpty(settings.LdapUserEmailAttribute))
                    res = "Attribute for user's email address is required.";

                if (!string.IsNullOrEmpty(res))
                    return Json(ResponseObject.FailWithMessage(res));

                values.Add("LdapHost", settings.LdapHost ?? string.Empty);
                values.Add("LdapUserTemplate", settings.LdapUserTemplate ?? string.Empty);
                values.Add("LdapUserFilter", settings.LdapUserFilter ?? string.Empty);
                values.Add("LdapUserEmailAttribute", settings.LdapUserEmailAttribute ?? string.Empty);
                values.Add("AllowLdapCreateNewAccountsAutomatically", settings.AllowLdapCreateNewAccountsAutomatically.ToString());
                values.Add("LdapForgotPasswordLink", settings.LdapForgotPasswordLink ?? string.Empty);
                values.Add("LdapUseSSL", settings.LdapUseSSL.ToString());
                values.Add("LdapAdminUser", settings.LdapAdminUser ?? string.Empty);

                if (!_PasswordDefaultValue.Equals(settings.LdapAdminPassword))
                    values.Add("LdapAdminPassword", settings.LdapAdminPassword ?? string.Empty);

                // An uploaded certificate must pass the size limit and decode to a non-empty
                // value. With no upload the LdapCertificate key is not added, so this call does
                // not write it.
                if (certFile != null)
                {
                    if (!CertificateUtility.IsValidateCertificateFileSize(certFile))
                        return Json(ResponseObject.FailWithMessage("File size of the security certificate is too large. Maximum allowed size is " + CertificateUtility.MaxCertificateFileSizeHumanReadable + "."));

                    var certBase64 = CertificateUtility.GetCertificateValue(certFile);

                    if (string.IsNullOrEmpty(certBase64))
                        return Json(ResponseObject.FailWithMessage("The security certificate is not valid."));
                    values.Add("LdapCertificate", certBase64);
                }
            }

            return TrySaveConfig(values);
        }

        /// <summary>
        /// Returns the provider to BuiltIn and blanks every Active Directory field, the admin
        /// password included; LDAP keys are not in the map.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult ClearActiveDirectorySettings(User currentUser)
        {
            var values = new Dictionary<string, string>
            {
                { "AuthenticationProvider", AuthenticationProviderType.BuiltIn.ToString() },
                { "ActiveDirectoryServerName", string.Empty },
                { "ActiveDirectoryDomainName", string.Empty },
                { "ActiveDirectoryAdminUser", string.Empty },
                { "ActiveDirectoryAdminPassword", string.Empty }
            };
            return TrySaveConfig(values);
        }

        /// <summary>
        /// Returns the provider to BuiltIn, blanks the LDAP connection fields and certificate, and
        /// sets both LDAP booleans to False; Active Directory keys are not in the map.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult ClearLdapSettings(User currentUser)
        {
            var values = new Dictionary<string, string>
            {
                { "AuthenticationProvider", AuthenticationProviderType.BuiltIn.ToString() },
                { "LdapHost", string.Empty },
                { "LdapUserTemplate", string.Empty },
                { "LdapUserFilter", string.Empty },
                { "LdapUserEmailAttribute", string.Empty },
                { "AllowLdapCreateNewAccountsAutomatically", false.ToString() },
                { "LdapForgotPasswordLink", string.Empty },
                { "LdapUseSSL", false.ToString() },
                { "LdapAdminUser", string.Empty },
                { "LdapCertificate", string.Empty }
            };
            return TrySaveConfig(values);
        }

        /// <summary>
        /// Shared save path for the on-premises endpoints: writes the map, commits, opens a new
        /// transaction and reloads AxConfig. The on-premises guard sits outside the try, so a call
        /// elsewhere throws InvalidOperationException instead of returning a JSON failure.
        /// </summary>
        private ActionResult TrySaveConfig(Dictionary<string, string> newValues)
        {
            if (!AxConfig.ON_PREM)
                throw new InvalidOperationException("This operation is only available in Quaratia Cloud On-Premises deployment.");

            try
            {
                var session = _DbSessionManager.Current();
                OnPremSetting.SyncSettings(session, newValues);

                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();

                AxConfig.Init(_Configuration, true);
                return Json(ResponseObject.Success);
            }
            catch (Exception ex)
            {
                // Rolling back through the session manager undoes the sync when the commit or
                // reload failed; the exception message is returned to the client.
                _DbSessionManager.Rollback();
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }
        }

        /// <summary>
        /// Tries a login against the settings as entered, without saving them. Sentinel passwords
        /// are swapped for the stored ones. With no upload the stored certificate is used, since
        /// GetLdapSettings always sends the certificate out blank.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [OnPremOnly]
        public ActionResult TestLdapAuthentication(LdapSettings settings, string login, string password, IFormFile certFile)
        {
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
                return Json(ResponseObject.FailWithMessage("Please specify login and password."));

            try
            {
                if (_PasswordDefaultValue.Equals(settings.LdapAdminPassword))
                    settings.LdapAdminPassword = OnPremConfiguration.Current.LdapAdminPassword;

                if (_PasswordDefaultValue.Equals(settings.ActiveDirectoryAdminPassword))
                    settings.ActiveDirectoryAdminPassword = OnPremConfiguration.Current.ActiveDirectoryAdminPassword;

                if (certFile != null)
                {
                    if (!CertificateUtility.IsValidateCertificateFileSize(certFile))
                        return Json(ResponseObject.FailWithMessage("File size of the security certificate is too large. Maximum allowed size is " + CertificateUtility.MaxCertificateFileSizeHumanReadable + "."));

                    var certBase64 = CertificateUtility.GetCertificateValue(certFile);

                    if (string.IsNullOrEmpty(certBase64))
                        return Json(ResponseObject.FailWithMessage("The security certificate is not valid."));

                    settings.LdapCertificate = certBase64;
                }
                else
                {
                    settings.LdapCertificate = OnPremConfiguration.Current.LdapCertificate;
                }


                // The result's string form goes into both the success and the failure message, so
                // the caller sees the details either way.
                var result = _OnPremAuthentication.Authenticate(login, password, settings);
                if (result.Success)
                    return Json(ResponseObject.SuccessWithMessage($"Successfully authenticated. Info: {result}"));

                return Json(ResponseObject.FailWithMessage($"Authentication failed. Info: {result}"));
            }
            catch (Exception ex)
            {
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }
        }

        /// <summary>
        /// Checks a batch of emails for the current sub-instance and passes them to
        /// AddAccountsToSubInstance. The int parameters are cast straight to their enums. Every
        /// check here runs before any account is created, so a rejected batch creates nobody.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [SkipLicenseForEnterprise]
        [SubInstanceOnly]
        [GoogleReCaptcha]
        public async Task<ActionResult> AddAccounts(
                User currentUser,
                string userEmails,
                bool useSaml,
                string password,
                int accessLevel,
                int quaratiaRpRole,
                bool pending,
                bool assignSeats,
                int cloudRole)
        {
            var session = _DbSessionManager.Current();
            var instanceObject = this.HttpContext.GetSubInstanceObject();
            var instanceGuid = this.HttpContext.GetSubInstanceGuid();

            // Splits on commas and semicolons, trims, and drops empty entries: "a, ;b " gives
            // ["a", "b"].
            var list = userEmails.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(email => email.Trim())
                .ToList();
            var causes = "";

            var userAccessLevel = (User.UserType)accessLevel;
            var quaratiaRpRoleValue = (User.UserQuaratiaRpRole)quaratiaRpRole;
            var cloudRoleValue = (User.UserCloudRole)cloudRole;
            // Super Admin can never be added. CanAddUserWithType then compares the caller's type
            // in this sub-instance with the requested type.
            if (userAccessLevel == ValdeRo.Model.NH.User.UserType.Superadmin)
            {
                return Json(ResponseObject.FailWithMessage("Cannot add Super Admin."));
            }

            if (!PermissionsUtil.CanAddUserWithType(currentUser.GetType(instanceObject.Id), userAccessLevel))
            {
                return Json(ResponseObject.FailWithMessage("You cannot assign other admins."));
            }

            // A set, so an email listed twice is recorded once.
            var hiddenUsers = new HashSet<string>();
            foreach (var umail in list)
            {
                if (!String.IsNullOrEmpty(umail))
                {
                    // Email rules depend on whether the request is for this kind of sub-instance,
                    // with the testing environment passed in as well.
                    if (!ValdeRo.Model.NH.User.IsAllowedEmail(umail, this.HttpContext.IsQuaratiaSubInstance(_HostingEnvironment.IsTesting())))
                    {
                        causes = causes + "'" + umail + "' is not a valid email address; ";
                        continue;
                    }
                    // An existing hidden account is accepted and remembered for reactivation; an
                    // existing visible account is an error.
                    var oldUser = ValdeRo.Model.NH.User.GetUserByEmail(umail, instanceGuid, session);
                    if (oldUser != null)
                    {
                        if (oldUser.IsHidden)
                        {
                            hiddenUsers.Add(umail);
                        }
                        else
                        {
                            causes = causes + "'" + umail + "' is an existing user; ";
                        }
                        continue;
                    }
                }
            }
            // Every problem was appended as "...; ", so the last two characters are cut. Two bad
            // entries give "'a' is not a valid email address; 'b' is an existing user".
            if (causes.Length > 0)
            {
                causes = causes.Substring(0, causes.Length - 2);
                return Json(ResponseObject.FailWithMessage(causes));
            }

            var options = new AddAccountsToSubInstanceOptions
            {
                User = currentUser,
                SubInstance = instanceObject,
                UserEmailAddresses = list,
                HiddenUsers = hiddenUsers.ToList(),
                UseSaml = useSaml,
                Password = password,
                UserType = userAccessLevel,
                UserQuaratiaRpRole = quaratiaRpRoleValue,
                Pending = pending,
                AssignRpPublisherSeats = assignSeats,
                UserCloudRole = cloudRoleValue
            };
            var result = await AddAccountsToSubInstance(options);
            return result;
        }

        /// <summary>
        /// Creates each account in list order, choosing its password, seats and email handling.
        /// Seat counters start from license totals and seats already held, then grow as accounts
        /// are made, so the limits also hold within one batch.
        /// </summary>
        private async Task<ActionResult> AddAccountsToSubInstance(AddAccountsToSubInstanceOptions options)
        {
            if (!options.SubInstance.IsSubInstance)
                throw new Exception("Invalid subinstance.");

            var session = _DbSessionManager.Current();

            // LDAP sign-in only counts on-premises; in the cloud it is always off here.
            var ldapAuthEnabled = AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled;

            var emailSettings = GetCurrentEmailSettings();

            // Only On-Prem may NOT have SMTP configured (we do not allow deploy On-Prem without SMTP)
            var passwordSpecifiedByAdmin = AxConfig.ON_PREM && !emailSettings.SmtpConfigured;

            // The admin's password is used only when SSO is off, LDAP is off and
            // passwordSpecifiedByAdmin holds (on-premises with no SMTP). Every other case gets a
            // generated unique password. Example: cloud, no SSO gives a generated password, and
            // the user gets a set-password link by email further down.
            var password = options.UseSaml || ldapAuthEnabled || !passwordSpecifiedByAdmin ? PasswordGenerator.GetUniquePass() : options.Password;
            // The provider is looked up only when SSO accounts are requested; otherwise it stays
            // null.
            var idpForSubInstance = options.UseSaml ? IIdentityProvider.GetForSubInstance(options.SubInstance.Id, session) : null;

            var (rpPublisherSeatsTotal, rpPublisherSeatUsersCount) = (
                await _LicenseUtil.GetRpPublisherSeatsCount(options.SubInstance),
                options.SubInstance.GetRpPublisherUsersWithSeatAssignedCount(session));

            // Seats still free for this batch. With 10 licensed and 8 held, the first two new
            // User-role accounts get a seat and a third is created without one.
            var subInstanceRpPublisherSeatsLimit = rpPublisherSeatsTotal - rpPublisherSeatUsersCount;
            var newRpPublisherSeatUsersCount = 0;

            var cloudAuthorSeatsTotal = await _LicenseUtil.GetCloudAuthorSeatsCount(options.SubInstance);
            var cloudAuthorSeatsAssigned = options.SubInstance.GetAssignedCloudAuthorSeatsCount(session);
            foreach (var email in options.UserEmailAddresses)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    // The account stays enterprise (no publisher seat) unless the role is User,
                    // seats were requested, and the batch has not used up the free seats.
                    var isRpEnterprise = true;
                    if (options.UserQuaratiaRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.User)
                    {
                        if (options.AssignRpPublisherSeats == true && newRpPublisherSeatUsersCount < subInstanceRpPublisherSeatsLimit)
                        {
                            isRpEnterprise = false;
                        }
                    }

                    // An Author gets an Author seat only while assigned seats are below the total.
                    // Otherwise the account gets a Guest seat while its role stays Author.
                    var cloudSeat = ValdeRo.Model.NH.User.CloudSeat.Guest;
                    if (options.UserCloudRole == ValdeRo.Model.NH.User.UserCloudRole.Author)
                    {
                        if (cloudAuthorSeatsAssigned < cloudAuthorSeatsTotal)
                        {
                            cloudSeat = ValdeRo.Model.NH.User.CloudSeat.Author;
                        }
                    }

                    // The welcome email is switched off for creation; the only message this path
                    // sends is the one from SendEmailToNewUser below. NoPasswordShouldSetForSaml
                    // is set for both SSO and LDAP accounts.
                    var createUserOptions = new CreateUserOptions()
                    {
                        UserEmail = email,
                        Password = password,
                        IsClearTextPassword = true,
                        NoPasswordShouldSetForSaml = options.UseSaml || ldapAuthEnabled,
                        AllowToCreateForSubInstance = true,
                        UserType = options.UserType,
                        QuaratiaRpRole = options.UserQuaratiaRpRole,
                        CloudRole = options.UserCloudRole,
                        CloudSeat = cloudSeat,
                        DoNotSendWelcomeEmail = true,
                        IsRpEnterprise = isRpEnterprise,
                        SubInstanceId = options.SubInstance.Id
                    };

                    var (responseObj, user) = await _UserActions.CreateUserAsync(createUserOptions);

                    // The first failed creation ends the loop, and its response is returned
                    // unchanged.
                    if (!responseObj.success)
                    {
                        return Json(responseObj);
                    }

                    // Counters advance from the created user's actual state rather than the
                    // requested flags, so they match what CreateUserAsync really stored.
                    var userQuaratiaRpRole = user.GetQuaratiaRpRole(options.SubInstance.Id);

                    if (!user.IsRpEnterprise && userQuaratiaRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.User)
                    {
                        newRpPublisherSeatUsersCount++;
                    }

                    if (cloudSeat == ValdeRo.Model.NH.User.CloudSeat.Author)
                    {
                        cloudAuthorSeatsAssigned++;
                    }

                    // A previously hidden account is shown again and its deactivation date
                    // cleared.
                    if (options.HiddenUsers.Contains(email))
                    {
                        user.DeactivatedOn = null;
                        user.IsHidden = false;
                    }

                    // A User-role account without a seat starts its trial now.
                    if (user.IsRpEnterprise && userQuaratiaRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.User)
                    {
                        user.TrialStartDate = DateTime.UtcNow;
                    }

                    // SSO accounts are linked to the sub-instance provider, and none created here
                    // is an IdP admin.
                    if (options.UseSaml)
                    {
                        user.IdentityProviderId = idpForSubInstance.Id;
                        user.IsIdpAdmin = false;
                    }

                    // Pending is not set for LDAP accounts, even when requested.
                    if (options.Pending && !ldapAuthEnabled)
                        user.Pending = true;

                    // When the admin did not set a password and LDAP is off, the user is told by
                    // email. Non-SSO accounts become Pending until they use the set-password link;
                    // SSO accounts are only notified. A send failure is logged and ends the batch
                    // with a message whose wording depends on on-premises or cloud.
                    if (!passwordSpecifiedByAdmin && !ldapAuthEnabled)
                    {
                        if (!options.UseSaml)
                            user.Pending = true;

                        try
                        {
                            await SendEmailToNewUser(options.User, user, options.UseSaml);
                        }
                        catch (Exception ex)
                        {
                            var message = "Unable to send email to new user.";
                            Log.Error(message, ex);

                            if (AxConfig.ON_PREM)
                            {
                                message += " Please contact your system administrators to resolve this issue.";
                            }
                            else
                            {
                                message += " Please contact support@vendor.example to resolve this issue.";
                            }
                            return Json(ResponseObject.FailWithMessage(message));
                        }
                    }
                }
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Sends the new-account email with a set-password link and the sender's details, then
        /// marks both the activation and welcome emails as sent. The flags are set only after the
        /// send returns, so a throwing send leaves them as they were.
        /// </summary>
        private async Task SendEmailToNewUser(User currentUser, User newUser, bool useSaml)
        {
            // With no current user no SSO profile is fetched, and the sender email and name stay
            // null.
            var sso = currentUser == null ? null : await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true);

            var model = new AddNewAccountModel
            {
                // Email will entice user to go through setting password.
                SetPasswordUrl = this.HttpContext.MakeResetPasswordUrl(newUser, SsoId.Quaratia, forNewUser: true),
                SenderEmail = currentUser?.DisplayEmail,
                SenderName = sso?.nickname,
                UseSso = useSaml
            };

            // The avatar comes from the sender's SSO profile image, which is null when there is no
            // profile.
            await model.SetSenderAvatar(sso?.profileImageUrl);

            await _EmailService.AddNewAccount(newUser.Email, model, this.HttpContext.GetEmailContext());

            newUser.ActivationEmailSent = true;
            newUser.WelcomeEmailSent = true;
        }

        /// <summary>
        /// Activates or disables a list of users. The first user that is missing, is protected from
        /// the caller's rank, or is a Super Admin stops the loop. The request is then rolled back
        /// through the session manager and the error returned.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [LicenseCheck]
        [SkipLicenseForEnterprise]
        public async Task<ActionResult> ChangeUserState(User currentUser, string userIds, bool active)
        {
            var session = _DbSessionManager.Current();
            var subInstanceId = this.HttpContext.GetSubInstanceGuid();

            // Guid.Parse throws on a malformed id, so the request fails before any user is
            // touched.
            var userGuids = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            User.UserType currentUserType = currentUser.GetType(subInstanceId);
            string errorMessage = string.Empty;

            foreach (Guid userGuid in userGuids)
            {
                User user = ValdeRo.Model.NH.User.GetUserByGuid(userGuid, session, true);
                if (user == null)
                {
                    errorMessage = "Invalid user. Please refresh page and retry.";
                    break;
                }

                User.UserType userType = user.GetType(subInstanceId);

                if (!PermissionsUtil.CanChangeUserState(currentUserType, userType))
                {
                    errorMessage = "You cannot change settings for other admins.";
                    break;
                }

                string changeState = active ? "activate" : "disable";

                if (userType == ValdeRo.Model.NH.User.UserType.Superadmin)
                {
                    errorMessage = "Cannot " + changeState + " Super Admin.";
                    break;
                }

                // Disabling sets the date only for a user not already disabled, which keeps the
                // first date; the seat is released (enterprise) and the whitelist date cleared.
                if (!active)
                {
                    if (user.DeactivatedOn == null)
                    {
                        user.DeactivatedOn = DateTime.UtcNow;
                        user.IsRpEnterprise = true;
                        user.WhitelistDate = null;
                    }
                }
                else
                {
                    user.DeactivatedOn = null;
                    if (user.TrialStartDate == null)
                    {
                        user.TrialStartDate = DateTime.UtcNow;
                        user.IsRpEnterprise = true;
                    }
                }

                // A user activated for the first time who never got an activation email is sent
                // one unless LDAP is on. A send failure is only logged and does not fail the
                // request.
                if (active && !user.ActivationEmailSent)
                {

                    var ldapAuthEnabled = AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled;
                    var useSaml = user.IdentityProviderId.HasValue;
                    if (!ldapAuthEnabled)
                    {
                        try
                        {
                            await SendEmailToNewUser(currentUser, user, useSaml);
                        }
                        catch (Exception ex)
                        {
                            var message = "Unable to send email to user being activated for the first time.";
                            Log.Error(message, ex);
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(errorMessage))
            {
                _DbSessionManager.Rollback();
                return Json(ResponseObject.FailWithMessage(errorMessage));
            }
            else
            {
                // The license check runs only after a successful change and only for sub-instance
                // requests.
                if (this.HttpContext.IsSubInstance())
                {
                    await _LicenseUtil.LicenseCheck(this.HttpContext.GetSubInstanceObject());
                }
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Gives or takes RP publisher seats for a list of users in one transaction. Only active
        /// users whose role is not Guest are considered. Assigning picks those without a seat
        /// (IsRpEnterprise true); removing picks those holding one.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [SkipLicenseForEnterprise]
        public async Task<ActionResult> AssignRpPublisherSeatsBulk(User currentUser, string userIds, bool assignSeats)
        {
            var session = _DbSessionManager.Current();

            var userGuids = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            var errorMessage = string.Empty;
            var usersToUpdate = new List<User> { };
            var subInstance = this.HttpContext.GetSubInstanceObject();

            var (rpPublisherSeatsTotal, rpPublisherSeatUsersCount) = (
                await _LicenseUtil.GetRpPublisherSeatsCount(subInstance),
                subInstance.GetRpPublisherUsersWithSeatAssignedCount(session));

            var rpSeatSetCount = 0;

            User.UserType subInstanceType = currentUser.GetType(subInstance.Id);
            // All users are loaded in one query; the loop matches them by id so errors follow
            // request order.
            IList<User> users = ValdeRo.Model.NH.User.GetUsersByGuid(userGuids, session, true, false);

            foreach (Guid userGuid in userGuids)
            {
                User user = users.FirstOrDefault(u => u.Id == userGuid);
                if (user == null)
                {
                    errorMessage = "Invalid user. Please refresh page and retry.";
                    break;
                }

                if (!PermissionsUtil.CanAssignSeat(subInstanceType, user.GetType(subInstance.Id)))
                {
                    errorMessage = "You do not have permissions to assigns seat for user " + user.Email + ".";
                    break;
                }

                if (user.DeactivatedOn == null && user.GetQuaratiaRpRole(subInstance.Id) != ValdeRo.Model.NH.User.UserQuaratiaRpRole.Guest)
                {
                    if (assignSeats == true)
                    {
                        if (user.IsRpEnterprise == true)
                        {
                            usersToUpdate.Add(user);
                            rpSeatSetCount += 1;
                        }
                    }
                    else
                    {
                        if (user.IsRpEnterprise == false)
                        {
                            usersToUpdate.Add(user);
                        }
                    }
                }
            }

            // A total of -1 skips the limit. Otherwise held plus newly requested must fit: 9 held,
            // 2 requested and 10 licensed gives 11 > 10, and nothing is changed.
            if (assignSeats == true && rpPublisherSeatsTotal > -1 && (rpPublisherSeatUsersCount + rpSeatSetCount > rpPublisherSeatsTotal))
            {
                errorMessage = "Not enough seats are available. Please upgrade to add more seats.";
            }

            if (!String.IsNullOrEmpty(errorMessage))
            {
                return Json(ResponseObject.FailWithMessage(errorMessage));
            }
            else
            {
                // Changes run in a transaction of their own that is committed only after every
                // batch update succeeds.
                using var transaction = session.BeginTransaction();

                try
                {
                    // Assigning clears the whitelist date; removing starts a trial for users who
                    // never had one.
                    if (assignSeats == true)
                    {
                        await OrganizationSeatRoleUtils.UpdateWhitelistDateForUsersAsync(usersToUpdate, null, session, 100);
                    }
                    else
                    {
                        var usersWithoutTrial = usersToUpdate.Where(u => u.TrialStartDate == null).ToList();
                        if (usersWithoutTrial.Any())
                            await OrganizationSeatRoleUtils.UpdateTrialStartDateForUsersAsync(usersWithoutTrial, DateTime.UtcNow, session, 100);
                    }

                    // IsRpEnterprise is set to the opposite of assignSeats: false when a seat is
                    // given, true when it is taken.
                    if (usersToUpdate.Any())
                        await OrganizationSeatRoleUtils.UpdateRpEnterpriseForUsersAsync(usersToUpdate, !assignSeats, session, 100);

                    // The auto-expire date is cleared for every loaded user, including those not
                    // in usersToUpdate.
                    await OrganizationSeatRoleUtils.ClearRpAutoExpireDateForUsersAsync(users.ToList(), session, 100);

                    await transaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    return Json(ResponseObject.FailWithMessage(ex.Message));
                }
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Sets one access level for a list of users in the loaded organization after a chain of
        /// rank checks on the caller and each target. Making someone Super Admin is a transfer: the
        /// caller must be Super Admin and name exactly one other active user, and the caller is
        /// demoted afterwards.
        /// </summary>
        [IsJson]
        [HttpPost]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        public async Task<ActionResult> SetAccessLevel(User currentUser, String organizationId, SubInstance organization, string userIds, int accessLevel)
        {
            if (organization == null)
            {
                return Json(ResponseObject.FailWithMessage("SubInstance is not found!"));
            }

            var session = _DbSessionManager.Current();
            var list = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            var users = ValdeRo.Model.NH.User.GetUsersByGuid(list, session, true, true).ToList();
            var currentUserType = currentUser.GetType(organization.Id);
            var userType = (User.UserType)accessLevel;
            // A Super Admin target passes only if the caller is Super Admin, the list holds
            // exactly one user, that user is not the caller and is active; two targets fail.
            if (userType == ValdeRo.Model.NH.User.UserType.Superadmin && (currentUserType != ValdeRo.Model.NH.User.UserType.Superadmin || users.Count != 1 || currentUser.Id == users[0].Id || users[0].DeactivatedOn != null))
                return Json(ResponseObject.FailWithMessage("Cannot change Super Admin's access level."));

            var isSubInstance = this.HttpContext.IsSubInstance();
            // Outside a sub-instance, Technical Admin may be neither the requested level nor the
            // caller's own.
            if (!isSubInstance)
            {
                if (userType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin || currentUserType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
                {
                    return Json(ResponseObject.FailWithMessage("Technical Admins cannot exist on Cloud."));
                }
            }


            // An Admin caller cannot grant Super Admin or Technical Admin.
            if (currentUserType == ValdeRo.Model.NH.User.UserType.Admin)
            {
                if (userType == ValdeRo.Model.NH.User.UserType.Superadmin
                || userType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
                    return Json(ResponseObject.FailWithMessage("Admin cannot assign super admin or technical admin."));
            }
            // A User caller is refused everything inside a sub-instance; elsewhere only the three
            // admin levels are refused.
            if (currentUserType == ValdeRo.Model.NH.User.UserType.User)
            {
                if (isSubInstance
                || userType == ValdeRo.Model.NH.User.UserType.Superadmin
                || userType == ValdeRo.Model.NH.User.UserType.Admin
                || userType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
                    return Json(ResponseObject.FailWithMessage("You cannot change role to super admin, technical admin or admin."));
            }
            // An Author caller inside a sub-instance cannot grant Admin.
            if (currentUserType == ValdeRo.Model.NH.User.UserType.Author && isSubInstance && userType == ValdeRo.Model.NH.User.UserType.Admin)
            {
                return Json(ResponseObject.FailWithMessage("You cannot change role to super admin, technical admin or admin."));
            }
            // Only a Super Admin or Technical Admin caller can grant Technical Admin.
            if (currentUserType != ValdeRo.Model.NH.User.UserType.Superadmin && currentUserType != ValdeRo.Model.NH.User.UserType.TechnicalAdmin && userType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
            {
                return Json(ResponseObject.FailWithMessage("You cannot change role to technical admin."));
            }

            // Each target is checked in turn, and the first failing check returns.
            foreach (var user in users)
            {
                var user_oldType = user.GetType(organization.Id);
                // A Super Admin cannot lower their own level through this loop.
                if (currentUserType == ValdeRo.Model.NH.User.UserType.Superadmin && user.Id == currentUser.Id && userType != ValdeRo.Model.NH.User.UserType.Superadmin)
                    return Json(ResponseObject.FailWithMessage("Cannot change Super Admin's access level."));

                if (currentUserType != ValdeRo.Model.NH.User.UserType.Superadmin && user_oldType == ValdeRo.Model.NH.User.UserType.Superadmin)
                    return Json(ResponseObject.FailWithMessage("Cannot change Super Admin's access level."));

                // Only sub-instance admins may change a target whose current level is Admin.
                if (!currentUser.IsSubInstanceAdmin(organization.Id) && user.GetType(organization.Id) == ValdeRo.Model.NH.User.UserType.Admin)
                    return Json(ResponseObject.FailWithMessage("You cannot change admins' access level."));

                if (currentUserType != ValdeRo.Model.NH.User.UserType.Superadmin && currentUserType != ValdeRo.Model.NH.User.UserType.TechnicalAdmin && user_oldType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin)
                {
                    return Json(ResponseObject.FailWithMessage("You cannot change technical admins' access."));
                }
                if (user.DeactivatedOn != null)
                {
                    return Json(ResponseObject.FailWithMessage("Cannot change access for deactivated users."));
                }

                // An admin lowered to User or Author loses Viewer on every accepted and open
                // shared filesystem mapping returned for them.
                if (user.IsSubInstanceAdmin(organization.Id))
                {
                    if (userType == ValdeRo.Model.NH.User.UserType.User || userType == ValdeRo.Model.NH.User.UserType.Author)
                    {
                        var shared = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session);
                        shared = SharedFilesystemMapping.GetOpenUserSharedFilesystems(user, session).Concat(shared).ToList();
                        // remove users from viewers
                        foreach (var share in shared)
                        {
                            share.Viewer = false;
                        }
                    }
                }

                // Only a real change is saved and pushed as a notification.
                if (user_oldType != userType)
                {
                    user.SetOrganizationUserType(organization, userType);
                    await _PushNotificationsService.UserOrganizationAccessChanged(new UserOrganizationAccessChangedArgs(organization, user));
                }
            }

            // The caller who handed over Super Admin becomes Technical Admin inside a sub-instance
            // or Admin elsewhere, and is notified like the other users.
            if (userType == ValdeRo.Model.NH.User.UserType.Superadmin)
            {
                var user_oldType = isSubInstance ? ValdeRo.Model.NH.User.UserType.TechnicalAdmin : ValdeRo.Model.NH.User.UserType.Admin;
                currentUser.SetOrganizationUserType(organization, user_oldType);
                await _PushNotificationsService.UserOrganizationAccessChanged(new UserOrganizationAccessChangedArgs(organization, currentUser));
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Forwards to SetQuaratiaRpRole with the same arguments, so both endpoints behave the
        /// same.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public async Task<ActionResult> SetQuaratiaRpRoleBulk(User currentUser, string userIds, int quaratiaRpRole, bool assignSeats = true)
        {
            return await SetQuaratiaRpRole(currentUser, userIds, quaratiaRpRole, assignSeats);
        }

        /// <summary>
        /// Sets one RP role for a list of users and gives out publisher seats while any remain.
        /// Users are sorted into lists for batch updates, all written in one transaction.
        /// Afterwards each changed user is notified, and the response lists who got a seat.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public async Task<ActionResult> SetQuaratiaRpRole(User currentUser, string userIds, int quaratiaRpRole, bool assignSeats = true)
        {
            var session = _DbSessionManager.Current();
            var subInstance = this.HttpContext.GetSubInstanceObject();
            var subInstanceType = currentUser.GetType(subInstance.Id);

            var usersIdsWithSeatsAssigned = new List<Guid> { };

            // Callers typed User, Author or Basic are refused; every other type continues.
            switch (subInstanceType)
            {
                case ValdeRo.Model.NH.User.UserType.User:
                case ValdeRo.Model.NH.User.UserType.Author:
                case ValdeRo.Model.NH.User.UserType.Basic:
                    return Json(ResponseObject.FailWithMessage("You do not have permissions to change the role."));
            }

            var userGuids = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            var users = ValdeRo.Model.NH.User.GetUsersByGuid(userGuids, session, true, true).ToList();
            var newQuaratiaRpRole = (User.UserQuaratiaRpRole)quaratiaRpRole;

            var (rpPublisherSeatsTotal, rpPublisherSeatUsersCount) = (
                await _LicenseUtil.GetRpPublisherSeatsCount(subInstance),
                subInstance.GetRpPublisherUsersWithSeatAssignedCount(session));

            var usersToWhitelistNull = new List<User> { };
            var usersToRpEnterpriseTrue = new List<User> { };
            var usersToRpEnterpriseFalse = new List<User> { };
            var usersToSetTrial = new List<User> { };
            var usersToUpdateQuaratiaRpRole = new List<User> { };

            // Ids with no loaded user are skipped without an error.
            foreach (Guid userGuid in userGuids)
            {
                var user = users.FirstOrDefault(u => u.Id == userGuid);
                if (user != null)
                {
                    // A user already in the requested role can only gain a seat here: the role
                    // must be User, seats requested, the user must have none, and a seat must be
                    // free.
                    if (user.GetQuaratiaRpRole(subInstance.Id) == newQuaratiaRpRole)
                    {
                        // -1 means unlimited. With 5 licensed and 4 held, the first eligible user
                        // takes a seat and the count becomes 5, so the next one does not get a
                        // seat.
                        if ((newQuaratiaRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.User) && assignSeats == true && user.IsRpEnterprise &&
                            ((rpPublisherSeatUsersCount < rpPublisherSeatsTotal) || (rpPublisherSeatsTotal == -1)))
                        {
                            usersToWhitelistNull.Add(user);
                            usersToRpEnterpriseFalse.Add(user);
                            rpPublisherSeatUsersCount += 1;
                            usersIdsWithSeatsAssigned.Add(user.Id);
                        }
                    }
                    else
                    {
                        // Moving to User takes a seat if one is free; otherwise the user becomes
                        // enterprise, and a trial starts for anyone who never had one.
                        usersToUpdateQuaratiaRpRole.Add(user);
                        if (newQuaratiaRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.User)
                        {
                            if (assignSeats == true && ((rpPublisherSeatUsersCount < rpPublisherSeatsTotal) || (rpPublisherSeatsTotal == -1)))
                            {
                                usersToWhitelistNull.Add(user);
                                usersToRpEnterpriseFalse.Add(user);
                                rpPublisherSeatUsersCount += 1;
                                usersIdsWithSeatsAssigned.Add(user.Id);
                            }
                            else
                            {
                                usersToRpEnterpriseTrue.Add(user);
                                if (user.TrialStartDate == null)
                                {
                                    usersToSetTrial.Add(user);
                                }
                            }
                        }
                        else
                        {
                            // Moving to any other role only clears the whitelist date.
                            usersToWhitelistNull.Add(user);
                        }
                    }
                    // Set directly on the entity for every found user, whether or not any other
                    // change applies.
                    user.RpAutoExpireDate = null;
                }
            }

            // The batch updates run in a fixed order inside one transaction; any failure rolls it
            // back and no notifications are sent.
            using var transaction = session.BeginTransaction();
            try
            {
                if (usersToWhitelistNull.Count != 0)
                {
                    await OrganizationSeatRoleUtils.UpdateWhitelistDateForUsersAsync(usersToWhitelistNull, null, session, 100);
                }
                if (usersToRpEnterpriseTrue.Count != 0)
                {
                    await OrganizationSeatRoleUtils.UpdateRpEnterpriseForUsersAsync(usersToRpEnterpriseTrue, true, session, 100);
                }
                if (usersToRpEnterpriseFalse.Count != 0)
                {
                    await OrganizationSeatRoleUtils.UpdateRpEnterpriseForUsersAsync(usersToRpEnterpriseFalse, false, session, 100);
                }
                if (usersToSetTrial.Count != 0)
                {
                    await OrganizationSeatRoleUtils.UpdateTrialStartDateForUsersAsync(usersToSetTrial, DateTime.UtcNow, session, 100);
                }
                if (usersToUpdateQuaratiaRpRole.Count != 0)
                {
                    await OrganizationSeatRoleUtils.UpdateQuaratiaRpRoleForUsersAsync(usersToUpdateQuaratiaRpRole, subInstance, newQuaratiaRpRole, session, 100);
                }
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }


            // A user can sit in several lists (for example whitelist and enterprise false); Union
            // keeps each once, so each is notified once.
            var updatedUsers = usersToWhitelistNull.Union(usersToRpEnterpriseTrue).Union(usersToRpEnterpriseFalse).Union(usersToSetTrial).Union(usersToUpdateQuaratiaRpRole).Distinct();
            foreach (var user in updatedUsers)
            {
                await _PushNotificationsService.UserOrganizationAccessChanged(new UserOrganizationAccessChangedArgs(subInstance, user));
            }

            var returnObj = new SetQuaratiaRpRoleResponse()
            {
                seatsAssignedUsers = usersIdsWithSeatsAssigned
            };

            if (this.HttpContext.IsSubInstance())
            {
                await _LicenseUtil.LicenseCheck(this.HttpContext.GetSubInstanceObject());
            }

            return Json(new ResponseObject<SetQuaratiaRpRoleResponse>
            {
                success = true,
                data = returnObj
            });
        }

        /// <summary>
        /// Changes a user's email in the sub-instance after permission, format and deactivation
        /// checks. An address held by another visible user is refused. If the holder is hidden, the
        /// holder is made visible and the call still fails, asking for a page refresh.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult SetEmail(User currentUser, string targetUserId, string email)
        {
            var session = _DbSessionManager.Current();
            var instanceGuid = this.HttpContext.GetSubInstanceGuid();

            // Trimmed before every check, so " a " is checked and stored as "a".
            email = email.Trim();

            User targetUser = ValdeRo.Model.NH.User.GetUserByGuid(Guid.Parse(targetUserId), session);
            if (targetUser == null)
            {
                return Json(ResponseObject.FailWithMessage("Invalid user. Please refresh page and retry."));
            }

            if (!PermissionsUtil.CanSetEmail(currentUser.GetType(instanceGuid), targetUser.GetType(instanceGuid)))
            {
                return Json(ResponseObject.FailWithMessage("Cannot change other admins' emails."));
            }

            if (!ValdeRo.Model.NH.User.IsAllowedEmail(email, currentUser.IsQuaratiaAccount()))
            {
                return Json(ResponseObject.FailWithMessage("Email entered is not valid."));
            }

            var emailOwner = ValdeRo.Model.NH.User.GetUserByEmail(email, instanceGuid, _DbSessionManager.Current());
            if (targetUser.DeactivatedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Email cannot be changed for deactivated users."));
            }

            // Keeping one's own email passes, as does an unused address.
            if (emailOwner == null || emailOwner == targetUser)
            {
                targetUser.SetEmail(email);
            }
            else
            {
                if (emailOwner.IsHidden)
                {
                    emailOwner.IsHidden = false;
                    return Json(ResponseObject.FailWithMessage("Email entered is already in use, please refresh page."));
                }

                return Json(ResponseObject.FailWithMessage("Email entered is already in use."));
            }
            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Sets another user's password after permission, whitespace and complexity checks, and can
        /// also change the user's Pending state. A deactivated user is refused only after the other
        /// checks pass.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult SetPassword(User currentUser, string targetUserId, string password, bool? pending)
        {
            var session = _DbSessionManager.Current();
            var instanceGuid = this.HttpContext.GetSubInstanceGuid();

            User targetUser = ValdeRo.Model.NH.User.GetUserByGuid(Guid.Parse(targetUserId), session);
            if (targetUser == null)
            {
                return FailedChangePasswordResponse(RpErrorTypes.InvalidUser);
            }

            if (!PermissionsUtil.CanChangeUserPassword(currentUser.GetType(instanceGuid), targetUser.GetType(instanceGuid)))
            {
                return FailedChangePasswordResponse(RpErrorTypes.NoPermissionToAccess);
            }

            // Whitespace at either end is refused: "pass " has length 5 but trims to 4.
            if (password.Trim().Length < password.Length)
            {
                return FailedChangePasswordResponse(RpErrorTypes.TrailingSpaceInPassword);
            }

            // Complexity is judged against the target's email and whether the request is for a
            // sub-instance.
            if (!PasswordGenerator.ValidatePassword(password, targetUser.Email, this.HttpContext.IsSubInstance()))
            {
                return FailedChangePasswordResponse(RpErrorTypes.InvalidPasswordComplexity);
            }

            if (targetUser.DeactivatedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Password cannot be changed for deactivated users."));
            }

            // The clear password is first turned into its hash form, then salted and hashed onto
            // the user, and the reset token is cleared afterwards.
            password = ValdeRo.Model.NH.User.GetHashForClearPass(password);
            ValdeRo.Model.NH.User.SaltAndHash(targetUser, password);

            UserController.ClearResetToken(targetUser);

            // A pending user switched to not pending who never had a welcome email is sent one
            // now, before Pending takes the new value.
            if (pending != null)
            {
                if (targetUser.Pending && !targetUser.WelcomeEmailSent && pending.Value == false)
                {
                    _NotificationService.SendWelcomeEmail(targetUser.Email, this.HttpContext.GetEmailContext());
                    targetUser.WelcomeEmailSent = true;
                }

                targetUser.Pending = pending.Value;
            }

            // When callers change their own password, their authentication is refreshed through
            // CopyAndSetUserAuth.
            if (targetUser.Id == currentUser.Id)
            {
                _UserAuthentication.CopyAndSetUserAuth(currentUser, _UserAuthentication);
            }
            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Maps an error type to the change-password message, worded for sub-instance or not.
        /// </summary>
        private JsonResult FailedChangePasswordResponse(RpErrorTypes errorType)
        {
            return Json(ResponseObject.FailWithMessage(UserActions.GetChangePasswordErrorMessage(errorType, isSubInstance: this.HttpContext.IsSubInstance())));
        }

        /// <summary>
        /// Links each listed user to the sub-instance SSO provider, stopping at the first missing
        /// user or refused permission. Only a Super Admin target becomes IdP admin; every other
        /// target has the flag cleared.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult AddToSaml(User currentUser, string userIds)
        {
            var session = _DbSessionManager.Current();
            var instanceGuid = this.HttpContext.GetSubInstanceGuid();
            var samlSetup = IIdentityProvider.GetForSubInstance(instanceGuid, session);

            if (samlSetup == null)
            {
                return Json(ResponseObject.FailWithMessage("A SSO Provider must be set up first."));
            }

            var currentUserType = currentUser.GetType(instanceGuid);
            var list = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            foreach (var userId in list)
            {
                User targetUser = ValdeRo.Model.NH.User.GetUserByGuid(userId, session);
                if (targetUser == null)
                {
                    return Json(ResponseObject.FailWithMessage("Invalid user. Please refresh page and retry."));
                }

                User.UserType targetUserType = targetUser.GetType(instanceGuid);
                if (!PermissionsUtil.CanAddOrRemoveSaml(currentUserType, targetUserType))
                {
                    return Json(ResponseObject.FailWithMessage("Cannot change other admins' settings."));
                }

                targetUser.IdentityProviderId = samlSetup.Id;
                targetUser.IsIdpAdmin = targetUserType == ValdeRo.Model.NH.User.UserType.Superadmin;
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Unlinks each listed user from SSO and clears the IdP admin flag, with the same per-user
        /// checks as AddToSaml.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult RemoveFromSaml(User currentUser, string userIds)
        {
            var session = _DbSessionManager.Current();
            var instanceGuid = this.HttpContext.GetSubInstanceGuid();
            var samlSetup = IIdentityProvider.GetForSubInstance(instanceGuid, session);

            if (samlSetup == null)
            {
                return Json(ResponseObject.FailWithMessage("A SSO Provider must be set up first."));
            }

            var currentUserType = currentUser.GetType(instanceGuid);
            var list = userIds.Split(new char[] { ',', ';' })
                .Where(x => !string.IsNullOrEmpty(x.Trim()))
                .Select(ids => Guid.Parse(ids.Trim()))
                .ToList();

            foreach (var userId in list)
            {
                User targetUser = ValdeRo.Model.NH.User.GetUserByGuid(userId, session);
                if (targetUser == null)
                {
                    return Json(ResponseObject.FailWithMessage("Invalid user. Please refresh page and retry."));
                }

                if (!PermissionsUtil.CanAddOrRemoveSaml(currentUserType, targetUser.GetType(instanceGuid)))
                {
                    return Json(ResponseObject.FailWithMessage("Сannot change other admins' settings."));
                }

                targetUser.IdentityProviderId = null;
                targetUser.IsIdpAdmin = false;
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Off-premises the answer is false before any database lookup is made.
        /// </summary>
        private static bool IsSamlLdapConflict(Guid subInstanceId, ISession session)
        {
            if (!AxConfig.ON_PREM) return false;
            var samlSetup = IIdentityProvider.GetForSubInstance(subInstanceId, session);
            return IsSamlLdapConflict(samlSetup);
        }

        /// <summary>
        /// A conflict means on-premises, an SSO provider exists, and LDAP sign-in is enabled, all
        /// at once.
        /// </summary>
        private static bool IsSamlLdapConflict(IIdentityProvider samlSetup)
        {
            return AxConfig.ON_PREM && samlSetup != null && OnPremConfiguration.Current.LdapAuthenticationEnabled;
        }

        /// <summary>
        /// Returns the caller's id, whether the organization has an SSO provider, and the caller's
        /// access level, RP role and cloud role there.
        /// </summary>
        [Obsolete("Use GetSubInstanceInfo instead")]
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [IsJson]
        [OrganizationLoad]
        [AllowReadOnlyMode]
        public ActionResult GetCurrentUserInfo(User currentUser, String organizationId, SubInstance organization)
        {
            if (organization == null)
            {
                return Json(ResponseObject.FailWithMessage("SubInstance is not found!"));
            }

            var session = _DbSessionManager.Current();
            IIdentityProvider samlSetup = IIdentityProvider.GetForSubInstance(organization.Id, session);
            var currentUserInfo =
                new AxShareCurrentUserInfo()
                {
                    UserId = currentUser.Id,
                    SubInstanceProviderExists = samlSetup != null,
                    AccessLevel = currentUser.GetType(organization.Id),
                    QuaratiaRpRole = currentUser.GetQuaratiaRpRole(organization.Id),
                    CloudRole = currentUser.GetCloudRole(organization.Id)
                };
            var respObj = new ResponseObject<AxShareCurrentUserInfo>
            {
                success = true,
                data = currentUserInfo
            };
            return Json(respObj);
        }

        /// <summary>
        /// Returns the saved SMTP settings with the password masked.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Admin, SubInstanceAuthRole.TechnicalAdmin)]
        [AllowReadOnlyMode]
        [OnPremOnly]
        public ActionResult GetEmailSettings()
        {
            var settings = GetCurrentEmailSettings();
            var respObj = new ResponseObject<EmailSettings>
            {
                success = true,
                data = settings
            };
            return Json(respObj);
        }

        /// <summary>
        /// Has no SubInstanceAuth, so any signed-in user can ask whether SMTP is configured.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [OnPremOnly]
        public ActionResult SmtpConfigured()
        {
            var settings = GetCurrentEmailSettings();
            var respObj = new ResponseObject<bool>
            {
                success = true,
                data = settings.SmtpConfigured
            };
            return Json(respObj);
        }

        /// <summary>
        /// Describes the SSO provider for the settings page: certificate thumbprint and name when
        /// one exists, or a placeholder entry with no certificate. The SSO/LDAP conflict flag is
        /// added in both cases.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [AllowReadOnlyMode]
        public ActionResult GetSamlSettings(User currentUser)
        {
            var session = _DbSessionManager.Current();
            var subInstanceId = this.HttpContext.GetSubInstanceGuid();

            AxShareIdentityProvider idp = null;
            var samlSetup = IIdentityProvider.GetForSubInstance(subInstanceId, session);
            if (samlSetup != null)
            {
                // SamlCertificate is disposable and is released once the thumbprint has been read.
                using (var samlCert = new SamlCertificate())
                {
                    samlCert.LoadCertificate(samlSetup.Certificate);
                    idp = new AxShareIdentityProvider(samlSetup)
                    {
                        CertMeta = samlCert.FormatThumbprint(),
                        LogOnLink = samlSetup.Name ?? "(not currently a member of any identity provider group)"
                    };
                }
            }
            else
            {
                idp = new AxShareIdentityProvider()
                {
                    CertMeta = "(no certificate found)"
                };
            }

            idp.SamlLdapConflictDetected = IsSamlLdapConflict(samlSetup);

            var respObj = new ResponseObject<AxShareIdentityProvider>
            {
                success = true,
                data = idp
            };
            return Json(respObj);
        }

        /// <summary>
        /// Returns the saved directory settings with each stored password replaced by the sentinel;
        /// an unset password stays empty so the form can tell the two apart. The certificate is
        /// always sent blank.
        /// </summary>
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [AllowReadOnlyMode]
        [OnPremOnly]
        public ActionResult GetLdapSettings(User currentUser)
        {
            var session = _DbSessionManager.Current();
            var configuration = OnPremConfiguration.Current;
            var subInstanceId = this.HttpContext.GetSubInstanceGuid();

            var idp = new LdapSettings(configuration)
            {
                SamlLdapConflictDetected = IsSamlLdapConflict(subInstanceId, session),
                LdapAdminPassword = string.IsNullOrEmpty(configuration.LdapAdminPassword) ? "" : _PasswordDefaultValue,
                ActiveDirectoryAdminPassword = string.IsNullOrEmpty(configuration.ActiveDirectoryAdminPassword) ? "" : _PasswordDefaultValue,
                LdapCertificate = string.Empty
            };

            var respObj = new ResponseObject<LdapSettings>
            {
                success = true,
                data = idp
            };
            return Json(respObj);
        }

        /// <summary>
        /// Off-premises the returned object keeps its defaults. On-premises it copies the saved
        /// values, but the SMTP password is only ever empty or the sentinel.
        /// </summary>
        private EmailSettings GetCurrentEmailSettings()
        {
            EmailSettings settings = new EmailSettings();

            if (AxConfig.ON_PREM)
            {
                var configuration = OnPremConfiguration.Current;
                settings.EmailsEnabled = configuration.EmailsEnabled;
                settings.EmailSender = configuration.EmailSender;
                settings.EmailSenderAddress = configuration.EmailSenderAddress;
                settings.SmtpHost = configuration.SmtpHost;
                settings.SmtpPort = configuration.SmtpPort;
                settings.SmtpSsl = configuration.SmtpSsl;
                settings.SmtpLogin = configuration.SmtpLogin;
                settings.SmtpPassword = string.IsNullOrEmpty(configuration.SmtpPassword) ? "" : _PasswordDefaultValue;
            }

            return settings;
        }

        /// <summary>
        /// Returns the organization's name, domain, owner, guest and AI flags, seat totals and
        /// whether an SSO provider exists.
        /// </summary>
        [HttpGet]
        [IsJson]
        [OrganizationLoad]
        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.Admin, SubInstanceAuthRole.Author, SubInstanceAuthRole.TechnicalAdmin)]
        [LicenseCheck]
        public async Task<JsonResult> GetSubInstanceInfo(string organizationId, SubInstance organization)
        {
            if (organization == null)
            {
                return Json(ResponseObject.FailWithMessage("SubInstance is not found!"));
            }

            if (AxConfig.ON_PREM) // Refresh settings
            {
                organization = this.HttpContext.GetSubInstanceObject();
            }

            var session = _DbSessionManager.Current();

            // The seat total comes from the license and the held count from the database, so
            // clients can show free seats as the difference.
            var seatUsersCount = organization.GetRpPublisherUsersWithSeatAssignedCount(session);
            var idpForSubInstance = IIdentityProvider.GetForSubInstance(organization.Id, session);
            var workspaceInfo = new AxShareSubInstanceInfo
            {
                RpPublisherSeatsTotal = await _LicenseUtil.GetRpPublisherSeatsCount(organization),
                OwnerEmail = organization.OwnerEmail,
                GuestAllowGuestCreation = organization.GuestAllowGuestCreation,
                MemberAllowGuestCreation = organization.MemberAllowGuestCreation,
                DisableAi = organization.DisableAi,
                Name = organization.DisplayName,
                RpPublisherUsersWithSeatCount = seatUsersCount,
                IdentityProviderExists = idpForSubInstance != null,
                Domain = organization.DomainPrefix
            };
            var respObj = new ResponseObject<AxShareSubInstanceInfo>
            {
                success = true,
                data = workspaceInfo
            };
            var result = Json(respObj);
            // IE don't like this content type
            result.ContentType = "text/plain";
            return result;
        }

        /// <summary>
        /// Returns the stored license key string as is. Decryption is tried first, and a key that
        /// cannot be decrypted is logged and reported as an error; a missing key returns success
        /// with null data.
        /// </summary>
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [AllowReadOnlyMode]
        [OnPremOnly]
        public ActionResult GetLicenseKey()
        {
            var licenseKeyEncrypted = OnPremConfiguration.Current.LicenseKey;
            KeyData? licenseKey = null;
            if (licenseKeyEncrypted != null)
            {
                try
                {
                    licenseKey = LicenseKeyUtil.GetKey(licenseKeyEncrypted);
                }
                catch (Exception ex)
                {
                    ValdeRo.Utility.Log.Error("Error decrypting license key: ", ex);
                    return Json(ResponseObject.FailWithMessage("Error encountered while decrypting license key, please make sure it is valid."));
                }
            }
            return Json(new ResponseObject<string>
            {
                success = true,
                data = licenseKeyEncrypted
            });
        }

        /// <summary>
        /// An empty key removes the stored license. Otherwise the key is set and the client is told
        /// whether it is a trial. SetLicenseKeyException becomes a failure message; any other
        /// exception propagates.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [SkipLicenseCheck]
        [OnPremOnly]
        public async Task<ActionResult> SetLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                return Json((await _ManageLicenseKeyUtil.RemoveLicenseKey()) ? ResponseObject.Success : ResponseObject.FailWithMessage("License key could not be removed."));
            }
            try
            {
                var (isTrial, message) = await _ManageLicenseKeyUtil.SetLicenseKey(licenseKey);
                var setLicenseKeyReturn = new SetLicenseKey() { Message = message, IsTrial = isTrial };
                return Json(new ResponseObject<SetLicenseKey>
                {
                    success = true,
                    data = setLicenseKeyReturn
                });
            }
            catch (SetLicenseKeyException ex)
            {
                return Json(ResponseObject.FailWithMessage(ex.Message));
            }
        }

        /// <summary>
        /// Updates the guest-creation and AI flags on the sub-instance, reloaded by the request's
        /// sub-instance id; it fails outside a sub-instance or when none is found.
        /// </summary>
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        public ActionResult SetSubInstanceOptions(SubInstanceOptions subInstanceOptions)
        {
            if (!this.HttpContext.IsSubInstance())
            {
                return Json(ResponseObject.FailWithMessage("Invalid operation."));
            }
            
            var session = _DbSessionManager.Current();
            SubInstance subInstance = SubInstance.GetSubInstanceByGuid(this.HttpContext.GetSubInstanceGuid(), session, false);       
            
            if (subInstance == null)
            {
                return Json(ResponseObject.FailWithMessage("SubInstance is not found!"));
            }

            subInstance.MemberAllowGuestCreation = subInstanceOptions.MemberAllowGuestCreation;
            subInstance.GuestAllowGuestCreation = subInstanceOptions.GuestAllowGuestCreation;
            subInstance.DisableAi = subInstanceOptions.DisableAi;

            // The updated entity is also stored in the HttpContext through
            // SetInstanceObjectForContext.
            this.HttpContext.SetInstanceObjectForContext(subInstance);

            return Json(ResponseObject.Success);
        }
    }
}
