/*
 * Loads JSON configuration without letting parse or read failures escape, sending any exception to
 * the source's OnError callback instead.
 */
using Microsoft.Extensions.Configuration.Json;
using System;
using System.IO;

namespace ValdeRo.Config.Utils;

public class SafeJsonConfigurationProvider : JsonConfigurationProvider {
    public SafeJsonConfigurationProvider(SafeJsonConfigurationSource source) : base(source) {
    }
    public override void Load(Stream stream) {
        var source = (SafeJsonConfigurationSource)Source;
        bool success = false;
        try {
            // The flag keeps OnSuccess outside the try, so an exception thrown by OnSuccess is not
            // routed to OnError.
            base.Load(stream);
            success = true;
        }
        catch( Exception ex) {
            source.OnError?.Invoke(ex);
        }

        if (success) source.OnSuccess?.Invoke();
    }
}
