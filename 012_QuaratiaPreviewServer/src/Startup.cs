using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Quaratia.PreviewServer;

internal class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddResponseCaching();
    }

    /// <summary>
    /// Each listener serves its own directory; a request is matched to it by the local port it came in on.
    /// </summary>
    public void Configure(IApplicationBuilder app, PreviewServerBindings bindings)
    {
        foreach (var binding in bindings.Items.Where(item => item.Directory != null))
        {
            var options = new RpFileServerOptions { Directory = binding.Directory };

            app.MapWhen(ctx => ctx.Connection.LocalPort == binding.Endpoint.Port, builder =>
            {
                builder.UseRpResponseCaching();
                builder.UsePageGeneration(options);
                builder.UsePageContentInjection(options.StartPage);
                builder.UseWebFonts();
                builder.UseRpFileServer(options);
            });
        }
    }
}
