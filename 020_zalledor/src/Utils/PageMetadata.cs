/*
 * Builds Open Graph tags and oEmbed data for a shared prototype page. Each public overload first
 * narrows its input to one page: from the URL's "id" query value, from an explicit page id, or
 * from a package id. GetPageOrDefault then loads the pages through IPrototypeService and picks the
 * matching page, or the first page if none matches. The private builders check the page URL's host
 * against the current request and return null if that check fails; otherwise they fill in the
 * title and thumbnail. OpenGraphMetadata renders its values as meta tags, while OEmbedMetadata
 * carries JSON property names for serialization.
 */
using System.Text;
using System.Text.Encodings.Web;
using zalledor.Infrastructure;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Shared.Models;
using ValdeRo.Shared.Models.Expo;
using zalledor.Controllers;
using zalledor.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using FileType = ValdeRo.Model.NH.FileType;

namespace zalledor.Utils;

public class PageMetadata
{
    private readonly IPrototypeService _PrototypeService;
    private readonly IHttpContextAccessor _HttpContextAccessor;
    private readonly Current _Current;
    private readonly DbDapper _Db;

    public PageMetadata(IPrototypeService prototypeService, IHttpContextAccessor httpContextAccessor, Current current, DbDapper db)
    {
        _PrototypeService = prototypeService;
        _HttpContextAccessor = httpContextAccessor;
        _Current = current;
        _Db = db;
    }

    /// <summary>
    /// The page id comes from the URL's query, so a URL without an id value falls back to the first
    /// page of the prototype.
    /// </summary>
    public async Task<OpenGraphMetadata> GetOpenGraphMetadata(ShortcutKey shortcutKey, String pageUrl)
    {
        var pageId = GetPageId(pageUrl);

        var openGraphData = await GetOpenGraphMetadata(shortcutKey, pageUrl, pageId);

        return openGraphData;
    }

    public async Task<OpenGraphMetadata> GetOpenGraphMetadata(ShortcutKey shortcutKey, String pageUrl, String? pageId)
    {
        var (ProjectPage, IsDirectPage) = await GetPageOrDefault(shortcutKey, pageId);

        var openGraphData = await GetOpenGraphMetadata(shortcutKey, pageUrl, ProjectPage, IsDirectPage);

        return openGraphData;
    }

    /// <summary>
    /// A null package id defers to the id query value in the URL instead.
    /// </summary>
    public async Task<OpenGraphMetadata> GetOpenGraphMetadata(ShortcutKey shortcutKey, String pageUrl, Guid? packageId)
    {
        if (packageId is null)
        {
            var openGraphData = await GetOpenGraphMetadata(shortcutKey, pageUrl);

            return openGraphData;
        }

        var (ProjectPage, IsDirectPage) = await GetPageOrDefault(shortcutKey, packageId.Value);

        var actualOpenGraphData = await GetOpenGraphMetadata(shortcutKey, pageUrl, ProjectPage, IsDirectPage);

        return actualOpenGraphData;
    }

    /// <summary>
    /// Returns null when there is no HttpContext or the URL host is not allowed; otherwise Title
    /// and ThumbnailUrl come from the chosen page.
    /// </summary>
    private async Task<OpenGraphMetadata?> GetOpenGraphMetadata(ShortcutKey shortcutKey, String pageUrl, ProjectPage? page, Boolean isDirectPage = false)
    {
        var isValidPageUrl = await IsValidPageUrl(pageUrl);

        if (!isValidPageUrl)
        {
            return null;
        }

        OpenGraphMetadata openGraphData = new()
        {
            Title = GetTitle(shortcutKey, page, isDirectPage),
            PageUrl = pageUrl,
            ThumbnailUrl = await GetThumbnailUrl(shortcutKey, page)
        };

        return openGraphData;
    }

    public async Task<OEmbedMetadata?> GetOEmbedMetadata(ShortcutKey shortcutKey, String pageUrl)
    {
        var pageId = GetPageId(pageUrl);

        var oEmbedData = await GetOEmbedMetadata(shortcutKey, pageUrl, pageId);

        return oEmbedData;
    }

    public async Task<OEmbedMetadata?> GetOEmbedMetadata(ShortcutKey shortcutKey, String pageUrl, String? pageId)
    {
        var (ProjectPage, IsDirectPage) = await GetPageOrDefault(shortcutKey, pageId);

        var oEmbedData = await GetOEmbedMetadata(shortcutKey, pageUrl, ProjectPage, IsDirectPage);

        return oEmbedData;
    }

