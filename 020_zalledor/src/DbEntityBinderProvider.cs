/*
 * Maps four entity model types to their own binders, so MVC action parameters of those types are
 * bound by them; any other model type gets null, which lets MVC try the next provider.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using System;
using System.Collections.Generic;

namespace zalledor;

public class DbEntityBinderProvider : IModelBinderProvider
{
    private static readonly Dictionary<Type, Type> s_binderMap = new()
    {
        [typeof(SubInstance)] = typeof(SubInstanceModelBinder),
        [typeof(Filesystem)] = typeof(FilesystemModelBinder),
        [typeof(FilesystemNode)] = typeof(FilesystemNodeModelBinder),
        [typeof(ShortcutKey)] = typeof(ShortcutKeyModelBinder)
    };

    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!s_binderMap.TryGetValue(context.Metadata.ModelType, out var binderType))
        {
            return null;
        }

        // The mapped binder type is only wrapped here; BinderTypeModelBinder creates an instance
        // of it when binding runs.
        return new BinderTypeModelBinder(binderType);
    }
}
