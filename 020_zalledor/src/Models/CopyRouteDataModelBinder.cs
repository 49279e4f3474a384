using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor.Models
{
	// Binds the model to the object that the route data holds under the model type's name
	public class CopyRouteDataModelBinder : IModelBinder
	{
		/// <summary>
		/// Leaves Result unset when the value is absent or empty, or when route data has no entry,
		/// so the model stays unbound rather than failing.
		/// </summary>
		public Task BindModelAsync(ModelBindingContext bindingContext)
		{
			ArgumentNullException.ThrowIfNull(bindingContext);

			var modelName = bindingContext.ModelType.Name; //get type name

			// The lookup key is the bare type name, so the route value must be registered under
			// exactly that name.
			var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName); //get value provider result

			if (valueProviderResult == ValueProviderResult.None || string.IsNullOrEmpty(valueProviderResult.FirstValue))
			{
				return Task.CompletedTask;
			}

			bindingContext.ModelState.SetModelValue(modelName, valueProviderResult); //set the value

			// take the object stored in the route data under the type name
			if (bindingContext.ActionContext.RouteData.Values.TryGetValue(modelName, out var o) && bindingContext.ModelType.IsInstanceOfType(o))
			{
				// The route-data object is handed over as is, with no conversion from the string
				// value; a plain route string (the {user} of users/{user?}/...) leaves the model unbound.
				bindingContext.Result = ModelBindingResult.Success(o);
			}
			return Task.CompletedTask;

		}
	}
}
