/*
 * Hosted background service that reinitializes configuration and rebuilds the database session
 * factory whenever a configuration provider signals a reload, OnPremDbConfigurationProvider
 * excepted. ExecuteAsync registers the change callback and then idles until the host stops;
 * Dispose ends the registration.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public class OnPremConfigListener : BackgroundService
    {
        private readonly IConfiguration _Configuration;
        private readonly IHostEnvironment _WebHostEnvironment;
        private readonly IDbSessionFactory _DbSessionFactory;

        /// <summary>
        /// This is the registration returned by ChangeToken.OnChange; disposing it stops further
        /// callbacks.
        /// </summary>
        private IDisposable _ChangeToken;

        public OnPremConfigListener(IConfiguration configuration, IHostEnvironment hostEnvironment, IDbSessionFactory dbSessionFactory)
        {
            _Configuration = configuration;
            _WebHostEnvironment = hostEnvironment;
            _DbSessionFactory = dbSessionFactory;
        }

        public override void Dispose()
        {
            _ChangeToken?.Dispose();
            base.Dispose();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            ListenForConfigChanges(stoppingToken);

            try
            {
                // A delay of -1 has no timeout, so only cancellation ends the wait.
                await Task.Delay(-1, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Service stopped, this is normal
            }
        }

        IChangeToken GetReloadToken()
        {
            // Without a configuration root there are no providers to watch, and null leaves
            // nothing to listen on.
            if (_Configuration is not IConfigurationRoot rootConfiguration)
                return null;

            // OnPremDbConfigurationProvider's reload tokens are left out, so changes it reports do
            // not trigger ReInitApp.
            var reloadTokens = rootConfiguration.Providers
                .Where(p => p is not OnPremDbConfigurationProvider)
                .Select(p => p.GetReloadToken())
                .Where(t => t != null)
                .ToList();

            var compositeToken = new CompositeChangeToken(reloadTokens);
            return compositeToken;
        }

        private void ListenForConfigChanges(CancellationToken stoppingToken)
        {
            // OnChange calls GetReloadToken again after each change, so every reload builds a
            // fresh composite token and later changes keep firing.
            _ChangeToken = ChangeToken.OnChange(GetReloadToken, () =>
            {
                // A reload that arrives after shutdown has begun is ignored.
                if (stoppingToken.IsCancellationRequested)
                    return;

                ReInitApp();
            });
        }

        /// <summary>
        /// The session factory is rebuilt last, after the configuration and required settings have
        /// been reapplied.
        /// </summary>
        private void ReInitApp()
        {
            Startup.ReInitApp(_Configuration);
            Startup.SetRequiredSettings(_WebHostEnvironment.ContentRootPath);
            _DbSessionFactory.Rebuild();
        }
    }
}
