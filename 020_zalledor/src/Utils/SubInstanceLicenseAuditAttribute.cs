using System;
using System.Threading.Tasks;

using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils;

/// <summary>
/// <para>
/// Ensures that the current logged in user is an admin of the requested sub-instance and that the
/// sub-instance's license or trial is still active.
/// </para>
/// <para>
/// This filter depends on <see cref="UserLoginActionAttribute"/> to run prior to itself. When that attribute is defined
/// on a controller, make sure this filter is defined AFTER it.
/// </para>
/// </summary>
public class SubInstanceLicenseAuditAttribute : ActionFilterAttribute
{
    private readonly bool _ForClickthrough;

    public SubInstanceLicenseAuditAttribute(bool forClickthrough = false)
    {
        // Order 311 runs this after filters with lower Order. The login filter must be among them
        // so currentUser is already in ActionArguments.
        Order = 311;
        _ForClickthrough = forClickthrough;
    }

    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Access details about our user from the action arguments.
        HttpContext httpContext = context.HttpContext;

        // We only want to check subinstances here.
        if (HostUrlFunctions.IsSubInstance(httpContext))
        {
            // Get our current user from the action arguments
            User currentUser = context.ActionArguments["currentUser"] as User;
            // A missing user is thrown as an error rather than answered as an upgrade prompt.
            if (currentUser == null)
            {
                throw new ArgumentNullException("currentUser", "The current user is missing.");
            }

            Guid subInstanceId = HostUrlFunctions.GetSubInstanceGuid(httpContext);

            // Call our private method to check access
            bool isAllowed = IsAllowed(currentUser, subInstanceId);

            // On denial, next() is never called, so the action does not run.
            if (!isAllowed)
            {
                // Short circuit the request here and return error message.
                context.Result = new JsonResult(new
                {
                    success = false,
                    message = _ForClickthrough ? RpErrorTypes.ClickthroughPublishRequiresLicense : RpErrorTypes.SubInstanceLicenseAuditFailed
                });
                return;
            }
        }

        await next();
    }

    private bool IsAllowed(User currentUser, Guid subInstanceId)
    {
        // Ensure current user is an admin of this sub-instance.
        if (currentUser.GetQuaratiaRpRole(subInstanceId) != User.UserQuaratiaRpRole.ADMIN)
        {
            return false;
        }

        // Make sure that this instance hasn't expired.
        if (!currentUser.IsRpEnterprise)
        {
            return true;
        }

        // For enterprise admins, whitelisting is enough whatever the trial state.
        if (currentUser.IsWhitelisted || currentUser.IsTrialActive(subInstanceId))
        {
            return true;
        }

        return false;


    }
}
