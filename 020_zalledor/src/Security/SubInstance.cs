/*
 * Defines a single sub-instance authorization policy, CreateCloudPlusProject. It requires that the
 * sub-instance is not deleted, that it passes the freemium overage check, and that the user holds
 * an author role with an assigned seat. AddSubInstancePolicies registers it on an
 * AuthorizationBuilder.
 */
namespace zalledor.Security;

using zalledor.Authentication;
using Microsoft.AspNetCore.Authorization;


internal static partial class AuthorizationPolicies
{
  public class SubInstance
  {
    /// <summary>
    /// Evaluates to "SubInstance.CreateCloudPlusProject", distinct from
    /// "Filesystem.CreateCloudPlusProject".
    /// </summary>
    public const string CreateCloudPlusProject = nameof(SubInstance) + "." + nameof(CreateCloudPlusProject);

    static AuthorizationPolicy CreateCloudPlusProjectPolicy { get; } = CreateSubInstanceCreateCloudPlusProjectPolicy();

    static AuthorizationPolicy CreateSubInstanceCreateCloudPlusProjectPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new SubInstanceNotDeletedRequirement())
      .AddRequirements(new SubInstanceFreemiumOverageRequirement())
      .AddRequirements(new SubInstanceAuthorRoleRequirement())
      .AddRequirements(new SubInstanceAuthorSeatAssignedRequirement())

      .Build()
      ;

      return policy;
    }

    public static void AddSubInstancePolicies(AuthorizationBuilder builder)
    {
      builder.AddPolicy(CreateCloudPlusProject, CreateCloudPlusProjectPolicy);
    }
  }
}
