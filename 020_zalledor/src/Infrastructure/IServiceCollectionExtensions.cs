/*
 * Registers the web application's services, options, hosted services, real-time messaging, search,
 * AI chat clients and MCP server with dependency injection, as extension methods called during
 * startup. Settings read at registration time, from the static AxConfig and from IConfiguration,
 * decide which implementation backs an interface: on-prem or cloud stores, a Redis or database
 * response cache, the email sender, the search stack. A registration made after startup does not
 * change these choices. Some types are registered once as singletons and then run as hosted
 * services through a factory, so AddQuaratiaCloudServices must run before
 * AddQuaratiaCloudHostedServices.
 */
#nullable enable
using System.Net.Http.Json;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using AspNetCore.SignalR.OpenTelemetry;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Mailer.Templates.Rendering;
using Quaratia.Cloud.Mailer.Templates.Services;
using Quaratia.Cloud.Profiling;
using Quaratia.Cloud.Search.Shared.Model;
using Amazon.SQS;
using ValdeRo.Config;
using ValdeRo.Config.Extensions;
using ValdeRo.Config.Utils;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Model.NH.Caching.Services;
using ValdeRo.Shared;
using Quaratia.Atlassian.Connect;
using zalledor.ActionExecution;
using zalledor.Hubs;
using zalledor.Routing;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Services.Mcp;
using zalledor.Utils;
using zalledor.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using LocalStack.Client.Extensions;
using LocalStack.Client.Options;
using ModelContextProtocol;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using OpenAI;
using OpenAI.Chat;
using Braintree;
using Amazon.DynamoDBv2;
using StackExchange.Redis;
using zalledor.Authentication;
using zalledor.Infrastructure.Aws;
using ModelContextProtocol.Server;

namespace zalledor.Infrastructure;

public static class IServiceCollectionExtensions
{    
    /// <summary>
    /// Binds the session cookie section of configuration to SessionCookieOptions, so consumers can
    /// inject IOptions&lt;SessionCookieOptions&gt;; a missing section leaves the options at their
    /// defaults.
    /// </summary>
    public static IServiceCollection AddQuaratiaCloudOptions(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<SessionCookieOptions>(configuration.GetSection(SessionCookieOptions.ConfigSectionName));

        return services;
    }
    
