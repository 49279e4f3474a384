/*
 * Builds the host, client, prototype, password-reset and email URLs for a request, choosing
 * between the plain cloud configuration and a per-request sub-instance. The active sub-instance is
 * kept in HttpContext.Items, and so are the request's port and scheme when on-prem match-protocol
 * mode is on. Setters write these items, and most Get* helpers read them before falling back to
 * AxConfig.Current. Scoped swaps go through a disposable that restores the previous sub-instance.
 * VerifyAllowedHostsAsync reuses the current secure URL to widen a CORS policy, then checks the
 * request, the referer and an optional URL against it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Profiling;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using ValdeRo.Shared;
using ValdeRo.Shared.Models;

namespace zalledor.Utils
{
  public static class HostUrlFunctions
  {
    /// <summary>
    /// These Items keys are shared by the setters and getters below. The port is stored boxed and
    /// read back with as int?, so a value of another type under this key reads as absent.
    /// </summary>
    private const string SUB_INSTANCE_OBJECT_KEY_NAME = "SubInstanceObj";
    private const string DYNAMIC_PORT_KEY_NAME = "CurrentPort";
    private const string SCHEME_KEY_NAME = "CurrentScheme";

    /// <summary>
    /// Accepts only a default instance. The stored copy keeps the id, name and guest flags, but
    /// sets DomainPrefix to the configured host or, when none is defined, to the request's host
    /// name. It also sets its type to SubInstance, so it reads like any other sub-instance.
    /// </summary>
    public static void SetOnPremInstanceObject(this HttpContext context, SubInstance subInstance)
    {
      if (!subInstance.IsDefaultInstance)
      {
        throw new ArgumentException("Attempted to set a non-OnPrem SubInstance object as current OnPrem instance object", nameof (subInstance));
      }
      else
      {
        string onPremSubDomain = AxConfig.Current.AxShareHostDefined ? AxConfig.Current.AxShareHost : context.Request.Host.Host;

        // SPECIAL CASE: When using MatchProtocolMode we need to capture the port number before reverting to the default instance
        // for use by the Client App. Otherwise we lose the dynamic port value.
        if (AxConfig.Current.MatchProtocolMode)
        {
          if (AxConfig.Current.HttpPortDefined)
          {
            // A configured HTTP port takes precedence and forces the http scheme, even on a secure
            // request.
            context.Items[DYNAMIC_PORT_KEY_NAME] = AxConfig.Current.HttpPort;
            context.Items[SCHEME_KEY_NAME] = "http";
          }
          else
          {
            // When the Host header has no explicit port, the default for the detected scheme is
            // used, so a secure request without a port stores 443 with https.
            context.Items[DYNAMIC_PORT_KEY_NAME] = context.Request.Host.Port ?? (context.Request.IsSecure(true) ? 443 : 80);
            context.Items[SCHEME_KEY_NAME] = context.Request.IsSecure(true) ? "https" : "http";
          }
        }

        // populate the context with the OnPrem site like any sub instance
        context.Items[SUB_INSTANCE_OBJECT_KEY_NAME] = new SubInstance
        {
          Id = subInstance.Id,
          DomainPrefix = onPremSubDomain,
          GuestAllowGuestCreation = subInstance.GuestAllowGuestCreation,
          MemberAllowGuestCreation = subInstance.MemberAllowGuestCreation,
          DisableAi = subInstance.DisableAi,
          Type = SubInstance.SubInstanceType.SubInstance,
          Name = subInstance.Name
        };
      }
    }

    /// <summary>
    /// Dispose the result to put back whatever sub-instance was current before this call.
    /// </summary>
    public static IDisposable UseSubInstanceContext(this HttpContext context, SubInstance domain)
    {
      return new SubInstanceContext(context, domain);
    }

    public static IDisposable UseCloudContext(this HttpContext context)
    {
      // Null clears the item for the scope through SetSubInstanceObject, because
      // SetInstanceObjectForContext needs a non-null domain.
      return new SubInstanceContext(context, null); // forget that we are a subinstance
    }

    /// <summary>
    /// Reads the current Items value before changing it, and Dispose writes it back through
    /// SetInstanceObjectForContext. An on-prem default original is therefore rebuilt rather than
    /// copied, and an original whose Id is Guid.Empty leaves the current value in place. Nested
    /// scopes only unwind to the outer value when disposed innermost first.
    /// </summary>
    private class SubInstanceContext : IDisposable
    {
      readonly HttpContext _HttpContext;
      readonly SubInstance _OriginalSubInstance;

      public SubInstanceContext(HttpContext httpContext, SubInstance subInstance)
      {
        _HttpContext = httpContext;
        _OriginalSubInstance = _HttpContext.GetSubInstanceObject();

        if (subInstance == null)
        {
          _HttpContext.SetSubInstanceObject(null);
        }
        else
        {
          _HttpContext.SetInstanceObjectForContext(subInstance);
        }
      }

      public void Dispose()
      {
        if (_OriginalSubInstance != null)
        {
          _HttpContext.SetInstanceObjectForContext(_OriginalSubInstance);
        }
        else
        {
          _HttpContext.SetSubInstanceObject(null);
        }
      }
    }

    /// <summary>
    /// Compares the current host, derived from the stored sub-instance, with one fixed host name.
    /// With isTesting, a second test host name also matches.
    /// </summary>
    public static bool IsQuaratiaSubInstance(this HttpContext context, bool isTesting = false)
    {
      var host = GetCurrentAxShareHost(context);
      bool at_quaratia = (host == "quaratia.quaratia.cloud") || (isTesting && host == "quaratia.testserver.local");
      return at_quaratia;
    }

    /// <summary>
    /// Private, so other code sets sub-instances through SetInstanceObjectForContext and its rules.
    /// Null clears the current sub-instance.
    /// </summary>
    private static void SetSubInstanceObject(this HttpContext context, SubInstance domain)
    {
      context.Items[SUB_INSTANCE_OBJECT_KEY_NAME] = domain;
    }

    /// <summary>
    /// Requires a non-null domain. An on-prem default instance is rebuilt by
    /// SetOnPremInstanceObject, an empty Id leaves Items unchanged, and any other domain is stored
    /// as given.
    /// </summary>
    public static void SetInstanceObjectForContext(this HttpContext context, SubInstance domain)
    {
      if (AxConfig.ON_PREM && domain.IsDefaultInstance) // for performance, this first OnPrem check is inlined
      {
        context.SetOnPremInstanceObject(domain);
      }
      else if (domain.Id == Guid.Empty)
      {
        // Do not set instance context to AxShare subinstance.
        // Allows subinstances to impersonate AxShare
      }
      else
      {
        context.SetSubInstanceObject(domain);
      }
    }

    public static SubInstance GetSubInstanceObject(this HttpContext context)
    {
      var subinstance = context.Items[SUB_INSTANCE_OBJECT_KEY_NAME] as SubInstance;
      return subinstance;
    }

    /// <summary>
    /// When no sub-instance is stored, this returns the cloud's fixed id instead of null.
    /// </summary>
    public static Guid GetSubInstanceGuid(this HttpContext context)
    {
      SubInstance subInstance = context.GetSubInstanceObject();
      if (subInstance == null)
        return SubInstance.AXSHARE_SUBINSTANCE_ID;
      else
        return subInstance.Id;
    }

    /// <summary>
    /// Null gives the configured cloud host, and an on-prem default instance already holds its full
    /// host in DomainPrefix. Otherwise the prefix is joined to the configured top-level domain, so
    /// prefix "team" with suffix ".x" gives "team.x".
    /// </summary>
    public static string GetAxShareHostForSubInstance(this HttpContext context, SubInstance subInstance)
    {
      if (subInstance == null)
      {
        return AxConfig.Current.AxShareHost;
      }

      if (AxConfig.ON_PREM && subInstance.IsDefaultInstance)
      {
        return subInstance.DomainPrefix;
      }
    
      return subInstance.DomainPrefix + AxConfig.Current.SubInstanceTopLevelDomain;
    }

    public static string GetAxShareHostUrlForSubInstance(this HttpContext context, SubInstance subInstance)
    {
      if (subInstance == null)
      {
        return AxConfig.Current.AxShareHostUrl;
      }

      string host_url = context.GetCurrentSchemePrefix() + context.GetAxShareHostForSubInstance(subInstance);

      if (context.IsUsingCustomPorts())
      {
        host_url += ":" + context.GetCurrentHttpPort();
      }
      return host_url;
    }

    /// <summary>
    /// With no sub-instance, this yields the configured cloud secure URL, or the configured host
    /// URL in match-protocol mode.
    /// </summary>
    public static string GetAxShareHostSecureUrlForSubInstance(this HttpContext context)
    {
      return context.GetAxShareHostSecureUrlForSubInstance(null);
    }

    /// <summary>
    /// In match-protocol mode this returns the plain URL, so the scheme follows the request instead
    /// of being forced to https. Otherwise a sub-instance URL uses https with the configured HTTPS
    /// port, not the stored request port.
    /// </summary>
    public static string GetAxShareHostSecureUrlForSubInstance(this HttpContext context, SubInstance subInstance)
    {
      if (AxConfig.Current.MatchProtocolMode)
            {
        return context.GetAxShareHostUrlForSubInstance(subInstance);
      }

      if (subInstance == null)
        return AxConfig.Current.AxShareHostSecureUrl;

      string host_url = "https://" + context.GetAxShareHostForSubInstance(subInstance);

      if (context.IsUsingCustomPorts())
        host_url += ":" + context.GetCurrentHttpsPort();

      return host_url;
    }

    public static string GetCurrentAxShareHost(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      return context.GetAxShareHostForSubInstance(subInstance);
    }

    public static bool IsSubInstance(this HttpContext context)
    {
      return context.GetSubInstanceObject() != null;
    }

    public static string GetCurrentAxShareHostUrl(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      return context.GetAxShareHostUrlForSubInstance(subInstance);
    }

    public static string GetCurrentAxShareHostSecureUrl(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      return context.GetAxShareHostSecureUrlForSubInstance(subInstance);
    }

    public static string GetDiskoUrl(this HttpContext context)
    {
      return context.GetCurrentAxShareHostSecureUrl();
    }

    ///<summary>
    /// Determines if the context is using custom ports. All arguments to this
    /// call will return true if explicitly specified in the application *config.json
    /// file.
    ///
    /// If not set explicitly then returns true if this request is nonstandard http / https
    /// port.
    ///</summary>
    public static bool IsUsingCustomPorts(this HttpContext context)
    {
      // A port stored by SetOnPremInstanceObject takes precedence and counts as custom when it
      // differs from its scheme's default. Any scheme other than "http" is compared with 443, so
      // 8080 with http gives true and 443 with https gives false.
      int? requestPort = context.Items[DYNAMIC_PORT_KEY_NAME] as int?;
      if (requestPort != null)
      {
        var scheme = context.Items[SCHEME_KEY_NAME] as string;
        if (scheme == "http")
          return requestPort != 80;
        return requestPort != 443;
      }
      return AxConfig.Current.UsingCustomPorts;
    }

    /// <summary>
    /// Determines the prefix string to prepend to a plain URL (i.e. no protocom)
    /// in order to connect if the request was an http/https request origin.
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public static string GetCurrentSchemePrefix(this HttpContext context)
    {
      // Falls back to http whenever SetOnPremInstanceObject has not stored a scheme.
      string scheme = context.Items[SCHEME_KEY_NAME] as string;
      if (scheme != null)
      {
        return scheme + "://";
      }
      return "http://";
    }

    /// <summary>
    /// Prefers the stored request port over the configured HTTP port, and the stored port can be
    /// 443 when the request was secure.
    /// </summary>
    public static int GetCurrentHttpPort(this HttpContext context)
    {
      int? requestPort = context.Items[DYNAMIC_PORT_KEY_NAME] as int?;
      if (requestPort != null)
        return requestPort.Value;
      return AxConfig.Current.HttpPort;
    }

    /// <summary>
    /// Reads only the configuration and never the port stored for the request.
    /// </summary>
    public static int GetCurrentHttpsPort(this HttpContext context)
    {
      return AxConfig.Current.HttpsPort;
    }

    /// <summary>
    /// A sub-instance serves static content from its own secure host URL, and only the cloud
    /// context uses the configured static-content URL.
    /// </summary>
    public static string GetStaticContentUrl(this HttpContext context)
    {
      if (context.IsSubInstance())
        return context.GetCurrentAxShareHostSecureUrl();

      return AxConfig.Current.GetStaticContentUrl();
    }

    /// <summary>
    /// Follows the same sub-instance rule as GetStaticContentUrl.
    /// </summary>
    public static string GetCloudfrontCacheUrl(this HttpContext context)
    {
      if (context.IsSubInstance())
        return context.GetCurrentAxShareHostSecureUrl();

      return AxConfig.Current.GetCloudfrontCacheUrl();
    }

    /// <summary>
    /// A sub-instance gets the plain host URL here, but the secure one in
    /// GetCurrentAccountServiceSecureUrl.
    /// </summary>
    public static string GetCurrentAccountServiceUrl(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      if (subInstance != null)
        return context.GetCurrentAxShareHostUrl();

      return AxConfig.Current.AccountServiceUrl;
    }

    public static string GetCurrentAccountServiceSecureUrl(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      if (subInstance != null)
        return context.GetCurrentAxShareHostSecureUrl();

      return AxConfig.Current.AccountServiceSecureUrl;
    }

    /// <summary>
    /// The configured client URL is used only for the cloud (null) or an on-prem default instance,
    /// and only when it is non-empty. Otherwise the client lives under "/app/" of the secure host
    /// URL.
    /// </summary>
    public static string GetAxShareClientUrlForSubInstance(this HttpContext context, SubInstance subInstance)
    {
      if (subInstance == null || (AxConfig.ON_PREM && subInstance.IsDefaultInstance))
      {
        if (!string.IsNullOrEmpty(AxConfig.Current.AxShareClientUrl))
        {
          return AxConfig.Current.AxShareClientUrl;
        }
      }
      return context.GetAxShareHostSecureUrlForSubInstance(subInstance) + "/app/";
    }

    public static string GetCurrentAxShareClientUrl(this HttpContext context)
    {
      var subInstance = context.GetSubInstanceObject();
      return context.GetAxShareClientUrlForSubInstance(subInstance);
    }

    /// <summary>
    /// The configured client URL may lack a trailing slash, while the computed one already ends in
    /// "/".
    /// </summary>
    public static string GetCurrentAxShareClientUrlEndingWithSlash(this HttpContext context)
    {
      string client_url = context.GetCurrentAxShareClientUrl();
      if(!client_url.EndsWith('/'))
      {
        client_url += "/";
      }
      return client_url;
    }

    /// <summary>
    /// When no last-used host is recorded (null or empty), this falls back to the configured host.
    /// </summary>
    public static string GetLastUsedOnPremHost()
    {
      if (string.IsNullOrEmpty(AxConfig.Current.LastUsedHost))
      {
        return AxConfig.Current.AxShareHost;
      }
      return AxConfig.Current.LastUsedHost;
    }

    public static string GetLastUsedOnPremHostUrl()
    {
      var urlToUse = string.Empty;

      var cachedHost = GetLastUsedOnPremHost();

      if (AxConfig.Current.MatchProtocolMode && !AxConfig.Current.HttpsPortDefined)
      {
        urlToUse = "http://" + cachedHost;
        if (AxConfig.Current.HttpPortDefined && AxConfig.Current.HttpPort != 80)
        {
          urlToUse += $":{AxConfig.Current.HttpPort}";
        }
      }
      else
      {
        urlToUse = "https://" + cachedHost;
        if (AxConfig.Current.HttpsPortDefined && AxConfig.Current.HttpsPort != 443)
        {
          urlToUse += $":{AxConfig.Current.HttpsPort}";
        }
      }
      return urlToUse;
    }

    /// <summary>
    /// Guarantees exactly one slash before "app/", whatever the host URL ends with.
    /// </summary>
    public static string GetLastUsedOnPremClientUrl()
    {
      string clientUrl = GetLastUsedOnPremHostUrl();
      if (!clientUrl.EndsWith("/"))
      {
        clientUrl += "/";
      }
      clientUrl += "app/";
      return clientUrl;
    }
    
    /// <summary>
    /// The redirect value is taken from the first available source: the redirect parameter in the
    /// Referer's query, then the raw Referer header, then the current display URL. On secure
    /// requests the display URL has http rewritten to https, and an empty result adds no redirect.
    /// </summary>
    public static string GetProjectNotSharedUrl(this HttpContext httpContext, Filesystem filesystem, ShortcutKey shortcutKey)
    {
      string relativePath = $"project-not-shared/{filesystem.Id}/{shortcutKey.Shortcut}";
      var url = UrlUtil.Combine(GetCurrentAxShareClientUrl(httpContext), relativePath);
      var request = httpContext.Request;

      // Extract redirect url from referer if it exists
      string referer_redirect = "";
      Uri referer = request.GetTypedHeaders().Referer;
      if (referer != null)
      {
        string query = referer.Query;
        var queryDictionary = QueryHelpers.ParseQuery(query);
        if (queryDictionary.TryGetValue("redirect", out var redirectValue) && !StringValues.IsNullOrEmpty(redirectValue))
        {
          referer_redirect = redirectValue.ToString();
        }
      }

      if (!String.IsNullOrEmpty(referer_redirect))
      {
        url = QueryHelpers.AddQueryString(url, "redirect", referer_redirect);
      }
      else
      {
        string currentUrl = request.GetDisplayUrl() ?? string.Empty;
        if (request.IsSecure(true))
        {
          currentUrl = currentUrl.Replace("http://", "https://");
        }
        // The typed Referer above was parsed as a Uri, while this reads the raw header string, so
        // a Referer without a redirect parameter becomes the redirect itself.
        string redirect = request.Headers[HeaderNames.Referer].FirstOrDefault() ?? currentUrl;
        if (!String.IsNullOrEmpty(redirect))
        {
          url = QueryHelpers.AddQueryString(url, "redirect", redirect);
        }
      }
      return url;
    }

    /// <summary>
    /// Keeps the user's reset token only if one exists and was issued within the last minute.
    /// Otherwise it replaces the token and expiry on the user object, and this method does not save
    /// that change.
    /// </summary>
    public static string MakeResetPasswordUrl(this HttpContext httpContext, User user, SsoId target = SsoId.Quaratia, int tokenExpirationMinute = 24 * 60, bool forNewUser = false, string subinstanceHost = null, string redirect = "")
    {
      bool isTokenNewOrNotExpired = !String.IsNullOrEmpty(user.ResetToken);
      if (isTokenNewOrNotExpired)
      {
        if (user.TokenExpireTime != null)
        {
          // TokenExpireTime was set to issue time plus tokenExpirationMinute, so now plus the same
          // span minus it gives the time since issue, provided the same expiration is passed. With
          // 1440 minutes, a token issued 30 s ago gives 30 s and is kept, while one issued 90 s
          // ago is replaced.
          var elapsedSinceTokenCreation = (DateTime.UtcNow.AddMinutes(tokenExpirationMinute) - user.TokenExpireTime.Value);
          isTokenNewOrNotExpired = !(elapsedSinceTokenCreation.TotalSeconds > 60); // Token hasn't existed for more than one minute.
        }
      }

      if (!isTokenNewOrNotExpired)
      {
        // Format "N" gives 32 hex digits without dashes.
        user.ResetToken = Guid.NewGuid().ToString("N");
        user.TokenExpireTime = DateTime.UtcNow.AddMinutes(tokenExpirationMinute);
      }

      string tokenMode = forNewUser ? "new" : "reset";
      // This resolves to the string overload below, which supplies the resetpassword client path.
      // The target is sent as its numeric enum value.
      string hostPath = httpContext.MakeResetPasswordUrl(subinstanceHost);
      string url = QueryHelpers.AddQueryString(hostPath, "token", user.ResetToken);
      url = QueryHelpers.AddQueryString(url, "target", ((int)target).ToString());
      url = QueryHelpers.AddQueryString(url, "mode", tokenMode);

      if (!string.IsNullOrEmpty(redirect))
      {
        url = QueryHelpers.AddQueryString(url, "redirect", redirect);
      }

      return url;
    }
    
    /// <summary>
    /// subinstanceHost is treated as a full host URL, with "/app/" appended directly. On-prem
    /// without one, the last-used on-prem client URL is used rather than the request.
    /// </summary>
    public static string MakeJoinQuaratiaUrl(this HttpContext httpContext, string subinstanceHost = null)
    {
      string clientUrl = subinstanceHost != null
        ? subinstanceHost + "/app/"
        : (AxConfig.ON_PREM ? GetLastUsedOnPremClientUrl() : httpContext.GetCurrentAxShareClientUrl());

      if (clientUrl != null && !clientUrl.EndsWith("/"))
        clientUrl += "/";
      string url = clientUrl + "join-quaratia";

      return url;
    }

    /// <summary>
    /// Chooses the client URL the same way as MakeJoinQuaratiaUrl, ending in "resetpassword"
    /// instead.
    /// </summary>
    public static string MakeResetPasswordUrl(this HttpContext httpContext, string subinstanceHost = null)
    {
      string clientUrl = subinstanceHost != null
        ? subinstanceHost + "/app/"
        : (AxConfig.ON_PREM ? GetLastUsedOnPremClientUrl() : httpContext.GetCurrentAxShareClientUrl());

      if (clientUrl != null && !clientUrl.EndsWith("/"))
        clientUrl += "/";
      string url = clientUrl + "resetpassword";

      return url;
    }

    /// <summary>
    /// On-prem, every site and URL field comes from the last-used on-prem host, whatever the
    /// request. Elsewhere these fields follow the stored sub-instance.
    /// </summary>
    public static EmailContext GetEmailContext(this HttpContext httpContext)
    {
      SubInstance subinstance = httpContext.GetSubInstanceObject();
      var ec = new EmailContext();
      // Without a stored sub-instance, both fallbacks read the same empty item, which yields false
      // and the cloud's fixed id. With one stored, a sub-instance whose Id equals the cloud id
      // counts as not a sub-instance.
      ec.IsSubInstance = subinstance != null ? subinstance.Id != SubInstance.AXSHARE_SUBINSTANCE_ID : httpContext.IsSubInstance();
      ec.SubInstanceId = subinstance != null ? subinstance.Id : httpContext.GetSubInstanceGuid();
      ec.SiteName = AxConfig.ON_PREM ? GetLastUsedOnPremHost() : httpContext.GetAxShareHostForSubInstance(subinstance);
      ec.ClientUrl = AxConfig.ON_PREM ? GetLastUsedOnPremClientUrl() : httpContext.GetAxShareClientUrlForSubInstance(subinstance);
      ec.HostUrl = AxConfig.ON_PREM ? GetLastUsedOnPremHostUrl() : httpContext.GetAxShareHostSecureUrlForSubInstance(subinstance);
      ec.CdnUrl = AxConfig.Current.CdnUrl;
      // The domain prefix is filled only for cloud sub-instances, never on-prem.
      if (ec.IsSubInstance && !AxConfig.ON_PREM && subinstance != null)
      {
        ec.SubInstanceDomainPrefix = subinstance.DomainPrefix;
      }
      return ec;
    }

    // validate method based on https://docs.microsoft.com/en-us/aspnet/core/security/cors?view=aspnetcore-2.2
    public static async System.Threading.Tasks.Task<bool> VerifyAllowedHostsAsync(this HttpRequest req, string urlToCheck = "") {
      var env = req.HttpContext.RequestServices.GetService<IHostEnvironment>();
      if(env != null && env.IsDevelopment())
      {
        return true;
      }
      if (AxConfig.Current.SkipAxShareHostCheck)
      {
        return true;
      }
      var provider = req.HttpContext.RequestServices.GetService<ICorsPolicyProvider>();
      if (provider == null)
      {
        return false;
      }
      CorsPolicy policy = await provider.GetPolicyAsync(req.HttpContext, "axshare");
      if (policy == null)
      {
        return true; // no CORS policy defined
      }

      string axShareHostUrl = req.HttpContext.GetCurrentAxShareHostSecureUrl();

      // Copies the named policy and adds the current secure host URL as an origin. Enabling
      // wildcard subdomains lets wildcard origins already in the policy match subdomains.
      var policyBuilder = new CorsPolicyBuilder(policy);
      policyBuilder.WithOrigins(axShareHostUrl);
      policyBuilder.SetIsOriginAllowedToAllowWildcardSubdomains();
      CorsPolicy actualPolicy = policyBuilder.Build();

      string requestUrl = CustomExtensions.NormalizeUrl(req.HttpContext, req.GetDisplayUrl());
      Uri uri = new System.Uri(requestUrl);
      string host = string.Format("{0}{1}{2}", uri.Scheme, Uri.SchemeDelimiter, uri.Authority);
      
      var isAllowed = (requestUrl != null && actualPolicy.IsOriginAllowed(host));

      // JSONP GET requests must also pass with the Referer's origin. Each extra check is ANDed in,
      // so any single failure makes the result false.
      if (req.IsJsonp() && (HttpMethods.IsGet(req.Method)) ) {
        // Cross-realm JS request
        var origin = req.GetTypedHeaders().Referer;
        if(origin == null)
        {
          // Requests with JSONP must provide origin information
          return false;
        }

        // It's a get request, we need to check the referer
        string originStr = CustomExtensions.NormalizeUrl(req.HttpContext, string.Format("{0}{1}{2}", origin.Scheme, Uri.SchemeDelimiter, origin.Authority));
        isAllowed &= !String.IsNullOrEmpty(originStr) && actualPolicy.IsOriginAllowed(originStr);
      }

      // An optional absolute URL must also be allowed, and a malformed one denies access outright.
      if(!String.IsNullOrEmpty(urlToCheck)) {
        // Optional url to validate against
        if(!Uri.IsWellFormedUriString(urlToCheck, UriKind.Absolute)) {
          return false;
        }
        Uri otherReferringUri = new System.Uri(urlToCheck);
        string origin = string.Format("{0}{1}{2}", otherReferringUri.Scheme, Uri.SchemeDelimiter, otherReferringUri.Authority);
        
        isAllowed &= actualPolicy.IsOriginAllowed(origin);
      }
      return isAllowed;
    }

    /// <summary>
    /// The base a prototype's relative links resolve against: the client URL followed by
    /// "{shortcut}/".
    /// </summary>
    public static string BuildPrototypeBaseHref(this HttpContext httpContext, string shortcut)
    {
      return httpContext.GetCurrentAxShareClientUrlEndingWithSlash() + shortcut + "/";
    }

    /// <summary>
    /// Builds the base from one of three cases. HTTPS-only shortcuts outside match-protocol mode
    /// use https on the prototype domain when one is configured, or on-prem the secure host URL.
    /// All others use the request scheme on the prototype domain, or the secure host URL when no
    /// prototype domain is configured.
    /// </summary>
    public static string BuildPrototypeUrl(this HttpContext httpContext, ShortcutKey shortcutKey, string path = "")
    {
      path = path.RemoveFirstTrailingSlash();
      path = path.RemoveLastTrailingSlash();
      // Only generate URL for HTTPS projects if MatchProtocolMode is disabled
      string protoUrl;
      if (shortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode &&
          AxConfig.Current.AxSitesPrototypeDomain != "")
      {
        // The shortcut and domain are lowercased together, and the configured HTTPS port is added
        // only when custom ports are in use.
        protoUrl = "https://" +
          (shortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
        if (httpContext.IsUsingCustomPorts())
        {
          protoUrl += ":" + httpContext.GetCurrentHttpsPort();
        }

        if (!String.IsNullOrEmpty(path))
        {
          protoUrl = protoUrl.RemoveLastTrailingSlash() + "/" + path;
        }
      }
      // OnPrem HTTPS prototypes (REGRESSION)
      else if (shortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode && AxConfig.ON_PREM)
      {
        // Here the path comes before the shortcut, so path "a/b" with shortcut "X" gives the host
        // plus "/a/b/X".
        path = string.IsNullOrEmpty(path) ? "/" : ("/" + path + "/");
        protoUrl = httpContext.GetCurrentAxShareHostSecureUrl() + path + shortcutKey.Shortcut;
      }
      else
      {
        if (AxConfig.Current.AxSitesPrototypeDomain != "")
        {
          protoUrl = httpContext.GetCurrentSchemePrefix() +
                     (shortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
          if (httpContext.IsUsingCustomPorts())
          {
            protoUrl += ":" + httpContext.GetCurrentHttpPort();
          }

          if (!String.IsNullOrEmpty(path))
          {
            protoUrl = protoUrl.RemoveLastTrailingSlash() + "/" + path;
          }
        }
        else
        {
          path = string.IsNullOrEmpty(path) ? "/" : ("/" + path + "/");
          protoUrl = httpContext.GetCurrentAxShareHostSecureUrl() + path + shortcutKey.Shortcut;
        }
      }

      // Online shortcut types discard the URL built above and point at the file endpoint of
      // GetDiskoUrl.
      if (shortcutKey.Type.Online()) // Legacy support for online shortcuts
      {
        protoUrl = httpContext.GetDiskoUrl() + "/file/" + shortcutKey.Shortcut;
        return protoUrl;
      }

      return protoUrl;
    }
  }
}
