/*
 * Registers JSON configuration files whose load outcome is reported through optional success and
 * error callbacks instead of failing the build. The three shorter overloads fill in defaults and
 * forward to the full one, which turns an absolute path into a directory-rooted file provider plus
 * a bare file name. It then packages everything into a SafeJsonConfigurationSource and adds it to
 * the builder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;

namespace ValdeRo.Config.Utils;

public static class SafeJsonConfigurationExtensions {
    public static IConfigurationBuilder AddSafeJsonFile(this IConfigurationBuilder builder, string path, Action success = null,
                                                    Action<Exception> error = null) {
        // Defaults here are a required file with no reload on change.
        return AddSafeJsonFile(builder, provider: null, path: path, optional: false, reloadOnChange: false, success: success, error: error);
    }

    public static IConfigurationBuilder AddSafeJsonFile(this IConfigurationBuilder builder, string path, bool optional,
                                                    Action success = null, Action<Exception> error = null) {
        return AddSafeJsonFile(builder, provider: null, path: path, optional: optional, reloadOnChange: false, success: success, error: error);
    }

    public static IConfigurationBuilder AddSafeJsonFile(this IConfigurationBuilder builder, string path, bool optional,
                                                    bool reloadOnChange, Action success = null, Action<Exception> error = null) {
        return AddSafeJsonFile(builder, provider: null, path: path, optional: optional, reloadOnChange: reloadOnChange, success: success, error: error);
    }

    public static IConfigurationBuilder AddSafeJsonFile(this IConfigurationBuilder builder, IFileProvider provider, string path, bool optional,
                                                    bool reloadOnChange, Action success = null, Action<Exception> error = null) {
        // See: https://github.com/dotnet/aspnetcore/issues/37048
        if (provider is null && Path.IsPathRooted(path)) {
            // A root-only path has no directory name, so it is rejected with ArgumentException.
            // For "/etc/app/config.json" the provider is rooted at "/etc/app".
            provider = new PhysicalFileProvider(Path.GetDirectoryName(path) ?? throw new ArgumentException("Invalid path: " + path));
            // The path becomes "config.json", relative to the new provider.
            path = Path.GetFileName(path);
        }

        // A relative path leaves the provider null, and the source's Build then takes the
        // builder's file provider.
        var source = new SafeJsonConfigurationSource {
            FileProvider = provider,
            Path = path,
            Optional = optional,
            ReloadOnChange = reloadOnChange,
            OnSuccess = success,
            OnError = error
        };
        // Returns the same builder, so calls can be chained.
        builder.Add(source);
        return builder;
    }
}
