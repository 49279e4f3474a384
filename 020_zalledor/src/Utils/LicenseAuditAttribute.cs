/*
 * Blocks publishing or team-project actions when a license audit fails, returning a JSON error
 * instead of running the action. The public attribute only fixes the filter order and the isTeam
 * flag; TypeFilterAttribute builds the inner filter with IPortalService from dependency injection.
 * Audit details come from a JSON "audit" request header, or else from an email found on the
 * current user, the action arguments or the posted form, and are sent to the portal service.
 * Several kinds of request skip the audit, and a failed audit blocks only when the configuration
 * switches and seat checks call for it.
 */
using System.Text.Json;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils;

public class LicenseAuditAttribute : TypeFilterAttribute
{
    public LicenseAuditAttribute(bool isTeam = false)
        : base(typeof(LicenseAuditAttributeImpl))
    {
        Order = 201;
        // Arguments are passed to the inner filter's constructor after its injected services,
        // filling isTeam.
        Arguments = new object[] { isTeam };
    }

    private class AuditHeaders
    {
        public required string Email { get; set; }
        public string? Build { get; set; }
        public string? LicenseKeyText { get; set; }
    }

    private class LicenseAuditAttributeImpl(IPortalService portalService, bool isTeam) : ActionFilterAttribute
    {
        private readonly IPortalService _PortalService = portalService;
        private readonly bool _IsTeamProject = isTeam;

        public override async Task OnActionExecutionAsync(ActionExecutingContext context,
            ActionExecutionDelegate next)
        {
            if (!AxConfig.Current.EnableLicenseAuditing && !AxConfig.Current.EnableLegacyRP9LicenseAuditing)
            {
                await next();
                return;
            }

            if (HostUrlFunctions.IsSubInstance(context.HttpContext))
            {
                await next();
                return;
            }

            // Clients reporting a major version at or below AxVersion.RP8's are never audited.
            if (context.HttpContext.Request.TryGetAxVersion(out var version) &&
                version.Major <= AxVersion.RP8.Major)
            {
                await next();
                return;
            }

            var request = context.HttpContext.Request;

            var isOldRp9Request = request.IsRp9Request();


            // Picks the message before knowing the headers: old clients get an update prompt,
            // others a plain verification message, each in a team or non-team wording.
            var targetMsg = isOldRp9Request
                ? _IsTeamProject
                    ? s_old9TeamMsg
                    : s_old9Msg
                : _IsTeamProject
                    ? s_teamMsg
                    : s_msg;

            // A parsable audit header switches to the message variants that carry anchor markup.
            if (TryGetAuditHeadersFromRequestHeaders(request, out var headers))
            {
                targetMsg = _IsTeamProject ? s_taggedTeamMsg : s_taggedMsg;
            }

            // Runs even when the header was found, so the email sources below, including the form,
            // are read on every audited request.
            var parseFromRequestContext = await TryGetAuditHeadersFromActionContextAsync(context);

            if (headers == null)
            {
                headers = parseFromRequestContext.Founded ? parseFromRequestContext.info : headers;
            }

            // A passed audit runs the action; with no headers from either source the audit is not
            // attempted and the failure rules below decide.
            if (headers != null && await AuditLicense(headers, request.IsRpRequest(true)))
            {
                await next();
                return;
            }

            // Blocks when general auditing is on, or when legacy auditing applies to an old-client
            // request without a Build value; users with a cloud author seat on any sub-instance
            // are let through in both cases.
            if ((AxConfig.Current.EnableLicenseAuditing ||
                 (AxConfig.Current.EnableLegacyRP9LicenseAuditing &&
                  isOldRp9Request && string.IsNullOrEmpty(headers?.Build)))
                && !HasCloudAuthorSeat(context))
            {
                // When Build is missing, the plain field repeats the chosen message; with a Build
                // it falls back to the untagged wording, so a tagged non-team header gets s_msg
                // here and s_taggedMsg in errorMessageHtml.
                context.Result = new JsonResult(new
                {
                    success = false,
                    errorMessage = string.IsNullOrEmpty(headers?.Build) ? targetMsg : _IsTeamProject ? s_teamMsg : s_msg,
                    errorMessageHtml = targetMsg,
                    errorType = RpErrorTypes.LicenseAuditFailed
                });
                return;
            }

            // A failed audit that does not meet the blocking rules still runs the action.
            await next();
        }

