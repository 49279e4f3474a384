using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Quaratia.Mailer.Templates.Rendering
{
    /// <summary>
    /// Renders a Razor view outside of a request: the view runs against an empty HTTP context on
    /// a scope of the renderer's own service provider.
    /// </summary>
    public class RazorViewToStringRenderer : IRazorViewToStringRenderer
    {
        private readonly IRazorViewEngine _ViewEngine;
        private readonly ITempDataProvider _TempDataProvider;
        private readonly IServiceProvider _ServiceProvider;

        public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProvider serviceProvider)
        {
            _ViewEngine = viewEngine;
            _TempDataProvider = tempDataProvider;
            _ServiceProvider = serviceProvider;
        }

        public async Task<string> RenderViewToStringAsync<TModel>(string viewName, TModel model)
        {
            // A scope per render: the view buffers are scoped services and not safe to share
            // between renders running at the same time.
            using var scope = _ServiceProvider.CreateScope();
            var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());

            var result = _ViewEngine.GetView(executingFilePath: null, viewPath: viewName, isMainPage: true);
            if (!result.Success)
            {
                throw new InvalidOperationException($"Unable to find view '{viewName}'. Searched: {string.Join(", ", result.SearchedLocations)}");
            }

            using (var output = new StringWriter())
            {
                var viewContext = new ViewContext(
                    actionContext,
                    result.View,
                    new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model },
                    new TempDataDictionary(httpContext, _TempDataProvider),
                    output,
                    new HtmlHelperOptions());

                await result.View.RenderAsync(viewContext);
                return output.ToString();
            }
        }
    }
}
