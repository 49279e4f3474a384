/*
 * Works out, for each request, which sub-instance it belongs to, whether it arrived on a prototype
 * domain or a prototype login path, the matching shortcut key, and the CDN base URLs. The
 * constructor takes the host name from the live HttpContext. Initialize then sets the login and
 * domain flags, handles the on-prem host, and resolves the sub-instance, which reads those flags
 * and ShortcutKey. The class also serves settings rows from valdero_Settings through
 * LocalCacheService, each cached for 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using NHibernate;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Profiling;
using zalledor.Utils;
using ValdeRo.Config;
using zalledor.Services;

namespace zalledor.Infrastructure;

public class Current {
	
	/// <summary>
	/// When a request is active, a sub-instance returned by HostUrlFunctions.GetSubInstanceObject
	/// takes precedence and replaces the stored one. A null result keeps the value stored earlier,
	/// and with no HttpContext the stored value is returned unchanged.
	/// </summary>
	public SubInstance SubInstance {
		get {
			HttpContext httpContext = _HttpContextAccessor.HttpContext;

			if (httpContext == null) {
				return _SubInstance;
			}

			SubInstance subInstance = HostUrlFunctions.GetSubInstanceObject(httpContext);
			if (subInstance != null) {
				_SubInstance = subInstance;
			}

			return _SubInstance;
		}
	}
	
	private readonly IHttpContextAccessor _HttpContextAccessor;
	private readonly DbSessionManager _DbSessionManager;
	private readonly DbDapper _Dapper;
	private readonly LocalCacheService _LocalCacheService;
	private readonly PrototypeDomainMatching _PrototypeDomainMatching;
	private readonly Microsoft.Extensions.Configuration.IConfiguration _Configuration;
	private SubInstance _SubInstance;
	/// <summary>
	/// Set only at the end of a full Initialize run. The early return taken when the database is
	/// not ready leaves it false, so a later call repeats the work.
	/// </summary>
	private bool _IsInitialized;
	public ShortcutKey ShortcutKey { get; private set; }

	public bool IsPrototypeDomain { get; private set; }	
	public bool IsPrototypeFramedDomain { get; private set; }	
	public bool IsPrototypeLogin { get; private set; }
	
	public string ServerName { get; private set; } 
	
	/// <summary>
	/// The base url for cdn resources loaded via a prototype domain. In an on-prem install without host name support, this returns the host url of the request.
	/// </summary>
	public string ProjectResxCdnBaseUrl { get; private set; }

	/// <summary>
	/// The base url for cdn resources prototype publish link. This must always be the non-framed prototype host. In an on-prem install without host name support, this returns the host url of the request.
	/// </summary>
	public string PublicProjectResxCdnBaseUrl { get; private set; }
	
	public Current(
	IHttpContextAccessor httpContextAccessor,
		DbSessionManager dbSessionManager,
		DbDapper dapper,
		LocalCacheService localCacheService,
		PrototypeDomainMatching prototypeDomainMatching,
		Microsoft.Extensions.Configuration.IConfiguration configuration
	) {
		_HttpContextAccessor = httpContextAccessor;
		_DbSessionManager = dbSessionManager;
		_Dapper = dapper;
		_LocalCacheService = localCacheService;
		_PrototypeDomainMatching = prototypeDomainMatching;
		_Configuration = configuration;
		HttpContext httpContext = _HttpContextAccessor.HttpContext;
		// Construction needs a live HttpContext; ServerName is the request host without its port.
		ServerName = httpContext.Request.Host.Host;
	}
	
	public Task Initialize() {
		using (Timing.Step()) {
			if (_IsInitialized) {
				return Task.CompletedTask;
			}

			// Without a ready database only the sub-instance is resolved, giving the on-prem
			// default or null, and no prototype or CDN state is set.
			if (!AxConfig.Current.IsDbReady) {
				_SubInstance = GetCurrentSubInstance();

				return Task.CompletedTask;
			}

			// In account-service-only mode all prototype, host and CDN work is skipped,
			// _SubInstance stays unset, and the instance is still marked initialized.
			if (!AxConfig.Current.AccountServiceOnly) {
				// Both flag setters must run before GetCurrentSubInstance and HandleOnPremHost,
				// which read IsPrototypeDomain, IsPrototypeFramedDomain, IsPrototypeLogin and
				// ShortcutKey. A key found by host in SetIsPrototypeDomain replaces one found by
				// login path.
				SetIsPrototypeLogin();

				SetIsPrototypeDomain();

				if (AxConfig.ON_PREM) {
					HandleOnPremHost();
				}

				_SubInstance = GetCurrentSubInstance();

				if (AxConfig.ON_PREM) {
					PublicProjectResxCdnBaseUrl = ProjectResxCdnBaseUrl = HostUrlFunctions.GetLastUsedOnPremHostUrl();
				}
				else {
					HttpContext httpContext = _HttpContextAccessor.HttpContext;
					PublicProjectResxCdnBaseUrl = string.IsNullOrEmpty(AxConfig.Current.AxSitesPrototypeDomain) ? HostUrlFunctions.GetCurrentAxShareHostUrl(httpContext) : "http://files" + AxConfig.Current.AxSitesPrototypeDomain;
					string framedPrototypeBaseUrl = string.IsNullOrEmpty(AxConfig.Current.AxSitesFramedPrototypeDomain) ? HostUrlFunctions.GetCurrentAxShareHostUrl(httpContext) : "http://files" + AxConfig.Current.AxSitesFramedPrototypeDomain;
					// Requests on the plain prototype domain use the public base; all others use
					// the framed base.
					ProjectResxCdnBaseUrl = IsPrototypeDomain ? PublicProjectResxCdnBaseUrl : framedPrototypeBaseUrl;
				}
			}

			_IsInitialized = true;
			return Task.CompletedTask;
		}
	}

	public string GetReleaseDate() {
		return _LocalCacheService.GetSet(
			cacheKey : "release-note-date",
			() => {
				using var readConn = _Dapper.ConnectRead();
				var state = readConn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey='ReleaseNotesDate'");
				return state;
			},
			TimeSpan.FromMinutes(15));
	}

	/// <summary>
	/// Clears the cached entry, then seeds it with the given value, so later GetReleaseDate calls
	/// return it rather than the stored row while the entry lives.
	/// </summary>
	public void ResetReleaseDate(string value) {
		_LocalCacheService.Clear("release-note-date");
		_LocalCacheService.GetSet(
			cacheKey : "release-note-date",
			() => value,
			TimeSpan.FromMinutes(15));
	}

	public bool IsPhishingBannerDisabled() {
		return _LocalCacheService.GetSet(
			cacheKey : "PhishingBannerDisabled",
			() => {
				using var readConn = _Dapper.ConnectRead();
				var value = readConn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey='PhishingBannerDisabled'");
				// Only a value that bool.TryParse reads as true disables the banner; a missing row
				// or unparsable text gives false.
				return bool.TryParse(value, out var isDisabled) && isDisabled;
			},
			TimeSpan.FromMinutes(15));
	}

	public HashSet<Guid> GetSubInstancesWithDisabledStaySignedIn() {
		return _LocalCacheService.GetSet(
			cacheKey : "subinstances-with-disabled-stay-sign-in",
			() => {
				var result = new HashSet<Guid>();
				using var readConn = _Dapper.ConnectRead();
				// The setting is a comma-separated list, and each entry is trimmed before parsing.
				// Entries that are not GUIDs are skipped, so "<guid>, x" gives a set of one, and a
				// missing row gives an empty set.
				var ids = readConn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey='SubInstancesWithDisabledStaySignedIn'")?.Split(",");
				foreach (var id in ids ?? Array.Empty<string>()) {
					if (Guid.TryParse(id.Trim(), out var subinstanceId)) {
						result.Add(subinstanceId);
					}
				}

				return result;
			},
			TimeSpan.FromMinutes(15));
	}

	public DateTime GetUnreadCommentsStartDate() {
		return _LocalCacheService.GetSet(
			cacheKey : "UnreadCommentsStartDate",
			() => {
				using var readConn = _Dapper.ConnectRead();
				var rawValue = readConn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey='UnreadCommentsStartDate'");
				// Parsed in the invariant culture, assumed UTC when no zone is given, and returned
				// as UTC. A missing or unparsable value falls back to 1 January 1800.
				return DateTime.TryParse(rawValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var state) ? state : new DateTime(1800, 1, 1);
			},
			TimeSpan.FromMinutes(15));
	}
	
	public Guid? GetDefaultCloudLibrariesWorkspaceId() {
		return _LocalCacheService.GetSet<Guid?>(
			cacheKey : "DefaultCloudLibrariesWorkspace",
			() => {
				using var readConn = _Dapper.ConnectRead();
				// Null is returned when the row is missing or its value is not a GUID.
				var workspaceIdString = readConn.ExecuteScalar<string>("select SValue from valdero_Settings where SKey=@key", new { key = "DefaultCloudLibrariesWorkspace" });
				
				if (Guid.TryParse(workspaceIdString, out var workspaceId)) {
					return workspaceId;
				}
				return null;
			},
			TimeSpan.FromMinutes(15));
	}
	
	private void SetIsPrototypeLogin() {
		HttpContext httpContext = _HttpContextAccessor.HttpContext;
		// The path is unescaped before matching, so percent-encoded characters are compared in
		// decoded form.
		string absolutePath = Uri.UnescapeDataString(new Uri(httpContext.Request.GetDisplayUrl()).AbsolutePath);
		bool isPublishLogin = absolutePath.StartsWith("/prototype/login/");
		// "/prototype/login/" is 17 characters long and the shortcut is the next 6, at indices
		// 17–22, so at least 23 characters are needed. Index 23 must be the end, '/' or '?'. For
		// example, "/prototype/login/abc123/page" yields "abc123". POST requests never set the
		// flag.
		if (isPublishLogin && !HttpMethods.IsPost(httpContext.Request.Method) && absolutePath.Length >= 23) {
			if (absolutePath.Length == 23 || absolutePath[23] == '/' || absolutePath[23] == '?') {
				string shortcut = absolutePath.Substring(17, 6);
				var session = _DbSessionManager.CurrentRead();
				ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
				// It counts as a prototype login only when the shortcut has a user access salt or
				// a non-empty password.
				if (shortcutKey != null && (shortcutKey.UserAccessSalt.HasValue || !string.IsNullOrEmpty(shortcutKey.Password))) {
					IsPrototypeLogin = true;
					ShortcutKey = shortcutKey;
				}
			}
		}
	}
	private void SetIsPrototypeDomain() {
		IsPrototypeDomain = _PrototypeDomainMatching.IsPrototypeDomain(ServerName);
		IsPrototypeFramedDomain = _PrototypeDomainMatching.IsPrototypeFramedDomain(ServerName);
		if (IsPrototypeDomain || IsPrototypeFramedDomain) {
			var session = _DbSessionManager.CurrentRead();
			// The first six characters of the host are read as the shortcut, so
			// "abc123.proto.example" looks up "abc123". Unlike the login path, no password
			// condition applies.
			ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(ServerName.Substring(0, 6), session);
			if (shortcutKey != null) {
				ShortcutKey = shortcutKey;
			}
		}
	}

	private SubInstance GetCurrentSubInstance() {
		NHibernate.ISession session = null;
		// On-prem with no configured host, with the host check skipped, or on the configured host,
		// the request gets the default sub-instance. Without a database that is a bare object
		// carrying only the default Id.
		if (AxConfig.ON_PREM && (!AxConfig.Current.AxShareHostDefined || AxConfig.Current.SkipAxShareHostCheck || ServerName == AxConfig.Current.AxShareHost)) {
			session ??= AxConfig.Current.IsDbReady ? _DbSessionManager.CurrentRead() : null;
			if (session == null) {
				return new SubInstance { Id = SubInstance.DEFAULT_SUBINSTANCE_ID };
			}
			return SubInstance.GetSubInstanceByGuid(SubInstance.DEFAULT_SUBINSTANCE_ID, session, false);
		}

		if (!AxConfig.Current.IsDbReady) {
			return null;
		}
		
		// Prototype requests take their sub-instance from the shortcut key's SubInstanceId rather
		// than from the host name.
		if ((IsPrototypeLogin || IsPrototypeDomain || IsPrototypeFramedDomain) && ShortcutKey != null) {
			session ??= _DbSessionManager.CurrentRead();
			SubInstance subInstanceFromShortcut = SubInstance.GetSubInstanceByGuid(ShortcutKey.SubInstanceId, session);
			
			// A discarded sub-instance should behave like a sub-instance with an invalid domain prefix
	        if (subInstanceFromShortcut == null || !subInstanceFromShortcut.IsSubInstance) {
		        return null;
	        }
	        return subInstanceFromShortcut;
		}

		var domainPrefix = GetSubInstanceDomain(ServerName);
		if (string.IsNullOrEmpty(domainPrefix)) {
			return null;
		}

		if (SubInstance.IsReservedDomainPrefix(domainPrefix)) {
			// ax, prototype, etc are not valid sub-instance domain prefixes.
			return null;
		}

		session ??= _DbSessionManager.CurrentRead();
		SubInstance subInstance = SubInstance.GetSubInstanceByDomainPrefix(domainPrefix, session);

		return subInstance;
	}

	private static string GetSubInstanceDomain(string host) {
		if (string.IsNullOrEmpty(AxConfig.Current.SubInstanceTopLevelDomain)) {
			return null;
		}
		
		var parseRegEx = @"^(?:([^.]+)\.)?([^.]+)" + AxConfig.Current.SubInstanceTopLevelDomain.Replace(".", "\\.") + "$";
		var r = System.Text.RegularExpressions.Regex.Match(host, parseRegEx);

		if (!r.Success) {
			return null;
		}
		
		// return subdomain without optional www
		var subdomain = r.Groups[2].Value;
		return subdomain;
	}

	private void HandleOnPremHost() {
		if (AxConfig.Current.NeedsSetup || OnPremSettingsDictionary.DbConnectionError != null) {
			return;
		}
		
		if (IsPrototypeDomain || IsPrototypeFramedDomain) {
			return;
		}

		HttpContext httpContext = _HttpContextAccessor.HttpContext;
		string currentHost = httpContext.Request.Host.Host.ToLowerInvariant();
		var localHostList = new[] {
			"localhost", // default localhost
			"127.0.0.1"
		};

		// With the host check skipped, the configured AxShareHost is stored instead of the request
		// host, unless LastUsedHost already equals it.
		if (AxConfig.Current.SkipAxShareHostCheck) {
			// In case SkipAxShareHostCheck is enabled we make sure LastUsedHost param will update to the actual host in the next usage.
			if (!string.IsNullOrEmpty(AxConfig.Current.LastUsedHost) && AxConfig.Current.AxShareHost.Equals(AxConfig.Current.LastUsedHost, StringComparison.InvariantCultureIgnoreCase)) {
				return;
			}

			currentHost = AxConfig.Current.AxShareHost;
		}
		else if (localHostList.Any(x => x.Equals(currentHost, StringComparison.InvariantCultureIgnoreCase)) || (!string.IsNullOrEmpty(AxConfig.Current.LastUsedHost) && currentHost.Equals(AxConfig.Current.LastUsedHost, StringComparison.InvariantCultureIgnoreCase))) {
			return;
		}

		var onPremList = new Dictionary<string, string> {{"LastUsedHost", currentHost}};

		NHibernate.ISession session = null;
		
		try {
			// A connection failure is kept in OnPremSettingsDictionary.DbConnectionError, which
			// the first check reads, so later calls return early.
			session = _DbSessionManager.CurrentWrite();
		} catch (Exception e) {
			OnPremSettingsDictionary.DbConnectionError = e;
			ValdeRo.Utility.Log.Error("Unable to connect to the DB", e);
		}
		
		if (AxConfig.Current.NeedsSetup || OnPremSettingsDictionary.DbConnectionError != null) {
			return;
		}
		
		if (session == null) {
			// case for no connection string in Quaratia.config -> db connection failed.
			return;
		}
			
		try {
			OnPremSetting.SyncSettings(session, onPremList);
			// Commits the setting, then opens a new transaction, so the session again has an open
			// transaction for the rest of the request.
			session.GetCurrentTransaction().Commit();
			session.BeginTransaction();
			// Reloads the configuration; a true result triggers the startup DB-upgrade handler.
			if (AxConfig.Init(_Configuration, true)) {
				zalledor.Core.Startup.HandleDbUpgradeRequired();
			}
		}
		catch (Exception ex) {
			// Failures are rolled back and logged, not rethrown.
			_DbSessionManager.Rollback();
			ValdeRo.Utility.Log.Error("Unable to save LastUsedHost value", ex);
		}
	}
}
