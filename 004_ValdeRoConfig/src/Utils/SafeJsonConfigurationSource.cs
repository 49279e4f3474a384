using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System;

namespace ValdeRo.Config.Utils;

// Provides a special callback on failure/success to load JSON from a specific
// file path. Good for loading JSON config files from custom paths.

public class SafeJsonConfigurationSource : JsonConfigurationSource {
    /// <summary>
    /// Both callbacks are optional; null means no notification.
    /// </summary>
    public Action OnSuccess { get; set; }
    public Action<Exception> OnError { get; set; }

    public override IConfigurationProvider Build(IConfigurationBuilder builder) {
        // Keeps a provider set by AddSafeJsonFile for rooted paths and falls back to the builder's
        // provider otherwise.
        FileProvider = FileProvider ?? builder.GetFileProvider();
        return new SafeJsonConfigurationProvider(this);
    }
}
