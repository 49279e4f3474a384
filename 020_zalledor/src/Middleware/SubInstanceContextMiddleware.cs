/*
 * Attaches the current sub-instance to the request context unless the app runs as account service
 * only. Requests already recognised as a sub-instance are left alone. The default sub-instance is
 * stored through the on-premises setter, and any other one through the context setter.
 */
using Microsoft.AspNetCore.Http;
using zalledor.Infrastructure;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Utils;

namespace zalledor.Middleware;

public class SubInstanceContextMiddleware
{
    private readonly RequestDelegate _Next;
    
    public SubInstanceContextMiddleware(RequestDelegate next)
    {
        _Next = next;
    }
    
    public async Task InvokeAsync(HttpContext context, Current current)
    {
        if (AxConfig.Current.AccountServiceOnly)
        {
            await _Next.Invoke(context);
        }
        else
        {
            EnsureSubinstanceContext(context, current);
            await _Next.Invoke(context);
        }
    }

    void EnsureSubinstanceContext(HttpContext context, Current current)
    {
        if (HostUrlFunctions.IsSubInstance(context))
        {
            return;
        }
        var subInstance = current.SubInstance;

        // A null sub-instance sets nothing, and the pipeline continues either way.
        if (subInstance != null)
        {
            if (subInstance.Id == SubInstance.DEFAULT_SUBINSTANCE_ID)
            {
                HostUrlFunctions.SetOnPremInstanceObject(context, subInstance);
                return;
            }
            HostUrlFunctions.SetInstanceObjectForContext(context, subInstance);
        }
    }
}
