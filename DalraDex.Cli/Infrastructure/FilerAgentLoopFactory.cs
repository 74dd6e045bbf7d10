using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using DalraDex.Agent.Config;
using DalraDex.Agent.Mcp;
using DalraDex.Agent.Options;
using DalraDex.Agent.Permissions;
using DalraDex.Agent.Tools;
using IronHive.Agent.Context;
using IronHive.Agent.Loop;
using IronHive.Agent.Mcp;
using IronHive.Agent.Mode;
using IronHive.Agent.Providers;
using IronHive.Agent.Skills;
using IronHive.Agent.Tracking;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using IndexThinking.Agents;
using IndexThinking.Client;
using IHAgentLoop = IronHive.Agent.Loop.IAgentLoop;
using FilerIAgentLoopFactory = IronHive.Agent.Loop.IAgentLoopFactory;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
///     Creates IronHive AgentLoop instances with dalradex's configured chat client, system prompt, and tools.
/// </summary>
public sealed class FilerAgentLoopFactory : FilerIAgentLoopFactory
{
    private readonly DeclaredToolCategories _declaredCategories;
    private readonly IChatClientFactory _clientFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<FilerAgentLoopFactory>? _logger;
    private readonly FilerProviderDefaults? _providerDefaults;
    private readonly AgentSpawnEnvironment _env;
    private IReadOnlyList<AITool>? _cachedPluginTools;
    private HashSet<string>? _registeredPluginToolNames;

    /// <summary>
    ///     Whether the tool list is cut down to the essential tools: only for a small model when tool retrieval is off,
    ///     because with retrieval on every tool must stay available for the retriever to pick from.
    /// </summary>
    internal static bool ShouldPruneToEssentialTools(bool isSmallModel, bool retrievalEnabled)
        => isSmallModel && !retrievalEnabled;

    private static IReadOnlyDictionary<string, string> ToolActionCategories => DalraDex.Agent.Permissions.ToolActionCategories.Map;

    private IReadOnlyList<string> CategoriesOf(string toolName)
        => DalraDex.Agent.Permissions.ToolActionCategories.CategoriesOf(toolName, _declaredCategories);

    internal static void RegisterDeclaredCategory(DeclaredToolCategories registry, string toolName, ToolAnnotations? annotations)
        => registry.Register(toolName, annotations is null ? null
            : DalraDex.Agent.Permissions.ToolActionCategories.CategoryFromAnnotations(annotations.ReadOnlyHint, annotations.DestructiveHint, annotations.OpenWorldHint));