    public static IServiceCollection AddQuaratiaCloudServices(this IServiceCollection services)
    {        
        // The session factory is one shared instance, while each request scope gets its own
        // DbSessionManager.
        services.AddSingleton<IDbSessionFactory, DbSessionFactorySelfContained>();
        services.AddScoped<DbSessionManager>();

        services.AddSingleton<DbDapper>();

        // The gateway is built lazily on first resolution and then reused, so the configuration
        // values are read once per process. Production mode needs the exact, case-sensitive string
        // "true": "True" or a missing key both give the sandbox environment. Only the production
        // private key comes from configuration.
        services.AddSingleton(sp =>
        {
            IConfiguration config = sp.GetRequiredService<IConfiguration>();
            
            bool? prod = config["BraintreeProduction"] == "true";
            return new BraintreeGateway
            {
                Environment = prod.GetValueOrDefault() ?  Braintree.Environment.PRODUCTION : Braintree.Environment.SANDBOX,
                MerchantId = prod.GetValueOrDefault() ? "YOUR_PRODUCTION_MERCHANT_ID" : "YOUR_SANDBOX_MERCHANT_ID",
                PublicKey = prod.GetValueOrDefault() ? "YOUR_PRODUCTION_PUBLIC_KEY" : "YOUR_SANDBOX_PUBLIC_KEY",
                PrivateKey = prod.GetValueOrDefault() ? config["BraintreePrivateKey"] : "YOUR_SANDBOX_PRIVATE_KEY"
            };
        });
        services.AddScoped<BraintreeFunctions>();

        services.AddScoped<ClientConfigService>();

        // ON_PREM is read once here, so the license implementation is fixed for the life of the
        // container.
        if(AxConfig.ON_PREM)
            services.AddScoped<ILicenseUtil, OnPremLicenseUtil>();
        else
            services.AddScoped<ILicenseUtil, SubInstanceLicenseUtil>();

        services.AddSingleton<PrototypeUtil>();
        services.AddSingleton<GeneratorLauncher>();
        services.AddSingleton<OnPremAuthentication>();                

        services.AddTransient<RedirectUtil>();

        services.AddSingleton<LocalCacheService>();        
        services.AddSingleton<IBackgroundEmailSendingQueue, BackgroundEmailSendingQueue>();
        services.AddSingleton<CloudfrontPrototypeCacheService>();
        services.AddSingleton<IMetricsService, CloudWatchMetricsService>();
        services.AddSingleton<RedisFactory>();
        services.AddSingleton<PrototypeDomainMatching>();

        services.AddScoped<UserAuthentication>();
        services.AddScoped<VisitorAuthentication>();
        services.AddScoped<ProxyAuthentication>();
        services.AddScoped<UserActions>();
        services.AddScoped<UserLogin>();
        services.AddScoped<QuaratiaRpAuthentication>();                

        services.AddSingleton<AnalyticsService>();
        // A single unbounded channel instance is shared by every consumer that injects
        // Channel<AnalyticsEvent>. Writes never wait for a reader, so queued events are limited
        // only by memory.
        services.AddSingleton(Channel.CreateUnbounded<AnalyticsEvent>());
        services.AddHostedService<AnalyticsBackgroundService>();
        services.AddSingleton<IAnalyticsClient, PostHogAnalyticsClient>();                                  

        services.AddScoped<IPrototypeService, PrototypeService>();
        services.AddScoped<PagesDiskoProvider>();
        services.AddScoped<PagesSketchProvider>();
        services.AddScoped<PagesRpProvider>();

        services.AddScoped<Current>();

        services.AddScoped<FilesystemService>();
        services.AddScoped<PermissionsService>();
        services.AddScoped<ICompression, GzipCompression>();

        // The resolver is registered per scope, so the delegate it returns resolves page providers
        // from the same request scope that asked for it.
        services.AddScoped<Func<ShortcutKey, IPagesProvider>>(PageProviderResolver);

        services.AddScoped<MentionsService>();
        services.AddScoped<NotificationService>();
        services.AddSingleton<NotificationMonitorService>();        

        services.AddScoped<OrganizationService>();

        services.AddScoped<SiteDomainRouteValueTransformer>();
        services.AddScoped<MivoLiaomainRouteValueTransformer>();

        services.AddScoped<ActionHandlerResolver>();
        services.AddScoped<UnsubscribeProjectHandler>();
        services.AddScoped<UnsubscribeAllProjectsHandler>();
        services.AddScoped<RequestWorkspaceInviteHandler>();
        services.AddScoped<JoinWorkspaceHandler>();

        services.AddScoped<AiChatDataService>();
        services.AddScoped<FeedService>();
        services.AddSingleton<StorageHealthStatus>();

        services.AddScoped<ManageLicenseKeyUtil>();
        
        services.AddScoped<ShortcutKeyService>();
        services.AddScoped<ShortcutKeyIconService>();
        
        // Activity events go to the database on-prem and to DynamoDB in the cloud. With the feed
        // disabled, the empty store is used in both cases, so consumers can always inject
        // IActivityEventStore.
        if (AxConfig.Current.EnableActivityFeed)
        {
            if (AxConfig.ON_PREM)
                services.AddScoped<IActivityEventStore, DbActivityEventStore>();
            else
                services.AddScoped<IActivityEventStore, DynamoActivityEventStore>();
        }
        else
        {
            services.AddScoped<IActivityEventStore, EmptyActivityEventStore>();
        }

        if (AxConfig.ON_PREM)
            services.AddScoped<IAiMessageStore, DbAiMessageStore>();
        else
            services.AddScoped<IAiMessageStore, DynamoAiMessageStore>();

        // A null provider becomes an empty string, and matching ignores case: "mandrillapi"
        // selects Mandrill, "STUB" the stub. Any other value, including an empty or misspelled
        // one, falls through to SMTP.
        var emailProvider = AxConfig.Current.EmailProvider ?? "";
        if (emailProvider.Equals("MandrillApi", StringComparison.OrdinalIgnoreCase))
            services.AddSingleton<IEmailSender, MandrillEmailSender>();
        else if (emailProvider.Equals("Stub", StringComparison.OrdinalIgnoreCase))
            services.AddSingleton<IEmailSender, StubEmailSender>();
        else
            services.AddSingleton<IEmailSender, SmtpEmailSender>();

        services.AddSingleton<IEmailRenderer, EmailRenderer>();
        services.AddSingleton<IEmailService, EmailService>();

        services.AddSingleton<PrototypeStaticAssetsProviderService>();
        // These auth services exist only in cloud mode. On-prem, any attempt to require them from
        // the container throws, because nothing is registered for them.
        if (!AxConfig.ON_PREM)
        {
            services.AddSingleton<DiskoSubInstanceAuthService>();
            services.AddSingleton<SimsSubInstanceAuthService>();
        }

        // An empty or missing Redis connection string keeps cached responses in the database. Any
        // non-empty value switches the store to Redis.
        if (string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
            services.AddScoped<ICachedResponseStore, DbCachedResponseStore>();
        else
            services.AddScoped<ICachedResponseStore, RedisCachedResponseStore>();

        services.AddScoped<PageMetadata>();

        services.AddSingleton<IPortalClient, PortalClient>();
        services.AddSingleton<IPortalService, PortalService>();

        // Named client: consumers get it with IHttpClientFactory.CreateClient("posthog"), and
        // relative request paths resolve against the fixed base address.
        services.AddHttpClient("posthog", (serviceProvider, client) => { client.BaseAddress = new Uri("https://us.i.posthog.com/"); });
	
        services.AddQuaratiaCloudAuthorization();

        services.AddTransient<ChangePrototypeInfoOperation>();
        
        return services;
    }

    /// <summary>
    /// Checks run in order, so a shortcut type that satisfies both Expo and Online gets the sketch
    /// provider. Anything that matches neither falls back to the RP provider. The providers come
    /// from the scoped provider passed in, and the null-forgiving operator holds only because all
    /// three are registered as scoped in AddQuaratiaCloudServices.
    /// </summary>
    private static Func<ShortcutKey,IPagesProvider> PageProviderResolver(IServiceProvider ctx)
    {
        return shortcut =>
        {
            if(ShortcutFunctions.Expo(shortcut.Type))
                return ctx.GetService<PagesSketchProvider>()!;
            
            if(ShortcutFunctions.Online(shortcut.Type))
                return ctx.GetService<PagesDiskoProvider>()!;
            
            return ctx.GetService<PagesRpProvider>()!;
        };
    }

    /// <summary>
    /// Hosted services start in the order they are registered, so MySQL diagnostics and the email
    /// queue start before the cache and asset services.
    /// </summary>
    public static IServiceCollection AddQuaratiaCloudHostedServices(this IServiceCollection services)
    {        
        services.AddHostedService<MySqlDiagnosticService>();
        services.AddHostedService<QueuedEmailSendingHostedService>();
        // The factory hands back the singleton registered in AddQuaratiaCloudServices, so the
        // hosted service and every injected consumer share one instance. A plain AddHostedService
        // would construct a second, separate object with its own state. This only works if
        // AddQuaratiaCloudServices has registered that singleton first.
        services.AddHostedService<CloudfrontPrototypeCacheService>(provider => provider.GetService<CloudfrontPrototypeCacheService>()!);
        // Same shared-singleton pattern as the line above: the asset provider injected elsewhere
        // is the same object the host starts and stops.
        services.AddHostedService<PrototypeStaticAssetsProviderService>(provider => provider.GetService<PrototypeStaticAssetsProviderService>()!);
        services.AddHostedService<StorageHealthService>();
        services.AddHostedService<OnPremConfigListener>();
        return services;
    }
    
    /// <summary>
    /// When push notifications are disabled, only a stub service is registered and SignalR is never
    /// added, so callers can still inject IPushNotificationsService.
    /// </summary>
    public static IServiceCollection AddPushNotifications(this IServiceCollection services)
    {
        if (!AxConfig.Current.EnablePushNotifications)
        {
            services.AddSingleton<IPushNotificationsService, StubPushNotificationsService>();
            return services;
        }
        
        // The notifications service is scoped while the user-id provider is one singleton; SignalR
        // consults IUserIdProvider to map connections to user ids.
        services.AddTransient<HubResourceAuthorization>();
        services.AddScoped<IPushNotificationsService, PushNotificationsService>();
        services.AddSingleton<IUserIdProvider, UserIdProvider>();
        services.AddOptions<JsonHubProtocolOptions>().Configure(x =>
        {
            // A null naming policy serializes property names exactly as declared, instead of the
            // camelCase that the hub protocol uses by default.
            x.PayloadSerializerOptions.PropertyNamingPolicy = null;
            x.PayloadSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonMicrosoftDateTimeConverter());
        });

        // Hub calls are instrumented for OpenTelemetry tracing before any backplane is chosen, so
        // tracing applies with or without Redis.
        var signalRServerBuilder = services.AddSignalR().AddHubInstrumentation();

        // The Redis backplane is added only when a connection string is set, letting hub messages
        // reach clients connected to other server instances. Without it, each instance delivers
        // only to its own connections.
        if (!string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
        {
            signalRServerBuilder.AddStackExchangeRedis(AxConfig.Current.RedisConnectionString, options =>
            {
                // With AbortOnConnectFail off, a failed first connect does not throw; the
                // multiplexer keeps retrying in the background.
                options.Configuration.AbortOnConnectFail = false;
                // The custom factory adds logging around the connection and passes the supplied
                // writer through, so connection diagnostics go to that writer.
                options.ConnectionFactory = async writer =>
                {
                    ConnectionMultiplexer? connection = null;
                    try
                    {
                        connection = await ConnectionMultiplexer.ConnectAsync(options.Configuration, writer);
                        
                        // Logs every later connection failure raised by the multiplexer, not just
                        // the first attempt.
                        connection.ConnectionFailed += (_, e) =>
                        {
                            ValdeRo.Utility.Log.Error("Connection to Redis failed.", e.Exception!);
                        };
                        
                        // Because of AbortOnConnectFail off, ConnectAsync can return a multiplexer
                        // that is not yet connected. It is logged but still returned, so it can
                        // reconnect later.
                        if (!connection.IsConnected)
                        {
                            ValdeRo.Utility.Log.Error("Did not connect to Redis.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // If connecting throws, the error is logged and the factory returns null
                        // rather than rethrowing.
                        ValdeRo.Utility.Log.Error("Unable to connect to Redis.", ex);
                    }
                    
                    return connection;
                };
            });
        }

        return services;
    }
    
    /// <summary>
    /// Registers the Redis-backed cache client as one shared singleton, together with the user and
    /// session cache services built on it.
    /// </summary>
    public static IServiceCollection AddRedisCache(this IServiceCollection services)
    {
        services.AddSingleton<ICacheClient, RedisCacheClient>();
        services.AddSingleton<CacheUserService>();
        services.AddSingleton<CacheSessionService>();

        return services;
    }

    /// <summary>
    /// Binds OpensearchConfig and reads the deep-search mode and the LocalStack flag directly from
    /// configuration. A missing UseLocalStack key reads as false.
    /// </summary>
    public static IServiceCollection AddSearchServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<OpensearchConfig>(configuration.GetSection("OpensearchConfig"));
        var mode = configuration.GetValue<DeepSearchMode>("OpensearchConfig:DeepSearchMode");
        var enableDeepSearch = mode != DeepSearchMode.None;
        var useLocalStack = configuration.GetValue<bool>($"{LocalStackConfig.SectionName}:UseLocalStack");

        // Any mode other than None enables the cloud search stack. With None, the on-prem index
        // service and an empty search service are registered and SQS is never configured.
        if (!enableDeepSearch)
        {
            services.AddSingleton<IIndexService, OnPremIndexService>();
            services.AddScoped<ISearchService, EmptySearchService>();
            return services;
        }

        // With LocalStack the SQS client targets the local emulator. Otherwise a client is built
        // right away from the AWS options and registered as a ready-made singleton instance.
        if (useLocalStack)
            services.AddAWSServiceLocalStack<IAmazonSQS>(ServiceLifetime.Singleton, false);
        else
        {
            var sqsClient = AwsHelpers.GetAwsOptions().CreateServiceClient<IAmazonSQS>();
            services.AddSingleton(sqsClient);
        }

        services.AddSingleton(_ => Channel.CreateUnbounded<IndexRequest>(
            new UnboundedChannelOptions
            {
                SingleReader = true, // only read by single SqsIndexQueue instance
                AllowSynchronousContinuations = false, // SqsIndexQueue shouldn't behave surprisingly
            }));
        services.AddSingleton<SqsIndexQueue>();
        // The queue is both injectable and run by the host as one object, which matches
        // SingleReader on the channel above: there is only one reader instance.
        services.AddHostedService<SqsIndexQueue>(provider => provider.GetService<SqsIndexQueue>()!);

        // Cloud indexing is a singleton, and search is resolved per scope from the Opensearch
        // client registered next.
        services.AddSingleton<IIndexService, CloudIndexService>();

        services.AddOpensearchClient();

        services.AddScoped<ISearchService, OpensearchService>();

        return services;
    }

    /// <summary>
    /// Adds AI services to the dependency injection container.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="configuration">The configuration containing API keys for various AI providers.</param>
    /// <returns>The service collection for method chaining.</returns>
    /// <remarks>
    /// Registers OpenAI-compatible chat clients for multiple AI providers including Grok, OpenAI GPT, and Google Gemini,
    /// each configured with their respective API keys and endpoints.
    /// </remarks>
    public static IServiceCollection AddAiServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Grok models
        AddOpenAiCompatibleClient(services, configuration, "grok-3-mini", "GrokKey", "https://api.x.ai/v1");
        // Every Grok model shares the one GrokKey setting, so a single missing key removes all
        // three.
        AddOpenAiCompatibleClient(services, configuration, "grok-3", "GrokKey", "https://api.x.ai/v1");
        AddOpenAiCompatibleClient(services, configuration, "grok-4", "GrokKey", "https://api.x.ai/v1");

        // OpenAI models
        AddOpenAiCompatibleClient(services, configuration, "gpt-4.1-mini", "OpenAiApiKey", "https://api.openai.com/v1");
        // All OpenAI models share OpenAiApiKey and the same endpoint; each is still registered
        // under its own model key.
        AddOpenAiCompatibleClient(services, configuration, "gpt-5-mini", "OpenAiApiKey", "https://api.openai.com/v1");
        AddOpenAiCompatibleClient(services, configuration, "gpt-5-nano", "OpenAiApiKey", "https://api.openai.com/v1");
        AddOpenAiCompatibleClient(services, configuration, "gpt-5", "OpenAiApiKey", "https://api.openai.com/v1");

        // Google GenAI models via OpenAI-compatible endpoint
        AddOpenAiCompatibleClient(services, configuration, "gemini-2.5-pro", "GeminiKey", "https://generativelanguage.googleapis.com/v1beta/openai/");
        // Gemini models go through the provider's OpenAI-compatible endpoint, so the same OpenAI
        // ChatClient type serves them.
        AddOpenAiCompatibleClient(services, configuration, "gemini-2.5-flash", "GeminiKey", "https://generativelanguage.googleapis.com/v1beta/openai/");
        AddOpenAiCompatibleClient(services, configuration, "gemini-2.5-flash-lite", "GeminiKey", "https://generativelanguage.googleapis.com/v1beta/openai/");

        return services;
    }

    /// <summary>
    /// Builds a ChatClient for one model and registers it as a keyed singleton. The client is
    /// created at registration time, not on first use.
    /// </summary>
    private static void AddOpenAiCompatibleClient(
        this IServiceCollection services,
        IConfiguration config,
        string model,
        string apiKeyKey,
        string? endpoint = null)
    {
        // A null or empty key skips registration silently instead of failing startup.
        var apiKey = config[apiKeyKey];
        if (string.IsNullOrEmpty(apiKey)) return;
        // A set AiEndpoint points every model at that OpenAI-compatible endpoint instead of its provider's.
        endpoint = config["AiEndpoint"] ?? endpoint;

        ChatClient chatClient;
        if (endpoint != null)
        {
            // A custom endpoint overrides the client library's default base address; the API key
            // is still sent as the credential.
            chatClient = new ChatClient(
                model: model,
                credential: new System.ClientModel.ApiKeyCredential(apiKey),
                options: new OpenAIClientOptions { Endpoint = new Uri(endpoint) }
            );
        }
        else
        {
            chatClient = new ChatClient(
                model: model,
                credential: new System.ClientModel.ApiKeyCredential(apiKey));
        }

        // The key is the model name, for example "gpt-5". Registering the same model twice would
        // add a second registration under that key.
        services.AddKeyedChatClient(model,
             chatClient.AsIChatClient(),
            ServiceLifetime.Singleton);
    }

    /// <summary>
    /// Registers the MCP link validator, the shared-secret service, a typed HTTP client for the
    /// Disko API, and an MCP server over HTTP.
    /// </summary>
    public static IServiceCollection AddMcpServices(this IServiceCollection services)
    {
        services.AddScoped<McpLinkValidator>();
        services.AddSingleton<ISharedSecretService, AwsSharedSecretService>();

        // The configure callback runs each time a DiskoMcpClient is created, so the User-Agent and
        // base address are read from AxConfig at that moment, not once at startup.
        services.AddHttpClient<DiskoMcpClient>((serviceProvider, client) =>
            {
                client.DefaultRequestHeaders.Add("User-Agent", AxConfig.Current.InternalUserAgent);
                client.BaseAddress = new Uri(AxConfig.Current.DiskoApiUrl);
            })
            .AddHttpMessageHandler(sp =>
            {
                // The bearer handler is built from the singleton secret service and the configured
                // Disko MCP secret. Handlers are pooled by the HTTP client factory and reused
                // across client instances for the handler lifetime.
                var sharedSecretService = sp.GetRequiredService<ISharedSecretService>();
                return new BearerTokenHandler(sharedSecretService, AxConfig.Current.DiskoMcpSecret);
            });

        services.AddMcpServer(o =>
        {
            // Server identity returned to MCP clients during initialization, including the version
            // constant and a single SVG icon.
            o.ServerInfo = new Implementation
            {
                Name = "Quaratia Cloud",
                Version = McpMetadata.MCP_VERSION,
                Icons = new List<Icon>(1)
                {
                    new()
                    {
                        Source = McpMetadata.ICON,
                        MimeType = "image/svg+xml"
                    }
                },
                WebsiteUrl = "https://www.quaratia.com/quaratia-cloud",
                Description = "Gives agents read-only access to Whiteboard and Document projects on Quaratia Cloud."
            };

            // Raw string literal: indentation up to the closing quotes is removed, so the markdown
            // reaches clients flush left. It is sent to MCP clients as server instructions
            // describing the project content.
            o.ServerInstructions = """
                                   # Quaratia Whiteboards — MCP Server Instructions

                                   ## Product Overview

                                   Quaratia Whiteboards is a collaborative product design tool used by product managers, UX designers, and business analysts to scope, specify, and design software. Projects live in Quaratia Cloud and support real-time multiplayer collaboration.

                                   ## Project Structure

                                   Each project has a **title** and optional **subtitle** (description), plus one or both of two content scopes.

                                   ### Accessing a Project

                                   To provide project context to an agent, a user pastes the full URL of a Whiteboard or Document project. The project must be publicly accessible — its "Anyone with the link" permission (under the Share button in the Whiteboard UI) must be set to "Can view" or "Can edit". Projects without public link access cannot be used as agent context.

                                   ### URL Scoping

                                   A project URL may optionally include a **node ID** (pointing to a specific block in the Document) or an **object ID** (pointing to a specific object on the Canvas). When present, the returned context is scoped to that element and its children only:

                                   - **Document node ID:** Only Document context is returned, rooted at the specified node. Sibling and ancestor nodes are excluded. No Canvas context is returned unless the Document node's scope includes a Canvas Section Link.
                                   - **Canvas object ID:** Only Canvas context is returned, rooted at the specified object. The rendered image is also scoped to that object and its children. No Document context is returned.

                                   ### Document Scope

                                   A structured, text-based editor for written content. Typical content includes product requirements documents (PRDs), feature specifications, meeting agendas, goals, checklists, and knowledge base articles. The editor supports headings, tables, callouts, code blocks, embeds, and other block-level elements.

                                   **MCP representation:** The Document is returned as a simplified markdown dialect. Block structure (headings, lists, tables, callouts) is preserved. Low-signal inline styling (e.g., text color) is stripped. Interpret the markdown as a faithful representation of the Document's semantic structure and textual content.

                                   #### Section Links

                                   A Section is a container object in the Canvas that can hold other objects. The Document may reference Sections in the Canvas via a Section Link block. If a Document node is specified in the user-provided URL and the resulting context includes one or more Section Links, visual and text context for the associated Sections will be included in the returned context.

                                   #### Media Links

                                   The Document may contain file-based or external media. These node types are included in the markdown in the format `![file-media: node-id](filename)` or `![external-media](url)`.
                                   The content for a file-based media node can be retrieved via the get_visual_document_context tool.
                                   The content for an external media node can be retrieved by accessing the url.

                                   ### Canvas Scope

                                   A free-form visual Whiteboard for diagrams, sketches, UI mockups, user journey maps, flow diagrams, sticky notes, screenshots, and other spatial content. Objects on the Canvas can include shapes, connectors, images, text labels, and styled UI elements with pixel-level positioning.

                                   **MCP representation:** The Canvas is returned as a json object containing:
                                   1. **A visual context token** that may be used to request an image of the full Canvas or of a specific object, preserving spatial layout, visual relationships, and styling.
                                   2. **A flat map of Canvas objects**, each with metadata, text, and the object's parent and children, if any. The map is keyed on the object IDs for easy traversal. The map is flattened--it includes all objects within scope and does not represent object hierarchy directly.  The metadata does not encode spatial position--use the rendered image to understand layout and relationships. Use the extracted text for searchable/parseable access to textual content.
                                   3. **An array of flow diagram connectors**, which may be anchored on none, one, or two Canvas objects.
                                   4. **A list of root object IDs**. These are the objects at the root of the Canvas scope. 

                                   ### Side-by-Side Projects

                                   When a project contains both a Document and a Canvas, they are displayed side-by-side in the application and are typically semantically related. For example, the Document might specify a feature's requirements while the Canvas diagrams its architecture or user flows. Treat both scopes as complementary views of the same project intent.

                                   ## Common Use Cases

                                   - **Product specification:** Documenting requirements, acceptance criteria, and goals in the Document scope; diagramming user flows, wireframes, or system architecture on the Canvas.
                                   - **Brainstorming and ideation:** Capturing ideas with sticky notes and sketches on the Canvas; organizing agendas and action items in the Document.
                                   - **Design review:** Annotating UI mockups or screenshots on the Canvas; tracking feedback and decisions in the Document.
                                   - **Process mapping:** Visualizing workflows with shapes and connectors on the Canvas; documenting process steps and ownership in the Document.

                                   ## Interpreting Project Context

                                   - The project **title** and **subtitle** are the highest-signal summary of the project's purpose.
                                   - When both scopes are present, the Document generally provides structured intent (the "what" and "why") while the Canvas provides visual representation (the "how it looks" or "how it flows").
                                   - Canvas text extraction is lossy. If a question depends on spatial relationships, object grouping, or visual layout, rely on the rendered image rather than the json context.
                                   - Document markdown is high-fidelity for text content but does not include inline styling details. Absence of styling information does not imply the original Document is unstyled.
                                   """;
        }).WithHttpTransport(options =>
        {
            // Stateless transport keeps no per-session server state between requests, so each HTTP
            // request is handled on its own.
            options.Stateless = true;
        }).AddAuthorizationFilters().WithTools<DiskoMcpTools>().WithResources<DiskoMcpResources>().WithPrompts<DiskoMcpPrompts>();
        return services;
    }
}
