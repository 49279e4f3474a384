/*
 * Defines five named authorization policies for shortcut keys (Read, Write, Clone, Convert and
 * PublishTemplate), and AddShortcutKeyPolicies registers all of them. Each policy is built once
 * into a static property and lists several requirements; an ASP.NET Core policy succeeds only when
 * every listed requirement is met. Read checks only that the key is not deleted and is readable.
 * The other four add write access, an author role on the sub-instance and an assigned author seat,
 * and they differ only in their last freemium requirement.
 */
namespace zalledor.Security;

using zalledor.Authentication;
using Microsoft.AspNetCore.Authorization;


internal static partial class AuthorizationPolicies
{
  public class ShortcutKey
  {
    /// <summary>
    /// Evaluates to "ShortcutKey.Read"; the class-name prefix keeps it apart from
    /// "Filesystem.Read", which uses the same member name.
    /// </summary>
    public const string Read = nameof(ShortcutKey) + "." + nameof(Read);

    static AuthorizationPolicy ReadPolicy { get; } = CreateShortcutKeyReadPolicy();

    /// <summary>
    /// This is the lightest policy: a deleted or unreadable key fails, and no role or seat is
    /// checked.
    /// </summary>
    static AuthorizationPolicy CreateShortcutKeyReadPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new ShortcutKeyNotDeletedRequirement())
      .AddRequirements(new ShortcutKeyReadRequirement())

      .Build()
      ;

      return policy;
    }

    public const string Write = nameof(ShortcutKey) + "." + nameof(Write);

    static AuthorizationPolicy WritePolicy { get; } = CreateShortcutKeyWritePolicy();

    /// <summary>
    /// Write adds write access, an author role and an assigned seat on top of Read, then ends with
    /// the current freemium overage check.
    /// </summary>
    static AuthorizationPolicy CreateShortcutKeyWritePolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new ShortcutKeyNotDeletedRequirement())
      .AddRequirements(new ShortcutKeyReadRequirement())
      .AddRequirements(new ShortcutKeyWriteRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorRoleRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorSeatAssignedRequirement())
      .AddRequirements(new ShortcutKeyFreemiumOverageRequirement())
      .Build()
      ;

      return policy;
    }

    public const string Clone = nameof(ShortcutKey) + "." + nameof(Clone);

    static AuthorizationPolicy ClonePolicy { get; } = CreateShortcutKeyClonePolicy();

    /// <summary>
    /// Clone keeps the same chain as Write, except that the last step checks future overage instead
    /// of current overage.
    /// </summary>
    static AuthorizationPolicy CreateShortcutKeyClonePolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new ShortcutKeyNotDeletedRequirement())
      .AddRequirements(new ShortcutKeyReadRequirement())
      .AddRequirements(new ShortcutKeyWriteRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorRoleRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorSeatAssignedRequirement())
      .AddRequirements(new ShortcutKeyFreemiumFutureOverageRequirement())
      .Build()
      ;

      return policy;
    }

    public const string Convert = nameof(ShortcutKey) + "." + nameof(Convert);

    static AuthorizationPolicy ConvertPolicy { get; } = CreateShortcutKeyConvertPolicy();

    /// <summary>
    /// Convert replaces the final freemium step with a requirement specific to conversion.
    /// </summary>
    static AuthorizationPolicy CreateShortcutKeyConvertPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new ShortcutKeyNotDeletedRequirement())
      .AddRequirements(new ShortcutKeyReadRequirement())
      .AddRequirements(new ShortcutKeyWriteRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorRoleRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorSeatAssignedRequirement())
      .AddRequirements(new ShortcutKeyFreemiumConvertRequirement())
      
      .Build()
      ;

      return policy;
    }

    public const string PublishTemplate = nameof(ShortcutKey) + "." + nameof(PublishTemplate);

    static AuthorizationPolicy PublishTemplatePolicy { get; } = CreateShortcutKeyTemplatePublishPolicy();

    /// <summary>
    /// The factory is named TemplatePublish while the constant and property use PublishTemplate;
    /// both refer to this one policy.
    /// </summary>
    static AuthorizationPolicy CreateShortcutKeyTemplatePublishPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new ShortcutKeyNotDeletedRequirement())
      .AddRequirements(new ShortcutKeyReadRequirement())
      .AddRequirements(new ShortcutKeyWriteRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorRoleRequirement())
      .AddRequirements(new ShortcutKeySubInstanceAuthorSeatAssignedRequirement())
      .AddRequirements(new ShortcutKeyFreemiumTemplatePublishRequirement())
      
      .Build()
      ;

      return policy;
    }

    /// <summary>
    /// Only names registered here can be resolved by policy name; the static policies are built on
    /// type initialization whether or not they are added.
    /// </summary>
    public static void AddShortcutKeyPolicies(AuthorizationBuilder builder)
    {
      builder.AddPolicy(Read, ReadPolicy);
      builder.AddPolicy(Write, WritePolicy);
      builder.AddPolicy(Clone, ClonePolicy);
      builder.AddPolicy(Convert, ConvertPolicy);
      builder.AddPolicy(PublishTemplate, PublishTemplatePolicy);
    }
  }
}