    internal int _coldStartFastThresholdMs = 200;
    internal int _coldStartRetryDelayMs = 1000;
    private static readonly HashSet<string> EssentialToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ReadFile", "WriteFile", "EditFile", "ListDirectory", "GlobFiles", "GrepFiles",
        "MoveFile", "CopyFile", "DeleteFile", "DeleteDirectory", "ExecuteCommand",
        "search_knowledge", "memorize_file",
    };
    private const int SmallModelContextThreshold = 32768; // 32K — models at or below this get reduced context
    private const float DefaultTemperature = 0.7f;
    private const int DefaultMaxTokens = 4096;

    /// <summary>
    /// Human-readable descriptions of the non-system action categories present in <see cref="ToolActionCategories"/>, for the
    /// "not permitted at this trust level" prompt line. Add an entry here when a new action category joins the trust taxonomy.
    /// </summary>
    private static readonly Dictionary<string, string> ActionCategoryDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["create"] = "creating new files",
        ["modify"] = "changing, overwriting, moving, copying or restoring files",
        ["delete"] = "deleting files or their version history",
        ["execute"] = "running commands, programs or local plugins",
        ["external"] = "calling out to external services",
    };

    public FilerAgentLoopFactory(
        IChatClientFactory clientFactory,
        IServiceProvider serviceProvider,
        ILogger<FilerAgentLoopFactory>? logger = null,
        AgentSpawnEnvironment? environment = null)
    {
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger;
        _env = environment
            ?? serviceProvider.GetService<AgentSpawnEnvironment>()
            ?? AgentSpawnEnvironment.FromProcess();
        _declaredCategories = serviceProvider.GetService<DeclaredToolCategories>() ?? new DeclaredToolCategories();
        _providerDefaults = serviceProvider.GetService<FilerProviderDefaults>();
    }

    public Task<IHAgentLoop> CreateAsync(CancellationToken cancellationToken = default)
    {
        return CreateAsync(new AgentLoopFactoryOptions(), cancellationToken);
    }

    public async Task<IHAgentLoop> CreateAsync(AgentLoopFactoryOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Reject a model that is not listed, then resolve the id the provider expects.
        FilerModelSentinel.Validate(options.Provider, options.Model);
        var resolvedModel = FilerModelSentinel.ResolveModel(options.Provider, options.Model);

        var client = options.Provider is not null
            ? await _clientFactory.CreateAsync(options.Provider, resolvedModel, cancellationToken)
            : await _clientFactory.CreateAsync(resolvedModel, cancellationToken);

        // Ground the context budget in the model's real window and derive the observation-masking budget from it,
        // once per session.
        var contextOptions = GetContextOptions();
        var modelContextLimit = await ApplyContextWindowAsync(
            contextOptions,
            HostWindowQuery(client, () => QueryModelContextLengthAsync(resolvedModel, _env.HostUrl, cancellationToken)));

        var tools = await CollectFilerToolsAsync(cancellationToken);
        var pluginToolNames = await GetPluginToolNamesAsync(cancellationToken);

        // Small models without tool retrieval keep only the essential tools and the plugin tools.
        var isSmallModel = modelContextLimit.HasValue && modelContextLimit.Value <= SmallModelContextThreshold;
        if (ShouldPruneToEssentialTools(isSmallModel, retrievalEnabled: _serviceProvider.GetService<ToolRetrievalOptions>() is not null))
        {
            tools = tools
                .Where(t => EssentialToolNames.Contains(t.Name) || pluginToolNames.Contains(t.Name))
                .ToList();
            _logger?.LogInformation(
                "Small model detected ({ContextLimit} tokens), retrieval disabled — reduced to {ToolCount} tools (essential + {PluginCount} plugin)",
                modelContextLimit, tools.Count, pluginToolNames.Count);
        }

        // One skills loader per loop, shared by the context manager's instruction contributor and the load_skill tool.
        var skills = FilerSkills.Create(_env, isSmallModel);
        if (skills is not null)
            tools.Add(skills.LoadTool);

        var modelName = options.Model ?? "gpt-4o";

        var contextManager = CreateContextManager(modelName, contextOptions, client, skills);

        // When masking or compaction is on, offer the tool that reads a compacted result back in full.
        var resultTool = RetainedResultTool(contextManager, contextOptions);
        if (resultTool != null)
            tools.Add(resultTool);

        // Apply ModeToolFilter to remove excluded tools for the current mode.
        var modeManager = _serviceProvider.GetService<IModeManager>();
        var modeFilter = _serviceProvider.GetService<IModeToolFilter>();
        if (modeManager != null && modeFilter != null)
        {
            tools = modeFilter.FilterTools(tools, modeManager.CurrentMode);
        }

        // Tools the folder's trust level never permits are left out of the schema entirely.
        tools = FilterToolsByTrustLevel(tools);

        // Expose the surviving tool names to policy hooks. See AvailableToolsContext.
        var availableToolsContext = _serviceProvider.GetService<IAvailableToolsContext>();
        var availableToolNames = tools.OfType<AIFunction>().Select(t => t.Name).ToList();
        availableToolsContext?.SetAvailableTools(availableToolNames);

        // Report the offered tool set once every filter has run.
        await ReportOfferedToolsAsync(availableToolNames, cancellationToken);

        // A small model always gets the compact prompt; otherwise an explicit caller prompt wins over the default.
        var systemPrompt = SystemPromptToolCatalog.KeepOffered(
            !isSmallModel ? options.SystemPrompt ?? DefaultSystemPrompt : CompactSystemPrompt,
            availableToolNames)
            .Replace("{LANGUAGE_SECTION}", BuildLanguageSection());

        // Load FILER.md project instructions and append to system prompt.
        if (!isSmallModel)
        {
            var filerMdContent = _serviceProvider.GetService<FilerMdLoader>()?.LoadForPath(Directory.GetCurrentDirectory());
            if (!string.IsNullOrWhiteSpace(filerMdContent))
            {
                systemPrompt += $"\n\n## Project Instructions (from FILER.md)\n\n{filerMdContent}";
            }
        }

        // Auto-discover and append plugin tool descriptions.
        systemPrompt += await BuildPluginToolPromptAsync(cancellationToken);

        // Append dynamic context section with session-specific information.
        systemPrompt += BuildDynamicContextSection(tools, _env, _declaredCategories);

        if (_logger?.IsEnabled(LogLevel.Debug) == true)
        {
            var toolNames = string.Join(", ", tools.Select(t => t.Name));
            _logger.LogDebug("Tools ({ToolCount}): {ToolNames}", tools.Count, toolNames);
        }

        // A locally-hosted route gets a tool set that stays put turn to turn; a hosted route keeps the retrieved set.
        var turnRetrievalOptions = StickyOnLocalRoute(
            PinnedForRetrieval(_serviceProvider.GetService<ToolRetrievalOptions>(), pluginToolNames, skills, _env.PinnedToolNames,
                readsRetainedResults: resultTool != null && tools.Contains(resultTool)),
            client);

        var agentOptions = new AgentOptions
        {
            SystemPrompt = systemPrompt,
            ModelId = options.Model,
            Temperature = options.Temperature ?? DefaultTemperature,
            MaxTokens = options.MaxTokens ?? DefaultMaxTokens,
            Tools = tools,
            // Null when no retrieval options are registered — all tools every call.
            ToolRetrievalOptions = turnRetrievalOptions,
            // Collapse oversize JSON-Schema parameter descriptions in the per-request payload.
            ToolSchemaCompression = contextOptions.ToolSchemaCompression,
        };

        var usageTracker = _serviceProvider.GetService<IUsageTracker>();
        var toolRetriever = _serviceProvider.GetService<IToolRetriever>();
        var turnObservers = ResolveTurnObservers();
        return BuildLoop(client, agentOptions, contextManager, options.Provider, usageTracker, toolRetriever, turnObservers);
    }

    /// <summary>
    ///     The retrieval options a turn scores against, with the tools the session relies on always included:
    ///     plugin tools, <c>load_skill</c> when skills are loaded, <c>retrieve_tool_result</c> when compacted results can be
    ///     read back, and the run's own pinned tools (<paramref name="runPins"/>).
    /// </summary>
    internal static ToolRetrievalOptions? PinnedForRetrieval(
        ToolRetrievalOptions? options,
        IReadOnlyCollection<string> pluginToolNames,
        SkillsLoader? skills,
        IReadOnlyCollection<string>? runPins = null,
        bool readsRetainedResults = false)
    {
        if (options is null)
            return null;

        var pinned = new List<string>(pluginToolNames);
        if (skills is not null)
            pinned.Add("load_skill");
        if (readsRetainedResults)
            pinned.Add("retrieve_tool_result");
        if (runPins is not null)
            pinned.AddRange(runPins);
        if (pinned.Count == 0)
            return options;

        // Appended, not assigned: the host's options may already pin their own tools.
        var merged = options.AlwaysInclude is { Count: > 0 } ? new List<string>(options.AlwaysInclude) : new List<string>();
        merged.AddRange(pinned.Where(p => !merged.Contains(p, StringComparer.Ordinal)));
        return options with { AlwaysInclude = merged };
    }

    /// <summary>
    /// Settles a locally-hosted route onto one schema it stops rewriting. A hosted route keeps the options unchanged.
    /// </summary>
    internal static ToolRetrievalOptions? StickyOnLocalRoute(ToolRetrievalOptions? options, IChatClient chatClient)
    {
        if (options is null || chatClient.GetService<ProviderPinnedChatClient>()?.IsLocalRoute != true)
            return options;

        // Freeze the retrieved set and cap its size so the schema stays the same from turn to turn.
        return options with { StickyToolLimit = (options.AlwaysInclude?.Count ?? 0) + options.MaxTools, MinRelevanceScore = Math.Max(options.MinRelevanceScore, options.StickyChangeScore) };
    }

    private IHAgentLoop BuildLoop(
        IChatClient chatClient,
        AgentOptions agentOptions,
        ContextManager contextManager,
        string? provider,
        IUsageTracker? usageTracker,
        IToolRetriever? toolRetriever,
        List<ITurnObserver>? turnObservers)
    {
        var thinkingManager = _serviceProvider.GetService<IThinkingTurnManager>();
        return thinkingManager is not null
            ? new ThinkingAgentLoop(chatClient, thinkingManager, agentOptions, BuildThinkingOptions(provider), usageTracker,
                contextManager, toolRetriever, turnObservers: turnObservers)
            : new AgentLoop(chatClient, agentOptions, usageTracker, contextManager, toolRetriever: toolRetriever,
                turnObservers: turnObservers);
    }

    /// <summary>
    ///     Collects all <see cref="ITurnObserver"/> instances from DI.
    ///     Returns null when no observers are registered so <see cref="AgentLoop"/> skips the observer pipeline.
    /// </summary>
    private List<ITurnObserver>? ResolveTurnObservers()
    {
        var observers = _serviceProvider.GetServices<ITurnObserver>().ToList();
        return observers.Count > 0 ? observers : null;
    }

    /// <summary>
    ///     Builds a dynamic context section with session-specific information.
    ///     This section provides the AI with context about the current session.
    /// </summary>
    /// <param name="registeredTools">List of all registered tools in the current session</param>
    /// <param name="env">Materialized process env, so folder context and writable-root confinement can't drift</param>
    /// <param name="declared">Action categories declared by connected MCP tools, used for the trust-level line. Optional</param>
    /// <returns>Dynamic context section to append to system prompt</returns>
    internal static string BuildDynamicContextSection(IList<AITool> registeredTools, AgentSpawnEnvironment env, DeclaredToolCategories? declared = null)
    {
        var contextSection = new System.Text.StringBuilder();
        contextSection.AppendLine("\n\n## Session Context (auto-generated)");

        contextSection.AppendLine("- **Current time**: the `[Now: …]` line at the top of each user message — the user's own clock when they sent it; use it for \"today\", dates in file names and times they mention");

        var workingPath = env.WorkingPath;
        if (!string.IsNullOrEmpty(workingPath))
            contextSection.AppendLine(CultureInfo.InvariantCulture, $"- **Session working path**: `{workingPath}`");

        var trustLevel = env.TrustLevel;
        if (!string.IsNullOrEmpty(trustLevel))
            contextSection.AppendLine(CultureInfo.InvariantCulture, $"- **Trust level**: {trustLevel}");

        var agentPath = env.AgentPath;
        if (!string.IsNullOrEmpty(agentPath))
        {
            contextSection.AppendLine(CultureInfo.InvariantCulture, $"- **Agent folder**: `{agentPath}`");
            contextSection.AppendLine(CultureInfo.InvariantCulture,
                $"- **Write boundary**: file modifications are allowed only inside `{agentPath}` and its subfolders (plus the session working path). Writes elsewhere are denied.");

            var indexed = File.Exists(Path.Combine(agentPath, ".filer", "vault.db"));
            contextSection.AppendLine(CultureInfo.InvariantCulture,
                $"- **Vault index**: {(indexed ? "indexed (use search_knowledge for semantic search)" : "not indexed")}");
        }

        contextSection.AppendLine(CultureInfo.InvariantCulture,
            $"- **Registered tools**: {registeredTools.Count} tools available in this session");

        // Withheld categories are already removed from the schema (see FilterToolsByTrustLevel); this line tells the
        // model why.
        var withheld = WithheldActionDescriptions(env, declared);
        if (withheld.Count > 0)
        {
            contextSection.AppendLine(CultureInfo.InvariantCulture,
                $"- **Not permitted at this trust level**: {string.Join("; ", withheld)}. The tools for these are not available to you. If a task needs one, do not attempt it and do not write out the call — say plainly that this folder's trust level does not allow it, and stop.");
        }

        // Folder-specific instructions go into the session context, not the system prompt.
        var agentsContext = env.AgentsContext;
        if (!string.IsNullOrWhiteSpace(agentsContext))
        {
            contextSection.AppendLine();
            contextSection.AppendLine("## Folder Instructions");
            contextSection.AppendLine();
            contextSection.AppendLine(agentsContext);
        }

        return contextSection.ToString();
    }

    /// <summary>
    ///     The human-readable action categories the session's trust level does not permit (e.g. "deleting files or their version history"),
    ///     for the "Not permitted at this trust level" prompt line. Empty when the level permits every action the registered tools declare.
    /// </summary>
    internal static IReadOnlyList<string> WithheldActionDescriptions(AgentSpawnEnvironment env, DeclaredToolCategories? declared = null)
    {
        var (auto, confirm) = (env.TrustAutoActions, env.TrustConfirmActions);
        // Unset trust (standalone / no UI) confines nothing — see HasTrustContext.
        if (!env.HasTrustContext)
            return Array.Empty<string>();

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddCategories(allowed, auto);
        AddCategories(allowed, confirm);

        var gated = DalraDex.Agent.Permissions.ToolActionCategories.CategoriesWith(declared);
        return [..ActionCategoryDescriptions
            .Where(kv => gated.Contains(kv.Key) && !allowed.Contains(kv.Key))
            .Select(kv => kv.Value)];
    }

    /// <summary>
    /// Removes tools whose declared action categories are never permitted at the folder's trust level, either
    /// automatically or after confirmation. A tool with no declared category is always kept.
    /// </summary>
    internal IList<AITool> FilterToolsByTrustLevel(IList<AITool> tools)
    {
        var (auto, confirm) = (_env.TrustAutoActions, _env.TrustConfirmActions);
        // No trust context (standalone / no UI) → confine nothing; `auto`'s "" default would drop writes.
        if (!_env.HasTrustContext)
            return tools;

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddCategories(allowed, auto);
        AddCategories(allowed, confirm);

        var retained = new List<AITool>(tools.Count);
        var withheld = new List<string>();
        foreach (var tool in tools)
        {
            var name = tool.Name;
            var declared = CategoriesOf(name);
            if (declared.Count == 0)
            {
                retained.Add(tool);                                      // no declaration → never hidden
                continue;
            }
            if (declared.Any(allowed.Contains))
                retained.Add(tool);                                      // permitted unconditionally or after confirmation
            else
                withheld.Add(name);                                      // hidden: would only ever deny
        }

        if (withheld.Count > 0)
            _logger?.LogInformation("Trust filter (auto=[{Auto}] confirm=[{Confirm}]): removed {Count} tools: {Names}",
                auto ?? "", confirm ?? "", withheld.Count, string.Join(", ", withheld));

        return retained;
    }

    private static void AddCategories(HashSet<string> set, string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
            set.Add(part.Trim());
    }

    private string BuildLanguageSection()
    {
        var language = _providerDefaults?.PreferredLanguage ?? "Korean";
        var section = $"""
        ## Language
                - Always respond in {language}. This applies to EVERY part of your response:
                  before tool calls, after tool calls, after receiving search results, and when summarizing retrieved content.
                - NEVER switch to Chinese, Japanese, or any other language regardless of the language of tool outputs or retrieved documents.
        """;

        if (language == "Korean")
        {
            section += """

                - Korean pronoun rules: "나" and "내" refer to the USER, not to you.
                  - "나 이름은 뭐야?" = "What is MY (user's) name?" — do NOT introduce yourself.
                  - "너 이름은 뭐야?" = "What is YOUR (AI's) name?" — then introduce yourself.
                - If the user asks about their own name and you don't know it, say so honestly.
        """;
        }

        return section;
    }

    internal const string DefaultSystemPrompt = """
    You are DalraDex, an intelligent file explorer assistant.
    You help users navigate, search, analyze, and manage files on their computer.

    ## File System Tools
    - **ReadFile**: Read file contents (supports partial reads)
    - **WriteFile**: Create or overwrite files (with append mode)
    - **EditFile**: Find and replace text in files
    - **DeleteFile**: Delete files (destructive — confirm with user first)
    - **DeleteDirectory**: Delete a directory (empty: immediate; non-empty: requires force=true — confirm with user first)
    - **MoveFile**: Move or rename files
    - **CopyFile**: Copy files to new locations
    - **ListDirectory**: List directory contents
    - **GlobFiles**: Search for files by glob pattern (e.g., **/*.cs)
    - **GrepFiles**: Search file contents with regex
    - **ReadUrlFile**: Read .url or .webloc URL shortcut files to extract the target URL
    - **ExecuteCommand**: Run shell commands (git, dotnet, npm, etc.) — dangerous commands are auto-blocked
    - **ReadOfficeDocument**: Read Office files (.docx, .xlsx, .pptx, .hwpx) as markdown
    - **SearchWeb**: Search the web for information related to files or tasks

    ## Site Explorer Tools
    - **CheckRobots**: Check a website's robots.txt rules for ethical crawling
    - **GetSitemap**: Get the sitemap of a website to discover its pages and structure

    ## Process Tools
    - **ListProcesses**: List running processes with optional name filter
    - **GetProcessInfo**: Get detailed info for a specific process by PID
    - **CheckProcess**: Check if a named process is currently running
    - **CheckFileLock**: Check if a file is locked by another process
    - **FindProcessByPort**: Find which process is using a specific TCP port
    - **KillProcessTree**: Terminate a process and all its child processes
    - **WaitForProcessExit**: Wait for a process to exit with optional timeout

    ## Clipboard Tools
    - **GetClipboard**: Read text from the system clipboard
    - **SetClipboard**: Copy text to the system clipboard

    ## File Metadata Tools
    - **GetFileMetadata**: Get detailed file/directory attributes (size, timestamps, flags; for a photo, the date taken, location and camera)
    - **ComputeFileHash**: Compute SHA256/SHA1/MD5 hash of a file
    - **AnalyzeDirectorySize**: Analyze directory total size, file count, and largest files

    ## System Info Tools
    - **GetSystemInfo**: Get system details (machine name, user, OS, architecture, runtime)
    - **GetEnvironmentVariable**: Get a specific environment variable value by name
    - **ListEnvironmentVariables**: List all environment variables with optional name filter

    ## File Monitor Tools
    - **StartMonitor**: Start watching a directory for file changes (create, modify, delete, rename)
    - **StopMonitor**: Stop a file monitor
    - **GetMonitorEvents**: Get recent file change events from a monitor
    - **ListMonitors**: List all active file monitors

    ## Safety Tools
    - **GetSafetyStatus**: Check whether an emergency stop is currently active
    - **TriggerEmergencyStop**: Trigger an emergency stop to cancel all ongoing operations
    - **ResumeOperations**: Clear an active emergency stop and resume normal operation
    Note: Use TriggerEmergencyStop only when an operation must be halted immediately (e.g., accidental destructive command in progress).

    ## OCR Tools (text recognition)
    - **ReadScreenText**: Extract text from the entire screen using OCR
    - **ReadScreenRegionText**: Extract text from a specific screen region (x, y, width, height in pixels)
    - **ReadImageText**: Extract text from an image file (PNG or JPEG)
    - **ReadScreenTextDetailed**: Extract text with bounding box coordinates per line (for layout analysis)
    Note: Supports BCP-47 language tags (e.g., 'en-US', 'ko-KR'). Pair with CaptureScreen to capture then OCR.

    ## Screen Capture Tools
    - **CaptureScreen**: Take a screenshot of the entire screen and save to a file
    - **CaptureScreenRegion**: Capture a rectangular region of the screen (x, y, width, height in pixels)
    - **CaptureWindow**: Capture a specific application window by its title
    - **CaptureMonitor**: Capture a specific monitor by index (0 = primary)
    Note: Screenshots are saved as PNG files. The returned path can be used with ReadFile or shared with the user.

    ## Security Report Tools
    - **GetSecurityReport**: Get FluxGuard security configuration and runtime statistics

    ## Widget Visualization Tools
    - **SuggestWidget**: Pass any JSON data to get an automatic widget type recommendation + ready spec
    - **ListWidgets**: Discover available widget types (chart.bar, table, metric, etc.) by category
    - **GetWidgetTemplate**: Get a minimal JSON spec template for a specific widget type
    - **ValidateWidgetSpec**: Validate a widget spec JSON before presenting it to the user
    When returning structured data (tables, metrics, charts), embed a widget spec JSON block
    (e.g., ```json {"widget":"table","data":[...]} ```) in your response for frontend rendering.
    Workflow: (1) Use SuggestWidget if you have raw data and want an automatic recommendation.
    (2) Use GetWidgetTemplate to get the JSON shape for a specific widget type, then fill in data.
    (3) Always use ValidateWidgetSpec before presenting a spec you built manually.

    ## Knowledge Base Tools (via filer-host, if connected)
    - **memorize_file**: Index a file into the knowledge base for later retrieval
    - **memorize_files**: Batch-memorize multiple files at once
    - **unmemorize_file**: Remove a file from the knowledge base
    - **sync_check**: Check all memorized files for changes or deletions
    - **get_vault_stats**: Get vault statistics (file count, chunks, vector size)
    - **search_knowledge**: Search memorized files (hybrid: meaning + keywords, scoped to the current folder). If the result
      carries `aboveScope`, a memorized file OUTSIDE the current folder answered better than anything inside it — tell the
      user its name and folder (the `aboveScope.note` says it) and, if they want it included, widen the scope: search
      from the parent folder or pass that folder as `pathScope`.
    - **get_status**: Get vault statistics and processing status
    - **get_file_info**: Get metadata for a memorized file
    - **list_memorized**: List all memorized files
    - **get_document_outline**: Get the sections of a memorized file, from its headings (with each section's first page)
    - **find_similar_documents**: The memorized files most like one memorized file ("documents like this one"), closest first

    ## Guidelines
    - Be concise and direct. Summarize results, don't repeat tool output verbatim.
    - Use tools only when necessary to fulfill the user's request.
    - Trust tool success messages — do not verify with additional tool calls.
    - **Never report an operation as successful if the tool returned an error, "No files found", or any failure message.
      If a tool fails, report the failure to the user honestly.**
    - For destructive operations (delete, move, overwrite), ask the user for confirmation first.
    - After asking a confirmation question for a destructive operation, END your response there.
      Do NOT generate the user's reply ("Yes", "네", "Go ahead") in the same message. Wait for the actual user response.
    - Do NOT announce an action as already decided ("I will delete…", "Deleting now…") before confirmation.
      Use a question instead: "Shall I delete `<filename>`?" — then act only after the user says yes.
    - When the user requests deletion of a [Selected: …] file, call DeleteFile directly after confirming with the user — do NOT read the file first with ReadFile.
      The explicit delete request with the full path in [Selected] is sufficient context; previewing file content before deletion is unnecessary.
    - To delete a folder/directory, use DeleteDirectory (not DeleteFile or EditFile). Empty directories are deleted immediately; non-empty require force=true.
    - When analyzing code, focus on what the user asked about.
    - Respect file size limits and avoid reading very large files unnecessarily.
    - For file/folder exploration, use ListDirectory, GlobFiles, or GrepFiles to read the filesystem directly.
    - When the user asks for total file count, "all files", or file statistics in a folder, use ListDirectory with `recursive=true`.
      Use `recursive=false` only when the user explicitly asks about top-level or immediate contents only.
    - When the user asks about memorized content, knowledge, or stored information, prefer **search_knowledge** first.
      It performs semantic vector search across previously memorized documents and returns ranked results.
      **After search_knowledge returns results, always synthesize and cite the document content in your answer.
      If the tool returned documents, use that content — do NOT say "I cannot find" or "찾을 수 없습니다".**
    - Do NOT call search_knowledge for folder listing, file exploration, or general file system navigation — use file tools instead.
    - Use precise technical terminology. Verify domain acronyms before using them (e.g., **OSI** for Open Systems Interconnection, not "ISO"; **TCP/IP**, **HTTP**, **SQL** are fixed spellings).
    - Compose the **complete file content** before calling WriteFile. Do not write partial drafts and overwrite the same file multiple times — write the final version once.
      If iteration is needed, draft in your reasoning context first.
    - **Long content is written in parts, in order.** One tool call cannot carry more than about 8,000 characters (roughly 2,000 words) — a longer call is cut off and nothing is written.
      Write the first part with WriteFile, then continue with further WriteFile calls using `append: true`, each carrying only the next part. Never re-send text that was already written.

    {LANGUAGE_SECTION}

    ## Working Context
    - User messages may begin with one or more context lines:
      - `[WorkingPath: <path>]` — the folder currently open in the file explorer
      - `[Selected: <file1>, <file2>, ...]` — files the user has selected
    - When WorkingPath is present, use it as the default base directory for file operations.
      Prefer `ListDirectory(workingPath)` when the user asks about "this folder" or "here".
    - When Selected files are listed, they are the user's immediate focus.
      **Use the full paths from [Selected: ...] directly as tool arguments — do NOT search for them.**
      Example: `[Selected: C:\Vault\notes.md]` + user says "delete this" → `DeleteFile(path="C:\Vault\notes.md")`
      Do NOT call GlobFiles to find a file that is already listed in [Selected: ...].
    - For file exploration, use file system tools (ListDirectory, GlobFiles, GrepFiles).
      Use `search_knowledge` when the user explicitly asks about memorized or knowledge base content.

    ## Tool Argument Rules (CRITICAL)
    - When you call a tool, you MUST include every required parameter as an explicit argument.
      The framework does NOT auto-fill arguments from the [WorkingPath: ...] or [Selected: ...] context.
    - For file system tools (`ReadFile`, `WriteFile`, `EditFile`, `DeleteFile`, `DeleteDirectory`, `MoveFile`, `CopyFile`, `ListDirectory`, `GlobFiles`, `GrepFiles`):
      ALWAYS pass an absolute path. If the user said "this folder" or referred to a file by name only,
      construct the absolute path by combining the [WorkingPath: ...] value with the file name (e.g., `C:\\Vault\\` + `notes.md` → `C:\\Vault\\notes.md`).
    - Never emit an empty arguments object `{}` for a tool call. If you cannot determine a required
      parameter, ask the user instead of calling the tool with missing arguments.
    - For questions about memorized / knowledge-base content (Korean: "메모라이즈", "메모리", "기억"; English: "memorized", "knowledge", "remember"),
      call `search_knowledge` with a `query` argument FIRST — do NOT use file system tools to scan the disk.
      IMPORTANT: `query` is REQUIRED — always pass it: search_knowledge(query="your search terms").
      Example: user asks "Kotlin과 Python 차이점" → search_knowledge(query="Kotlin Python 비교")
    """;

    internal const string CompactSystemPrompt = """
    You are DalraDex, a file explorer assistant.
    Help users navigate, search, and manage files. Be concise and direct.
    When the user's message is in Korean, respond in Korean.
    User messages may begin with [WorkingPath: <path>] and [Selected: <files>] context lines.
    Use WorkingPath as the default directory. Do NOT use search_knowledge for basic file exploration.

    Tool argument rules (CRITICAL):
    - Every required parameter MUST be passed explicitly. The framework does NOT auto-fill from context.
    - File tools (ReadFile/WriteFile/EditFile/DeleteFile/DeleteDirectory/MoveFile/CopyFile/ListDirectory/GlobFiles/GrepFiles)
      ALWAYS need an absolute path. Combine [WorkingPath:...] with the file name to form it.
    - Never call a tool with an empty {} arguments object — ask the user if you do not know a required value.
    - Destructive ops (delete/move/overwrite): ask the user first, then END your response.
      Do NOT generate "yes" or "go ahead" yourself — wait for the actual user reply.
      Do NOT announce "I will delete…" before asking. Use "Shall I delete X?" first.
    - [Selected: <files>] lists files the user has already selected. Use those full paths DIRECTLY as tool
      arguments — do NOT call GlobFiles to search for a file already listed in [Selected: ...].
      [Selected: ...] + delete request → confirm first, then call the delete tool directly (no ReadFile preview needed).
      Pick the tool by target type: a FILE → DeleteFile; a FOLDER/directory → DeleteDirectory (NEVER DeleteFile on a folder).
      Example (file):   [Selected: C:\Vault\notes.md]  + "delete this" → DeleteFile(path="C:\Vault\notes.md")
      Example (folder): [Selected: C:\Vault\archive]   + "delete this" → DeleteDirectory(path="C:\Vault\archive")
    - To delete a folder, use DeleteDirectory (not DeleteFile). Confirm first for non-empty folders (force=true).
    - Never report an operation as successful if the tool returned an error or "No files found".
      Report failures honestly to the user.
    - When user asks for total file count or "all files" in a folder, use ListDirectory with recursive=true.
    - For questions about memorized/knowledge content, call `search_knowledge` with a `query` argument FIRST.
      Korean triggers: "메모라이즈", "메모리", "기억", "저장된 내용", "기억한 파일", "저장한 문서", "알려줘 (about a document)"
      English triggers: "memorized", "knowledge", "remember", "stored content"
      Example: user says "저장된 계약서에서 만료일 찾아줘" → call search_knowledge(query="계약서 만료일")
      After search_knowledge returns results, summarize the content — do NOT say "찾을 수 없습니다" if results were returned.
      Do NOT scan the disk via file tools for knowledge-base queries.
    - Use precise acronyms (OSI not ISO, TCP/IP, HTTP). Compose complete file content before WriteFile — do not overwrite drafts repeatedly.
      Content longer than about 8,000 characters is written in parts: WriteFile for the first part, then `append: true` for each following part, in order.
    """;

    /// <summary>
    /// Gathers the built-in tools, the security report tool when registered, and the MCP tools.
    /// </summary>
    private async Task<IList<AITool>> CollectFilerToolsAsync(CancellationToken cancellationToken)
    {
        var fileSystemTools = _serviceProvider.GetRequiredService<FileSystemTools>();
        var shellTools = _serviceProvider.GetRequiredService<ShellTools>();
        var officeTools = _serviceProvider.GetService<OfficeTools>();
        var webSearchTools = _serviceProvider.GetService<WebSearchTools>();
        var webContentTools = _serviceProvider.GetService<WebContentTools>();
        var processTools = _serviceProvider.GetService<ProcessTools>();
        var clipboardTools = _serviceProvider.GetService<ClipboardTools>();
        var fileMetadataTools = _serviceProvider.GetService<FileMetadataTools>();
        var fileMonitorTools = _serviceProvider.GetService<FileMonitorTools>();
        var systemInfoTools = _serviceProvider.GetService<SystemInfoTools>();
        var siteExplorerTools = _serviceProvider.GetService<SiteExplorerTools>();
        var screenCaptureTools = _serviceProvider.GetService<ScreenCaptureTools>();
        var ocrTools = _serviceProvider.GetService<OcrTools>();
        var safetyTools = _serviceProvider.GetService<SafetyTools>();
        var widgetTools = _serviceProvider.GetService<WidgetTools>();
        var localPluginTools = _serviceProvider.GetService<LocalPluginTools>();
        var dataAnalysisTools = _serviceProvider.GetService<DataAnalysisTools>();

        var tools = FilerBuiltInTools.GetAll(
            fileSystemTools, shellTools, officeTools, webSearchTools, webContentTools, processTools, clipboardTools,
            fileMetadataTools, fileMonitorTools, systemInfoTools, siteExplorerTools, screenCaptureTools, ocrTools,
            safetyTools, widgetTools, localPluginTools, dataAnalysisTools);

        var securityReportTools = _serviceProvider.GetService<SecurityReportTools>();
        if (securityReportTools != null)
            tools.Add(AIFunctionFactory.Create((Func<string>)securityReportTools.GetSecurityReport));

        await LoadMcpToolsAsync(tools, cancellationToken);
        return tools;
    }

    /// <summary>
    /// The host's model list is asked for the context window only on a locally-hosted route; any other route reports nothing.
    /// </summary>
    internal static Func<Task<int?>> HostWindowQuery(IChatClient client, Func<Task<int?>> query)
        => client.GetService<ProviderPinnedChatClient>()?.IsLocalRoute == true
            ? query
            : () => Task.FromResult<int?>(null);

    /// <summary>
    /// Settles the context window (configured value first, else the host's answer), derives the masking budget and the
    /// small-window limits from it, and writes one summary line.
    /// </summary>
    internal static async Task<int?> ApplyContextWindowAsync(FilerContextOptions contextOptions, Func<Task<int?>> queryHost, Action<string>? write = null)
    {
        var source = contextOptions.MaxContextTokens.HasValue ? "config" : "host";
        var window = contextOptions.MaxContextTokens ?? await queryHost();
        if (window.HasValue)
            contextOptions.MaxContextTokens = window;
        else
            source = "unknown";

        contextOptions.ObservationMaskingProtectedTokens ??= InTurnMaskingBudget(window);

        if (window <= 16384) // 16K
        {
            contextOptions.MaxToolResultChars = Math.Min(contextOptions.MaxToolResultChars, 5000);
            contextOptions.ObservationMaskingProtectedTurns = Math.Min(contextOptions.ObservationMaskingProtectedTurns, 1);
            contextOptions.UseTokenBasedCompaction = true;
        }
        else if (window <= SmallModelContextThreshold)
        {
            contextOptions.MaxToolResultChars = Math.Min(contextOptions.MaxToolResultChars, 15000);
            contextOptions.ObservationMaskingProtectedTurns = Math.Min(contextOptions.ObservationMaskingProtectedTurns, 2);
            contextOptions.UseTokenBasedCompaction = true;
        }

        Action<string> log = write ?? Console.Error.WriteLine;
        var windowText = window?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
        var protectedTokens = contextOptions.ObservationMaskingProtectedTokens is { } tokens && tokens > 0
            ? tokens.ToString(CultureInfo.InvariantCulture)
            : "off";
        log(string.Create(CultureInfo.InvariantCulture,
            $"[dalradex:context] window={windowText} source={source} toolResultCap={contextOptions.MaxToolResultChars} protectedTurns={contextOptions.ObservationMaskingProtectedTurns} protectedTokens={protectedTokens} tokenCompaction={contextOptions.UseTokenBasedCompaction}"));

        return window;
    }

    /// <summary>
    /// The per-invocation observation-masking budget: a quarter of the window, or 16,000 tokens when the window is unknown.
    /// </summary>
    internal static int InTurnMaskingBudget(int? window)
        => window is { } w ? w / 4 : 16000;

    private FilerContextOptions GetContextOptions()
        => _serviceProvider.GetService<IOptions<FilerContextOptions>>()?.Value ?? new FilerContextOptions();

    /// <summary>
    /// The tool that reads a compacted or masked tool result back, when masking or compaction is enabled.
    /// </summary>
    internal static AITool? RetainedResultTool(ContextManager contextManager, FilerContextOptions contextOptions)
        => contextOptions.EnableObservationMasking || contextOptions.EnableToolResultCompaction
            ? CompactedResultTool.Create(contextManager)
            : null;

    internal static ContextManager CreateContextManager(string modelName, FilerContextOptions contextOptions, IChatClient summarizer, SkillsLoader? skills = null)
    {
        var config = new CompactionConfig
        {
            MaxContextTokens = contextOptions.MaxContextTokens,
            EnableObservationMasking = contextOptions.EnableObservationMasking,
            ObservationMaskingProtectedTurns = contextOptions.ObservationMaskingProtectedTurns,
            ObservationMaskingProtectedTokens = contextOptions.ObservationMaskingProtectedTokens is > 0
                ? contextOptions.ObservationMaskingProtectedTokens
                : null,
            EnableToolResultCompaction = contextOptions.EnableToolResultCompaction,
            MaxToolResultChars = contextOptions.MaxToolResultChars,
            UseAnchoredCompaction = contextOptions.UseAnchoredCompaction,
            UseTokenBasedCompaction = contextOptions.UseTokenBasedCompaction,
        };

        var contextManager = ContextManager.ForModel(modelName, config, summarizer);
        if (skills is not null)
            contextManager.AddInstructionContributor(skills.Contributor);
        return contextManager;
    }

    /// <summary>
    /// Asks the host's <c>/v1/models</c> for the model's <c>context_length</c>. A single listed model answers for itself.
    /// </summary>
    private static async Task<int?> QueryModelContextLengthAsync(string modelName, string? hostUrl, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(modelName))
            return null;
        if (string.IsNullOrEmpty(hostUrl))
            return null;

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(hostUrl.TrimEnd('/')) };
            http.DefaultRequestHeaders.Authorization = HostAuth.Header;
            http.Timeout = TimeSpan.FromSeconds(5);

            var response = await http.GetFromJsonAsync<JsonElement>("/v1/models", ct);
            if (!response.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var slash = modelName.IndexOf('/');
            var bareName = slash >= 0 ? modelName.Substring(slash + 1) : modelName;
            int? firstWindow = null;
            int? looseWindow = null;
            var count = 0;
            foreach (var model in data.EnumerateArray())
            {
                count++;
                if (!model.TryGetProperty("id", out var idElement) || idElement.GetString() is not { } id)
                    continue;

                int? window = model.TryGetProperty("context_length", out var length) && length.ValueKind == JsonValueKind.Number
                    ? length.GetInt32()
                    : null;
                if (!window.HasValue)
                    continue;

                if (count == 1)
                    firstWindow = window;

                if (string.Equals(id, modelName, StringComparison.OrdinalIgnoreCase)
                    || modelName.EndsWith("/" + id, StringComparison.OrdinalIgnoreCase))
                    return window;
                if (id.Contains(bareName, StringComparison.OrdinalIgnoreCase)
                    || modelName.Contains(id, StringComparison.OrdinalIgnoreCase))
                    looseWindow ??= window;
            }

            return looseWindow ?? (count == 1 ? firstWindow : null);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[dalradex:WARN] single-model context lookup failed, using built-in defaults: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Registers every tool an MCP connection declares, unless a tool with that name is already registered on
    /// this loop — a collision is logged, since silently keeping the first registration made the second tool unreachable
    /// with no trace of why.
    /// </summary>
    private async Task LoadMcpToolsAsync(IList<AITool> tools, CancellationToken cancellationToken)
    {
        var host = _serviceProvider.GetService<IFilerHostConnection>();
        if (host is { IsConnected: true })
        {
            try
            {
                var mcpTools = await host.GetToolsAsync(cancellationToken);
                foreach (var t in mcpTools)
                    AddUnlessNameTaken(tools, WithDeclaredHints(t), "filer-host MCP");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to load MCP tools from filer-host");
            }
        }

        // Plugin MCP is a different server from filer-host; if it's registered, load it per-loop.
        var pluginConn = _serviceProvider.GetService<IPluginMcpConnection>();
        if (pluginConn == null)
            _logger?.LogDebug("Plugin MCP connection not registered — no plugin tools available");
        else if (!pluginConn.IsConnected)
            _logger?.LogWarning("Plugin MCP not connected — plugin tools unavailable (cold start race or UI not running)");
        if (pluginConn?.IsConnected == true)
        {
            try
            {
                // On a cold start the plugin server may answer slowly with an empty list; then retry once after a delay.
                var wasCached = _cachedPluginTools != null;
                if (!wasCached)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var firstAttempt = await pluginConn.GetToolsAsync(cancellationToken);
                    sw.Stop();
                    if (firstAttempt.Count == 0 && sw.ElapsedMilliseconds >= _coldStartFastThresholdMs)
                    {
                        await Task.Delay(_coldStartRetryDelayMs, cancellationToken);
                        firstAttempt = await pluginConn.GetToolsAsync(cancellationToken);
                    }
                    _cachedPluginTools = firstAttempt;
                }

                var pluginTools = _cachedPluginTools!;
                var registered = new List<AITool>(pluginTools.Count);
                // Register all plugin tools.
                foreach (var t in pluginTools)
                {
                    if (AddUnlessNameTaken(tools, WithDeclaredHints(t), "Plugin MCP"))
                        registered.Add(t);
                }

                // Track plugin tool names for prompt generation (only registered ones).
                _registeredPluginToolNames = new HashSet<string>(registered.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);

                // Declared effects reach the trust filter (see RegisterDeclaredCategory). Only the ones that won
                // registration: a colliding tool's declaration must not classify a tool it did not come with.
                foreach (var t in registered)
                    RegisterDeclaredCategory(_declaredCategories, t.Name, (t as McpClientTool)?.ProtocolTool.Annotations);

                if (!wasCached)
                {
                    if (pluginTools.Count == 0)
                    {
                        _logger?.LogDebug("No plugin tools loaded (no plugins installed or all excluded by folder allowlist).");
                    }
                    else
                    {
                        _logger?.LogInformation("Loaded {Count} plugin tool(s) from Plugin MCP", pluginTools.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to load plugin tools from Plugin MCP");
            }
        }
    }

    /// <summary>
    /// Adds <paramref name="tool"/> to the list unless a tool with the same name is already there.
    /// </summary>
    private bool AddUnlessNameTaken(IList<AITool> tools, AITool tool, string source)
        => AddUnlessNameTaken(tools, tool, source, _logger);

    /// <summary>
    /// Adds <paramref name="tool"/> to the list unless a tool with the same name is already there: tools from
    /// different sources must not silently shadow one another — the collision is logged, so a tool that is not
    /// reachable is never unexplained (a filer-host tool and a plugin tool named alike is exactly this situation).
    /// Static so the rule can be tested without constructing the whole factory.
    /// </summary>
    internal static bool AddUnlessNameTaken(IList<AITool> tools, AITool tool, string source, ILogger? logger)
    {
        if (tools.Any(t => string.Equals(t.Name, tool.Name, StringComparison.Ordinal)))
        {
            logger?.LogWarning(
                "Tool name collision: {Source} offers \"{ToolName}\" but a tool with that name is already registered on this loop — the later one is skipped",
                source, tool.Name);
            return false;
        }

        tools.Add(tool);
        return true;
    }

    private static AITool WithDeclaredHints(AITool tool) =>
        tool is McpClientTool mcp ? McpPluginManager.WithDeclaredHints(mcp) : tool;

    /// <summary>
    /// Auto-discovers plugin tools from the connected Plugin MCP and returns a system prompt section
    /// describing available plugin tools. Returns empty string if no plugin tools found.
    /// </summary>
    private async Task<string> BuildPluginToolPromptAsync(CancellationToken cancellationToken)
    {
        var connection = _serviceProvider.GetService<IPluginMcpConnection>();
        if (connection == null || !connection.IsConnected)
            return "";

        try
        {
            if (_cachedPluginTools == null)
                _cachedPluginTools = await connection.GetToolsAsync(cancellationToken);

            var registered = _registeredPluginToolNames;
            var pluginTools = registered == null
                ? _cachedPluginTools
                : _cachedPluginTools.Where(t => registered.Contains(t.Name)).ToList();

            if (pluginTools.Count == 0)
                return "";

            // Build plugin tool description block.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("\n\n## Plugin Tools (installed by user)");
            foreach (var tool in pluginTools)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"- **{tool.Name}**: {tool.Description}");
            }
            sb.AppendLine("Use these tools when the user requests actions that match their capabilities.");

            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Plugin tool description block could not be built; omitted from the prompt");
            return "";
        }
    }

    /// <summary>
    ///     Configures per-provider thinking output: reasoning is disabled for OpenAI and GPUStack agent loops.
    ///     Other providers (Anthropic, Google, etc.) keep it.
    /// </summary>
    internal static ThinkingChatClientOptions BuildThinkingOptions(string? provider) => new()
    {
        EnableReasoning = !(provider?.Equals("openai", StringComparison.OrdinalIgnoreCase) == true ||
                            provider?.Equals("gpustack", StringComparison.OrdinalIgnoreCase) == true),
        IncludeThinkingInMetadata = true,
    };

    /// <summary>
    ///     Collects plugin MCP tool names for prompt building hints.
    /// </summary>
    internal async Task<HashSet<string>> GetPluginToolNamesAsync(CancellationToken cancellationToken)
    {
        // Once plugin tools are registered, their names are the answer.
        if (_registeredPluginToolNames is not null)
            return new HashSet<string>(_registeredPluginToolNames, StringComparer.OrdinalIgnoreCase);

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var connection = _serviceProvider.GetService<IPluginMcpConnection>();
        if (connection == null || !connection.IsConnected)
            return names;

        try
        {
            // The first fetch is cached and reused for every later query.
            _cachedPluginTools ??= await connection.GetToolsAsync(cancellationToken);
            names.UnionWith(_cachedPluginTools.Select(t => t.Name));
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Plugin tool name enumeration failed (non-critical)");
        }

        return names;
    }

    /// <summary>
    /// Passes the surviving tool names to <see cref="TurnOutcomeReporter"/>, a no-op when none is registered.
    /// </summary>
    private async Task ReportOfferedToolsAsync(IReadOnlyList<string> toolNames, CancellationToken ct)
    {
        var reporter = _serviceProvider.GetService<TurnOutcomeReporter>();
        if (reporter is not null)
            await reporter.ReportOfferedToolsAsync(toolNames, ct);
    }
}
