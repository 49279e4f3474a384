/*
 * Wires up shortcut-key authorization. Policies come from AuthorizationPolicies.ShortcutKey, and
 * the handlers are registered with DI. One data-free requirement type is defined per check, so a
 * failure can be traced to its type. The AuthorizeShortcutKey filter runs a named policy against
 * the action's shortcutKey argument. On failure, it checks the failed requirement types in a fixed
 * order and short-circuits the action with one JSON error response. On success, it lets the action
 * run.
 */
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Security;

internal static class ShortcutKeyAuthorizationExtensions
{
    public static IServiceCollection AddShortcutKeyAuthorization(this IServiceCollection services)
    {
        services
            .AddAuthorizationBuilder()
            .AddShortcutKeyPolicies();
        
        // Register transients for Handlers
        services.AddTransient<IAuthorizationHandler, ShortcutKeyNotDeletedHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyLinkAccessHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyLinkAccessWriteHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFilesystemHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFilesystemWriteHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeySubInstanceHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeySubInstanceAdminWriteHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeySubInstanceAuthorRoleHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeySubInstanceAuthorSeatAssignedHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFreemiumOverageHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFreemiumFutureOverageHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFreemiumConvertHandler>();
        services.AddTransient<IAuthorizationHandler, ShortcutKeyFreemiumTemplatePublishHandler>();
        services.AddTransient<IAuthorizationHandler, PublicTemplateReadHandler>();
        services.AddTransient<IAuthorizationHandler, SubInstanceTemplateReadHandler>();
        
        return services;
    }

    internal static void AddShortcutKeyPolicies(this AuthorizationBuilder builder)
    {
        // The policy definitions live on AuthorizationPolicies.ShortcutKey; this only forwards the
        // builder.
        AuthorizationPolicies.ShortcutKey.AddShortcutKeyPolicies(builder);
    }
}

/// <summary>
/// Each implementation should have a single requirement implementation.
/// This allows us to collect the requirement causing the failure in the AuthorizeShortcutKey action filter.
/// </summary>
internal class ShortcutKeyReadRequirement: IAuthorizationRequirement
{
    public ShortcutKeyReadRequirement()
    {
    }
}

/// <summary>
/// ShortcutKeyNotDeletedHandler grants this when the key's DeletedOn is null.
/// </summary>
internal class ShortcutKeyNotDeletedRequirement: IAuthorizationRequirement
{
    public ShortcutKeyNotDeletedRequirement()
    {
    }
}

internal class ShortcutKeyWriteRequirement: IAuthorizationRequirement
{
    public ShortcutKeyWriteRequirement()
    {
    }
}

internal class ShortcutKeySubInstanceAuthorRoleRequirement: IAuthorizationRequirement
{
    public ShortcutKeySubInstanceAuthorRoleRequirement()
    {
    }
}

internal class ShortcutKeySubInstanceAuthorSeatAssignedRequirement: IAuthorizationRequirement
{
    public ShortcutKeySubInstanceAuthorSeatAssignedRequirement()
    {
    }
}

internal class ShortcutKeyFreemiumOverageRequirement: IAuthorizationRequirement
{
    public ShortcutKeyFreemiumOverageRequirement()
    {
    }
}

internal class ShortcutKeyFreemiumFutureOverageRequirement: IAuthorizationRequirement
{
    public ShortcutKeyFreemiumFutureOverageRequirement()
    {
    }
}

internal class ShortcutKeyFreemiumConvertRequirement: IAuthorizationRequirement
{
    public ShortcutKeyFreemiumConvertRequirement()
    {
    }
}

internal class ShortcutKeyFreemiumTemplatePublishRequirement: IAuthorizationRequirement
{
    public ShortcutKeyFreemiumTemplatePublishRequirement()
    {
    }
}

/// <summary>
/// As a TypeFilterAttribute, this builds AuthorizeShortcutKeyImpl through DI, so
/// IAuthorizationService is injected while the policy name comes from Arguments.
/// </summary>
internal class AuthorizeShortcutKey : TypeFilterAttribute
{
    public AuthorizeShortcutKey(string policyName) : base(typeof(AuthorizeShortcutKeyImpl))
    {
        // Arguments fills the policyName constructor parameter; the remaining parameters are
        // resolved from services.
        Arguments = [policyName];
        // Filters with a lower Order value in the same stage run before this one.
        Order = 200;
    }
    
    internal class AuthorizeShortcutKeyImpl(string policyName, IAuthorizationService authorizationService) : ActionFilterAttribute
    {
        private readonly string _Policy = policyName;
        private readonly IAuthorizationService _AuthorizationService = authorizationService;

