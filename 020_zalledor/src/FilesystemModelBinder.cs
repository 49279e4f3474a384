/*
 * Binds a Filesystem action parameter by trying three sources in order: a Filesystem object
 * already stored in route values, an early stop when the endpoint carries FilesystemLoadAttribute,
 * and finally a GUID string from the value providers looked up through the current database
 * session. A missing or empty value leaves the parameter unbound with no error, while a malformed
 * or unknown GUID adds a ModelState error under the model name.
 */
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor;

public class FilesystemModelBinder : IModelBinder
{
    private readonly DbSessionManager _DbSessionManager;

    public FilesystemModelBinder(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var modelName = bindingContext.ModelName;

        // A route value of another type under this name is ignored, and binding falls through to
        // the steps below.
        if (bindingContext.ActionContext != null &&
            bindingContext.ActionContext.RouteData.Values.TryGetValue(modelName, out var model))
        {
            if (model is Filesystem filesystem)
            {
                bindingContext.Result = ModelBindingResult.Success(filesystem);
                return Task.CompletedTask;
            }
        }

        // With FilesystemLoadAttribute in the endpoint metadata, the binder returns with Result
        // unset, so no value-provider read or database lookup happens.
        if (bindingContext.ActionContext?.ActionDescriptor?.EndpointMetadata.Any(em => em is FilesystemLoadAttribute) == true)
        {
            return Task.CompletedTask;
        }

        // The default key applies only after the route-value check, so that check used the raw,
        // possibly empty, model name.
        if (string.IsNullOrEmpty(modelName))
            modelName = "filesystem";

        var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
        if (valueProviderResult == ValueProviderResult.None)
            return Task.CompletedTask;

        string? stringValue = valueProviderResult.FirstValue;
        if (string.IsNullOrEmpty(stringValue))
            return Task.CompletedTask;

        if (!Guid.TryParse(stringValue, out var filesystemGuid))
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Invalid filesystem ID format.");
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var filesystemResult = Filesystem.GetFilesystemByGuid(filesystemGuid, session);

        // A well-formed GUID with no matching row ends here rather than at the format check.
        if (filesystemResult is null)
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Filesystem not found.");
            return Task.CompletedTask;
        }

        bindingContext.Result = ModelBindingResult.Success(filesystemResult);
        return Task.CompletedTask;
    }
}
