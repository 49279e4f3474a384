/*
 * Starts a console host in one of two modes, chosen by the first command-line argument. "cleanup"
 * wires only the OpenSearch options, client and the IndexCleanup hosted service. Any other
 * argument, or none, wires ingestion: SQS through LocalStack, the Hydrator, Indexer and Processor
 * singletons, a shared acknowledgement channel, and two hosted services. The mode lives in a
 * static flag, so SetMode must run before the host builder calls ConfigureServices.
 */
using ValdeRo.Config;
using ValdeRo.Config.Extensions;
using Quaratia.Cloud.Search.Ingestion;
using Quaratia.Cloud.Search.Maintenance;
using Quaratia.Cloud.Search.Setup;
using Quaratia.Cloud.Search.Shared.Config;
using Amazon.SQS;
using LocalStack.Client.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace Quaratia.Cloud.Search;

class Program
{
    private static bool _CleanupMode = false;
    public static async Task Main(string[] args)
    {
        // Must precede the build, because ConfigureServices reads _CleanupMode, not args.
        SetMode(args);
        await CreateHostBuilder(args).Build().RunAsync();
    }

    private static void SetMode(string[] args)
    {
        // The match ignores case, so "Cleanup" also selects cleanup mode, and any further
        // arguments are ignored.
        if (args.Length > 0 && args[0].Equals("cleanup", StringComparison.InvariantCultureIgnoreCase))
        {
            _CleanupMode = true;
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
        .UseConsoleLifetime()
        .ConfigureLogging(b => b.AddSimpleConsole(o => { o.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled; }))
        .ConfigureAppConfiguration((context, builder) =>
        {
            var environment = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            // AWS AppConfig is added only when the variable is exactly lowercase "true"; unset or
            // other values keep the default sources.
            if ("true".Equals(environment))
            {
                builder.AddAwsAppConfig();
            }
        })
        .ConfigureServices((hostContext, serviceCollection) => ConfigureServices(hostContext, serviceCollection, args));

    public static void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services, string[] args)
    {
        if (_CleanupMode)
        {
            // Each options type binds to the section named after its class, e.g.
            // "OpensearchConfig".
            services.AddOptions<OpensearchConfig>().BindConfiguration(nameof(OpensearchConfig));
            services.AddOptions<CleanupConfig>().BindConfiguration(nameof(CleanupConfig));
            services.AddOpensearchClient();
            services.AddHostedService<IndexCleanup>();
        }
        else
        {
            AxConfig.Init(hostContext.Configuration, true);

            services.AddLocalStack(hostContext.Configuration);

            services.AddSingleton(_ =>
            {
                // One unbounded channel is shared as a singleton: writers never wait for space,
                // only one reader is expected, and reader continuations don't run inline on the
                // writer's thread.
                return Channel.CreateUnbounded<AcknowledgementRequest>(new UnboundedChannelOptions()
                {
                    SingleReader = true,
                    AllowSynchronousContinuations = false
                });
            });

            services.AddOptions<OpensearchConfig>().BindConfiguration(nameof(OpensearchConfig));
            services.AddOptions<IndexBuilderConfig>().BindConfiguration(nameof(IndexBuilderConfig)); ;
            services.AddOpensearchClient();

            // runInContainer is false here whatever DOTNET_RUNNING_IN_CONTAINER says.
            services.AddAWSServiceLocalStack<IAmazonSQS>(ServiceLifetime.Singleton, runInContainer: false);
            services.AddSingleton<Hydrator>();
            services.AddSingleton<Indexer>();
            services.AddSingleton<Processor>();
            services.AddHostedService<QueueConsumer>();
            services.AddHostedService<AcknowledgementService>();
        }
    }
}
