/*
 * Builds the host's whole dependency-injection graph in one extension method. It mounts the MCP
 * HTTP server, whose tools come from this assembly and use McpToolJson, then registers account
 * sign-in, agent processes, the plugin runtime, channels, working agents, rule compilation,
 * watchers, schedulers, telemetry and notifications. Many services are registered once as concrete
 * singletons and then exposed again through interfaces or hosted-service factories that resolve
 * that same instance. Factories run lazily at first resolution, so registration order within the
 * method does not matter, but missing required services only fail when something first asks for
 * them.
 */
using ChildProcessGuard;
using DalraDex.Mcp.Account;
using DalraDex.Mcp.Auth;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Errors;
using DalraDex.Mcp.Explorer;
using DalraDex.Mcp.Notifications;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Profile;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Telemetry;
using DalraDex.Mcp.Tools;
using DalraDex.Mcp.Versions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using DalraDex.Search;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Mcp.WorkingAgent.Templates;
using FluxGuard;
using FluxGuard.Core;
using FluxGuard.Extensions;
using DalraDex.Mcp.Records;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Extensions;

public static class McpServiceCollectionExtensions
{
    // Tool serialization: the MCP defaults with relaxed escaping, so paths such as APPDATA\ stay as written.
    internal static readonly System.Text.Json.JsonSerializerOptions McpToolJson = new(
        ModelContextProtocol.McpJsonUtilities.DefaultOptions)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Mounts the host's tools over MCP HTTP and registers the host services they rely on.
    /// </summary>
    public static IServiceCollection AddFilerMcp(this IServiceCollection services, IConfiguration configuration) {
        // Tools are discovered by reflection over this assembly, and their arguments and results
        // are serialized with McpToolJson rather than the MCP default options.
        services
            .AddMcpServer()
            .WithHttpTransport()
            .WithToolsFromAssembly(serializerOptions: McpToolJson)
            .WithRequestFilters(filters => {
                // The call-tool filter wraps every tool invocation: it awaits the rest of the
                // pipeline and passes each result through ToolFailureSignal.Mark before it reaches
                // the client.
                filters.AddCallToolFilter(next => async (context, ct) => {
                    var result = await next(context, ct).ConfigureAwait(false);
                    return ToolFailureSignal.Mark(result);
                });
            });
        // Makes the current HttpContext resolvable for services that need request data outside a
        // controller.
        services.AddHttpContextAccessor();

        services.AddSingleton<VaultManagementTools>();
        services.AddSingleton<SearchRetrievalTools>();
        services.AddSingleton<AnalysisTools>();
        services.AddSingleton<FileSearchTools>();
        services.AddSingleton<MediaTools>();
        services.AddSingleton<RecordTableTools>();
        // Scoped, so each request scope gets its own provider; singletons must not capture it
        // directly.
        services.AddScoped<ISessionScopeProvider, SessionScopeProvider>();
        // The crash sink writes through the shared HostTelemetry singleton, which is built by the
        // telemetry factory further down.
        services.AddSingleton<IRemoteCrashSink>(sp => new TelemetryCrashSink(sp.GetRequiredService<HostTelemetry>()));
        // The RAG telemetry adapter forwards to the crash sink; GetService hands it null instead
        // of throwing when no sink can be resolved.
        services.AddSingleton<IRagTelemetrySink>(sp => new RemoteCrashRagTelemetryAdapter(sp.GetService<IRemoteCrashSink>()));
        services.AddHostedService<EmbeddingDimDriftHostedService>();

        // Filer account + Microsoft sign-in.
        services.AddOptions<AccountOptions>()
            .Bind(configuration.GetSection("FilerAccount"));
        // Built by hand because the token store needs a concrete secret file, account.dat under
        // FilerPaths, that the container cannot supply.
        services.AddSingleton<AccountService>(sp => new AccountService(
            sp.GetRequiredService<IOptions<AccountOptions>>(),
            new FilerSecretTokenStore(new DalraDex.Secrets.FilerSecretStore(FilerPaths.In("account.dat"))),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AccountService>>()));
        services.AddOptions<MicrosoftSignInOptions>()
            .Bind(configuration.GetSection("MicrosoftSignIn"));
        // MSAL sign-in receives the FilerPaths base directory as its storage location.
        services.AddSingleton<IMicrosoftSignIn>(sp => new MsalMicrosoftSignIn(
            sp.GetRequiredService<IOptions<MicrosoftSignInOptions>>(),
            FilerPaths.In(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MsalMicrosoftSignIn>>()));

        // Agent sessions, versions and plugin runtime.
        services
            .AddOptions<AgentProcessOptions>()
            .Bind(configuration.GetSection("AgentProcess"))
            .ValidateDataAnnotations()
            .ValidateOnStart();
        // AgentProcessOptions are validated when the host starts, so bad AgentProcess settings
        // stop startup instead of failing on first use.
        services.AddSingleton<AgentProcessManager>();
        services.AddSingleton<DalraDexOneShotRunner>();
        services.AddSingleton<DalraDexCompletionService>();
        services.AddSingleton<DalraDexProbeService>();
        services.AddSingleton<SkillCatalogService>();
        // The binary location is resolved from configuration once, when the singleton is first
        // requested.
        services.AddSingleton<OopsBinary>(_ => OopsBinary.Resolve(configuration));
        services.AddSingleton<FileVersionService>();
        services.AddSingleton<AppUndoService>();
        services.AddSingleton<AppVersionService>();
        services.AddSingleton<IPreReplaceVersioning, HostOutputVersioning>();
        services.AddHostedService<VersionRetentionService>();
        // Forwarding registration: the interface returns the same DalraDexCompletionService
        // instance, whereas AddSingleton<I, Impl> would create a second one.
        services.AddSingleton<IAgentStackCompletion>(sp => sp.GetRequiredService<DalraDexCompletionService>());
        // Runtime options come from environment variables, not configuration; DevMode is true only
        // when the variable is exactly "1".
        services.AddOptions<DalraDex.Mcp.Plugins.Runtime.PluginRuntimeOptions>().Configure(o => {
            o.Command = Environment.GetEnvironmentVariable("FILER_PLUGIN_RUNTIME_CMD");
            o.DevMode = Environment.GetEnvironmentVariable("FILER_PLUGIN_RUNTIME_DEV") == "1";
        });
        // Required dependencies throw if absent, while pendingWrites, hostCredentials and guardian
        // use GetService and arrive as null when nothing is registered for them.
        services.AddSingleton<PluginRuntimeSupervisor>(sp => new PluginRuntimeSupervisor(
            sp.GetRequiredService<IOptions<DalraDex.Mcp.Plugins.Runtime.PluginRuntimeOptions>>(),
            sp.GetRequiredService<IOptions<AgentProcessOptions>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            capabilityIndex: sp.GetRequiredService<PluginCapabilityIndex>(),
            pendingWrites: sp.GetService<PendingWriteRegistry>(),
            versions: sp.GetRequiredService<FileVersionService>(),
            hostCredentials: sp.GetService<DalraDex.Mcp.Hosting.HostCredentials>(),
            guardian: sp.GetService<ProcessGuardian>()));
        // The hosted-service registration resolves the singleton, so the host's start and stop
        // calls act on the instance that other services inject.
        services.AddHostedService<PluginRuntimeSupervisor>(sp => sp.GetRequiredService<PluginRuntimeSupervisor>());
        services.AddSingleton<PluginManagerJobs>(sp => new PluginManagerJobs(
            sp.GetRequiredService<PluginRuntimeSupervisor>(),
            sp.GetRequiredService<ILogger<PluginManagerJobs>>(),
            sp.GetService<AgentProcessManager>()));
        services.AddHostedService<PluginManagerUpkeep>();
        services.AddSingleton<PluginInstallRequests>();
        // The installable plugin catalog is the same supervisor instance.
        services.AddSingleton<IInstallablePluginCatalog>(sp => sp.GetRequiredService<PluginRuntimeSupervisor>());
        services.AddHostedService<IdleSessionReaperService>();
        // The chat completion service is optional; the title service receives null when none is
        // registered.
        services.AddSingleton<SessionTitleService>(sp => new SessionTitleService(
            sp.GetRequiredService<ILogger<SessionTitleService>>(),
            sp.GetService<IChatCompletionService>()));

        // Channel registry.
        services.Configure<ChannelOptions>(opts => { });
        services.AddSingleton<ChannelRegistry>();
        services.AddSingleton<FolderChannelService>();
        services.AddSingleton<ChannelResolver>();
        services.AddSingleton<DirectMessages>();
        // Registers IHttpClientFactory for services that create their own clients.
        services.AddHttpClient();
        services.AddSingleton<IPluginHookNotifier, PluginHookNotifier>();

        // Index roots come from the channel-aware provider.
        services.AddSingleton<DalraDex.Search.IIndexRootProvider, ChannelAwareIndexRootProvider>();

        // Working agent service (DalraDex.Mcp.WorkingAgent).
        services.AddSingleton(sp =>
        {
            // Working-agent data is stored under the RAG data path, read from FilerRag options
            // when the store is first built.
            var ragOptions = sp.GetRequiredService<IOptions<FilerRagOptions>>();
            return new WorkingAgentStore(
                ragOptions.Value.DataPath,
                sp.GetRequiredService<ILogger<WorkingAgentStore>>());
        });
        // Both route and model sources are optional and may be null.
        services.AddSingleton(sp => new AgentModelIdentity(
            sp.GetService<LiveChatRouteResolver>(),
            sp.GetService<LocalModelManager>()));
        services.AddSingleton<HandOffOffers>();
        services.AddSingleton<AgentTriggerService>();
        // Trigger envelopes go to the same AgentTriggerService singleton.
        services.AddSingleton<ITriggerEnvelopeHandler>(sp => sp.GetRequiredService<AgentTriggerService>());
        services.AddSingleton<AgentTreeDiscoveryService>();
        services.AddSingleton<AgentContextResolver>();
        services.AddSingleton<WorkingAgentSettingsLoader>();
        services.AddSingleton<IOutputTemplateExpander, DefaultOutputTemplateExpander>();
        services.AddSingleton<TriggerDeduplicator>();

        // Resolved lazily, so the supervisor factory above can depend on it even though it is
        // registered later.
        services.AddSingleton<PluginCapabilityIndex>();

        // Compiled rules.
        services.AddSingleton<CompiledRulesReader>();
        services.AddSingleton<DalraDex.Mcp.WorkingAgent.CompiledRules.RuleCompileStatusRegistry>();
        services.AddSingleton<DalraDex.Mcp.Diagnostics.IDefensivePathTracker, DalraDex.Mcp.Diagnostics.DefensivePathTracker>();

        // FluxGuard input gate.
        services.AddFluxGuard(opts =>
        {
            opts.Preset = GuardPreset.Balanced;
            opts.FailMode = FailMode.OpenLocal;
            // Input guards are limited to Korean and English text.
            opts.InputGuards.SupportedLanguages = ["ko", "en"];
        });
        services.AddSingleton(sp =>
        {
            // Throws at first resolution of RuleCompileService rather than at startup, so the host
            // starts without a text generation service until rule compilation is needed.
            var llm = sp.GetService<FluxImprover.Services.ITextGenerationService>()
                ?? throw new InvalidOperationException(
                    "RuleCompileService requires FluxImprover.Services.ITextGenerationService. " +
                    "Enable FilerRag:Chat (any provider) or FilerRag:Improver to register one.");
            // A live generation service is used through its pinned route.
            if (llm is DalraDex.Rag.Services.LiveTextGenerationService live)
            {
                // A live service is replaced by its pinned route, so rule compilation uses that
                // route for its whole lifetime.
                llm = live.PinnedRoute;
            }
            // The remaining collaborators are optional and are passed as null when absent.
            var logger = sp.GetService<ILogger<RuleCompileService>>();
            var capabilityIndex = sp.GetService<PluginCapabilityIndex>();
            var defensivePaths = sp.GetService<DalraDex.Mcp.Diagnostics.IDefensivePathTracker>();
            return new RuleCompileService(
                llm,
                logger,
                capabilityIndex,
                defensivePaths,
                sp.GetService<DalraDex.Mcp.Plugins.Runtime.IInstallablePluginCatalog>());
        });

        // Folder watcher + runner.
        services.AddSingleton<IPipelineClock, SystemPipelineClock>();
        // The same pending-write registry is shared with the plugin runtime supervisor.
        services.AddSingleton<PendingWriteRegistry>();
        services.AddSingleton<FolderWatcherService>();
        // The watcher runs as a hosted service through its singleton, so the injected and hosted
        // copies are one object.
        services.AddHostedService(sp => sp.GetRequiredService<FolderWatcherService>());

        // Scheduler service.
        services.AddSingleton<AgentSchedulerService>();
        // The scheduler is hosted through its singleton, and IScheduleRegistrar below forwards to
        // that same instance.
        services.AddHostedService(sp => sp.GetRequiredService<AgentSchedulerService>());

        services.AddSingleton<IScheduleRegistrar>(sp => sp.GetRequiredService<AgentSchedulerService>());
        services.AddSingleton<InstructionSchedules>();

        // Self-healing: event publisher, session terminator and the stuck-execution watchdog.
        services.AddSingleton<IAgentEventPublisher>(sp => sp.GetRequiredService<AgentTriggerService>());
        services.AddSingleton<ISessionTerminator>(sp => sp.GetRequiredService<AgentProcessManager>());
        services.AddHostedService<StuckExecutionMonitorService>();

        // Explorer pinned folders.
        services.AddSingleton<PinnedFoldersStore>();

        // Recently opened paths.
        services.AddSingleton<RecentPathsStore>();

        // Record Table client.
        services.AddHttpClient<UserRecordsClient>();
        services.AddSingleton<WorkflowTemplateCatalog>();

        // Telemetry.
        services.AddSingleton<HostTelemetry>(sp => HostTelemetrySetup.Create(sp.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton(sp => new TelemetryRateLimit(
            sp.GetRequiredService<ILogger<TelemetryRateLimit>>()));
        services.AddHostedService<HostTelemetryLifetime>();
        services.AddSingleton<ApprovalLoadMeter>(sp => new ApprovalLoadMeter(
            sp.GetRequiredService<HostTelemetry>(),
            sp.GetRequiredService<IConfiguration>().GetValue<bool>("Telemetry:ApprovalLoadInPolicy")));
        // Constructed directly in the factory, so this drain is not resolvable as a separate
        // singleton.
        services.AddHostedService(sp => new LauncherEventDrain(
            sp.GetRequiredService<HostTelemetry>(),
            sp.GetRequiredService<ILogger<LauncherEventDrain>>()));

        // Notifications. File-change notifications route through FatigueManager into AgentTriggerService.
        services.AddSingleton<NotificationSettingsStore>();
        services.AddSingleton<CommandAllowList>();
        services.AddSingleton<FatigueManager>(sp => {
            var store = sp.GetRequiredService<NotificationSettingsStore>();
            // Notification settings are read once, when this singleton is first built.
            var settings = store.Read();
            // Lazy resolve so FatigueManager doesn't form a circular dependency with AgentTriggerService.
            var triggerService = new Lazy<AgentTriggerService>(() => sp.GetRequiredService<AgentTriggerService>());
            // The callback publishes synchronously and returns a completed task, so any exception
            // from publishing surfaces directly to the caller.
            return new FatigueManager(settings, notification => {
                triggerService.Value.PublishFileChangeNotification(notification);
                return Task.CompletedTask;
            });
        });

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
