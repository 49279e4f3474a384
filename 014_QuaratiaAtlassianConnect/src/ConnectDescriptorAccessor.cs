/*
 * Completes a provider's descriptor with per-request and configured values: the current request's
 * base URL, the lifecycle callback paths and, if it has none, the app key. The Jira and Confluence
 * subclasses only pick the provider type and the options section. Both providers shown return one
 * static instance, so these assignments change that shared object on every call.
 */
using Microsoft.AspNetCore.Http;

namespace Quaratia.Atlassian.Connect;

public class ConnectDescriptorJiraAccessor : ConnectDescriptorAccessor
{
    public ConnectDescriptorJiraAccessor(IHttpContextAccessor contextAccessor,
        ConnectDescriptorProvider descriptorProvider, AtlassianConnectOptions options)
        : base(contextAccessor, descriptorProvider, options.Jira)
    {
    }
}

public class ConnectDescriptorConfluenceAccessor : ConnectDescriptorAccessor
{
    public ConnectDescriptorConfluenceAccessor(IHttpContextAccessor contextAccessor,
        ConnectDescriptorConfluenceProvider descriptorProvider, AtlassianConnectOptions options)
        : base(contextAccessor, descriptorProvider, options.Confluence)
    {
    }
}

public class ConnectDescriptorAccessor : IConnectDescriptorAccessor
{
    private readonly AtlassianOptions _options;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IConnectDescriptorProvider _descriptorProvider;

    public ConnectDescriptorAccessor(IHttpContextAccessor contextAccessor,
        IConnectDescriptorProvider descriptorProvider, AtlassianOptions options)
    {
        _options = options;
        _contextAccessor = contextAccessor;
        _descriptorProvider = descriptorProvider;
    }

    public virtual ConnectDescriptor GetDescriptor()
    {
        var descriptor = _descriptorProvider.GetConnectDescriptor();

        var baseUrl = _contextAccessor?.HttpContext?.Request?.BaseUrl();
        descriptor.baseUrl = (baseUrl ?? "http://localhost").TrimEnd('/');

        var lifecycle = descriptor.lifecycle ?? new Models.Lifecycle();
        // These are the same Prefix-plus-path strings the middleware matches, e.g.
        // "/jira/installed".
        lifecycle.installed = $"{_options.Prefix}{_options.InstallCallbackPath}";
        lifecycle.uninstalled = $"{_options.Prefix}{_options.UninstallCallbackPath}";
        lifecycle.enabled = $"{_options.Prefix}{_options.EnabledCallbackPath}";
        lifecycle.disabled = $"{_options.Prefix}{_options.DisabledCallbackPath}";

        descriptor.lifecycle = lifecycle;

        // A key set in the provider's descriptor wins; AddOnKey is used only when it is null,
        // empty or whitespace.
        if (string.IsNullOrWhiteSpace(descriptor.key))
            descriptor.key = _options.AddOnKey;

        return descriptor;
    }
}
