/*
 * Handles signup for business sub instances: checking whether a domain prefix exists, validating a
 * proposed prefix, and registering a new sub instance with its first admin user. NameCheck and
 * SubmitRegister both normalize the prefix and then run the shared VerifyDomain rules. Those rules
 * fill static caches of banned words and company names from settings the first time they run.
 * SubmitRegister commits the new sub instance and creates the admin user against its Id. It then
 * builds a sign-in redirect to the new subdomain carrying an encrypted auth token and sends the
 * creation email.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using JWT.Serializers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using NHibernate;
using zalledor.Authentication;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Utils;
using System.Security.Claims;

namespace zalledor.Controllers
{
    public class EnterpriseController : BaseController
    {
        public EnterpriseController(DbSessionManager dbSessionManager, UserAuthentication userAuthentication, IEmailService emailService, UserActions userActions)
        {
            _DbSessionManager = dbSessionManager;
            _UserAuthentication = userAuthentication;
            _EmailService = emailService;
            _UserActions = userActions;
        }

        /// <summary>
        /// Requires an authenticated user. The prefix is looked up exactly as given, without the
        /// normalization the other actions apply.
        /// </summary>
        [IsJson]
        [HttpGet]
        [Authentication(AuthenticationRole.User)]
        public ActionResult Exists(string domainPrefix)
        {
            ISession session = _DbSessionManager.Current();
            var subinstance = SubInstance.GetSubInstanceByDomainPrefix(domainPrefix, session);

            if (subinstance == null)
            {
                return Json(ResponseObject.FailWithMessage("Quaratia Cloud for Business with '" + domainPrefix + "' domain does not exist."));
            }

            return Json(ResponseObject.Success);
        }

        [IsJson]
        [HttpPost]
        public ActionResult NameCheck(string domainPrefix) {
            ISession session = _DbSessionManager.Current();
            // Normalize incoming domain prefix
            domainPrefix = NormalizeDomainPrefix(domainPrefix);

            // VerifyDomain returns null when the name is acceptable; otherwise it returns a
            // message to show the user.
            string errorDescription = VerifyDomain(domainPrefix, session);

            if (errorDescription != null) {
                return Json(ResponseObject.FailWithMessage(errorDescription));
            } else {
                // Returns the normalized prefix so the client sees the value that was actually
                // checked; for example, " MyTeam " comes back as "myteam".
                return Json(new {
                    data = true,
                    oDomainPrefix = domainPrefix
                });
            }

        }

        /// <summary>
        /// Marked NonAction so this public static method is not routed as an action while still
        /// being callable from other code.
        /// </summary>
        [NonAction]
        public static string VerifyDomain(string domainPrefix, ISession session, bool skipBannedWordsCheck = false)
        {
            // Check it is a valid URI based on the configuration at
            // http://support.microsoft.com/kb/909264
            const string prefixValidation = @"^([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$";
            // Checks run in a fixed order and the first failure wins: length, allowed characters,
            // reserved names, taken names, banned words, company names. A three-character prefix
            // such as "abc" is refused, while "abcd" passes this step.
            if (domainPrefix.Length <= 3)
            {
                return "Name is too short, please enter a longer one.";
            }
            else if (!Regex.IsMatch(domainPrefix, prefixValidation))
            {
                // The pattern needs an alphanumeric first and last character with letters, digits
                // or dashes between, so "my-team" passes while "-team" and "team-" fail.
                return "Please only use letters, numbers, or dashes in your URL.";
            }
            else if (SubInstance.IsReservedDomainPrefix(domainPrefix))
            {
                return "That name is not available. Please try another one.";
            }

            var subinstance = SubInstance.GetSubInstanceByDomainPrefix(domainPrefix, session);
            if (subinstance != null)
            {
                return "That name is not available. Please try another one.";
            }

            // Filled from the comma-separated BannedWords setting with spaces removed and
            // lowercased, so "Foo Bar, baz" becomes "foobar" and "baz". An empty setting still
            // adds one empty entry, which leaves the bag non-empty so the setting is not read
            // again.
            if (BannedWordsList.IsEmpty)
            {
                string bannedWordsValue = Settings.GetValue("BannedWords", session, string.Empty);

                // find the words in BannedWords text field
                var words = bannedWordsValue.Split(',');
                foreach (var word in words)
                {
                    BannedWordsList.Add(word.Replace(" ", "").ToLowerInvariant());
                }
            }

            // This is a case-sensitive substring test against lowercased words, so it expects a
            // lowercased prefix, as both actions here pass. Empty entries are ignored, and
            // skipBannedWordsCheck also skips the company-name check below.
            if (!skipBannedWordsCheck && BannedWordsList.Any(word => !string.IsNullOrEmpty(word) && domainPrefix.Contains(word)))
            {
                return "Name not allowed, please choose another one or contact us at support@helpdesk.example for further assistance.";
            }

            // Filled once from the CompanyNames setting in the same way as the banned list.
            if (CompaniesWordsList.IsEmpty)
            {
                string companyNamesValue = Settings.GetValue("CompanyNames", session, string.Empty);

                // find the words in CompanyNames text field
                string[] words = companyNamesValue.Split(',');
                foreach (var word in words)
                {
                    CompaniesWordsList.Add(word.Replace(" ", "").ToLowerInvariant());
                }
            }

            if (!skipBannedWordsCheck && CompaniesWordsList.Any(word => !string.IsNullOrEmpty(word) && domainPrefix.Contains(word)))
            {
                return "The name you chose is protected. Please choose a different domain. Or, you can contact support@helpdesk.example to request this domain. Please provide verification that you are employed by the company named in your domain.";
            }

            return null;
        }

        // saves new sub instance and creates user for it
        [IsJson]
        [HttpPost]
        public async Task<ActionResult> SubmitRegister(string domainPrefix, string email, string password, bool staySignedIn)
        {
            if (_DbSessionManager == null)
            {
                throw new Exception("Invalid DbSessionManager");
            }

            ISession session = _DbSessionManager.Current();

            // Normalize incoming domain prefix
            domainPrefix = NormalizeDomainPrefix(domainPrefix);

            // check again that the domain is valid, allowed and not taken
            string errorDescription = VerifyDomain(domainPrefix, session);

            if (errorDescription != null)
            {
                return Json(ResponseObject.FailWithMessage(errorDescription));
            }

            var newSubinstance = new SubInstance { DomainPrefix = domainPrefix, Type = SubInstance.SubInstanceType.SubInstance };
            // The new sub instance is committed before the user is created so the user can be
            // attached to its Id. A fresh transaction is then opened for the rest of the request.
            session.Save(newSubinstance);

            session.GetCurrentTransaction().Commit();
            session.BeginTransaction();

            // The first user is made an admin in all three role fields, with a clear-text password
            // that is checked against the extra password rules.
            var createUserOptions = new CreateUserOptions
            {
                UserEmail = email,
                Password = password,
                PasswordUseExtraRules = true,
                IsClearTextPassword = true,
                AllowToCreateForSubInstance = true,

                SubInstanceId = newSubinstance.Id,
                UserType = ValdeRo.Model.NH.User.UserType.Admin,
                QuaratiaRpRole = ValdeRo.Model.NH.User.UserQuaratiaRpRole.Admin,
                CloudRole = ValdeRo.Model.NH.User.UserCloudRole.Admin,

                DoNotSendWelcomeEmail = true,				// instead of sending regular welcome email we will send upgrade.sendcreatenewinstanceemail email here

                IsRpEnterprise = true
            };

            var createUserResult = await _UserActions.CreateUserAsync(createUserOptions);
            ResponseObject response = createUserResult.Item1;
            User newUser = createUserResult.Item2;

            // Because the sub instance was already committed, it is deleted in the new
            // transaction, and the user-creation response is returned unchanged.
            if (response.success == false || newUser == null)
            {
                session.Delete(newSubinstance);
                return Json(response);
            }

            newUser.TrialStartDate = DateTime.UtcNow;

            // get new token for cookie auth
            var token = _UserAuthentication.CreateUserAuthToken(newUser, staySignedIn);
            // The session key is the encrypted form of the current tick count and the token joined
            // by a dot, so the redirect never carries the raw token.
            var authSessionKey = SessionEncryption.SessionEncrypt(HttpContext, DateTime.UtcNow.Ticks + "." + token);

            string redirectUrl = "";
            if (AxConfig.Current.MatchProtocolMode)
            {
                // redirect to user with enterprise subinstance with same protocol as current page
                redirectUrl = "http://" + newSubinstance.DomainPrefix + AxConfig.Current.SubInstanceTopLevelDomain;
                if (HostUrlFunctions.IsUsingCustomPorts(HttpContext)) {
				    redirectUrl +=":" + HostUrlFunctions.GetCurrentHttpPort(HttpContext);
                }
            }
            else
            {
                redirectUrl = "https://" + newSubinstance.DomainPrefix + AxConfig.Current.SubInstanceTopLevelDomain;
                if (HostUrlFunctions.IsUsingCustomPorts(HttpContext)) {
				    redirectUrl +=":" + HostUrlFunctions.GetCurrentHttpsPort(HttpContext);
                }
            }

            // The redirect ends at the User controller's SetAuth action with the URL-encoded key,
            // so sign-in completes on the new subdomain.
            redirectUrl += Url.Action("SetAuth", "User") + "?tk=" + WebUtility.UrlEncode(authSessionKey) + "&staySignedIn=true&firstUse=true";

            try
            {
                // A failed send is logged and does not fail the registration; the welcome and
                // activation flags are set only after the send succeeds.
                await SendCreateNewInstanceEmail(newSubinstance, newUser);

                newUser.WelcomeEmailSent = true;
                newUser.ActivationEmailSent = true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to send Create New Instance email", ex);
            }

            return Json(new ResponseObject() { success = true, redirecturl = redirectUrl});
        }

        // -- helpers --

        private static readonly ConcurrentBag<string> BannedWordsList = new ConcurrentBag<string>();
        /// <summary>
        /// Both word bags are static, so they are shared by every request and controller instance,
        /// and ConcurrentBag allows concurrent adds and reads.
        /// </summary>
        private static readonly ConcurrentBag<string> CompaniesWordsList = new ConcurrentBag<string>();

        // Normalizes a domain prefix for consistent comparison and validation
        private string NormalizeDomainPrefix(string domainPrefix)
        {
            // A null prefix becomes an empty string, which VerifyDomain then rejects as too short.
            if (domainPrefix == null) return "";
            return domainPrefix.Trim().ToLowerInvariant();
        }

		/// <summary>
		/// Set once in the constructor.
		/// </summary>
		private readonly DbSessionManager _DbSessionManager;
		private readonly UserAuthentication _UserAuthentication;
        private readonly IEmailService _EmailService;
        private readonly UserActions _UserActions;

        private async Task SendCreateNewInstanceEmail(SubInstance subinstance, User user)
        {
            // GetEmailContext is evaluated while the request context is switched to the new sub
            // instance; disposing the scope ends the switch once the send completes.
            using (HostUrlFunctions.UseSubInstanceContext(HttpContext, subinstance))
            {
                await _EmailService.CreateSubinstance(user.Email, new CreateSubInstanceModel(), HostUrlFunctions.GetEmailContext(HttpContext));
            }
        }

    }
}
