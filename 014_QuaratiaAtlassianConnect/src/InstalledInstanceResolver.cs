/*
 * Looks up the installed instance for the current request by the client key read from that
 * request, then caches the first non-null result in this resolver for later calls. A lookup that
 * finds nothing is not cached, so the next call queries the persister again.
 */
using Quaratia.Atlassian.Connect.Models;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Quaratia.Atlassian.Connect
{
    public class InstalledInstanceResolver
    {
        private readonly IInstalledInstancePersister _persister;
        private readonly IHttpContextAccessor _httpContextAccessor;

        private IInstalledInstance _installedInstance;
        public InstalledInstanceResolver(IInstalledInstancePersister persister, IHttpContextAccessor httpContextAccessor)
        {
            _persister = persister;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task<IInstalledInstance> GetInstanceAsync()
        {
            if (_installedInstance != null)
                return _installedInstance;

            // Needs an active HTTP context; the client key comes from the current request.
            var clientKey = _httpContextAccessor.HttpContext.Request.GetClientKey();

            var instance = await _persister.GetFromClientKey(clientKey);

            if (instance != null)
                _installedInstance = instance;

            return _installedInstance;
        }
    }
}
