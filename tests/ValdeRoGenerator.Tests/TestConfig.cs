using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using ValdeRo.Config;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    /// <summary>
    /// AxConfig is one static configuration per process, so the tests that set it run one at a time.
    /// </summary>
    [CollectionDefinition("AxConfig")]
    public class AxConfigCollection
    {
    }

    internal static class TestConfig
    {
        public static void Init(params (string Key, string Value)[] settings)
        {
            AxConfig.Init(new ConfigurationBuilder()
                .AddInMemoryCollection(settings.ToDictionary(s => s.Key, s => s.Value))
                .Build());
        }
    }
}
