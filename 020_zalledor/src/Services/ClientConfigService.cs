/*
 * Builds the configuration model sent to the client for the current request. It combines global
 * settings from AxConfig, URLs derived from the request host, and, for sub-instance hosts, two
 * database lookups: the sub-instance record and its identity provider. GetConfig has to run while
 * a request is in progress, because every host-dependent URL and the profiling check read the
 * current HttpContext. The four constructor dependencies are stored once and only read afterwards.
 */
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Infrastructure.Profiling;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;
using System;

namespace zalledor.Services
{
    public class ClientConfigService
    {
        readonly DbSessionManager _DbSessionManager;
        readonly UserLogin _UserLogin;
        readonly IHttpContextAccessor _HttpContextAccessor;
        readonly Current _Current;

        public ClientConfigService(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor, UserLogin userLogin, Current current)
        {
            _DbSessionManager = dbSessionManager;
            _HttpContextAccessor = httpContextAccessor;
            _UserLogin = userLogin;
            _Current = current;
        }

        /// <summary>
        /// Produces a fresh model on each call and caches nothing. Most values come straight from
        /// AxConfig.Current, while values that depend on the host are computed from httpContext, so
        /// two requests on different hosts can get different URLs and sub-instance data.
        /// </summary>
        public AxShareConfigModel GetConfig()
        {
            // Fails fast when there is no request, for example when called from a background
            // thread. Every HostUrlFunctions call below and ProfilingTicket.ValidateRequest depend
            // on this context.
            var httpContext = _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is required");

            var isSubInstance = HostUrlFunctions.IsSubInstance(httpContext);
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(httpContext);

            // Both stay null unless the host is a sub-instance and the database is ready, so no
            // session is opened during setup or before the schema exists. A null provider gives an
            // empty SamlUrl, and a null sub-instance gives DisableAi = false.
            IdentityProvider samlProvider = null;
            SubInstance subInstance = null;
            if (isSubInstance && AxConfig.Current.IsDbReady)
            {
                // One session serves both lookups, and both are keyed by the same GUID taken from
                // the host.
                var session = _DbSessionManager.Current();
                samlProvider = IdentityProvider.GetForSubInstance(subInstanceId, session);
                subInstance = SubInstance.GetSubInstanceByGuid(subInstanceId, session);
            }

            // Several fields depend on the deployment mode. On-prem: ReleaseDate and PortalUrl are
            // empty, and SchemaVersion is read from the database settings dictionary, or empty
            // when the key is missing. Cloud: SchemaVersion is empty and LdapAuthenticationEnabled
            // is false whatever the on-prem settings say. PasswordUseExtraRules uses a
            // non-short-circuit OR, so a sub-instance request always gets true even when the
            // config flag is false. EnableProfiling needs both the config flag and a valid ticket
            // on the request, while AllowProfiling reflects the config flag alone.
            return new()
            {
                AxSharePublicClientUrl = AxConfig.Current.AxShareClientUrl,
                AxShareClientUrl = HostUrlFunctions.GetCurrentAxShareClientUrl(httpContext),
                AxShareHost = HostUrlFunctions.GetCurrentAxShareHost(httpContext),
                AxShareHostUrl = HostUrlFunctions.GetCurrentAxShareHostUrl(httpContext),
                AxShareHostSecureUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext),
                AxSitesPrototypeDomain = AxConfig.Current.AxSitesPrototypeDomain,
                AxSitesFramedPrototypeDomain = AxConfig.Current.AxSitesFramedPrototypeDomain,
                AccountServiceUrl = HostUrlFunctions.GetCurrentAccountServiceUrl(httpContext),
                AccountServiceSecureUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext),
                ClientStaticResourcesCacheUrl = AxConfig.Current.ClientStaticResourcesCacheUrl,
                LicensingServiceHost = AxConfig.Current.LicensingServiceHost,
                AxShareOnPrem = AxConfig.ON_PREM,
                MatchProtocolMode = AxConfig.Current.MatchProtocolMode,

                NeedsSetup = AxConfig.Current.NeedsSetup,
                NeedsDbUpgrade = AxConfig.Current.NeedsDbUpgrade,
                DisableSetup = AxConfig.Current.DisableSetup,
                LdapAuthenticationEnabled = AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled,
                Version = "3.0.0.1",
                ReleaseDate = !AxConfig.ON_PREM ? _Current.GetReleaseDate() : string.Empty,
                SchemaVersion = AxConfig.ON_PREM ? OnPremSettingsDictionary.DatabaseSettings.TryGetValue("SchemaVersion", out var schemaVersion) ? schemaVersion : string.Empty : string.Empty,
                IsSubInstance = isSubInstance,
                SubInstanceId = subInstanceId,
                MaxFileSize = AxConfig.Current.MaxFileSize,
                SubInstancesSupported = AxConfig.Current.SubInstancesSupported,
                SubInstanceTopLevelDomain = AxConfig.Current.SubInstanceTopLevelDomain,
                SamlUrl = (samlProvider != null) ? _UserLogin.GetSamlLoginUrl(samlProvider.Name) : string.Empty,
                EnablePlugins = AxConfig.Current.EnablePlugins,
                EnableBetaFeatures = AxConfig.Current.EnableBetaFeatures,
                PasswordUseExtraRules = AxConfig.Current.PasswordUseExtraRules | isSubInstance,
                ManagePageMessage = AxConfig.Current.ManagePageMessage,
                ReadOnlyMode = AxConfig.Current.ReadOnlyMode,
                ReadOnlyMessage = AxConfig.Current.ReadOnlyMessage,
                GoogleReCaptchaSiteKey = AxConfig.Current.GoogleReCaptchaSiteKey,
                EnablePushNotifications = AxConfig.Current.EnablePushNotifications,
                EnableWorkspacesMigration = AxConfig.Current.EnableWorkspacesMigration,
                EnableActivityFeedUI = AxConfig.Current.EnableActivityFeedUI,
                AllowOndemand = OnDemandStatusProvider.SubInstanceAllowsOnDemand(subInstanceId),
                AllowProfiling = AxConfig.Current.IsProfilingEnabled,
                EnableProfiling = AxConfig.Current.IsProfilingEnabled && ProfilingTicket.ValidateRequest(httpContext.Request),
                PortalUrl = AxConfig.ON_PREM ? string.Empty : AxConfig.Current.QuaratiaPortalUrl,
                EnableWhiteboardPrototyping = AxConfig.Current.EnableWhiteboardPrototyping,
                PostHogApiKey = AxConfig.Current.PostHogApiKey,
                PostHogApiHost = AxConfig.Current.PostHogApiHost,
                MinimalSupportedRpVersion = AxConfig.Current.MinimalSupportedRpVersion?.ToString(),
                DisableAi = subInstance?.DisableAi ?? false
            };
        }
    }
}
