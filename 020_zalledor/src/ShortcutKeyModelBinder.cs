/*
 * Binds a ShortcutKey parameter: a ShortcutKey already in route values is used directly,
 * PrototypeLoadAttribute on the endpoint stops binding, and otherwise the value under the model
 * name (default "shortcut") is parsed as a ShortcutParameter and looked up through the current
 * session. A value that fails to parse adds a format error, and a parsed value with no match adds
 * a not-found error.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor;

public class ShortcutKeyModelBinder : IModelBinder
{
    private readonly DbSessionManager _DbSessionManager;

    public ShortcutKeyModelBinder(DbSessionManager dbSessionManager)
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
            if (model is ShortcutKey shortcut)
            {
                bindingContext.Result = ModelBindingResult.Success(shortcut);
                return Task.CompletedTask;
            }
        }

        // When PrototypeLoadAttribute is in the endpoint metadata, binding stops with Result
        // unset.
        if (bindingContext.ActionContext?.ActionDescriptor?.EndpointMetadata.Any(em => em is PrototypeLoadAttribute) == true)
        {
            return Task.CompletedTask;
        }

        if (string.IsNullOrEmpty(modelName))
            modelName = "shortcut";

        var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
        if (valueProviderResult == ValueProviderResult.None)
            return Task.CompletedTask;

        // There is no empty-string check here. A null or empty FirstValue goes straight to
        // ShortcutParameter.TryParse, and its result alone decides whether the format error is
        // added.
        string? stringValue = valueProviderResult.FirstValue;

        if (!ShortcutParameter.TryParse(stringValue, out var shortcutParameter))
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Invalid shortcut format.");
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var shortcutResult = ShortcutKey.GetFromShortcut(shortcutParameter, session);

        if (shortcutResult is null)
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Shortcut key not found.");
            return Task.CompletedTask;
        }

        bindingContext.Result = ModelBindingResult.Success(shortcutResult);
        return Task.CompletedTask;
    }
}
