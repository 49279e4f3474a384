/*
 * Binds a SubInstance parameter that requests call "organization", which is both the default key
 * and the wording of its errors. A SubInstance already in route values is used as is, and
 * OrganizationLoadAttribute on the endpoint stops binding. Otherwise the value must parse as a
 * GUID, which is looked up through the current session. A missing or empty value leaves the
 * parameter unbound silently, while a malformed or unknown GUID adds a ModelState error.
 */
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor;

public class SubInstanceModelBinder : IModelBinder
{
    private readonly DbSessionManager _DbSessionManager;

    public SubInstanceModelBinder(DbSessionManager dbSessionManager)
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
            if (model is SubInstance subInstance)
            {
                bindingContext.Result = ModelBindingResult.Success(subInstance);
                return Task.CompletedTask;
            }
        }

        // When OrganizationLoadAttribute is in the endpoint metadata, binding stops with Result
        // unset.
        if (bindingContext.ActionContext?.ActionDescriptor?.EndpointMetadata.Any(em => em is OrganizationLoadAttribute) == true)
        {
            return Task.CompletedTask;
        }

        if (string.IsNullOrEmpty(modelName))
            modelName = "organization";

        var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
        if (valueProviderResult == ValueProviderResult.None)
            return Task.CompletedTask;

        string? stringValue = valueProviderResult.FirstValue;
        if (string.IsNullOrEmpty(stringValue))
            return Task.CompletedTask;

        if (!Guid.TryParse(stringValue, out var subInstanceGuid))
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Invalid organization ID format.");
            return Task.CompletedTask;
        }

        // The session is fetched at bind time rather than stored in the constructor, so each call
        // uses whatever session Current() returns at that moment.
        var session = _DbSessionManager.Current();
        var subInstanceResult = SubInstance.GetSubInstanceByGuid(subInstanceGuid, session, false);

        if (subInstanceResult is null)
        {
            bindingContext.ModelState.TryAddModelError(modelName, "Organization not found.");
            return Task.CompletedTask;
        }

        bindingContext.Result = ModelBindingResult.Success(subInstanceResult);
        return Task.CompletedTask;
    }
}
