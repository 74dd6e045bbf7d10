/*
 * Builds the dependency-injection graph for the agent CLI. It copies provider settings from the
 * GUI's ui-config.json and the encrypted secret store into the IronHive yaml, loads that config,
 * and registers each usable LLM provider behind one IronProw gateway with retry and fallback.
 * Per-provider chat clients wrap that gateway and are collected into a registry with aliases and a
 * primary provider. Every client the factory hands out runs tools through one shared middleware
 * pipeline of approval, guards and recorders. Optional tool families are added only when their
 * config section is enabled, and the remaining static helpers are pure parsers for endpoints,
 * credentials, provider names and defaults.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using DalraDex.Agent;
using DalraDex.Agent.Options;
using MelnoTro.Providers.Anthropic;
using MelnoTro.Providers.GoogleAI;
using MelnoTro.Providers.OpenAI.Compatible;
using IronHive.Abstractions.Http;
using IronHive.Agent.Context;
using IronHive.Agent.Invocation;
using IronHive.Agent.Loop;
using IronHive.Agent.Permissions;
using IronHive.Agent.Tracking;
using MelnoTro.Host.Config;
using MelnoTro.Host.Session;
using MelnoTro.Host.Providers;
using MelnoTro.Host.Server;
using MelnoTro.Host.Tools;
using DalraDex.Agent.Context;
using DalraDex.Agent.Tools;
using DalraDex.Agent.Mcp;
using DalraDex.Agent.Config;
using DalraDex.Agent.Narration;
using DalraDex.Agent.Permissions;
using DalraDex.Agent.Server;
using DalraDex.Agent.Diagnostics;
using DalraDex.Secrets;
using DalraDex.Wire;
using MelnoTro.Providers.Declarations;
using IronHive.Agent.Mode;
using IronHive.Agent.Providers;
using IronProw.Core;
using IronProw.IronHive;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Google.GenAI;
using SystemHarness.Apps.Office;
using WebFlux.Extensions;
using WebFlux.Core.Models;
using FluxGuard;
using FluxGuard.Core;
using FluxGuard.Configuration;
using FluxGuard.Extensions;
using FluxGuard.Remote.Configuration;
using FluxGuard.Remote.Extensions;
using SystemHarness;
using DesktopHost.Files;
using System.Text.Json;
using IndexThinking.Extensions;
using WebLookup;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Configures LLM providers as IChatClient instances routed through IronProw.
/// Priority: GpuStack → OpenAI → Anthropic → Google AI → Ollama → Local (LMSupply)
/// </summary>
public static class FilerServiceSetup
{
    // Sentinel API key marking the OpenAI slot as the host's local proxy.
    internal const string LocalProxyApiKey = "filer-local";

    // Per-request tool-round caps: local routes get fewer steps than remote ones (see StepLimitFor).
    internal const int LocalRouteStepLimit = 10;
    /// <summary>
    /// The remote cap also applies whenever a client carries no ProviderPinnedChatClient marked as
    /// a local route, including clients with none in their chain.
    /// </summary>
    internal const int RemoteRouteStepLimit = 40;

    /// <summary>
    /// Serves as both the request timeout and the stream idle timeout for OpenAI-wire clients
    /// unless a network timeout is passed. It is also the Anthropic timeout and, converted to
    /// milliseconds (600000), the Google timeout.
    /// </summary>
    internal static readonly TimeSpan CompletionTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// BuildOpenAiWireChatClient applies this first-event budget only when the caller passes no
    /// budget and the endpoint leaves this network. A local endpoint gets no budget wrapper at all.
    /// </summary>
    internal static readonly TimeSpan RemoteFirstSilence = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Decides the registry's primary provider: the first id here that has a registered spec wins.
    /// "lmsupply" is not listed, so the local provider becomes primary only when none of these five
    /// is configured.
    /// </summary>
    private static readonly string[] RemoteProviderPriority = ["gpustack", "openai", "anthropic", "google", "ollama"];

    /// <summary>
    /// Header names that carry the provider's credential. SendableHeaders drops them from the
    /// custom headers, case-insensitively, so they are not sent alongside the slot's API key.
    /// </summary>
    internal static readonly string[] AnthropicCredentialHeaders = ["Authorization", "x-api-key"];
    /// <summary>
    /// Serves the same role for the Google AI slot.
    /// </summary>
    internal static readonly string[] GoogleAICredentialHeaders = ["Authorization", "x-goog-api-key"];

    /// <summary>Where the IronHive provider config is kept on disk.</summary>
    internal static string IronHiveProviderConfigPath => Path.Combine(FilerHome.Home, "ironhive-config.yaml");

    /// <summary>Loads the IronHive provider config.</summary>
    internal static IronHiveConfig LoadProviderConfig(string filerBasePath, string globalConfigPath)
    {
        // Reads from the global path that SyncSettingsFromUiConfig has already written earlier in
        // AddFilerProviders.
        var cm = new MelnoTro.Host.Config.ConfigurationManager(filerBasePath, globalConfigPath);
        return cm.Load();
    }

    /// <summary>
    /// Adds IronHive providers to the service collection.
    /// </summary>
    public static IServiceCollection AddFilerProviders(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var filerBasePath = FilerHome.Home;
        var globalConfigPath = IronHiveProviderConfigPath;

        // Reconcile this run against the GUI's settings before loading the provider
        // config. One pass: secrets first, then the yaml sync that names them.
        // Decrypted keys return keyed by slot ("GpuStack"/"OpenAI"/"Anthropic"/"GoogleAI").
        var secretStore = new DalraDex.Secrets.FilerSecretStore(FilerHome.In("secrets.dat"));
        // Runs first so that migration and loading see the yaml it writes. The keys it returns
        // never go into that yaml, because the synced config sets only endpoints and models. That
        // is why they are applied in memory after loading.
        var providerSecrets = SyncSettingsFromUiConfig(filerBasePath, globalConfigPath, secretStore);

        // Migration sits between the sync and the load, so the load sees the migrated layout. It
        // is also given settings.json from the home folder.
        MelnoTro.Host.Config.ConfigMigrator.MigrateIfNeeded(
            globalConfigPath, filerBasePath, Path.Combine(filerBasePath, "settings.json"));

        var providerConfig = LoadProviderConfig(filerBasePath, globalConfigPath);
        // Overlays the decrypted keys slot by slot. A slot with no decrypted key keeps whatever
        // key the loaded yaml carries.
        ApplyDecryptedProviderKeys(providerConfig, providerSecrets.KeysBySlot);
        // Resolved before the host-url check, because a "local" selection forces the proxy route
        // below.
        var providerDefaults = ResolveProviderDefaults(filerBasePath);

        // When FILER_HOST_URL is set and either no API provider is configured or the
        // selection is "local", the whole loop runs through the host's OpenAI-compatible
        // /v1 gateway.
        var hostUrl = Environment.GetEnvironmentVariable("FILER_HOST_URL");
        if (!string.IsNullOrEmpty(hostUrl) && (!HasAnyApiProvider(providerConfig) || providerDefaults.Provider == "local"))
        {
            // RegisterProviders looks for this sentinel key. It then builds a local-proxy client,
            // marks the route local (lower step limit) and aliases "local" to this slot.
            providerConfig.OpenAI.ApiKey = LocalProxyApiKey;
            providerConfig.OpenAI.Model = LocalViaHostDefaultModel(providerDefaults.Provider, providerDefaults.Model);
            providerConfig.OpenAI.Endpoint = hostUrl.TrimEnd('/') + "/v1";
            // With LMSupply off, no "lmsupply" provider is registered, so the "local" alias falls
            // to the proxied OpenAI slot.
            providerConfig.LMSupply.Enabled = false;
        }

        // Registered after the proxy rewrite, so consumers of IronHiveConfig see the rewritten
        // OpenAI slot.
        services.AddSingleton(providerConfig);

        services.AddSingleton(providerDefaults);

        // One dispatcher instance serves three roles: it resolves as itself, it resolves as
        // IProgress<FallbackEvent>, and it is passed straight to RegisterProviders, whose gateway
        // transition hook reports into it.
        var fallbackDispatcher = new FallbackEventDispatcher();
        services.AddSingleton(fallbackDispatcher);
        services.AddSingleton<IProgress<FallbackEvent>>(fallbackDispatcher);
        services.AddSingleton<IToolInvocationStream, ToolInvocationStream>();
        // The bridge's event format is built lazily from the spawn environment and the declared
        // categories. AgentSpawnEnvironment has to be in the container, since GetRequiredService
        // throws without it.
        services.AddSingleton(sp =>
            new HitlBridge(ApprovalWire.ChatApprovalWindow, HitlApprovalGate.EventFormat(sp.GetRequiredService<AgentSpawnEnvironment>(), sp.GetService<DeclaredToolCategories>())));
        services.AddSingleton<DeclaredToolCategories>();
        services.AddSingleton<RunSavedFiles>();
        services.AddSingleton<RunHandedFiles>();
        services.AddSingleton<RequestWriteConsent>();
        services.AddSingleton<WorkingPathContext>();

        // Receives the header and endpoint dictionaries from the secret sync. The keys were
        // already folded into providerConfig above.
        RegisterProviders(services, providerConfig, providerSecrets.HeadersBySlot, providerSecrets.EndpointsBySlot, fallbackDispatcher);

        services.AddSingleton<IFilerHostConnection, FilerHostConnection>();
        services.AddSingleton<IPluginMcpConnection, PluginMcpConnection>();

        // Configure FilerContext options
        services.Configure<FilerContextOptions>(configuration.GetSection("FilerContext"));

        // Agent loop factory for dynamic system prompt and tools
        services.AddSingleton<IAgentLoopFactory>(sp =>
        {
            // Needs the IChatClientFactory that RegisterProviders adds. The logger is optional and
            // may be null.
            var providerFactory = sp.GetRequiredService<IChatClientFactory>();
            var loggerFactory = sp.GetService<ILogger<FilerAgentLoopFactory>>();
            return new FilerAgentLoopFactory(
                providerFactory,
                sp,
                loggerFactory);
        });

        // Register as ITurnObserver so both FilerAgentLoopFactory (construction)
        // and the tool loop (IEnumerable<ITurnObserver> resolution) pick it up.
        // Preferred language comes from the same ui-config.json resolution the provider defaults
        // use, so the GUI setting and the CLI share one source of truth.
        services.AddSingleton(sp => new NarrationCheckObserver(
            sp.GetService<FilerProviderDefaults>()?.PreferredLanguage,
            sp.GetService<ILogger<NarrationCheckObserver>>()));
        // Forwarding to the concrete registration keeps a single observer instance behind both
        // service types.
        services.AddSingleton<ITurnObserver>(sp => sp.GetRequiredService<NarrationCheckObserver>());

        // Usage tracking
        services.AddSingleton<IUsageTracker, UsageTracker>();

        // FluxGuard — local input/output guards (balanced preset, fail-open),
        // minus any rules disabled through FILER_GUARD_DISABLED_RULES.
        services.AddFluxGuard(opts =>
        {
            opts.Preset = GuardPreset.Balanced;
            // With FailOpen set, a guard that fails does not block the turn; the preset is
            // Balanced.
            opts.FailMode = FailMode.FailOpen;

            // The input guards are given this two-language list.
            opts.InputGuards.SupportedLanguages = ["ko", "en"];

            // Runs last in the callback, so the disabled-rule flags are the final values set here.
            ApplyFluxGuardDisabledRules(opts);
        });

        // FluxGuard L3 remote judge (opt-in): Azure OpenAI or the default endpoint.
        RegisterFluxGuardL3(services, configuration);

        // Office Reader
        RegisterOfficeTools(services, configuration);

        // Data Analysis Reader
        RegisterDataAnalysisTools(services, configuration);

        // WebSearch (WebLookup — multi-engine web search)
        RegisterWebSearch(services, configuration);

        // WebContent (WebFlux — HTML-to-Markdown web fetching)
        RegisterWebContent(services, configuration);

        // Process query
        RegisterProcessTools(services, configuration);

        // Clipboard (Windows only)
        RegisterClipboardTools(services, configuration);

        // File Metadata
        RegisterFileMetadataTools(services, configuration);

        // File Monitor
        RegisterFileMonitorTools(services, configuration);

        // System Info (read-only disk/memory/cpu/os snapshot)
        RegisterSystemInfoTools(services, configuration);

        // Site Explorer (WebLookup)
        RegisterSiteExplorerTools(services, configuration);

        // Screen Capture (Windows only; omitted on other hosts)
        RegisterScreenTools(services, configuration);

        // OCR (Windows only; omitted on other hosts)
        RegisterOcrTools(services, configuration);

        services.AddSingleton<SystemHarness.EmergencyStop>();
        services.AddSingleton<SafetyTools>();

        // Floating Widget
        RegisterWidgetTools(services, configuration);

        services.AddSingleton<SecurityReportTools>();

        // Per-turn narrowing of the catalog to the most relevant tools.
        RegisterToolRetrieval(services, configuration);

        services.AddIndexThinkingAgents();
        services.AddIndexThinkingInMemoryStorage();

        // Permissions — default Ask. Interactive approval is answered by a
        // human over the chat stream (HitlBridge).
        services.AddSingleton<IPermissionEvaluator>(new PermissionEvaluator(new PermissionConfig
        {
            DefaultAction = PermissionAction.Ask,
        }));

        // Mode management
        services.AddSingleton<IModeManager, ModeManager>();
        // Built from the same IPermissionEvaluator singleton, so mode filtering and permission
        // checks share the default-Ask config.
        services.AddSingleton<IModeToolFilter>(sp =>
            new ModeToolFilter(sp.GetRequiredService<IPermissionEvaluator>()));

        // Supply the acting agent's tool catalog to the mode overlay.
        services.AddSingleton<IAvailableToolsContext, FilerAvailableToolsContext>();

        // The structured turn-outcome surface for the Act/Ask screens. It is registered
        // once and reused across turns.
        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<FilerAgentOptions>>().Value;
            // An unset FILER_SESSION_ID gives an empty agent key, not null.
            var agentKey = Environment.GetEnvironmentVariable("FILER_SESSION_ID") ?? string.Empty;
            return new TurnOutcomeReporter(
                options.FilerHostUrl,
                agentKey,
                s => Console.Error.WriteLine(s));
        });

        // The turn-outcome reporter also publishes defensive events.
        services.AddSingleton<IDefensiveEventReporter>(sp => sp.GetRequiredService<TurnOutcomeReporter>());

        // The pre-edit snapshot port, wired only when the session is known; absent,
        // the snapshot gate is skipped.
        var snapshotSessionId = Environment.GetEnvironmentVariable("FILER_SESSION_ID");
        // Unlike the reporter above, the snapshot port needs a non-empty FILER_SESSION_ID. Without
        // it, no IPreEditSnapshot is registered and BuildToolInvocationPipeline leaves out
        // PreEditSnapshotGate.
        if (!string.IsNullOrEmpty(snapshotSessionId))
        {
            // The session id captured here is read once, at registration time.
            services.AddSingleton<IPreEditSnapshot>(sp => new HostPreEditSnapshot(
                sp.GetRequiredService<IOptions<FilerAgentOptions>>().Value.FilerHostUrl,
                snapshotSessionId,
                null,
                s => Console.Error.WriteLine(s)));
        }

        // Guard state for a single turn: the FluxGuard flag the turn's final reply is delivered with.
        services.AddSingleton<TurnGuardState>();

        // Route state for a single turn: the provider the model actually ran on.
        services.AddSingleton<TurnRouteState>();

        // Session Management. Store directory from FILER_WORKING_PATH, else FilerHome —
        // see AgentSessionRecord.StoreDirectory.
        var storeDirectory = AgentSessionRecord.StoreDirectory(Environment.GetEnvironmentVariable("FILER_WORKING_PATH")) ?? FilerHome.Home;
        // The store directory is fixed at registration; whenever StoreDirectory returns null, the
        // home folder is used.
        services.AddSingleton<ISessionManager>(new SessionManager(storeDirectory));

        return services;
    }

    // FluxGuard rules that can be disabled by id. Unknown ids are ignored.
    internal static readonly IReadOnlyDictionary<string, Action<FluxGuardOptions>> FluxGuardSwitches =
        new Dictionary<string, Action<FluxGuardOptions>>(StringComparer.OrdinalIgnoreCase)
        {
            ["FLUX-PROMPT-INJECTION"] = o => o.InputGuards.EnablePromptInjection = false,
            ["FLUX-JAILBREAK"] = o => o.InputGuards.EnableJailbreak = false,
            ["FLUX-ENCODING-BYPASS"] = o => o.InputGuards.EnableEncodingBypass = false,
            ["FLUX-PII-EXPOSURE"] = o => o.InputGuards.EnablePIIExposure = false,
            ["FLUX-PII-LEAKAGE"] = o => o.OutputGuards.EnablePIILeakage = false,
            ["FLUX-REFUSAL"] = o => o.OutputGuards.EnableRefusal = false,
        };

    /// <summary>
    /// This production entry reads the env var each time the FluxGuard options callback runs.
    /// </summary>
    private static void ApplyFluxGuardDisabledRules(FluxGuardOptions opts) =>
        ApplyFluxGuardDisabledRules(opts, Environment.GetEnvironmentVariable("FILER_GUARD_DISABLED_RULES"));

    /// <summary>
    /// Disables the rules named in a comma-separated id list.
    /// Entries are trimmed; unknown names are ignored. Overloaded for testability — production reads the env var.
    /// </summary>
    internal static void ApplyFluxGuardDisabledRules(FluxGuardOptions opts, string? disabledRules)
    {
        // A null or empty list leaves every guard flag as the preset set it.
        if (string.IsNullOrEmpty(disabledRules))
            return;

        // Example: "flux-jailbreak, FLUX-REFUSAL,,bogus" yields three trimmed ids, because the
        // empty entry is dropped. The first two switch their guards off, matched
        // case-insensitively; "bogus" matches nothing and is skipped. A repeated id just sets the
        // same flag false again.
        foreach (var id in disabledRules.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (FluxGuardSwitches.TryGetValue(id, out var disable))
                disable(opts);
        }
    }

    /// <summary>
    /// Tool-retrieval seam. Default-off; when enabled the per-turn tool array is narrowed
    /// before each provider call.
    /// </summary>
    private static void RegisterToolRetrieval(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerToolRetrieval");
        // Bound even when retrieval is off, so IOptions<FilerToolRetrievalOptions> still resolves.
        services.Configure<FilerToolRetrievalOptions>(section);
        // A missing section binds to null and falls back to defaults, and the Enabled check then
        // decides.
        var opts = section.Get<FilerToolRetrievalOptions>() ?? new FilerToolRetrievalOptions();
        if (!opts.Enabled)
            return;

        // The retriever writes its log lines to stderr under a fixed prefix.
        services.AddSingleton<IToolRetriever>(_ =>
            FilerToolRetrieval.Create(line => Console.Error.WriteLine($"[dalradex:tools] {line}")));
        // MinScoredSlots is fixed at 4 and not read from configuration. The other three limits
        // come from the bound section.
        services.AddSingleton(new ToolRetrievalOptions
        {
            MaxTools = opts.MaxTools,
            MinRelevanceScore = opts.MinRelevanceScore,
            MinScoredSlots = 4,
            AlwaysInclude = opts.AlwaysInclude,
        });
    }

    /// <summary>
    /// FluxGuard L3 (remote judge): default OFF. Registers only when enabled AND an API key is present.
    /// With Azure selected and both endpoint and deployment set, the judge goes to Azure OpenAI;
    /// otherwise it uses the default endpoint with the given key.
    /// </summary>
    private static void RegisterFluxGuardL3(IServiceCollection services, IConfiguration configuration)
    {
        var l3Section = configuration.GetSection("FilerGuardL3");
        // Bound before the early return, so the options type resolves even when L3 is off.
        services.Configure<FilerGuardL3Options>(l3Section);
        var l3Options = l3Section.Get<FilerGuardL3Options>() ?? new FilerGuardL3Options();

        // Enabled with an empty key registers nothing, and no warning is written.
        if (!l3Options.Enabled || string.IsNullOrEmpty(l3Options.ApiKey))
            return;

        // Example: UseAzure true with an empty AzureDeploymentName does not fail. It takes the
        // default-endpoint branch with the same key.
        if (l3Options.UseAzure && !string.IsNullOrEmpty(l3Options.AzureEndpoint) && !string.IsNullOrEmpty(l3Options.AzureDeploymentName))
        {
            services.AddFluxGuardRemote(opts =>
            {
                opts.OpenAI.ApiKey = l3Options.ApiKey;
                opts.OpenAI.UseAzure = true;
                // new Uri throws UriFormatException for a relative or malformed endpoint. The
                // exception surfaces wherever this callback is invoked.
                opts.OpenAI.BaseUrl = new Uri(l3Options.AzureEndpoint!);
                opts.OpenAI.DeploymentName = l3Options.AzureDeploymentName;
                opts.Judge.Model = l3Options.Model;
                opts.Judge.BlockThreshold = l3Options.JudgeBlockThreshold;
                opts.TimeoutMs = l3Options.TimeoutMs;
                opts.EnableCache = l3Options.EnableCache;
                opts.CacheTtlSeconds = l3Options.CacheTtlSeconds;
            });
        }
        else
        {
            // Uses the same judge, timeout and cache settings as the Azure branch, with the key
            // passed to the default-endpoint overload.
            services.AddFluxGuardRemote(l3Options.ApiKey, opts =>
            {
                opts.Judge.Model = l3Options.Model;
                opts.Judge.BlockThreshold = l3Options.JudgeBlockThreshold;
                opts.TimeoutMs = l3Options.TimeoutMs;
                opts.EnableCache = l3Options.EnableCache;
                opts.CacheTtlSeconds = l3Options.CacheTtlSeconds;
            });
        }
    }

    /// <summary>WebLookup: multi-engine web search (DuckDuckGo default, others opt-in).</summary>
    private static void RegisterWebSearch(IServiceCollection services, IConfiguration configuration)
    {
        var webSection = configuration.GetSection("FilerWebSearch");
        services.Configure<FilerWebSearchOptions>(webSection);

        // When search is disabled, neither the engines nor WebSearchTools are registered; the
        // options stay bound.
        var webOptions = webSection.Get<FilerWebSearchOptions>() ?? new FilerWebSearchOptions();
        if (!webOptions.Enabled)
            return;

        // DuckDuckGo is added whenever search is enabled, with the region overload only for a
        // non-empty region. Each other engine joins only when its key is non-empty; Google also
        // needs a non-empty cx id.
        WebLookup.ServiceCollectionExtensions.AddWebLookup(services, builder =>
        {
            // DuckDuckGo (no API key)
            if (!string.IsNullOrEmpty(webOptions.DuckDuckGoRegion))
                builder.AddDuckDuckGo(webOptions.DuckDuckGoRegion);
            else
                builder.AddDuckDuckGo();

            // Tavily (AI-optimized)
            if (!string.IsNullOrEmpty(webOptions.TavilyApiKey))
                builder.AddTavily(webOptions.TavilyApiKey);

            // SearchApi.io (Google mirror)
            if (!string.IsNullOrEmpty(webOptions.SearchApiKey))
                builder.AddSearchApi(webOptions.SearchApiKey, "google");

            // Google Custom Search
            if (!string.IsNullOrEmpty(webOptions.GoogleApiKey) && !string.IsNullOrEmpty(webOptions.GoogleCx))
                builder.AddGoogle(google => google.AddEngine(webOptions.GoogleApiKey, webOptions.GoogleCx));

            // Mojeek (independent crawler)
            if (!string.IsNullOrEmpty(webOptions.MojeekApiKey))
                builder.AddMojeek(webOptions.MojeekApiKey);
        });

        services.AddSingleton<WebSearchTools>();
    }

    /// <summary>WebFlux: HTML-to-Markdown web fetching.</summary>
    private static void RegisterWebContent(IServiceCollection services, IConfiguration configuration)
    {
        var webSection = configuration.GetSection("FilerWebContent");
        services.Configure<FilerWebContentOptions>(webSection);

        // A missing section falls back to defaults, and Enabled decides whether WebFlux and
        // WebContentTools are added.
        var webOptions = webSection.Get<FilerWebContentOptions>() ?? new FilerWebContentOptions();
        if (!webOptions.Enabled)
            return;

        WebFlux.Extensions.ServiceCollectionExtensions.AddWebFlux(services);

        services.AddSingleton<WebContentTools>();
    }

    /// <summary>File metadata + file listing tools (no LLM dependency).</summary>
    private static void RegisterFileMetadataTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerFileMetadata");
        services.Configure<FilerFileMetadataOptions>(section);
        // The options stay bound even when disabled; only FileMetadataTools depends on Enabled.
        var options = section.Get<FilerFileMetadataOptions>() ?? new FilerFileMetadataOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<FileMetadataTools>();
    }

    /// <summary>Clipboard tools. Windows-only, registered via PlatformServices.TryAddWindowsClipboard;
    /// on a host without the platform service the tools are omitted.</summary>
    private static void RegisterClipboardTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerClipboard");
        services.Configure<FilerClipboardOptions>(section);
        var options = section.Get<FilerClipboardOptions>() ?? new FilerClipboardOptions();
        if (!options.Enabled)
            return;

        // A false result means the Windows clipboard service was not added, so ClipboardTools is
        // not registered either, while its options stay bound.
        if (!PlatformServices.TryAddWindowsClipboard(services))
            return; // non-Windows host — clipboard tools omitted.

        services.AddSingleton<ClipboardTools>();
    }

    /// <summary>OCR tools. Windows-only service; on other hosts the tool is omitted.</summary>
    private static void RegisterOcrTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerOcr");
        services.Configure<FilerOcrOptions>(section);
        var options = section.Get<FilerOcrOptions>() ?? new FilerOcrOptions();
        if (!options.Enabled)
            return;

        // Uses the same platform gate as clipboard: OcrTools is registered only after the Windows
        // OCR service was added.
        if (!PlatformServices.TryAddWindowsOcr(services))
            return; // non-Windows host — OCR tools omitted.

        services.AddSingleton<OcrTools>();
    }

    /// <summary>
    /// Screen capture tools are registered only when enabled and when the Windows screen service
    /// could be added. Their options are bound either way.
    /// </summary>
    private static void RegisterScreenTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerScreen");
        services.Configure<FilerScreenOptions>(section);
        var options = section.Get<FilerScreenOptions>() ?? new FilerScreenOptions();
        if (!options.Enabled)
            return;

        // A non-Windows host stops here, with FilerScreenOptions still bound.
        if (!PlatformServices.TryAddWindowsScreen(services))
            return; // non-Windows host — screen tools omitted.

        services.AddSingleton<ScreenCaptureTools>();
    }

    /// <summary>Process query tools.</summary>
    private static void RegisterProcessTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerProcess");
        services.Configure<FilerProcessOptions>(section);
        var options = section.Get<FilerProcessOptions>() ?? new FilerProcessOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<ProcessTools>();
    }

    /// <summary>Office Reader (SystemHarness office readers).</summary>
    private static void RegisterOfficeTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerOffice");
        services.Configure<FilerOfficeOptions>(section);
        var options = section.Get<FilerOfficeOptions>() ?? new FilerOfficeOptions();
        if (!options.Enabled)
            return;

        // The office readers are added to the same collection just before OfficeTools.
        services.AddOfficeReaders();
        services.AddSingleton<OfficeTools>();
    }

    /// <summary>Data analysis tools.</summary>
    private static void RegisterDataAnalysisTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerDataAnalysis");
        services.Configure<FilerDataAnalysisOptions>(section);
        var options = section.Get<FilerDataAnalysisOptions>() ?? new FilerDataAnalysisOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<DataAnalysisTools>();
    }

    /// <summary>File Monitor (watch files/folders for changes).</summary>
    private static void RegisterFileMonitorTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerMonitor");
        services.Configure<FilerMonitorOptions>(section);
        var options = section.Get<FilerMonitorOptions>() ?? new FilerMonitorOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<FileMonitorTools>();
    }

    /// <summary>System Info (disk/memory/cpu/os — read-only).</summary>
    private static void RegisterSystemInfoTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerSystemInfo");
        services.Configure<FilerSystemInfoOptions>(section);
        var options = section.Get<FilerSystemInfoOptions>() ?? new FilerSystemInfoOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<SystemInfoTools>();
    }

    /// <summary>Site Explorer (reuses WebLookup's SiteExplorer).</summary>
    private static void RegisterSiteExplorerTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerSiteExplorer");
        services.Configure<FilerSiteExplorerOptions>(section);
        var options = section.Get<FilerSiteExplorerOptions>() ?? new FilerSiteExplorerOptions();
        if (!options.Enabled)
            return;

        // TryAdd keeps any SiteExplorer registration already in the collection instead of adding a
        // second one.
        services.TryAddSingleton<SiteExplorer>();
        services.AddSingleton<SiteExplorerTools>();
    }

    /// <summary>Floating Widget tools.</summary>
    private static void RegisterWidgetTools(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("FilerWidget");
        services.Configure<FilerWidgetOptions>(section);
        var options = section.Get<FilerWidgetOptions>() ?? new FilerWidgetOptions();
        if (!options.Enabled)
            return;

        services.AddSingleton<WidgetTools>();
    }

    /// <summary>Normalizes endpoint URL: trim trailing slashes, ensure trailing slash.
    /// When requiredSuffix is specified, the suffix is validated/appended after trim.
    /// Overlapping truncation: if path ends with a partial match of the suffix prefix
    /// (e.g., "/v1" when suffix is "/v1beta"), removes the partial segment first.</summary>
    private static string NormalizeEndpoint(string endpoint, string? requiredSuffix = null)
    {
        var trimmed = endpoint.TrimEnd('/');
        if (requiredSuffix != null)
        {
            var suffix = requiredSuffix.Trim('/');
            if (!trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                var lastSeg = trimmed[(trimmed.LastIndexOf('/') + 1)..];
                if (lastSeg.Length > 0 && suffix.StartsWith(lastSeg, StringComparison.OrdinalIgnoreCase))
                    trimmed = trimmed[..^lastSeg.Length] + suffix;
                else
                    trimmed = trimmed + "/" + suffix;
            }
        }
        return trimmed + "/";
    }

    /// <summary>
    /// Says which fields a ui-config entry must carry before it is synced. Entries missing a needed
    /// field are skipped.
    /// </summary>
    private readonly record struct ProviderCredentialShape(bool NeedsEndpoint, bool NeedsApiKey);

    /// <summary>
    /// Holds the result of the secret sync: decrypted API keys, parsed custom header maps and
    /// native gateway base URLs. Each is keyed by slot name with ordinal, case-sensitive matching.
    /// </summary>
    internal sealed record ProviderSecrets(
        IReadOnlyDictionary<string, string> KeysBySlot,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> HeadersBySlot,
        IReadOnlyDictionary<string, string> EndpointsBySlot);

    /// <summary>
    /// Strips a configured API base suffix so the "/v1" appended by BuildOpenAiWireChatClient
    /// isn't duplicated. Suffix order: more specific first.
    /// </summary>
    internal static string StripApiSuffix(string endpoint)
    {
        var trimmed = endpoint.TrimEnd('/');
        foreach (var suffix in new[] { "/v1-openai", "/v1", "/api" })
        {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return trimmed[..^suffix.Length];
        }
        return trimmed;
    }

    /// <summary>The failure key a tool result reports (ReportedToolFailure.FailureKey).</summary>
    internal static string ToolFailureText(object? result) => ReportedToolFailure.FailureKey(result);

    /// <summary>
    /// The folder this spawn acts in (AgentPath) or null when none is set.
    /// </summary>
    internal static string? AgentFolderOf(AgentSpawnEnvironment env)
        => string.IsNullOrWhiteSpace(env.AgentPath) ? null : env.AgentPath;

    /// <summary>
    /// Pinned tool-invocation policy for dalradex spawns: repeat window of 3, refused-repeat
    /// threshold of 2, all three repetition guards at 3, and the ToolCallWire.CallLimit deadline.
    /// </summary>
    internal static ToolInvocationOptions PinnedToolInvocationOptions() =>
        new()
        {
            // Arguments that fail their tool's JSON-Schema contract never reach the tool.
            RefuseInvalidArguments = true,

            MaxRepeatedCalls = 3,
            MaxRefusedRepeats = 2,
            MaxRepeatedErrors = 3,
            MaxRepeatedResults = 3,

            FailureOf = ToolFailureText,

            MaxInvocationDuration = DalraDex.Wire.ToolCallWire.CallLimit,
        };

    /// <summary>
    /// Builds the tool-invocation pipeline shared by every chat route (Pinned options unless
    /// overridden): working-path injection, the invocation stream interceptor, schema validation,
    /// the approval gate, optional tracing and pre-edit snapshots, repetition guards, file
    /// recorders and argument repair, followed by the tool-result middlewares.
    /// </summary>
    internal static ToolInvocationPipeline BuildToolInvocationPipeline(
        IServiceProvider sp,
        ToolInvocationOptions? options = null)
    {
        // ILoggerFactory must be registered; each middleware gets its own typed logger from it.
        var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
        // Pinned config; a consumer override replaces it wholesale.
        options ??= PinnedToolInvocationOptions();
        // This is the fixed head of the chain. The optional trace is inserted before it, and every
        // other step is appended after the approval gate. Snapshots, repetition guards, recorders
        // and argument repair therefore all follow approval.
        var middlewares = new List<IToolInvocationMiddleware>
        {
            // Resolves tool paths against the turn's live working folder.
            new WorkingPathInjector(sp.GetRequiredService<WorkingPathContext>(),
                FilerServiceSetup.AgentFolderOf(sp.GetRequiredService<AgentSpawnEnvironment>()),
                s => Console.Error.WriteLine($"[dalradex:path] {s}")),
            new ToolInvocationInterceptor(sp.GetRequiredService<IToolInvocationStream>(),
                loggerFactory.CreateLogger<ToolInvocationInterceptor>(), sp.GetService<IDefensiveEventReporter>(),
                // The live working folder, falling back to the agent's own folder.
                () => sp.GetRequiredService<WorkingPathContext>().WorkingPath
                      ?? FilerServiceSetup.AgentFolderOf(sp.GetRequiredService<AgentSpawnEnvironment>()),
                options.FailureOf),
            // Refuses calls whose arguments fail the tool's schema.
            new InvalidArgumentsMiddleware(options,
                loggerFactory.CreateLogger<InvalidArgumentsMiddleware>()),
            // Human-in-the-loop approval gate.
            HitlApprovalGate.Create(sp.GetRequiredService<HitlBridge>(),
                sp.GetRequiredService<AgentSpawnEnvironment>(), sp.GetService<IModeToolFilter>(),
                loggerFactory.CreateLogger<ApprovalGateMiddleware>(),
                sp.GetService<DeclaredToolCategories>(), sp.GetService<RunSavedFiles>(),
                sp.GetService<RunHandedFiles>(), sp.GetService<RequestWriteConsent>()),
        };
        // Opt-in tool I/O trace: the call-id trace goes first in the chain.
        if (ToolIoTrace.IsEnabled(Environment.GetEnvironmentVariable))
            middlewares.Insert(0, new ToolCallIdTrace(
                s => Console.Error.WriteLine($"[dalradex:trace] {s}")));

        // Pre-edit snapshot gate, only when a snapshot port is registered.
        var snapshotGate = sp.GetService<IPreEditSnapshot>();
        // A gate exists only when FILER_SESSION_ID was set at startup, so sessionless runs skip
        // pre-edit snapshots.
        if (snapshotGate != null)
            middlewares.Add(new PreEditSnapshotGate(snapshotGate,
                loggerFactory.CreateLogger<PreEditSnapshotGate>()));

        // Repetition guards.
        middlewares.Add(new RepeatedCallGuardMiddleware(options, loggerFactory.CreateLogger<RepeatedCallGuardMiddleware>()));
        // All three guards share one options instance, so an override changes their thresholds
        // together. The pinned values are 3 repeats each and 2 refused repeats.
        middlewares.Add(new RepeatedErrorGuardMiddleware(options, loggerFactory.CreateLogger<RepeatedErrorGuardMiddleware>()));
        middlewares.Add(new RepeatedResultGuardMiddleware(options, loggerFactory.CreateLogger<RepeatedResultGuardMiddleware>()));

        // GetService keeps the pipeline buildable in a container without RunSavedFiles;
        // AddFilerProviders registers it as a singleton.
        var savedRuns = sp.GetService<RunSavedFiles>();
        if (savedRuns != null)
            middlewares.Add(new SavedFilesRecorder(savedRuns));

        // Records files handed over this run, resolved against the live working folder.
        var handedRuns = sp.GetService<RunHandedFiles>();
        if (handedRuns != null)
        {
            // The lambda reads WorkingPath on each call, so a folder change during the run is
            // seen. The spawn's agent folder is used while no working path is set.
            var spawn = sp.GetRequiredService<WorkingPathContext>();
            var agentFolder = FilerServiceSetup.AgentFolderOf(sp.GetRequiredService<AgentSpawnEnvironment>());
            middlewares.Add(new HandedFilesRecorder(handedRuns, () => spawn.WorkingPath ?? agentFolder));
        }

        // Argument repair runs last.
        middlewares.Add(new ResilientArgumentsMiddleware());

        // Opt-in tool-result trace (stderr).
        var toolResultMiddlewares = new List<IToolResultMiddleware>();
        // The trace flag is read from the environment again here, separately from the
        // invocation-side check above.
        if (ToolIoTrace.IsEnabled(Environment.GetEnvironmentVariable))
            toolResultMiddlewares.Add(new ToolResultGuardMiddleware(
                new ToolIoTrace(s => Console.Error.WriteLine($"[dalradex:trace] {s}")),
                loggerFactory.CreateLogger<ToolResultGuardMiddleware>()));
        // FluxGuard tool-result flagging, when FluxGuard is registered.
        var fluxGuardApi = sp.GetService<FluxGuard.IFluxGuard>();
        // Present only when FluxGuard was registered. In that case TurnGuardState is required, and
        // its absence throws.
        if (fluxGuardApi != null)
        {
            var turnGuardState = sp.GetRequiredService<TurnGuardState>();
            var guardReporter = sp.GetService<IDefensiveEventReporter>();
            toolResultMiddlewares.Add(new ToolResultGuardMiddleware(
                new FlagOnlyToolResultGuard(fluxGuardApi, turnGuardState, guardReporter,
                    s => Console.Error.WriteLine($"[dalradex:guard] {s}")),
                loggerFactory.CreateLogger<ToolResultGuardMiddleware>()));
        }

        // The pipeline gets the same options object, so FailureOf and MaxInvocationDuration come
        // from it as well.
        return new ToolInvocationPipeline(middlewares, toolResultMiddlewares, options);
    }

    /// <summary>Tool-round cap for a chat client: lower for local routes.</summary>
    internal static int StepLimitFor(IChatClient client) =>
        client.GetService<ProviderPinnedChatClient>()?.IsLocalRoute == true
            ? LocalRouteStepLimit
            : RemoteRouteStepLimit;

    /// <summary>
    /// Example: "LMSupply" is local whatever the flag says. "openai" is local only when the OpenAI
    /// slot carries the proxy sentinel key. Any other id is remote.
    /// </summary>
    internal static bool IsLocalRoute(string providerId, bool openAiIsFilerLocalProxy) =>
        string.Equals(providerId, "lmsupply", StringComparison.OrdinalIgnoreCase)
        || (openAiIsFilerLocalProxy && string.Equals(providerId, "openai", StringComparison.OrdinalIgnoreCase));

    /// <summary>Chat client for the host's local OpenAI-compatible proxy.</summary>
    internal static IChatClient BuildLocalProxyChatClient(
        string endpoint,
        string apiKey,
        string model,
        IReadOnlyDictionary<string, string>? headers = null,
        TimeSpan? networkTimeout = null) =>
        BuildOpenAiWireChatClient("openai", endpoint, apiKey, model, headers, networkTimeout, InstructionsPlacement.SystemMessage);

    /// <summary>
    /// Chat client speaking the OpenAI wire format. Remote endpoints get a first-event budget
    /// unless one is given.
    /// </summary>
    internal static IChatClient BuildOpenAiWireChatClient(
        string providerName,
        string endpoint,
        string? apiKey,
        string model,
        IReadOnlyDictionary<string, string>? headers = null,
        TimeSpan? networkTimeout = null,
        InstructionsPlacement instructionsPlacement = default,
        TimeSpan? firstEventBudget = null)
    {
        // A configured Authorization header overrides apiKey: its token becomes the key, its
        // scheme the key scheme, and the other headers pass as extras.
        var (key, keyHeader, keyScheme, extraHeaders) = AuthorizationRowOf(apiKey, headers);
        var declaration = new ProviderDeclaration
        {
            Id = providerName,
            Wire = WireFormat.OpenAIChatCompletions,
            BaseUrl = StripApiSuffix(endpoint) + "/v1",
            ApiKey = string.IsNullOrEmpty(key) ? null : key,
            KeyHeader = keyHeader,
            KeyScheme = keyScheme,
            Headers = extraHeaders,
            Settings = new ServerSettings
            {
                Timeout = networkTimeout ?? CompletionTimeout,
                StreamIdleTimeout = networkTimeout ?? CompletionTimeout,
                CarryImageToolResultsAsUserMessage = true,
                InstructionsPlacement = instructionsPlacement,
            },
        };

        // An empty model is sent as "default". The client is wrapped in
        // RejectedReasoningOptionClient first, so any budget wrapper added below is the outermost
        // layer.
        IChatClient client = new RejectedReasoningOptionClient(
            ProviderClientFactory.Create(declaration, string.IsNullOrEmpty(model) ? "default" : model), null);

        var budget = firstEventBudget;
        // An explicit firstEventBudget wins, even for a local endpoint. Otherwise only endpoints
        // that leave this network get RemoteFirstSilence (120 s).
        if (budget is null && EndpointReach.LeavesThisNetwork(endpoint))
            budget = RemoteFirstSilence;

        // With no budget, the client is returned without the first-event wrapper.
        if (budget is not { } silence)
            return client;

        return new FirstEventBudgetChatClient(client, silence, providerName);
    }

    /// <summary>API key, credential placement and remaining headers for a provider.</summary>
    internal static (string? ApiKey, CredentialPlacement Placement, Dictionary<string, string>? Headers) CredentialOf(
        string? apiKey,
        IReadOnlyDictionary<string, string>? headers)
    {
        var (key, keyHeader, keyScheme, extraHeaders) = AuthorizationRowOf(apiKey, headers);
        // Example: scheme "Bearer" gives Authorization("Bearer"), and an Authorization header with
        // no scheme gives Authorization(null). With no Authorization header at all, the plain
        // apiKey gets Bearer placement.
        var placement = keyHeader != null
            ? CredentialPlacement.Authorization(string.IsNullOrEmpty(keyScheme) ? null : keyScheme)
            : CredentialPlacement.Bearer;
        return (key, placement, extraHeaders);
    }

    /// <summary>
    /// Splits a configured Authorization header into key and scheme; the other headers
    /// are returned separately (null when none).
    /// </summary>
    internal static (string? ApiKey, string? KeyHeader, string? KeyScheme, Dictionary<string, string>? Headers) AuthorizationRowOf(
        string? apiKey,
        IReadOnlyDictionary<string, string>? headers)
    {
        // With no headers, apiKey passes through unchanged and no extras are returned.
        if (headers == null || headers.Count <= 0)
            return (apiKey, null, null, null);

        string? authorization = null;
        // Names compare case-insensitively, so "authorization" is also taken as the credential
        // header. Among duplicates differing only in case, the last one wins.
        var rest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in headers)
        {
            if (string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase))
                authorization = value;
            else
                rest[name] = value;
        }

        var extraHeaders = rest.Count > 0 ? rest : null;
        // A blank Authorization value is dropped, and apiKey is used instead.
        if (string.IsNullOrWhiteSpace(authorization))
            return (apiKey, null, null, extraHeaders);

        var trimmed = authorization.Trim();
        var space = trimmed.IndexOf(' ');
        // Example: "Bearer tok" gives key "tok", header "Authorization" and scheme "Bearer"; "
        // Token  tok " gives key "tok". apiKey is ignored on this path.
        if (space >= 0)
            return (trimmed[(space + 1)..].Trim(), "Authorization", trimmed[..space], extraHeaders);

        // A value without a space is taken whole as the key, with an empty scheme.
        return (trimmed, "Authorization", string.Empty, extraHeaders);
    }

    internal static void AddGatewayFailureClassification(IServiceCollection services)
    {
        // TryAddEnumerable skips an identical reader registration, so a second call still leaves
        // two readers. The classifier uses AddSingleton and is added again on every call.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHttpFailureReader, HttpStatusFailureReader>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHttpFailureReader, IronHiveHttpFailureReader>());
        services.AddSingleton<IErrorClassifier>(sp =>
            new FilerErrorClassifier(new DefaultErrorClassifier(sp.GetServices<IHttpFailureReader>())));
    }

    /// <summary>
    /// GpuStack counts as usable only with both an endpoint and a model; the key is optional.
    /// </summary>
    internal static bool IsUsable(GpuStackConfig config) =>
        !string.IsNullOrEmpty(config.Endpoint) && !string.IsNullOrEmpty(config.Model);

    /// <summary>
    /// Example: null or "local" is never unavailable. "openai" is unavailable when the available
    /// list lacks it, compared case-insensitively.
    /// </summary>
    internal static bool IsProviderSelectionUnavailable(string? normalizedProvider, IReadOnlyCollection<string> availableProviders) =>
        normalizedProvider != null
        && normalizedProvider != "local"
        && !availableProviders.Contains(normalizedProvider, StringComparer.OrdinalIgnoreCase);

    /// <summary>The model to ask the host proxy for: the selected model for a local selection, else "local".</summary>
    internal static string LocalViaHostDefaultModel(string? normalizedProvider, string? selectedModel) =>
        (normalizedProvider is null or "local" ? selectedModel : null) ?? "local";

    internal static string FormatProwTransition(ProwTransition t)
    {
        // Kinds not listed fall back to their lower-cased enum name.
        var kind = t.Kind switch
        {
            ProwTransitionKind.Retry => "retry",
            ProwTransitionKind.Fallback => "fallback",
            ProwTransitionKind.Exhausted => "exhausted",
            ProwTransitionKind.Skipped => "skipped",
            _ => t.Kind.ToString().ToLowerInvariant(),
        };

        // ProviderIndex is zero-based and printed one-based: index 0 of 3 prints "(1/3)".
        var line = $"[dalradex:prow] {kind} provider={t.ProviderId} ({t.ProviderIndex + 1}/{t.TotalProviders})";
        // A skipped transition returns here, without category, attempt or error.
        if (t.Kind == ProwTransitionKind.Skipped)
            return line + " — cooling down after consecutive failures; demoted behind the healthy providers for this call";

        line += $" category={t.Category} attempt={t.Attempt}";
        if (t.Error is { } error)
            line += $" error={error.GetType().Name}: {error.Message}";
        return line;
    }

    internal static FallbackEvent MapProwTransition(ProwTransition t, int maxRetries)
    {
        // Skipped, and any kind other than Retry or Fallback, becomes Exhausted.
        var kind = t.Kind switch
        {
            ProwTransitionKind.Retry => FallbackEventKind.Retry,
            ProwTransitionKind.Fallback => FallbackEventKind.Fallback,
            _ => FallbackEventKind.Exhausted,
        };
        // Only RateLimit maps to RateLimited; every other classification is reported as Transient.
        var category = t.Category == ErrorClassification.RateLimit ? ErrorCategory.RateLimited : ErrorCategory.Transient;
        // A missing error gives an empty message. maxRetries comes from the caller, which passes 2
        // to match the gateway's ResilienceOptions.
        return new FallbackEvent(kind, t.ProviderIndex, t.TotalProviders, category,
            t.Error?.Message ?? string.Empty, t.Attempt, maxRetries);
    }

    /// <summary>
    /// LMSupply is not counted, so a local-only setup has no API provider and takes the host proxy
    /// when FILER_HOST_URL is set.
    /// </summary>
    private static bool HasAnyApiProvider(IronHiveConfig config) =>
        IsUsable(config.GpuStack)
        || config.OpenAI.IsConfigured
        || config.Anthropic.IsConfigured
        || config.GoogleAI.IsConfigured
        || config.Ollama.IsConfigured;

    private static void RegisterProviders(
        IServiceCollection services,
        IronHiveConfig config,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> headersBySlot,
        IReadOnlyDictionary<string, string> endpointsBySlot,
        FallbackEventDispatcher fallbackDispatcher)
    {
        // One gateway builder receives every provider. The weights passed below descend from 100
        // to 10 in the order of the class summary and RemoteProviderPriority, with LMSupply last.
        var prow = services.AddIronProw();

        if (IsUsable(config.GpuStack))
        {
            // Clients are built lazily through factories. They capture config by reference, so
            // each reads the slot values as they stand when the factory runs.
            prow.AddProvider("gpustack", ProviderKind.SelfHosted, 100, _ =>
                BuildOpenAiWireChatClient("gpustack", config.GpuStack.Endpoint, config.GpuStack.ApiKey,
                    config.GpuStack.Model ?? string.Empty, HeadersForSlot(headersBySlot, "GpuStack")));
        }

        if (config.OpenAI.IsConfigured)
        {
            prow.AddProvider("openai", ProviderKind.Cloud, 90, _ =>
            {
                // Any key other than the proxy sentinel means a remote OpenAI-compatible endpoint,
                // and the default endpoint is used when none is configured.
                if (config.OpenAI.ApiKey != LocalProxyApiKey)
                {
                    return BuildOpenAiWireChatClient("openai", config.OpenAI.Endpoint ?? "https://api.openai.com/v1",
                        config.OpenAI.ApiKey, config.OpenAI.Model ?? string.Empty, HeadersForSlot(headersBySlot, "OpenAI"));
                }

                // On the proxy route, the host auth token is sent when present, and the sentinel
                // itself otherwise. Instructions go as a system message.
                return BuildLocalProxyChatClient(config.OpenAI.Endpoint ?? "https://api.openai.com/v1",
                    HostAuth.Token ?? LocalProxyApiKey, config.OpenAI.Model ?? string.Empty, HeadersForSlot(headersBySlot, "OpenAI"));
            });
        }

        if (config.Anthropic.IsConfigured)
        {
            prow.AddIronHiveAnthropic("anthropic", 80, config.Anthropic.Model ?? string.Empty, cfg =>
            {
                cfg.ApiKey = config.Anthropic.ApiKey;
                cfg.Timeout = CompletionTimeout;
                // Client-side retries are zero here, so the retry count that applies is the
                // gateway's ResilienceOptions below.
                cfg.MaxRetries = 0;
                // Only a native gateway URL captured from ui-config replaces the default base URL.
                if (endpointsBySlot.TryGetValue("Anthropic", out var baseUrl))
                    cfg.BaseUrl = baseUrl;
                // Custom headers naming x-api-key or Authorization are dropped with a warning.
                cfg.Headers = SendableHeaders("Anthropic", HeadersForSlot(headersBySlot, "Anthropic"), AnthropicCredentialHeaders);
            });
        }

        if (config.GoogleAI.IsConfigured)
        {
            prow.AddIronHiveGoogleAI("google", 70, config.GoogleAI.Model ?? string.Empty, cfg =>
            {
                cfg.ApiKey = config.GoogleAI.ApiKey;
                // This timeout is in milliseconds: 10 minutes becomes 600000. A null BaseUrl
                // leaves the client's default in place.
                cfg.HttpOptions = new Google.GenAI.Types.HttpOptions
                {
                    Timeout = (int)CompletionTimeout.TotalMilliseconds,
                    BaseUrl = endpointsBySlot.TryGetValue("GoogleAI", out var baseUrl) ? baseUrl : null,
                };
                cfg.Headers = SendableHeaders("GoogleAI", HeadersForSlot(headersBySlot, "GoogleAI"), GoogleAICredentialHeaders);
            });
        }

        if (config.Ollama.IsConfigured)
        {
            // Ollama gets no API key. Only headers stored for an "Ollama" slot would be sent, and
            // SyncSettingsFromUiConfig stores none for it.
            prow.AddProvider("ollama", ProviderKind.SelfHosted, 60, _ =>
                BuildOpenAiWireChatClient("ollama", config.Ollama.Endpoint, null,
                    config.Ollama.Model ?? string.Empty, HeadersForSlot(headersBySlot, "Ollama")));
        }

        var localEnabled = config.LMSupply.Enabled;
        if (localEnabled)
        {
            // The auto sentinel is replaced before the provider is built and before providerSpecs
            // reads the model, so both see "gguf:auto".
            if (FilerModelSentinel.IsLocalAutoSentinel(config.LMSupply.GeneratorModel))
                config.LMSupply.GeneratorModel = "gguf:auto";

            // Built eagerly and registered as a singleton. The gateway factory blocks on
            // GetChatClientAsync when it creates the lmsupply client.
            var lmSupplyProvider = new LMSupplyChatClientProvider(config.LMSupply, null);
            services.AddSingleton(lmSupplyProvider);
            prow.AddProvider("lmsupply", ProviderKind.Local, 10, _ =>
                lmSupplyProvider.GetChatClientAsync(null, CancellationToken.None).GetAwaiter().GetResult());
        }

        // The model lookup runs on every call and lower-cases the provider id, so it returns the
        // current model values. Unknown ids give null.
        var contextBudget = new LocalContextBudget(
            Path.Combine(FilerHome.Home, "context-windows.json"),
            providerId => providerId.ToLowerInvariant() switch
            {
                "gpustack" => config.GpuStack.Model,
                "openai" => config.OpenAI.Model,
                "anthropic" => config.Anthropic.Model,
                "google" => config.GoogleAI.Model,
                "ollama" => config.Ollama.Model,
                "lmsupply" => config.LMSupply.GeneratorModel,
                _ => null,
            },
            null);

        prow.Configure(o =>
        {
            o.EnableFallback = true;
            o.Resilience = new ResilienceOptions
            {
                MaxRetries = 2,
                BaseDelay = TimeSpan.FromSeconds(2),
            };
            // Each transition is logged to stderr, added to the current call trace when one
            // exists, fed to the context budget and reported to the fallback dispatcher, in that
            // order.
            o.OnTransition = t =>
            {
                Console.Error.WriteLine(FormatProwTransition(t));
                GatewayCallTrace.Current?.Add(t);
                contextBudget.RecordFrom(t);
                // The 2 here mirrors MaxRetries above; if only one of them changes, the reported
                // retry counts stop matching the gateway's.
                fallbackDispatcher.Report(MapProwTransition(t, 2));
            };
        });

        services.AddSingleton(contextBudget);
        // The selector consults the same contextBudget instance that the transitions update.
        services.AddSingleton<IProviderSelector>(_ => new FilerGatewayProviderSelector(contextBudget, null));
        AddGatewayFailureClassification(services);

        // These conditions repeat the registration conditions above, so every gateway provider
        // gets a matching chat provider. The two lists have to change together.
        var providerSpecs = new List<(string Id, string Model)>();
        if (IsUsable(config.GpuStack))
            providerSpecs.Add(("gpustack", config.GpuStack.Model ?? string.Empty));
        if (config.OpenAI.IsConfigured)
            providerSpecs.Add(("openai", config.OpenAI.Model ?? string.Empty));
        if (config.Anthropic.IsConfigured)
            providerSpecs.Add(("anthropic", config.Anthropic.Model ?? string.Empty));
        if (config.GoogleAI.IsConfigured)
            providerSpecs.Add(("google", config.GoogleAI.Model ?? string.Empty));
        if (config.Ollama.IsConfigured)
            providerSpecs.Add(("ollama", config.Ollama.Model ?? string.Empty));
        if (localEnabled)
            providerSpecs.Add(("lmsupply", config.LMSupply.GeneratorModel ?? string.Empty));

        // Example: with only anthropic and ollama configured, "anthropic" is chosen because it
        // comes earlier in RemoteProviderPriority. With only lmsupply, defaultId is null.
        var defaultId = RemoteProviderPriority.FirstOrDefault(id => providerSpecs.Any(s => s.Id == id));
        // Computed once at registration, after the host-url rewrite may already have set the
        // sentinel key.
        var openAiIsFilerLocalProxy = config.OpenAI.IsConfigured && config.OpenAI.ApiKey == LocalProxyApiKey;

        services.AddSingleton(sp =>
        {
            // Every per-provider client wraps this one container IChatClient with its own provider
            // id and model.
            var gateway = sp.GetRequiredService<IChatClient>();
            var providers = new Dictionary<string, IChatClientProvider>(StringComparer.OrdinalIgnoreCase);
            var reporter = sp.GetService<IDefensiveEventReporter>();
            foreach (var (id, model) in providerSpecs)
            {
                providers[id] = new FilerProwChatClientProvider(gateway, id, model, reporter,
                    FilerProwChatClientProvider.LogLabelFor(id, openAiIsFilerLocalProxy), null,
                    IsLocalRoute(id, openAiIsFilerLocalProxy), sp.GetService<TurnRouteState>());
            }

            // Aliases share the same provider object. "claude" and "gemini" point at anthropic and
            // google, and "local" prefers lmsupply, falling back to the proxied openai slot.
            if (providers.TryGetValue("anthropic", out var anthropic))
                providers["claude"] = anthropic;
            if (providers.TryGetValue("google", out var google))
                providers["gemini"] = google;
            if (providers.TryGetValue("lmsupply", out var lmSupply))
                providers["local"] = lmSupply;
            else if (openAiIsFilerLocalProxy && providers.TryGetValue("openai", out var localProxy))
                providers["local"] = localProxy;

            IChatClientProvider primary;
            // With no default and no lmsupply, this throws when the registry is first resolved,
            // not during registration.
            if (defaultId != null && providers.TryGetValue(defaultId, out var preferred))
                primary = preferred;
            else if (providers.TryGetValue("lmsupply", out var local))
                primary = local;
            else
                throw new InvalidOperationException("No LLM provider configured.\n\nConfigure a provider in Filer Settings,\nor use local inference (LMSupply).");

            return new FilerChatProviderRegistry(providers, primary);
        });

        // One pipeline instance is built on first resolution and shared by every client the
        // factory creates.
        services.AddSingleton(sp => BuildToolInvocationPipeline(sp));

        services.AddSingleton<IChatClientFactory>(sp =>
        {
            var registry = sp.GetRequiredService<FilerChatProviderRegistry>();
            var pipeline = sp.GetRequiredService<ToolInvocationPipeline>();
            // Each inner provider client is wrapped in ToolRoundContextChatClient and then the
            // pipeline. The step limit comes from the inner client, so a local route gets 10
            // rounds and any other route 40.
            return new ChatClientFactory(registry.Providers, registry.Primary, inner =>
                new ToolRoundContextChatClient(inner)
                    .AsBuilder()
                    .UseToolInvocationPipeline(pipeline, c =>
                    {
                        c.MaximumIterationsPerRequest = StepLimitFor(inner);
                        c.MaximumConsecutiveErrorsPerRequest = 3;
                        c.IncludeDetailedErrors = true;
                    })
                    .Build(sp));
        });
    }

    /// <summary>
    /// Example: "ollama" needs only an endpoint and "google" only a key. A name outside these
    /// lists, such as "mygateway", needs both.
    /// </summary>
    private static ProviderCredentialShape CredentialShapeFor(string normalized) => normalized switch
    {
        "gpustack" or "ollama" or "lmstudio" => new ProviderCredentialShape(true, false),
        "anthropic" or "google" => new ProviderCredentialShape(false, true),
        _ => new ProviderCredentialShape(true, true),
    };

    /// <summary>
    /// Mirrors the GUI's ui-config.json providers into the IronHive config file and returns the
    /// decrypted keys, custom headers and native gateway endpoints keyed by slot.
    /// </summary>
    internal static ProviderSecrets SyncSettingsFromUiConfig(string filerBasePath, string globalConfigPath, DalraDex.Secrets.FilerSecretStore secretStore)
    {
        // Slot keys are ordinal, so lookups must use the exact casing "GpuStack", "OpenAI",
        // "Anthropic" and "GoogleAI".
        var decryptedKeysBySlot = new Dictionary<string, string>(StringComparer.Ordinal);
        var headersBySlot = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var endpointsBySlot = new Dictionary<string, string>(StringComparer.Ordinal);

        // Every exit returns whatever the dictionaries hold at that point, so a failure partway
        // through still hands back the keys gathered before it.
        ProviderSecrets Result() => new(decryptedKeysBySlot, headersBySlot, endpointsBySlot);

        var uiConfigPath = Path.Combine(filerBasePath, "ui-config.json");
        try
        {
            // A missing ui-config.json returns empty results and leaves the yaml untouched.
            var json = AtomicFile.ReadAllTextSharedIfExists(uiConfigPath);
            if (json == null)
                return Result();

            using var doc = JsonDocument.Parse(json);
            // Without a "providers" property nothing is saved either.
            if (!doc.RootElement.TryGetProperty("providers", out var providers))
                return Result();

            // A fresh config is filled from the ui-config entries only and then saved through
            // SaveGlobal.
            var synced = new IronHiveConfig();
            // EnumerateArray throws if "providers" is not an array. The catch below turns that
            // into a warning, and nothing is saved.
            foreach (var entry in providers.EnumerateArray())
            {
                var provider = entry.TryGetProperty("provider", out var providerProp) ? providerProp.GetString() : null;
                var name = entry.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
                var model = entry.TryGetProperty("model", out var modelProp) ? modelProp.GetString() : null;
                var endpoint = entry.TryGetProperty("endpoint", out var endpointProp) ? endpointProp.GetString() : null;

                // Local entries enable LMSupply and skip the credential lookup; the auto sentinel
                // becomes "gguf:auto".
                if (provider == "local")
                {
                    synced.LMSupply.Enabled = true;
                    synced.LMSupply.GeneratorModel = FilerModelSentinel.IsLocalAutoSentinel(model) ? "gguf:auto" : model;
                    continue;
                }

                var normalized = NormalizeProviderName(name);
                // Secrets are looked up by name plus an origin derived from endpoint and name. A
                // nameless entry normalizes to "local", gets no key, and is skipped by the key
                // check below.
                var origin = !string.IsNullOrEmpty(name) ? SecretOrigin.Of(endpoint, name) : null;
                var apiKey = !string.IsNullOrEmpty(name) ? secretStore.GetSecretFor("chat", name, origin) : null;
                var headers = !string.IsNullOrEmpty(name) ? ReadHeaderBlob(secretStore, name, origin) : null;
                var shape = CredentialShapeFor(normalized);
                // Example: an "anthropic" entry with no key is skipped, while one with a key but
                // no endpoint is kept.
                if (shape.NeedsEndpoint && string.IsNullOrEmpty(endpoint))
                    continue;
                if (shape.NeedsApiKey && string.IsNullOrEmpty(apiKey))
                    continue;

                var resolvedEndpoint = endpoint ?? string.Empty;
                switch (normalized)
                {
                    // When an entry of the same kind comes later, it overwrites endpoint and
                    // model, and key or headers only when it has them.
                    case "gpustack":
                        synced.GpuStack.Endpoint = resolvedEndpoint;
                        synced.GpuStack.Model = model;
                        if (!string.IsNullOrEmpty(apiKey))
                            decryptedKeysBySlot["GpuStack"] = apiKey;
                        if (headers is { Count: > 0 })
                            headersBySlot["GpuStack"] = headers;
                        break;

                    case "openai":
                        synced.OpenAI.Endpoint = resolvedEndpoint;
                        synced.OpenAI.Model = model;
                        if (!string.IsNullOrEmpty(apiKey))
                            decryptedKeysBySlot["OpenAI"] = apiKey;
                        if (headers is { Count: > 0 })
                            headersBySlot["OpenAI"] = headers;
                        break;

                    // Anthropic keeps its endpoint only as a native gateway URL, with a trailing
                    // "/v1" or "/v1beta" removed.
                    case "anthropic":
                        synced.Anthropic.Model = model;
                        if (!string.IsNullOrEmpty(apiKey))
                            decryptedKeysBySlot["Anthropic"] = apiKey;
                        if (headers is { Count: > 0 })
                            headersBySlot["Anthropic"] = headers;
                        if (NativeGatewayEndpoint(endpoint) is { } anthropicEndpoint)
                            endpointsBySlot["Anthropic"] = anthropicEndpoint;
                        break;

                    // Google follows the same rule: a model in the yaml, with key, headers and
                    // native gateway URL kept by slot.
                    case "google":
                        synced.GoogleAI.Model = model;
                        if (!string.IsNullOrEmpty(apiKey))
                            decryptedKeysBySlot["GoogleAI"] = apiKey;
                        if (headers is { Count: > 0 })
                            headersBySlot["GoogleAI"] = headers;
                        if (NativeGatewayEndpoint(endpoint) is { } googleEndpoint)
                            endpointsBySlot["GoogleAI"] = googleEndpoint;
                        break;

                    // Ollama and LM Studio entries carry no key or headers into the result.
                    case "ollama":
                        synced.Ollama.Enabled = true;
                        synced.Ollama.Endpoint = resolvedEndpoint;
                        synced.Ollama.Model = model;
                        break;

                    case "lmstudio":
                        synced.LMStudio.Enabled = true;
                        synced.LMStudio.Endpoint = resolvedEndpoint;
                        synced.LMStudio.Model = model;
                        break;

                    // Any other name is treated as OpenAI-compatible. The first such entry fills
                    // an empty OpenAI slot, and its key is used only if no OpenAI key was recorded
                    // yet; its headers are not carried. A later "openai" entry overwrites endpoint
                    // and model.
                    default:
                        if (string.IsNullOrEmpty(synced.OpenAI.Endpoint))
                        {
                            synced.OpenAI.Endpoint = resolvedEndpoint;
                            synced.OpenAI.Model = model;
                        }
                        if (!decryptedKeysBySlot.ContainsKey("OpenAI") && !string.IsNullOrEmpty(apiKey))
                            decryptedKeysBySlot["OpenAI"] = apiKey;
                        break;
                }
            }

            // Saved only after every entry was processed; an exception before this point skips the
            // save.
            new MelnoTro.Host.Config.ConfigurationManager(null, globalConfigPath, null).SaveGlobal(synced);
        }
        catch (Exception ex)
        {
            // Failures only warn, and the function still returns the dictionaries as filled so
            // far.
            Console.Error.WriteLine($"[dalradex:WARN] config.yaml sync failed, defaults apply: {ex.GetType().Name}: {ex.Message}");
        }

        return Result();
    }

    /// <summary>A native gateway base URL with any trailing "/v1beta" or "/v1" removed; null when empty.</summary>
    internal static string? NativeGatewayEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return null;

        var trimmed = endpoint.Trim().TrimEnd('/');
        foreach (var suffix in new[] { "/v1beta", "/v1" })
        {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[..^suffix.Length].TrimEnd('/');
                break;
            }
        }

        return trimmed.Length != 0 ? trimmed : null;
    }

    private static Dictionary<string, string>? ReadHeaderBlob(DalraDex.Secrets.FilerSecretStore secretStore, string providerName, string? origin)
    {
        // Headers are stored as a JSON object string under "chat-headers", for the same name and
        // origin as the key.
        var blob = secretStore.GetSecretFor("chat-headers", providerName, origin);
        if (string.IsNullOrWhiteSpace(blob))
            return null;

        try
        {
            // Example: "{\"X-Org\":\"o\"}" gives one header. Malformed JSON or a non-string value
            // raises JsonException, and the headers are dropped with a warning.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(blob);
        }
        catch (JsonException ex)
        {
            Console.Error.WriteLine($"[dalradex:WARN] custom headers for provider '{providerName}' could not be read and are not being sent: {ex.Message}");
            return null;
        }
    }

    private static IReadOnlyDictionary<string, string>? HeadersForSlot(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> headersBySlot,
        string slot) =>
        headersBySlot.TryGetValue(slot, out var headers) ? headers : null;

    /// <summary>
    /// The configured custom headers minus those naming the provider's credential; null when none remain.
    /// </summary>
    internal static Dictionary<string, string>? SendableHeaders(
        string slot,
        IReadOnlyDictionary<string, string>? configured,
        IReadOnlyList<string> credentialHeaders)
    {
        // Null or empty configuration returns null, which the callers assign directly.
        if (configured == null || configured.Count <= 0)
            return null;

        var sendable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in configured)
        {
            // Example: Anthropic headers {"X-API-Key": k, "X-Trace": "1"} warn for the first,
            // matched case-insensitively, and return only X-Trace. If every header is a
            // credential, null is returned.
            if (credentialHeaders.Contains(name, StringComparer.OrdinalIgnoreCase))
                Console.Error.WriteLine($"[dalradex:WARN] custom header '{name}' for {slot} names the provider's credential and is not sent; put the credential in the provider's API key instead.");
            else
                sendable[name] = value;
        }

        return sendable.Count > 0 ? sendable : null;
    }

    /// <summary>" endpoint=host" for endpoint-based providers, else empty.</summary>
    internal static string DescribeProviderEndpoint(IronHiveConfig config, string? providerId)
    {
        // Anthropic, Google and unknown ids have no endpoint in this switch, so they give an empty
        // string.
        var endpoint = providerId?.ToLowerInvariant() switch
        {
            "gpustack" => config.GpuStack.Endpoint,
            "openai" => config.OpenAI.Endpoint,
            "ollama" => config.Ollama.Endpoint,
            _ => null,
        };

        if (string.IsNullOrEmpty(endpoint))
            return string.Empty;

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return " endpoint=" + endpoint;

        return " endpoint=" + uri.Authority;
    }

    internal static void ApplyDecryptedProviderKeys(IronHiveConfig config, IReadOnlyDictionary<string, string> decryptedKeysBySlot)
    {
        // Only these four slots are applied; Ollama and LM Studio keys are not.
        if (decryptedKeysBySlot.TryGetValue("GpuStack", out var gpuStackKey))
            config.GpuStack.ApiKey = gpuStackKey;
        if (decryptedKeysBySlot.TryGetValue("OpenAI", out var openAiKey))
            config.OpenAI.ApiKey = openAiKey;
        if (decryptedKeysBySlot.TryGetValue("Anthropic", out var anthropicKey))
            config.Anthropic.ApiKey = anthropicKey;
        if (decryptedKeysBySlot.TryGetValue("GoogleAI", out var googleKey))
            config.GoogleAI.ApiKey = googleKey;
    }

    /// <summary>Provider defaults from FILER_CHAT_PROVIDER/FILER_CHAT_MODEL, else ui-config.json, else local.</summary>
    internal static FilerProviderDefaults ResolveProviderDefaults(string filerBasePath)
    {
        var uiConfigPath = Path.Combine(filerBasePath, "ui-config.json");
        string? uiConfigJson = null;
        try
        {
            // A read failure only warns; uiConfigJson stays null, and env or local defaults apply.
            uiConfigJson = AtomicFile.ReadAllTextSharedIfExists(uiConfigPath);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[dalradex:WARN] ui-config.json could not be read: {ex.GetType().Name}: {ex.Message}");
        }

        // Environment variables are read here, so the overload below takes plain strings.
        return ResolveProviderDefaults(
            Environment.GetEnvironmentVariable("FILER_CHAT_PROVIDER"),
            Environment.GetEnvironmentVariable("FILER_CHAT_MODEL"),
            uiConfigJson);
    }

    internal static FilerProviderDefaults ResolveProviderDefaults(string? envProvider, string? envModel, string? uiConfigJson)
    {
        string? preferredLanguage = null;
        FilerProviderDefaults? fromUiConfig = null;
        // Parsed even when env vars win, because preferredLanguage always comes from ui-config.
        if (!string.IsNullOrEmpty(uiConfigJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(uiConfigJson);
                var root = doc.RootElement;
                preferredLanguage = ReadString(root, "preferredLanguage");
                // A failure after preferredLanguage was read keeps that language, while a JSON
                // parse error leaves both null.
                fromUiConfig = ReadProfileChatRoute(root, preferredLanguage);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[dalradex:WARN] provider defaults could not be read, falling back to local: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // The env provider wins over ui-config. Example: FILER_CHAT_PROVIDER "LM-Supply" with an
        // empty model gives ("local", "auto"), and "claude" with " sonnet " gives ("anthropic",
        // "sonnet"). A non-local env provider with no env model gets a null model, not the
        // ui-config one.
        if (!string.IsNullOrWhiteSpace(envProvider))
        {
            var model = string.IsNullOrWhiteSpace(envModel) ? null : envModel.Trim();
            var provider = NormalizeProviderName(envProvider.Trim());
            return new FilerProviderDefaults(provider, provider == "local" ? model ?? "auto" : model, preferredLanguage);
        }

        return fromUiConfig ?? new FilerProviderDefaults("local", "auto", preferredLanguage);
    }

    private static FilerProviderDefaults ReadProfileChatRoute(JsonElement root, string? preferredLanguage)
    {
        // Profiles come from the providers array (object entries only), then from the single
        // "provider" object.
        var profiles = new List<(string? Name, bool IsLocal)>();
        if (root.TryGetProperty("providers", out var providers) && providers.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in providers.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object)
                    profiles.Add(ReadProviderEntry(entry));
            }
        }

        var hasProvider = root.TryGetProperty("provider", out var provider) && provider.ValueKind == JsonValueKind.Object;
        if (hasProvider)
            profiles.Add(ReadProviderEntry(provider));

        // A chatOverride naming a known profile takes precedence over the selected provider.
        if (root.TryGetProperty("chatOverride", out var chatOverride) && chatOverride.ValueKind == JsonValueKind.Object)
        {
            var name = ReadString(chatOverride, "providerName");
            if (!string.IsNullOrEmpty(name))
            {
                // No match yields the default tuple (null, false), so an unknown name falls
                // through to the "provider" object. Names compare ordinally and case-sensitively.
                var match = profiles.FirstOrDefault(p => p.Name == name);
                // Example: providerName "Work" matching a profile whose provider is "local" gives
                // local, with the override model or "auto".
                if (name == "local" || match.IsLocal)
                    return new FilerProviderDefaults("local", ReadString(chatOverride, "model") ?? "auto", preferredLanguage);
                // For a known non-local profile, the name is normalized ("Claude" becomes
                // "anthropic") and the model may be null.
                if (match.Name != null)
                    return new FilerProviderDefaults(NormalizeProviderName(name), ReadString(chatOverride, "model"), preferredLanguage);
            }
        }

        if (hasProvider)
        {
            // Reads the same element again, giving the same tuple that was added to profiles
            // above.
            var selected = ReadProviderEntry(provider);
            if (selected.IsLocal)
                return new FilerProviderDefaults("local", ReadString(provider, "model") ?? "auto", preferredLanguage);
            if (!string.IsNullOrEmpty(selected.Name))
                return new FilerProviderDefaults(NormalizeProviderName(selected.Name), ReadString(provider, "model"), preferredLanguage);
        }

        // With neither an override nor a usable provider, the result is local with the "auto"
        // model.
        return new FilerProviderDefaults("local", "auto", preferredLanguage);
    }

    private static string? ReadString(JsonElement obj, string property)
    {
        if (!obj.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>The profile's name and whether it is a local one.</summary>
    internal static (string? Name, bool IsLocal) ReadProviderEntry(JsonElement entry)
    {
        var name = ReadString(entry, "name");
        var provider = ReadString(entry, "provider");
        // An entry is local when its provider or its name is exactly "local", case-sensitively.
        return (name, provider == "local" || name == "local");
    }

    /// <summary>Splits "provider/model" into a normalized provider and an optional model.</summary>
    internal static (string? Provider, string? Model) ParseModelSpec(string? modelSpec)
    {
        if (string.IsNullOrEmpty(modelSpec))
            return (null, null);

        // Example: "claude/opus" gives ("anthropic", "opus"), "openai/" gives ("openai", null) and
        // "gemini" gives ("google", null). Only the first slash splits, so "a/b/c" keeps model
        // "b/c".
        var slash = modelSpec.IndexOf('/');
        if (slash < 0)
            return (NormalizeProviderName(modelSpec), null);

        var provider = NormalizeProviderName(modelSpec[..slash]);
        var model = modelSpec[(slash + 1)..];
        return (provider, string.IsNullOrEmpty(model) ? null : model);
    }

    /// <summary>
    /// Unknown names lose their hyphens and are lower-cased: "My-Gateway" becomes "mygateway",
    /// which SyncSettingsFromUiConfig routes to the OpenAI slot. Null normalizes to "local", "grok"
    /// and "xai" map to openai, and "openai-compatible" maps to gpustack.
    /// </summary>
    internal static string NormalizeProviderName(string? name) => name?.ToLowerInvariant() switch
    {
        "lm-supply" or "lmsupply" or "local" => "local",
        "gpu-stack" or "gpustack" or "openai-compatible" or "openaicompatible" => "gpustack",
        "openai" or "open-ai" => "openai",
        "anthropic" or "claude" => "anthropic",
        "google-ai" or "google" or "gemini" => "google",
        "grok" or "x-ai" or "xai" => "openai",
        "ollama" => "ollama",
        "lm-studio" or "lmstudio" => "lmstudio",
        _ => name?.Replace("-", "").ToLowerInvariant() ?? "local",
    };
}