    /// <summary>
    /// Unlike the Open Graph overload, packageId here is not nullable, so there is no fallback to
    /// the URL's id.
    /// </summary>
    public async Task<OEmbedMetadata?> GetOEmbedMetadata(ShortcutKey shortcutKey, String pageUrl, Guid packageId)
    {
        var (ProjectPage, IsDirectPage) = await GetPageOrDefault(shortcutKey, packageId);

        var oEmbedData = await GetOEmbedMetadata(shortcutKey, pageUrl, ProjectPage, IsDirectPage);

        return oEmbedData;
    }

    private async Task<OEmbedMetadata?> GetOEmbedMetadata(ShortcutKey shortcutKey, String pageUrl, ProjectPage? page, Boolean isDirectPage = false)
    {
        var isValidPageUrl = await IsValidPageUrl(pageUrl);

        if (!isValidPageUrl)
        {
            return null;
        }

        var httpContext = _HttpContextAccessor.HttpContext;
        // The iframe is 800 by 450, matching the Width and Height defaults on OEmbedMetadata.
        OEmbedMetadata oEmbedData = new()
        {
            Title = GetTitle(shortcutKey, page, isDirectPage),
            ProviderUrl = httpContext is null ? null : HostUrlFunctions.GetAxShareHostSecureUrlForSubInstance(httpContext),
            Html = "<iframe style=\"border: none;\" height=\"450\" width=\"800\" src=\"" + UrlUtil.EncodeIllegalCharacters(pageUrl) + "\"></iframe>",
            ThumbnailUrl = await GetThumbnailUrl(shortcutKey, page)
        };

        return oEmbedData;
    }

    /// <summary>
    /// Returns null for a relative or malformed URL, and for a query of ?id=abc returns "abc". When
    /// id appears more than once, the StringValues conversion joins the values with commas.
    /// </summary>
    private String? GetPageId(String pageUrl)
    {
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var query = QueryHelpers.ParseQuery(uri.Query);
        if (query.TryGetValue("id", out var pageId))
        {
            return pageId;
        }

        return null;
    }

    /// <summary>
    /// Matches on OriginalId. With no match, the first page is returned and isDirectPage is false,
    /// so the title carries no page name. An empty or null page list yields (null, false).
    /// </summary>
    private async Task<(ProjectPage? actualPage, Boolean isDirectPage)> GetPageOrDefault(ShortcutKey shortcutKey, Guid packageId)
    {
        var projectPages = await _PrototypeService.GetPages(shortcutKey);
        if (projectPages is null || !projectPages.Any())
        {
            return (null, false);
        }

        var packageIdMatch = projectPages.FirstOrDefault(x => x.OriginalId == packageId);

        var isDirectPage = packageIdMatch is not null;

        packageIdMatch ??= projectPages.First();

        return (packageIdMatch, isDirectPage);
    }

    /// <summary>
    /// Ids are compared ignoring case, so pageId "ABC" matches a page with Id "abc". An empty or
    /// unmatched id yields the first page with isDirectPage false.
    /// </summary>
    private async Task<(ProjectPage? actualPage, Boolean isDirectPage)> GetPageOrDefault(ShortcutKey shortcutKey, String? pageId)
    {
        var projectPages = await _PrototypeService.GetPages(shortcutKey);
        if (projectPages is null || !projectPages.Any())
        {
            return (null, false);
        }

        ProjectPage? pageIdMatch = null;
        var isDirectPage = false;

        if (!String.IsNullOrEmpty(pageId))
        {
            pageIdMatch = projectPages.FirstOrDefault(x => x.Id.Equals(pageId, StringComparison.OrdinalIgnoreCase));

            isDirectPage = pageIdMatch is not null;
        }

        pageIdMatch ??= projectPages.First();

        return (pageIdMatch, isDirectPage);
    }

    /// <summary>
    /// Returns an empty string, not null, when there is no page or the page has no thumbnails;
    /// OpenGraphMetadata then omits og:image, while oEmbed sends an empty thumbnail_url.
    /// </summary>
    private async Task<String?> GetThumbnailUrl(ShortcutKey shortcutKey, ProjectPage? page)
    {
        if (page is null)
        {
            return String.Empty;
        }

        if (!page.Thumbnails.Any())
        {
            return String.Empty;
        }

        // For Expo projects, the image path is built from the artboard whose Id, as a string,
        // equals the page Id, using that artboard's current revision asset manifest; if no
        // artboard matches, the result is empty.
        if (shortcutKey.Type is FileType.Expo)
        {
            var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
            var artboards = await ExpoArtboard.GetByProject(_Db, project.Id, false);
            var artboard = artboards.FirstOrDefault(a => a.Id.ToString() == page.Id);
            if (artboard is null)
            {
                return String.Empty;
            }

            var artboardAssetManifest = await Artboard.GetArtboardAssetManifest(project.Id, artboard.Id, artboard.CurrentRevisionNumber);
            var imageAsset = artboardAssetManifest.ArtboardAsset;
            var expoImagePath = ExpoController.GetExpoImagePath(project.Id, shortcutKey.Shortcut, artboard.Id, artboard.CurrentRevisionNumber, imageAsset, isThumbnail: true);

            return _HttpContextAccessor.HttpContext.NormalizeUrl(_Current.PublicProjectResxCdnBaseUrl + expoImagePath);
        }

        // All other file types use a fixed path under the CDN base,
        // /gsc/{shortcut}/thumbnails/{pageId}.png, passed through NormalizeUrl.
        var httpContext = _HttpContextAccessor.HttpContext;

        return httpContext.NormalizeUrl($"{_Current.PublicProjectResxCdnBaseUrl}/gsc/{shortcutKey.Shortcut}/thumbnails/{page.Id}.png");
    }

