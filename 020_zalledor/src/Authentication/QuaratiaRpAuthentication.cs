/*
 * Authenticates a Quaratia RP login either from a utoken form field or from email and password,
 * taking a different path on a sub-instance host than on the main host. Each path produces an
 * RpResponseObject, and an error type on it becomes a failed QuaratiaRpAuthenticationResult with a
 * user-facing message. On the main host a successful response is then used to get or create the
 * Quaratia user and to sync an AxShare user. A null first item in the returned tuple means no
 * error was detected; the caller then uses the user and SSO response.
 */
#nullable enable

using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;

namespace zalledor.Authentication
{
	/// <summary>
	/// Handles Quaratia RP-specific authentication operations.
	/// </summary>
	public class QuaratiaRpAuthentication
	{
		private readonly ProxyAuthentication _ProxyAuthentication;
		private readonly UserActions _UserActions;
		private readonly UserLogin _UserLogin;
		private readonly UserAuthentication _UserAuthentication;
		private readonly IHttpContextAccessor _HttpContextAccessor;

		public QuaratiaRpAuthentication(
			ProxyAuthentication proxyAuthentication,
			UserActions userActions,
			UserLogin userLogin,
			UserAuthentication userAuthentication,
			IHttpContextAccessor httpContextAccessor)
		{
			_ProxyAuthentication = proxyAuthentication;
			_UserActions = userActions;
			_UserLogin = userLogin;
			_UserAuthentication = userAuthentication;
			_HttpContextAccessor = httpContextAccessor;
		}

		/// <summary>
		/// Throws when the accessor has no current request, so the method below must run inside a
		/// request.
		/// </summary>
		private HttpContext HttpContext => _HttpContextAccessor.HttpContext
			?? throw new InvalidOperationException("HttpContext is required for this operation");

		/// <summary>
		/// Authenticate a user for Quaratia RP access.
		/// Handles both new-style SSO tokens and legacy token/email/password authentication.
		/// </summary>
		/// <param name="email">User email address</param>
		/// <param name="hashedPassword">Hashed password for legacy auth</param>
		/// <param name="encryptedPassword">Encrypted password for legacy auth</param>
		/// <returns>Authentication result with user and error information</returns>
		public async Task<(QuaratiaRpAuthenticationResult? Result, User? User, SsoResponse? SsoResponse)> AuthenticateForQuaratiaRpAsync(
			string email,
			string hashedPassword,
			string encryptedPassword)
		{
			var httpContext = HttpContext;
			User? axshareUser = null;
			SsoResponse? sso = null;
			RpResponseObject? response;

			// The body is read as a form; only a missing utoken field selects the email and
			// password path, so an empty utoken still takes the token path.
			var form = await httpContext.Request.ReadFormAsync();
			string? utoken = form.TryGetValue("utoken", out var utokenParam)
				? utokenParam.ToString()
				: null;

			bool isSubInstance = httpContext.IsSubInstance();
			if (utoken is null)
			{

				if (isSubInstance)
				{
					(response, axshareUser) = await _UserLogin.RpLoginAsync(email, hashedPassword, encryptedPassword, false);
				}
				else
				{
					// The main host gets only a response here; the user is created or synced
					// further down from response.UserEmail.
					response = await _ProxyAuthentication.GetLegacyRpToken(email, hashedPassword, encryptedPassword);
				}
			}
			else
			{
				if (isSubInstance)
				{
					// The token is set on the shared UserAuthentication before Valid and IsActive
					// are read.
					_UserAuthentication.SetAuthParams(utoken);
					// IsActive runs only when Valid is true; otherwise axshareUser stays null.
					if (_UserAuthentication.Valid && _UserAuthentication.IsActive(true, out axshareUser))
					{
						sso = _ProxyAuthentication.MakeSsoResponse(axshareUser, new SsoResponseOptions(true));
						response = new RpResponseObject(sso);
					}
					else
					{
						response = new RpResponseObject() { ErrorType = RpErrorTypes.AuthenticationFailed };
					}
				}
				else
				{
					// A null or unsuccessful SSO response still yields a response object, which is
					// then marked AuthenticationFailed.
					sso = await _ProxyAuthentication.Auth(utoken, true);
					response = new RpResponseObject(sso);
					if (sso == null || !sso.success)
					{
						response.ErrorType = RpErrorTypes.AuthenticationFailed;
					}
				}
			}

			// Handle error responses
			if (response is not null && response.ErrorType != RpErrorTypes.None)
			{
				string errorMessage = "Log In Failed";
				if (response.ErrorType == RpErrorTypes.LoginLockedOut)
				{
					// For a lockout the response message carries the wait time, placed into the
					// text as minutes.
					string loginTimeout = response.message;
					errorMessage = "Too many failed log in attempts. Please retry in " + loginTimeout + " minute(s).";
				}
				else if ((int)response.ErrorType == 700)
				{
					errorMessage = "Quaratia RP needs to be updated to log in to this Quaratia Cloud for Business On-Premises Server because it is configured to use Active Directory / LDAP authentication.";
				}

				var result = new QuaratiaRpAuthenticationResult
				{
					success = false,
					errorMessage = errorMessage,
					loginError = true
				};
				// The user and SSO response found so far are returned alongside the error, so
				// either can be non-null, for example a user returned by RpLoginAsync.
				return (result, axshareUser, sso);
			}

			// Sub-instance paths already set axshareUser, so only the main host creates or syncs
			// users.
			if (!isSubInstance)
			{
				// Get or create user
				if (response is not null)
				{
					sso = await _UserActions.GetOrCreateQuaratiaUser(
						response.UserEmail,
						portalCreate: false,
						ssoId: SsoId.Quaratia);

					axshareUser = await _UserActions.SyncOrCreateAxShareUser(sso, true, false);
					// A null user from the sync is reported as a login error using the configured
					// ReadOnlyMessage.
					if (axshareUser is null)
					{
						var readOnlyResult = new QuaratiaRpAuthenticationResult
						{
							success = false,
							errorMessage = AxConfig.Current.ReadOnlyMessage,
							loginError = true
						};
						return (readOnlyResult, axshareUser, sso);
					}
				}
			}

			// Reached on success and also when response is null, which skips both the error and
			// the user steps.
			return (null, axshareUser, sso);
		}
	}

	/// <summary>
	/// In this code it is only built for failures, with success false and loginError true.
	/// </summary>
	public class QuaratiaRpAuthenticationResult
	{
		public bool success { get; set; }
		public bool loginError { get; set; }
		public string? errorMessage { get; set; }
	}
}
