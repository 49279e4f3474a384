/*
 * Supplies CopyRouteDataModelBinder for complex model types whose direct base class is IdObject,
 * and returns null otherwise so MVC asks the next provider.
 */
using System;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace zalledor.Models
{
	// The Binder will only work for our defined Object Types
	public class NhModelBinderProvider : IModelBinderProvider
	{
		public IModelBinder GetBinder(ModelBinderProviderContext context)
		{
			ArgumentNullException.ThrowIfNull(context);

			if (!context.Metadata.IsComplexType)
			{
				return null;
			}

			// Only the direct base class counts: a type deriving from a subclass of IdObject gets
			// no binder here.
			if (context.Metadata.ModelType.BaseType == typeof(IdObject))
			{
				return new CopyRouteDataModelBinder();
			}

			return null;
		}
	}
}
