/*
 * Serves project page lists and revision manifests for repositories. Page requests go to a
 * provider built per shortcut by an injected factory. A manifest is JSON stored under the
 * repository base path plus a revision number. GetManifest resolves the revision, downloads and
 * deserializes the manifest with retries, and can give key entries either signed storage URLs or
 * CDN URLs, chosen by a static flag. GetVersionAtRevision reuses the same download.
 */
using System.Globalization;
using Newtonsoft.Json;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Utils;

namespace zalledor.Services;

public interface IPrototypeService {
	#region Pages

	Task<List<ProjectPage>> GetPages(ShortcutKey shortcut);

	#endregion

    #region Manifest

	Task<Manifest> GetManifest(Repository repo, int revision, ISession? session = null, bool getUrl = false, int rprevision = -1, bool dropSession = false, int retryTimes = 5, int timeoutMs = 501);

    #endregion
}

public class PrototypeService : IPrototypeService {
    #region Fields

    /// <summary>
    /// Static switch shared by every instance: when true, GetManifest assigns storage file URLs
    /// instead of CDN URLs.
    /// </summary>
    public static bool        LocalTestingAndCloud;
    /// <summary>
    /// The factory is invoked on every GetPages call, so the provider can differ per shortcut.
    /// </summary>
    private readonly Func<ShortcutKey, IPagesProvider> _PagesProvider;
    private readonly DbSessionManager  _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public PrototypeService(Func<ShortcutKey, IPagesProvider> pagesProviderFactory, DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor) {
        _PagesProvider            = pagesProviderFactory;
        _DbSessionManager         = dbSessionManager;
        _HttpContextAccessor      = httpContextAccessor;
    }

    #endregion
    #region Pages

    public Task<List<ProjectPage>> GetPages(ShortcutKey shortcut) {
        return _PagesProvider(shortcut).GetPagesAsync(shortcut);
    }

    #endregion

    #region Manifest

    public async Task<Manifest> GetManifest(Repository repo, int revision, ISession? session = null, bool getUrl = false, int rprevision = -1, bool dropSession = false, int retryTimes = 5, int timeoutMs = 501) {
        try {
            // -1 means the latest revision, read with the caller's session or the current one. A
            // repo with no revisions resolves to 0, which returns the empty manifest below without
            // any download.
            if (revision == -1) {                
                Revision? revObj = Revision.GetMaxRevision(session ?? _DbSessionManager.Current(), repo.Id);
                revision = revObj == null ? 0 : revObj.Number;
            }
            if (revision == 0) {
                return new Manifest {
                    RepositoryId  = repo.Id,
                    Revision      = 0,
                    KeyInfos      = new Dictionary<string, KeyInfo>()
                };
            }

            var repoBasPath = repo.S3TripletBasePath + "/";
            // Cleanup runs after the latest-revision lookup above, which needs the session, and
            // before the storage download.
            if (dropSession) {
                _DbSessionManager.Cleanup();
            }
            
            var retVal = await GetVersionsManifestAtPath($"{repoBasPath}{revision}", retryTimes, timeoutMs).ConfigureAwait(false);
            
            if (getUrl) {

                var context = _HttpContextAccessor.HttpContext;
                // The older manifest is fetched only when rprevision is positive. Otherwise it
                // stays null, the filter below is true for every key, and all keys get a URL.
                Manifest? rpManifest = rprevision > 0 ? await GetVersionsManifestAtPath($"{repoBasPath}{rprevision}", retryTimes, timeoutMs).ConfigureAwait(false) : null;
                
                
                //asign url to all new KeyInfos where KeyInfos with the same Revision and Key in both manifests will be ignored
                foreach (var keyInfo in retVal.KeyInfos.Values.Where(k => rpManifest?.GetKeyInfo(k.Key)?.Revision != k.Revision)) {
                    // Keys whose revision matches the older manifest keep their Url untouched. For
                    // example, with rprevision 7, key a at revision 5 in both manifests is
                    // skipped, while b at 8 here and 6 there gets a URL. The path uses the key's
                    // own revision, not the requested one.
                    var key        = $"{repoBasPath}{keyInfo.Revision}/{keyInfo.Key}";
                    var token      = PrototypeUtil.GenerateToken(key);
                    var staticUrl  = context.GetStaticContentUrl();
                    var url        = context.ToVersionsCdnUrl($"/versions/GetPackageFromKey/{key}?token={token}");
                    keyInfo.Url     = LocalTestingAndCloud ? await Utility.RetryFunc(() => Task.FromResult(AxStorage.GetFileUrl(AxConfig.Current.VersionsDataBucket, repoBasPath + keyInfo.Revision + "/" + keyInfo.Key, 60 * 60 * 1, ContentDisposition.Inline)),retryTimes, timeoutMs) : url;
                }

            }
            return retVal;
            
        }
        catch (Exception e) {
            // Logs the revision as resolved (not -1), then rethrows with the original stack.
            PrototypeUtil.LogVersionsErrorWithId(e, "VC.InternalGetManifest", null, revision.ToString(CultureInfo.InvariantCulture));
            throw;
        }
    }

    internal static async Task<AxVersion?> GetVersionAtRevision(ShortcutKey shortcutKey, int revision) {
        var repoBasePath = shortcutKey.Repository.S3TripletBasePath;
        var manifestPath = $"{repoBasePath}/{revision}";
        var manifest    = await GetVersionsManifestAtPath(manifestPath, 5, 501);
        // Takes the first key ending in .version. For example, 1.4.2.version yields 1.4.2; if no
        // such key exists, the result is null.
        var key         = manifest.KeyInfos.Keys.FirstOrDefault(k => k.EndsWith(".version"));
        return key == null ? null : new AxVersion(key.Split(".version").First());
    }

    /// <summary>
    /// Retries the storage read, then deserializes the JSON with Newtonsoft.
    /// </summary>
    internal static async Task<Manifest> GetVersionsManifestAtPath(string manifestPath, int retryTimes = 3, int timeoutMs = 500) {
		var content = await Utility.RetryFunc(() => AxStorage.DownloadFileToStringAsync(AxConfig.Current.VersionsManifestBucket, manifestPath), retryTimes, timeoutMs);
        var data = JsonConvert.DeserializeObject<Manifest>(content);

        return data;
    }

    #endregion
}
