/*
 * Sends CloudFront cache invalidations for a list of paths. It does nothing on-premises or when no
 * distribution id is known, and it logs any failure from the AWS call instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Amazon.CloudFront.Model;
using ValdeRo.Utility;

namespace ValdeRo.Config.Utils; 

public static class CloudFrontUtil {
  public static Task InvalidatePath(string path, string? distributionId = null) {
    // A null id falls back to the main configured distribution.
    distributionId ??= AxConfig.Current.CloudfrontDistributionId;
    return InvalidatePaths(new[] { path }, distributionId);
  }

  public static async Task InvalidatePaths(string[] paths, string? distributionId) {
    if (AxConfig.ON_PREM || string.IsNullOrEmpty(distributionId)) {
      return;
    }

    try {
      using var cfClient = AwsHelpers.CloudFrontClient();
      // The current UTC tick count serves as the caller reference, which CloudFront uses to tell
      // separate invalidation requests apart.
      var invalidationBatch = new InvalidationBatch(
        new Paths {
          Items = paths.ToList(),
          Quantity = paths.Length
        },
        DateTime.UtcNow.Ticks.ToString());

      var invalidationRequest = new CreateInvalidationRequest(distributionId, invalidationBatch);
      await cfClient.CreateInvalidationAsync(invalidationRequest);
    } catch (Exception ex) {
      Log.Error("Unable to invalidate CloudFront paths", ex);
    }
  }

  public static string? GetPageThumbnailsInvalidationPath(string? shortcut) {
    return "/gsc/" + shortcut + "/thumbnails/*";
  }

  public static Task InvalidatePrototypeCachePaths(string[] paths) {
    var distributionId = AxConfig.Current.PrototypeCacheCloudfrontDistributionId;
    if (string.IsNullOrEmpty(distributionId)) {
      Log.Error("Undefined prototype cache cloudfront distribution");
      return Task.CompletedTask;
    }
    return InvalidatePaths(paths, distributionId);
  }
}
