/*
 * Binds a FilesystemNode parameter the same way as the other binders: a node already in route
 * values wins, NodeLoadAttribute on the endpoint stops binding, and otherwise the value under the
 * model name (default "folder") is resolved through the current session. The value may be either a
 * node GUID or a shortcut string. Both forms go through the same null check, so any value that
 * cannot be resolved ends with a single "Folder not found." error.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor;

public class FilesystemNodeModelBinder : IModelBinder
{
    private readonly DbSessionManager _DbSessionManager;

    public FilesystemNodeModelBinder(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var modelName = bindingContext.ModelName;

        if (bindingContext.ActionContext != null &&
            bindingContext.ActionContext.RouteData.Values.TryGetValue(modelName, out var model))
        {
            if (model is FilesystemNode filesystemNode)
            {
                bindingContext.Result = ModelBindingResult.Success(filesystemNode);
                return Task.CompletedTask;
            }
        }

        // When the endpoint has NodeLoadAttribute, binding stops with Result unset.
        if (bindingContext.ActionContext?.ActionDescriptor?.EndpointMetadata.Any(em => em is NodeLoadAttribute) == true)
        {
            return Task.CompletedTask;
        }

        if (string.IsNullOrEmpty(modelName))
            modelName = "folder";

        var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
        if (valueProviderResult == ValueProviderResult.None)
            return Task.CompletedTask;

        string? stringValue = valueProviderResult.FirstValue;
        if (string.IsNullOrEmpty(stringValue))
            return Task.CompletedTask;

        // The value's format picks the lookup: one that parses as a GUID goes to GetNodeById;
        // otherwise, one that parses as a ShortcutParameter goes to GetFromTargetShortcut.
        FilesystemNode? nodeResult = null;
        var session = _DbSessionManager.Current();

        if (Guid.TryParse(stringValue, out var nodeGuid))
        {
            nodeResult = FilesystemNode.GetNodeById(nodeGuid, session);
        }
        else if (ShortcutParameter.TryParse(stringValue, out var shortcutParameter))
        {
            nodeResult = FilesystemNode.GetFromTargetShortcut(shortcutParameter, session);
        }

        // A value that is neither a GUID nor a shortcut also reaches here with null. So a
        // malformed value is reported as not found, not as a format error.
        if (nodeResult is null)
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Folder not found.");
            return Task.CompletedTask;
        }

        bindingContext.Result = ModelBindingResult.Success(nodeResult);
        return Task.CompletedTask;
    }
}
