/*
 * Defines two authorization policies, one for moving filesystem items and one for migrating
 * workspaces, each holding a single freemium overage requirement. Each policy is built once into a
 * static property when the class is first used. AddMoveFilesystemItemsAuthorizationPolicies then
 * registers both on an AuthorizationBuilder under their name constants.
 */
namespace zalledor.Security;

using zalledor.Authentication;
using Microsoft.AspNetCore.Authorization;

using ValdeRo.Model.NH;


internal static partial class AuthorizationPolicies
{
  public class MoveFilesystemItemsOperation
  {
    /// <summary>
    /// Evaluates to "MoveFilesystemItemsOperation.Move"; nameof ties the string to the type and
    /// member names.
    /// </summary>
    public const string Move = nameof(MoveFilesystemItemsOperation) + "." + nameof(Move);

    /// <summary>
    /// The static initializer runs once, so this one policy instance is what AddPolicy receives.
    /// </summary>
    static AuthorizationPolicy MovePolicy { get; } = CreateMoveFilesystemItemsPolicy();

    static AuthorizationPolicy CreateMoveFilesystemItemsPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new FreemiumOverageRequirement())
      
      .Build()
      ;

      return policy;
    }

    public const string MigrateWorkspaces = nameof(MoveFilesystemItemsOperation) + "." + nameof(MigrateWorkspaces);

    static AuthorizationPolicy MigrateWorkspacesPolicy { get; } = CreateMigrateWorkspacesPolicy();

    /// <summary>
    /// Migration uses its own overage requirement type instead of the one that guards Move.
    /// </summary>
    static AuthorizationPolicy CreateMigrateWorkspacesPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new MigrateWorkspacesFreemiumOverageRequirement())
      
      .Build()
      ;

      return policy;
    }

    public static void AddMoveFilesystemItemsAuthorizationPolicies(AuthorizationBuilder builder)
    {
      builder.AddPolicy(Move, MovePolicy);
      builder.AddPolicy(MigrateWorkspaces, MigrateWorkspacesPolicy);
    }
  }
}
