/*
 * Action result that, when executed, asks GeneratorLauncher to run a debug generation for Id and
 * the optional generator version. It passes the current HttpContext and the host's content root
 * path. Any service not supplied through a constructor is resolved from the request's services at
 * execution time.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.Utils;

public class DebugGenerationResult : ActionResult
{
    private readonly GeneratorLauncher _GeneratorLauncher;
    private readonly IWebHostEnvironment _HostingEnvironment;


    /// <summary>
    /// Each constructor sets only its own arguments and leaves the other fields at their defaults.
    /// </summary>
    public DebugGenerationResult(GeneratorLauncher generatorLauncher)
    {
        _GeneratorLauncher = generatorLauncher;
    }

    public string Id { get; private set; }
    public int? GeneratiorVersion { get; private set; }

    public DebugGenerationResult(IWebHostEnvironment hostingEnvironment)
    {
        _HostingEnvironment = hostingEnvironment;
    }

    public DebugGenerationResult(string id, int? genVersion = null)
    {
        Id = id;
        GeneratiorVersion = genVersion;
    }

    public override void ExecuteResult(ActionContext context)
    {
        // Built from the action with only the id: the launcher and host come from the request's services.
        var services = context.HttpContext.RequestServices;
        var generatorLauncher = _GeneratorLauncher ?? services.GetRequiredService<GeneratorLauncher>();
        var hostingEnvironment = _HostingEnvironment ?? services.GetRequiredService<IWebHostEnvironment>();
        generatorLauncher.DebugLaunch(Id, GeneratiorVersion, context.HttpContext, hostingEnvironment.ContentRootPath);
    }
}