        private static bool HasCloudAuthorSeat(ActionExecutingContext context)
        {
            var currentUser = context.HttpContext.GetCurrentUser();
            if (currentUser == null)
            {
                return false;
            }

            var uts = currentUser.UserToSubInstances.ToList();

            return uts.Any(u => u.CloudSeat == User.CloudSeat.CloudAuthor);
        }

        private static readonly JsonSerializerOptions s_jsonSerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        private static bool TryGetAuditHeadersFromRequestHeaders(HttpRequest request, out AuditHeaders? header)
        {
            header = null;
            if (!request.Headers.TryGetValue("audit", out var headerValue)) return false;

            var headerJson = headerValue.ToString();
            if (string.IsNullOrEmpty(headerJson)) return false;

            try
            {
                header = JsonSerializer.Deserialize<AuditHeaders>(headerJson, s_jsonSerializerOptions);
                return header != null;
            }
            catch
            {
                return false;
            }
        }

        private static async Task<(bool Founded, AuditHeaders? info)> TryGetAuditHeadersFromActionContextAsync(
            ActionExecutingContext context)
        {
            // Try to get email from various possible sources
            var email = await GetEmailAsync(context);

            if (string.IsNullOrEmpty(email))
            {
                return (false, null);
            }

            var info = new AuditHeaders
            {
                Email = email
            };

            return (true, info);
        }

        private static async Task<string?> GetEmailAsync(ActionExecutingContext context)
        {
            // Try from current user
            var currentUser = context.HttpContext.GetCurrentUser();
            if (currentUser != null)
            {
                // A signed-in user ends the search even if its Email is empty, and the later
                // sources are not consulted.
                return currentUser.Email;
            }

            // Try from action arguments
            if (context.ActionArguments.TryGetValue("currentUser", out var userArg) &&
                userArg is User argUser)
            {
                return argUser.Email;
            }

            if (context.ActionArguments.TryGetValue("request", out var requestArg) &&
                requestArg is CreateRpShortcutFromQuaratiaRpRequest createRequest)
            {
                return createRequest.Email;
            }

            // Try from form data
            var form = await context.HttpContext.Request.ReadFormAsync();
            if (form.TryGetValue("Email", out var emailValues))
            {
                return emailValues.ToString();
            }

            return null;
        }

        private async Task<bool> AuditLicense(AuditHeaders headers, bool isRp)
        {
            var request = new AuditLicenseRequest()
            {
                Email = headers.Email,
                Build = headers.Build,
                License = headers.LicenseKeyText,
                IsRp = isRp,
            };
            return await _PortalService.AuditLicense(request);
        }

        private const string s_old9Msg =
            "Please update RP 9 (Help > Check for Updates) to continue publishing to Quaratia Cloud.";

        private const string s_msg =
            "Your license could not be verified. Please go to quaratia.com/publish-help to resolve this and continue publishing to Quaratia Cloud.";

        private const string s_taggedMsg =
            "Your license could not be verified. Please go to <a>www.quaratia.com/publish-help</a> to resolve this and continue publishing to Quaratia Cloud.";

        private const string s_old9TeamMsg =
            "Please update RP 9 (Help > Check for Updates) to continue using team projects on Quaratia Cloud.";

        private const string s_teamMsg =
            "Your license could not be verified. Please go to quaratia.com/publish-help to resolve this and continue using team projects on Quaratia Cloud.";

        private const string s_taggedTeamMsg =
            "Your license could not be verified. Please go to <a>www.quaratia.com/publish-help</a> to resolve this to continue using team projects on Quaratia Cloud.";
    }
}
