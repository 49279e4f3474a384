/*
 * Extension helpers that check and resolve the requirements still pending in an authorization
 * handler context, either by a specific instance or by requirement type.
 */
using System.Linq;

using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

public static class AuthorizationHandlerContextExtensions {
  public static bool HasPending<TRequirement>( this AuthorizationHandlerContext context, TRequirement requirement )
    where TRequirement : IAuthorizationRequirement => context.PendingRequirements.Contains( requirement );

  /// <summary>
  /// Matching uses the requirement's equality, so a requirement that was never added to the context
  /// also counts as met.
  /// </summary>
  public static bool HasMet<TRequirement>( this AuthorizationHandlerContext context, TRequirement requirement )
    where TRequirement : IAuthorizationRequirement => !context.PendingRequirements.Contains( requirement );

  /// <summary>
  /// True when no pending requirement is of type TRequirement, including when the context never had
  /// one of that type.
  /// </summary>
  public static bool HasMet<TRequirement>( this AuthorizationHandlerContext context )
    where TRequirement : IAuthorizationRequirement => !context.PendingRequirements
                                                               .OfType<TRequirement>()
                                                               .Any();

  /// <summary>
  /// Succeeds each pending requirement of type TRequirement; when none are pending, nothing
  /// happens.
  /// </summary>
  public static void SucceedOfType<TRequirement>( this AuthorizationHandlerContext context )
    where TRequirement : IAuthorizationRequirement {
    foreach (var requirement in context.PendingRequirements.OfType<TRequirement>()) {
      context.Succeed(requirement);
    }
  }
}
