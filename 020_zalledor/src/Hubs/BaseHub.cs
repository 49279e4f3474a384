using zalledor.Utils;
using NHibernate;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Hubs;

/// <summary>
/// Base for the app's hubs; releases the request DB session at connect time.
/// </summary>
public abstract class BaseHub<T> : Hub<T> where T : class
{
    public override Task OnConnectedAsync()
    {
        var httpContext = Context.GetHttpContext();
        var sessionManager = httpContext?.RequestServices.GetService<DbSessionManager>();

        // Close any persistent DB session created during the OnConnect hub invocation
        // The property to get the IHttpContext is available earlier than the injected session manager.
        // The SignalR client needs to get the list of notifications immediately so keeping the session open
        // blocks us from getting that because the client and session arrive at the same time, therefore
        // any DB queries to aid the client can't execute because the session has not been created yet so
        // we close it here.
        sessionManager?.Dispose();
        return base.OnConnectedAsync();
    }
}
