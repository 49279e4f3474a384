/*
 * Renders an email template to both an HTML and a plain-text body by running compiled Razor views
 * outside any web request. The constructor builds a private dependency-injection container with
 * MVC core, the Razor view engine, logging, data protection and the compiled view assemblies. It
 * then resolves one IRazorViewToStringRenderer from that container, and every RenderEmail call
 * reuses it. RenderEmail maps the template to two view paths and renders each with the same model.
 * Disposing the renderer disposes that container, which owns the services the renderer depends on.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Infrastructure;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers;
using Quaratia.Mailer.Templates;
using Quaratia.Mailer.Templates.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.ObjectPool;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Quaratia.DataProtection;

namespace Quaratia.Cloud.Mailer.Templates.Rendering
{
    public class EmailRenderer : IEmailRenderer, IDisposable
    {
        /// <summary>
        /// Typed as the concrete ServiceProvider rather than IServiceProvider so that Dispose can
        /// release it; it is created here and never handed out.
        /// </summary>
        private ServiceProvider _provider;
        private bool _DisposedValue = false; // To detect redundant calls

        private readonly IRazorViewToStringRenderer _renderer;
        private readonly IHostEnvironment _HostEnvironment;

        /// <summary>
        /// hostEnvironment may be null; it is read only to decide whether data protection runs in
        /// test mode. The provider must be built before CreateRenderer resolves from it, hence this
        /// order.
        /// </summary>
        public EmailRenderer(IHostEnvironment hostEnvironment)
        {
            _HostEnvironment = hostEnvironment;
            _provider = BuildServiceProvider();
            _renderer = this.CreateRenderer();
        }

        /// <summary>
        /// Text is rendered before HTML because object-initializer assignments run in order. Both
        /// views receive the same model, so T must suit both of them.
        /// </summary>
        public async Task<EmailRenderResult> RenderEmail<T>(EmailTemplate template, T model)
        {
            var htmlTemplate = GetTemplatePath(template, true);
            var textTemplate = GetTemplatePath(template, false);

            var result = new EmailRenderResult()
            {
                Text = await _renderer.RenderViewToStringAsync(textTemplate, model),
                Html = await _renderer.RenderViewToStringAsync(htmlTemplate, model)
            };

            return result;
        }

        /// <summary>
        /// Both bodies of a template come from sibling views: a key of Welcome gives
        /// /Templates/Welcome.html.cshtml and /Templates/Welcome.txt.cshtml.
        /// </summary>
        private string GetTemplatePath(EmailTemplate template, bool isHtml)
        {
            var templateKey = EmailTemplateFunctions.ToTemplateKey(template);
            var extension = isHtml ? "html" : "txt";
            return $"/Templates/{templateKey}.{extension}.cshtml";
        }

        private IRazorViewToStringRenderer CreateRenderer()
        {
            return _provider.GetRequiredService<IRazorViewToStringRenderer>();
        }


        private ServiceProvider BuildServiceProvider()
        {
            var assembly = typeof(EmailModel).Assembly;
            var services = new ServiceCollection();

            // Add the framework services required by IRazorViewToStringRenderer
            services.TryAddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();
            services.TryAddSingleton<DiagnosticListener>(sp => new DiagnosticListener("Microsoft.AspNetCore"));
            // DiagnosticSource resolves to the listener instance registered just above, so both
            // service types share one object.
            services.TryAddSingleton<DiagnosticSource>(sp => sp.GetRequiredService<DiagnosticListener>());

            services.AddLogging();
            services.AddHttpContextAccessor();

            // A null environment counts as not testing; the comparison ignores case, so testing in
            // lower case also matches.
            var isTesting = _HostEnvironment != null
                            && _HostEnvironment.EnvironmentName.Equals("Testing", StringComparison.OrdinalIgnoreCase);
            services.AddQuaratiaDataProtection(isTesting);

            // AddMvcCore registers only the core MVC services; AddRazorViewEngine adds the view
            // lookup and rendering the renderer needs.
            var builder = services.AddMvcCore()
                .AddRazorViewEngine();

            var templatesAssembly = typeof(IEmailModel).Assembly;
            // The assembly of IEmailModel and the assembly of EmailModel are both registered, so
            // views compiled into either one can be found.
            AddTemplatesAssembly(builder, templatesAssembly);

            // NG POC for Aux Tools.
            // Template haven't been moved yet.
            // But we need to add the the default templates assembly here.
            if (assembly != null)
            {
                AddTemplatesAssembly(builder, assembly);
            }

            services.AddSingleton<IRazorViewToStringRenderer, RazorViewToStringRenderer>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// SingleOrDefault throws if the assembly declares more than one related assembly; with
        /// none, the assembly itself is registered. Compiled views become visible to the view
        /// engine only through this application part.
        /// </summary>
        private static void AddTemplatesAssembly(IMvcCoreBuilder builder, Assembly templatesAssembly)
        {
            var relatedAssembly = RelatedAssemblyAttribute.GetRelatedAssemblies(templatesAssembly, false).SingleOrDefault();

            // When added, the templates assembly is required to provide a RelatedAssemblyAttribute with the application's assembly
            // to locate the application assembly. However, for tools, the templates are embedded in the assembly and do not require
            // a RelatedAssemblyAttribute. We can, in this case, use the templates assembly as the main application assembly.
            if (relatedAssembly != null)
            {
                templatesAssembly = relatedAssembly;
            }

            // The application's assembly is required to locate the controllers.
            builder.PartManager.ApplicationParts.Add(new CompiledRazorAssemblyPart(templatesAssembly));
        }

        /// <summary>
        /// The flag turns repeated Dispose calls into no-ops; the provider is disposed only on the
        /// disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_DisposedValue)
            {
                if (disposing)
                {
                    _provider.Dispose();
                }
                _DisposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
