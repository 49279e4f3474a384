/*
 * Authenticates users for two entry points: an RP client login (RpLoginAsync) and a web sign-in
 * form (ValidateDoLoginRequest). Both resolve the user by email within the sub-instance taken from
 * the request host. If IsSamlLogin says the user must use SAML, both return a redirect to the
 * identity provider. When on-premises LDAP or Active Directory applies, the password is checked
 * through VerifyLdapLoginAsync, which may auto-create the account. If LDAP does not yield a
 * successful status, User.VerifyLogin checks the local password. After success, pending users are
 * reloaded on the write session, activated and sent a one-time welcome email. The web path can
 * also bind the login to a cached RP request entry, guarded by ValidateRpWebLoginRequest.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using NHibernate;

#nullable enable

namespace zalledor.Authentication;

/// <summary>
/// Holds no per-login state of its own: every method reads the current request through the accessor
/// and the current database session through the session manager, so an instance only works inside
/// an HTTP request.
/// </summary>
public class UserLogin {

    private readonly IHttpContextAccessor _HttpContextAccessor;
    private readonly LinkGenerator _LinkGenerator;
    private readonly DbSessionManager _DbSessionManager;
    private readonly OnPremAuthentication _OnPremAuthentication;
    private readonly UserActions _UserActions;
    private readonly zalledor.Services.NotificationService _NotificationService;
    private readonly UserAuthentication _UserAuthentication;
    private readonly ICachedResponseStore _CachedResponseStore;

    public UserLogin(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator, DbSessionManager dbSessionManager,
        OnPremAuthentication onPremAuthentication, UserActions userActions, zalledor.Services.NotificationService notificationService,
        UserAuthentication userAuthentication, ICachedResponseStore cachedResponseStore)
    {
        _HttpContextAccessor = httpContextAccessor;
        _LinkGenerator = linkGenerator;
        _DbSessionManager = dbSessionManager;
        _OnPremAuthentication = onPremAuthentication;
        _UserActions = userActions;
        _NotificationService = notificationService;
        _UserAuthentication = userAuthentication;
        _CachedResponseStore = cachedResponseStore;
    }

    /// <summary>
    /// Returns the RP response together with the resolved user, also on failure, so the caller can
    /// see which account was involved. encryptedPassword is decrypted for LDAP, while password goes
    /// to local verification. On success the response carries the user's email and id.
    /// </summary>
    public async Task<(RpResponseObject response, User? user)> RpLoginAsync(string email, string password, string? encryptedPassword, bool passwordBlank)
    {
        var httpContext = _HttpContextAccessor.HttpContext!;
        var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
        var session = _DbSessionManager.Current();
        var user = User.GetUserByEmail(email, subInstanceGuid, session);
        var samlResult = IsSamlLogin(user, session, passwordBlank);
        if (samlResult.IsSaml && samlResult.Idp != null) {
            return (new RpResponseObject(false, RpErrorTypes.SamlRedirectToIdp, "") { redirecturl = GetSamlLoginUrl(samlResult.Idp.Name) }, samlResult.User);
        }
        // Stays null when LDAP is not attempted, and null differs from None, so the local check
        // below still runs.
        User.LoginStatus? verify = null;
        // When LDAP applies, a client that sends no encrypted password gets
        // LdapRequiresClearPassword instead of a local password check.
        var onpremLdapEnabled = LdapAuthentication.ShouldAuthenticateAgainstOnPremLdap(user, subInstanceGuid);
        if (onpremLdapEnabled) {
            if (encryptedPassword == null)
                return new(new RpResponseObject(false, RpErrorTypes.LdapRequiresClearPassword, "Quaratia RP needs to be updated to log in to this Quaratia Cloud for Business On-Premises Server because it is configured to use Active Directory / LDAP authentication."), user);
            var outcome = await VerifyLdapLoginAsync(email, Encryption.Decrypt(encryptedPassword), subInstanceGuid, session);
            verify = outcome.Status;
            user = outcome.User;
        }
        // Local verification runs only if LDAP did not already return None (success), so a failed
        // or skipped LDAP attempt falls back to the stored password.
        if (verify != User.LoginStatus.None) {
            verify = User.VerifyLogin(user, password, true, _DbSessionManager.CurrentWriteOptional());
        }
        if (verify != User.LoginStatus.None) {
            // The wait is 15 minus the minutes component of the time since the last failure. For
            // example, a failure 4 minutes ago returns "11" in the message field.
            if (verify == User.LoginStatus.LockedOut && user != null && user.LastFailed != null) {
                var elapsed = DateTime.UtcNow.Subtract((DateTime)user.LastFailed);
                var waitTime = 15 - elapsed.Minutes;
                return new(new RpResponseObject(false, RpErrorTypes.LoginLockedOut, waitTime.ToString(CultureInfo.InvariantCulture)), user);
            }
            return new(new RpResponseObject(false, RpErrorTypes.AuthenticationFailed, ""), user);
        }
        if (user == null)
            return new(new RpResponseObject(false, RpErrorTypes.AuthenticationFailed, ""), null);
        // LDAP logins activate pending accounts on first success, except in read-only mode, where
        // the login is refused.
        if (user.Pending && onpremLdapEnabled) {
            if (ValdeRo.Config.AxConfig.Current.ReadOnlyMode) {
                return new(new RpResponseObject(false, RpErrorTypes.InReadonlyMode, ""), user);
            }
            // The user is reloaded through the write session, so the changes to Pending and
            // WelcomeEmailSent below are made on an entity tracked for writing. The welcome email
            // goes out only once per account.
            var pendingUser = User.GetUserByGuid(user.Id, _DbSessionManager.CurrentWrite());
            if (pendingUser.Pending && !pendingUser.WelcomeEmailSent) {
                _NotificationService.SendWelcomeEmail(pendingUser.Email, HostUrlFunctions.GetEmailContext(_HttpContextAccessor.HttpContext));
                pendingUser.WelcomeEmailSent = true;
            }
            pendingUser.Pending = false;
        }
        return (new RpResponseObject(true, RpErrorTypes.None, "") {
            UserEmail = user.Email,
            UserId = user.Id
        }, user);
    }

    /// <summary>
    /// Authenticates against the configured directory and maps the directory email to a local user.
    /// A failed directory bind returns NoUserName with no user. A bind with no matching local user
    /// returns InvalidUserNameAndPassword, unless auto-creation is allowed and succeeds.
    /// </summary>
    public async Task<(User.LoginStatus Status, User? User)> VerifyLdapLoginAsync(string login, string password,
        Guid subInstanceGuid, ISession session)
    {
        var config = OnPremConfiguration.Current;
        var result = _OnPremAuthentication.Authenticate(login, password, config);
        if (result == null || !result.Success) {
            return new(User.LoginStatus.NoUserName, null);
        }
        var email = result.UserEmail!;
        var user = User.GetUserByEmail(email, subInstanceGuid, session);
        if (user == null) {
            // If per the configuration the new user may be created automatically, try then.
            var allowAutoCreate = config.AuthenticationProvider == AuthenticationProviderType.ActiveDirectory
                ? config.AllowActiveDirectoryCreateNewAccountsAutomatically
                : config.AllowLdapCreateNewAccountsAutomatically;
            if (allowAutoCreate &&
                !string.IsNullOrEmpty(email) && User.IsAllowedEmail(email, true)) {
                // The new local account gets a freshly generated password, not the directory
                // password that was just verified.
                password = ValdeRo.Utility.PasswordGenerator.GetUniquePass(24, 1, 1, 1);
                var createUserOptions = new CreateUserOptions {
                    UserEmail = email,
                    Password = password,
                    IsClearTextPassword = true,
                    AllowToCreateForSubInstance = true,
                    UserType = User.UserType.License_RpEnterprise,
                    IsRpEnterprise = true,
                };
                var (response, createdUser) = await _UserActions.CreateUserAsync(createUserOptions);
                // If creation fails, user stays null and the status below becomes
                // InvalidUserNameAndPassword.
                if (response.success)
                    user = createdUser;
            }
        }
        var status = user != null ? User.LoginStatus.None : User.LoginStatus.InvalidUserNameAndPassword;
        return new(status, user);
    }

    /// <summary>
    /// Result of IsSamlLogin: IsSaml says whether to redirect, Idp is the user's provider when one
    /// is assigned, and User echoes the looked-up user.
    /// </summary>
    public class IsSamlLoginResult {
        public required bool IsSaml { get; set; }
        public IdentityProvider? Idp { get; set; }
        public User? User { get; set; }
    }

    /// <summary>
    /// Returns IsSaml false whenever on-premises LDAP is active. Otherwise SAML applies only if the
    /// user's provider is exclusive, and then only if the user is not an IdP admin (unless the
    /// password is blank) and the host is not a sub-instance or the user type is neither
    /// License_Editor2 nor License_OnlineCollaborator (again unless the password is blank). So an
    /// IdP admin who types a password signs in locally, and the same admin with a blank password is
    /// redirected.
    /// </summary>
    public IsSamlLoginResult IsSamlLogin(User? user, ISession session, bool passwordBlank)
    {
        if (LdapAuthentication.IsOnPremWithLdapEnabled())
            return new() { IsSaml = false, User = user };
        var httpContext = _HttpContextAccessor.HttpContext!;
        var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
        if (user != null && user.IdentityProviderId.HasValue) {
            var idp = session.Get<IdentityProvider>(user.IdentityProviderId.Value);
            var userType = user.GetType(subInstanceGuid);
            var isSaml = idp.Exclusive && (!user.IsIdpAdmin || passwordBlank) && ((!HostUrlFunctions.IsSubInstance(httpContext) || userType != User.UserType.License_Editor2 && (userType != User.UserType.License_OnlineCollaborator)) || passwordBlank);
            return new() { IsSaml = isSaml, Idp = idp, User = user };
        }
        return new() { IsSaml = false, User = user };
    }

    public string GetSamlLoginUrl(string idpName)
    {
        var httpContext = _HttpContextAccessor.HttpContext!;
        var url = SsoId.Quaratia.ToHostUrl(httpContext);
        if (httpContext.Request.IsSecure(true))
            url = url.Replace("http://", "https://");
        var sd = _LinkGenerator.GetPathByAction("Login", "Identity")!;
        url = url + sd + "?idp=" + idpName;
        return url;
    }

    /// <summary>
    /// Applies the same exclusive-provider rule as IsSamlLogin with passwordBlank false, but skips
    /// its on-premises LDAP check.
    /// </summary>
    public bool IsRegularSamlUser(User user)
    {
        if (user.IdentityProviderId.HasValue) {
            var session = _DbSessionManager.Current();
            var httpContext = _HttpContextAccessor.HttpContext!;
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
            var userType = user.GetType(subInstanceGuid);
            var idp = session.Get<IdentityProvider>(user.IdentityProviderId.Value);
            return idp.Exclusive && !user.IsIdpAdmin && (!HostUrlFunctions.IsSubInstance(httpContext) || userType != User.UserType.License_Editor2 && (userType != User.UserType.License_OnlineCollaborator));
        }
        return false;
    }

    /// <summary>
    /// Adds a model error under "InvalidPassword" for bad credentials or lockout. Returns a failure
    /// response for SAML, disabled-license, pending and RP-request cases. For an ordinary
    /// successful non-RP login it returns the user with a null response.
    /// </summary>
    public async Task<(User? User, ResponseObject Response)> ValidateDoLoginRequest(string loginEmail, string loginPassword, ModelStateDictionary modelState, string? altPassword = null, bool staySignedIn = true, bool clearPass = false, bool passwordBlank = false, bool accountService = false, string redirect = "false", bool resetToken = true, Guid? rpRequestId = null)
    {
        var session = _DbSessionManager.Current();
        var httpContext = _HttpContextAccessor.HttpContext!;
        var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
        var errorMsg = "";
        // A request id of Guid.Empty counts as no RP request.
        var isRpRequest = rpRequestId.HasValue && rpRequestId.Value != Guid.Empty;

        var user = User.GetUserByEmail(loginEmail, subInstanceGuid, _DbSessionManager.Current(), true);
        var samlResult = IsSamlLogin(user, session, passwordBlank);
        if (samlResult.IsSaml && samlResult.Idp != null) {
            var sso_url = GetSamlLoginUrl(samlResult.Idp.Name);
            if (staySignedIn) {
                // AddQueryString appends with "&" when the URL already has a query, so this gives
                // "...?idp=corp&staysignedin=true".
                sso_url = QueryHelpers.AddQueryString(sso_url, "staysignedin", "true");
            }
            if (redirect != "false") {
                sso_url = QueryHelpers.AddQueryString(sso_url, "redirect", redirect);
            }
            if (accountService) {
                // The account-service variant differs only by adding the server version to the
                // response.
                return (user, new SsoResponse(samlResult.User!, subInstanceGuid, new SsoResponseOptions(false, false, null)) { success = true, forceRedirect = true, redirecturl = sso_url, serverVersion = PublicConfiguration.ServerVersion?.ToString(), message = "saml login" });
            }
            return (user, new SsoResponse(samlResult.User, subInstanceGuid, new SsoResponseOptions(false, false, null)) { success = true, forceRedirect = true, redirecturl = sso_url, message = "saml login" });
        }

        var isSubInstance = HostUrlFunctions.IsSubInstance(httpContext);
        var onpremLdapEnabled = LdapAuthentication.ShouldAuthenticateAgainstOnPremLdap(user, subInstanceGuid);
        User.LoginStatus? ldapStatus = null;
        if (onpremLdapEnabled) {
            // With LDAP active, a client that sends a plain login password but no alternate
            // password is told to update.
            if (altPassword == null && !string.IsNullOrEmpty(loginPassword))
                return (user, ResponseObject.FailWithMessage("Quaratia Cloud App needs to be updated to sign in to this Quaratia Cloud for Business On-Premises Server because it is configured to use Active Directory / LDAP authentication."));
            // With clearPass, altPassword is used as-is; otherwise it is decrypted. If it is
            // absent, no LDAP attempt is made and ldapStatus stays null.
            var plainPassword = clearPass ? altPassword :
                altPassword != null ? Encryption.Decrypt(altPassword) : null;
            if (plainPassword != null) {
                var outcome = await VerifyLdapLoginAsync(loginEmail, plainPassword, subInstanceGuid, session);
                ldapStatus = outcome.Status;
                user = outcome.User;
            }
            // It's not possible to login with LDAP credentials to a sub-instance
            isSubInstance = false;
        }

        // Skipped only when LDAP returned None. With clearPass, the typed password is hashed first
        // so VerifyLogin receives the form it compares.
        if (ldapStatus != User.LoginStatus.None) {
            if (clearPass) {
                loginPassword = User.GetHashForClearPass(loginPassword);
            }
            var loginVerify = User.VerifyLogin(user, loginPassword, true, _DbSessionManager.CurrentWriteOptional(), resetToken, isSubInstance);
            if (loginVerify == User.LoginStatus.InvalidLicense) {
                return (user, ResponseObject.FailWithMessage("Your account was disabled, contact an admin to activate it."));
            }
            // Only these statuses, or a missing user, produce the generic combination error; the
            // wording says "user" when LDAP applies and "email" otherwise.
            if (user == null || loginVerify == User.LoginStatus.InvalidUserNameAndPassword ||
                loginVerify == User.LoginStatus.NoUserName || loginVerify == User.LoginStatus.UserNotBound) {
                var emailWord = LdapAuthentication.ShouldAuthenticateAgainstOnPremLdap(user, subInstanceGuid) ? "user" : "email";
                errorMsg = "The " + emailWord + " and password combination is not valid.";
                modelState.AddModelError("InvalidPassword", errorMsg);
            }
            if (loginVerify == User.LoginStatus.LockedOut && user != null && user.LastFailed != null) {
                var elapsed = DateTime.UtcNow.Subtract((DateTime)user.LastFailed);
                var waitTime = 15 - elapsed.Minutes;
                errorMsg = "Too many failed sign in attempts. Please retry in " + waitTime + " minute(s).";
                modelState.AddModelError("InvalidPassword", errorMsg);
            }
        }
        // Any model error, including ones added before this call, ends the login here with the
        // last message set.
        if (!modelState.IsValid)
            return (user, new ResponseObject { success = false, message = errorMsg });
        if (user is null)
            return (null, new ResponseObject { success = false, message = errorMsg });
        // A pending sub-instance user is sent to a reset-password URL instead of being signed in.
        // A pending LDAP user is activated and welcomed once.
        if (user.Pending) {
            if (ValdeRo.Config.AxConfig.Current.ReadOnlyMode && isSubInstance) {
                return (user, ResponseObject.FailWithMessage(ValdeRo.Config.AxConfig.Current.ReadOnlyMessage));
            }
            var pendingUser = User.GetUserByGuid(user.Id, _DbSessionManager.CurrentWrite());
            if (isSubInstance) {
                var resetUrl = HostUrlFunctions.MakeResetPasswordUrl(httpContext, pendingUser, SsoId.Quaratia, 5, true);
                return (user, new ResponseObject { success = true, forceRedirect = true, redirecturl = resetUrl });
            }
            if (onpremLdapEnabled) {
                if (pendingUser.Pending && !pendingUser.WelcomeEmailSent) {
                    _NotificationService.SendWelcomeEmail(pendingUser.Email, HostUrlFunctions.GetEmailContext(httpContext));
                    pendingUser.WelcomeEmailSent = true;
                }
                pendingUser.Pending = false;
            }
        }
        else if (onpremLdapEnabled && !isSubInstance && !user.WelcomeEmailSent) {
            var pending = User.GetUserByGuid(user.Id, _DbSessionManager.CurrentWrite());
            _NotificationService.SendWelcomeEmail(pending.Email, HostUrlFunctions.GetEmailContext(httpContext));
            pending.WelcomeEmailSent = true;
        }
        // Binds this web login to the RP request: the request must pass ValidateRpWebLoginRequest
        // and its cached entry must exist. The auth token and the serialized SsoResponse are then
        // stored on that entry. A failed save returns an error even though the token was already
        // created.
        if (isRpRequest) {
            if (!ValidateRpWebLoginRequest(rpRequestId!.Value, out var cachedResponse2)) {
                return (user, ResponseObject.FailWithMessage("This request ID is already in use."));
            }
            var cachedResponse = _CachedResponseStore.GetByTag(rpRequestId.ToString());
            if (cachedResponse is null) {
                return (user, ResponseObject.FailWithMessage("This request ID is not found."));
            }
            var userAuthToken = _UserAuthentication.CreateUserAuthToken(user, staySignedIn);
            var rpResponse = new SsoResponse(user, subInstanceGuid, new SsoResponseOptions(true, false, null)) {
                success = true,
                authToken = userAuthToken,
                serverVersion = PublicConfiguration.ServerVersion?.ToString()
            };
            var serializedResponse = JsonFunctions.Serialize(rpResponse);
            cachedResponse.AuthToken = userAuthToken;
            cachedResponse.Response = serializedResponse;
            if (!_CachedResponseStore.Save(cachedResponse)) {
                return (user, ResponseObject.FailWithMessage("Request ID cannot be saved."));
            }
            return (user, rpResponse);
        }
        return (user, null!);
    }

    /// <summary>
    /// Rejects a request id whose "{id}_claimed" entry exists. If the id has a cached entry, it
    /// requires a cookie "rp-web-login-session-{id}" whose value equals the id, ignoring case, and
    /// returns that entry. An id with no cached entry passes with a null entry, and the caller then
    /// reports it as not found.
    /// </summary>
    public bool ValidateRpWebLoginRequest(Guid requestId, out CachedResponse? cachedResponse)
    {
        cachedResponse = null;
		var sessionCookieName = $"rp-web-login-session-{requestId}";
		var requestIdString = requestId.ToString();
		var claimedTag = requestIdString + "_claimed";
		var claimCompleted = _CachedResponseStore.GetByTag(claimedTag);
		if (claimCompleted != null)
			return false;
		var request = _CachedResponseStore.GetByTag(requestIdString);
        if (request != null) {
			// Check whether the user has the right cookies in the system
			if (_HttpContextAccessor.HttpContext!.Request.Cookies.TryGetValue(sessionCookieName, out var actualRequestId)) {
				if (StringComparer.OrdinalIgnoreCase.Equals(requestIdString, actualRequestId)) {
					cachedResponse = request;
					return true;
				}
				return false;
			}
			return false;
		}
		return true;
    }
}
