using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Utils;

public class DebugGenerationResult : ActionResult
{
    private readonly GeneratorLauncher _GeneratorLauncher;
    private readonly IWebHostEnvironment _HostingEnvironment;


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
        _GeneratorLauncher.DebugLaunch(Id, GeneratiorVersion, context.HttpContext, _HostingEnvironment.ContentRootPath);
    }
}