    /// <summary>
    /// With shortcut name "Shop" and a direct page named "Home", the title is "Shop - Home";
    /// otherwise it is the shortcut name alone.
    /// </summary>
    private String GetTitle(ShortcutKey shortcutKey, ProjectPage? page = null, Boolean isDirectPage = false)
    {
        var title = shortcutKey.Name;
        if (isDirectPage && page != null)
        {
            title += $" - {page.Name}";
        }

        return title;
    }

    /// <summary>
    /// Without an HttpContext, no host can be checked, so the URL is rejected and both metadata
    /// builders return null.
    /// </summary>
    private async Task<Boolean> IsValidPageUrl(String pageUrl)
    {
        var httpContext = _HttpContextAccessor.HttpContext;

        if (httpContext is null)
        {
            return false;
        }

        var isValidHost = await HostUrlFunctions.VerifyAllowedHostsAsync(httpContext.Request, pageUrl);

        return isValidHost;
    }
}

public class OpenGraphMetadata
{
    public String SiteName
    {
        get;
        set;
    } = "Quaratia Cloud";

    public String? Title
    {
        get;
        set;
    }

    public String Type
    {
        get;
        set;
    } = "website";

    public String? PageUrl
    {
        get;
        set;
    }

    public String Description
    {
        get;
        set;
    } = "Created with Quaratia RP";

    public String? ThumbnailUrl
    {
        get;
        set;
    }

    /// <summary>
    /// Tags are written one per line in a fixed order, and null or empty values are skipped, so an
    /// empty ThumbnailUrl yields no og:image tag.
    /// </summary>
    public String ToHtmlString()
    {
        var sb = new StringBuilder();

        AddMetaProperty(sb, "og:site_name", SiteName);
        AddMetaProperty(sb, "og:type", Type);
        AddMetaProperty(sb, "og:title", Title);
        AddMetaProperty(sb, "og:description", Description);
        AddMetaProperty(sb, "og:url", PageUrl, urlEncode: true);
        AddMetaProperty(sb, "og:image", ThumbnailUrl, urlEncode: true);

        return sb.ToString();
    }

    private static void AddMetaProperty(StringBuilder target, String name, String? value, Boolean urlEncode = false)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // URL values go through UrlUtil.EncodeIllegalCharacters, and all other values through
        // HtmlEncoder, before being placed in the content attribute.
        var content = urlEncode ? UrlUtil.EncodeIllegalCharacters(value!) : HtmlEncoder.Default.Encode(value!);
        target.AppendLine($"<meta property=\"{name}\" content=\"{content}\" />");
    }
}

/// <summary>
/// The JsonProperty attributes map the properties to the oEmbed response field names, so
/// Newtonsoft.Json writes snake_case keys such as thumbnail_url.
/// </summary>
public class OEmbedMetadata
{
    [JsonProperty("version")]
    public String Version
    {
        get;
        set;
    } = "1.0";

    [JsonProperty("type")]
    public String Type
    {
        get;
        set;
    } = "rich";

    [JsonProperty("title")]
    public String? Title
    {
        get;
        set;
    }

    [JsonProperty("provider_name")]
    public String ProviderName
    {
        get;
        set;
    } = "Quaratia Cloud";

    [JsonProperty("provider_url")]
    public String? ProviderUrl
    {
        get;
        set;
    }

    /// <summary>
    /// oEmbed measures cache_age in seconds, so 3600 asks consumers to cache the response for one
    /// hour.
    /// </summary>
    [JsonProperty("cache_age")]
    public Int32 CacheAge
    {
        get;
        set;
    } = 3600;

    [JsonProperty("html")]
    public String? Html
    {
        get;
        set;
    }

    [JsonProperty("width")]
    public Int32 Width
    {
        get;
        set;
    } = 800;

    [JsonProperty("height")]
    public Int32 Height
    {
        get;
        set;
    } = 450;

    [JsonProperty("thumbnail_url")]
    public String? ThumbnailUrl
    {
        get;
        set;
    }
}
