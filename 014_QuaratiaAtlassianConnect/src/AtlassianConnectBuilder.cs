/*
 * Holds the service collection passed to it for later registration calls, and rejects null with
 * ArgumentNullException when constructed.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Quaratia.Atlassian.Connect
{
    public class AtlassianConnectBuilder
    {
        public AtlassianConnectBuilder(IServiceCollection services)
        {
            Services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public IServiceCollection Services { get; }
    }
}
