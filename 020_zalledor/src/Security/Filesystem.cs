namespace zalledor.Security;

using zalledor.Authentication;
using Microsoft.AspNetCore.Authorization;

using ValdeRo.Model.NH;


internal static partial class AuthorizationPolicies
{
  /// <summary>
  /// Names are the class name plus the member, e.g. "Filesystem.Write". The prefix keeps this apart
  /// from SubInstance.CreateCloudPlusProject, and a repeated name would replace the earlier policy.
  /// </summary>
  public class Filesystem
  {
    /// <summary>
    /// Create or import an item within a project bundle.
    /// Intercepts this action in web forms to perform Cloud Plus validation.
    /// Cloud Plus sits on top of Connect 1 and implements things like service plans, premium services, and remote media uploads.
    /// </summary>
    public const string CreateCloudPlusProject = nameof(Filesystem) + "." + nameof(CreateCloudPlusProject);

    /// <summary>
    /// Write in any way, examples include:
    /// - rename, edit description or introduction
    /// - edit your own comments
    /// - check in files
    /// - etc.
    /// There is not much generalization needed here, however, since authorization for each scenario uses different policies.
    /// Just here for completeness.
    /// </summary>
    public const string Write = nameof(Filesystem) + "." + nameof(Write);

    /// <summary>
    /// See the workspace and its content, e.g. search it.
    /// </summary>
    public const string Read = nameof(Filesystem) + "." + nameof(Read);

    static AuthorizationPolicy CreateFilesystemCreateCloudPlusProjectPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new FilesystemNotDeletedRequirement())
      .AddRequirements(new FilesystemWriteRequirement())
      .AddRequirements(new FilesystemAuthorRoleRequirement())
      .AddRequirements(new FilesystemAuthorSeatAssignedRequirement())
      .AddRequirements(new FilesystemFreemiumOverageRequirement())
      .Build()
      ;

      return policy;
    }

    /// <summary>
    /// Same requirements as the registered policy, except that the overage check is given the file
    /// type. It is built on every call and never registered by name.
    /// </summary>
    public static AuthorizationPolicy CreateFilesystemCreateCloudPlusProjectPolicy(FileType fileType)
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new FilesystemNotDeletedRequirement())
      .AddRequirements(new FilesystemWriteRequirement())
      .AddRequirements(new FilesystemAuthorRoleRequirement())
      .AddRequirements(new FilesystemAuthorSeatAssignedRequirement())
      .AddRequirements(new FilesystemFreemiumOverageRequirement(fileType))
      .Build()
      ;

      return policy;
    }

    /// <summary>
    /// Only checks that the item is not deleted and is writable. There is no role, seat or overage
    /// requirement.
    /// </summary>
    static AuthorizationPolicy CreateFilesystemWritePolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new FilesystemNotDeletedRequirement())
      .AddRequirements(new FilesystemWriteRequirement())

      .Build()
      ;

      return policy;
    }

    static AuthorizationPolicy CreateFilesystemReadPolicy()
    {
      var policy = new AuthorizationPolicyBuilder()
      .AddRequirements(new FilesystemNotDeletedRequirement())
      .AddRequirements(new FilesystemReadRequirement())
      .Build()
      ;

      return policy;
    }

    public static void AddFilesystemPolicies(AuthorizationBuilder builder)
    {
      builder.AddPolicy(CreateCloudPlusProject, CreateFilesystemCreateCloudPlusProjectPolicy());
      builder.AddPolicy(Write, CreateFilesystemWritePolicy());
      builder.AddPolicy(Read, CreateFilesystemReadPolicy());
    }
  }
}