        private static ShortcutKey? GetShortcutKey(ActionExecutingContext context)
        {
            // Get current shortcutKey
            if (context.ActionArguments.TryGetValue("shortcutKey", out var shortcutKeyObj) && shortcutKeyObj is ShortcutKey shortcutKey)
            {
                return shortcutKey;
            }

            return null;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
        {
            var shortcutKey = GetShortcutKey(filterContext);
            if (shortcutKey is null)
            {
                // Without a shortcut key, there is nothing to authorize, so the action is skipped
                // with a generic failure.
                var emptyResponse = ResponseObject.Fail;
                filterContext.Result = new JsonResult(emptyResponse);
                return;
            }
            
            // The shortcut key is the resource handed to the policy's handlers, alongside the
            // request principal.
            var result = await _AuthorizationService.AuthorizeAsync(filterContext.HttpContext.User, shortcutKey, _Policy);
            if (!result.Succeeded)
            {
                // The checks below set precedence. Read failures come first, then write, freemium
                // overage or template publish, author seat, and author role. For example, a
                // request failing both write and author role gets ViewOnlyFilesystem.
                var failures = result.Failure.FailedRequirements;
                var organizationId = shortcutKey.SubInstanceId.ToString();
                if (failures.Any(r => r is ShortcutKeyReadRequirement))
                {
                    var currentUser = filterContext.HttpContext.GetCurrentUser();
                    // A read failure is reported as AuthenticationFailed when no current user
                    // resolves, and as NoPermissionToAccess when one does.
                    if (currentUser is null)
                    {
                        var errorResponse = AuthorizationResponseObject.Fail(organizationId, RpErrorTypes.AuthenticationFailed);
                        filterContext.Result = new JsonResult(errorResponse);
                        return;
                    }
                    
                    var errorResponse2 = AuthorizationResponseObject.Fail(organizationId, RpErrorTypes.NoPermissionToAccess);
                    filterContext.Result = new JsonResult(errorResponse2);
                    return;
                }

                if (failures.Any(r => r is ShortcutKeyWriteRequirement))
                {
                    var errorResponse = AuthorizationResponseObject.Fail(organizationId, RpErrorTypes.ViewOnlyFilesystem);
                    filterContext.Result = new JsonResult(errorResponse);
                    return;
                }

                // Both flags are computed first because they share one response. When both failed,
                // RequestType becomes PublishTemplate.
                var shortcutKeyFreemiumOverage = failures.Any(r => r is ShortcutKeyFreemiumOverageRequirement);
                var shortcutKeyFreemiumTemplatePublish = failures.Any(r => r is ShortcutKeyFreemiumTemplatePublishRequirement);
                if (shortcutKeyFreemiumOverage || shortcutKeyFreemiumTemplatePublish)
                {
                    var errorPayload = new CloudPlusCountChangeErrorPayload
                    {
                        OrganizationId = shortcutKey.SubInstanceId.ToString(),
                        RequestType = shortcutKeyFreemiumTemplatePublish
                            ? CloudPlusCountChangeRequestType.PublishTemplate
                            : CloudPlusCountChangeRequestType.ShortcutKeyCloudPlusAction
                    };
                    
                    // This overload takes no separate organization id; it travels inside the
                    // payload instead.
                    var errorResponse = AuthorizationResponseObject.Fail(
                        RpErrorTypes.CloudPlusRequired, errorPayload);
                    filterContext.Result = new JsonResult(errorResponse);
                    return;
                }

                if (failures.Any(r => r is ShortcutKeySubInstanceAuthorSeatAssignedRequirement))
                {
                    var errorResponse = AuthorizationResponseObject.Fail(organizationId, RpErrorTypes.CloudAuthorSeatRequired);
                    filterContext.Result = new JsonResult(errorResponse);
                    return;
                }

                if (failures.Any(r => r is ShortcutKeySubInstanceAuthorRoleRequirement))
                {
                    var errorResponse = AuthorizationResponseObject.Fail(organizationId, RpErrorTypes.CloudAuthorRoleRequired);
                    filterContext.Result = new JsonResult(errorResponse);
                    return;
                }
                    
                // Other failures, such as ShortcutKeyNotDeletedRequirement or
                // ShortcutKeyFreemiumConvertRequirement, get the generic fail response.
                var unknownErrorResponse = ResponseObject.Fail;
                filterContext.Result = new JsonResult(unknownErrorResponse);
                return;
            }

            // The action runs only after the policy succeeded.
            await next();
        }
    }
}
