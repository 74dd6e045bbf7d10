using System.Runtime.CompilerServices;
using DalraDex.Rag.Options;
using FluxImprover.Services;
using LMSupply.Generator;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Gguf;
using LMSupply.Generator.Models;
using LMSupply.Lifecycle;
using Microsoft.Extensions.Logging;
using GeneratorThinking = LMSupply.Generator.Models.ThinkingMode;

namespace DalraDex.Rag.Services;

/// <summary>How the offline chat model is loaded, from <see cref="FilerRagOptions.Offline"/>.</summary>
public sealed class LocalModelLoadOptions(FilerRagOptions ragOptions)
{
    /// <summary>The configured chat model (<c>FilerRag:Offline:Model</c>).</summary>
    public string Model => ragOptions.Offline.Model;

    /// <summary>The context ceiling the user set; null leaves the model's own.</summary>
    public int? MaxContextLength => ragOptions.Offline.MaxContextLength;

    /// <summary>
    /// An explicit maxContextLength overrides the configured ceiling; when both are null the
    /// generator options carry null, leaving the model's own context length.
    /// </summary>
    public GeneratorOptions GeneratorOptions(int? maxContextLength = null)
        => new() { MaxContextLength = maxContextLength ?? MaxContextLength };

    /// <summary>The generator's artifacts, for the shared model lifecycle.</summary>
    public IModelArtifacts GeneratorArtifacts() => new GeneratorArtifacts(GeneratorOptions());
}

/// <summary>Lets one local inference run at a time: the loaded model serves one call at once.</summary>
public sealed class LocalInferenceGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _waiting;

    /// <summary>How many callers are waiting for the model (the one holding it not counted).</summary>
    public int QueueDepth => Volatile.Read(ref _waiting);

    /// <summary>
    /// The caller counts as waiting until it takes the gate or its wait is cancelled. The returned
    /// handle gives the gate back on its first Dispose.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        // The count goes up before the wait, so QueueDepth includes callers that are blocked on
        // the semaphore.
        Interlocked.Increment(ref _waiting);
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The count drops in finally, so a cancelled WaitAsync does not leave QueueDepth too
            // high.
            Interlocked.Decrement(ref _waiting);
        }
        return new Release(_gate);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Only the first Dispose releases. With a maximum count of 1, a second Release would
            // either let another caller in while the model is busy or throw
            // SemaphoreFullException.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                gate.Release();
        }
    }
}

/// <summary>Where the local chat model stands.</summary>
public enum LocalModelState
{
    Uninitialized,
    Downloading,
    Loading,
    Ready,
    Failed,
}

/// <summary>
/// Picks the local chat model: <c>auto</c> resolves to a catalog model, and a load chain lists the
/// model to try first and, when tier fallback is wanted, the smaller catalog models after it.
/// </summary>
public static class LocalAutoModelResolver
{
    /// <summary>The context length a load plans for when none is configured.</summary>
    public const int DefaultBudgetContextLength = 8192;

    private const string AutoModel = "gguf:qwen3-balanced";

    /// <summary>
    /// Null, empty, whitespace, "auto" and "gguf:auto" all count as auto. The match ignores case
    /// and surrounding spaces.
    /// </summary>
    public static bool IsAutoSentinel(string? modelId)
        => string.IsNullOrWhiteSpace(modelId)
            || modelId.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase)
            || modelId.Trim().Equals("gguf:auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The concrete model <paramref name="modelId"/> stands for: itself, or for <c>auto</c> the balanced
    /// catalog model, else the first one whose context window covers the budget.
    /// </summary>
    public static string Resolve(string modelId, int contextLength)
    {
        if (!IsAutoSentinel(modelId))
            return modelId;
        // The balanced model is kept only when the registry knows it and its window covers the
        // budget. For example, a budget of 8192 needs ContextLength of 8192 or more.
        if (GgufModelRegistry.Resolve(AutoModel) is { } preferred && preferred.ContextLength >= contextLength)
            return AutoModel;
        // The first catalog entry in registry order that fits is used. When nothing fits, the
        // balanced alias is still returned.
        var fitting = GgufModelRegistry.GetAllModels().FirstOrDefault(m => m.ContextLength >= contextLength);
        return fitting is null ? AutoModel : "gguf:" + fitting.Alias;
    }

    /// <summary>
    /// The models a load tries in order: the resolved model, then (with <paramref name="includeTierFallbacks"/>)
    /// the catalog models listed before it, smallest last.
    /// </summary>
    public static IReadOnlyList<string> BuildLoadChain(string modelId, int contextLength, bool includeTierFallbacks = false)
    {
        var first = Resolve(modelId, contextLength);
        var chain = new List<string> { first };
        if (!includeTierFallbacks)
            return chain;

        // Catalog entries get the same "gguf:" prefix as resolved ids, so chain entries all have
        // one form.
        var catalog = GgufModelRegistry.GetAllModels().Select(m => "gguf:" + m.Alias).ToList();
        // Entries are matched by repository id, so any alias of the first model finds its place,
        // and the earliest matching entry wins. Index is -1 when the model is not in the catalog.
        var index = catalog.FindIndex(a => string.Equals(GgufModelRegistry.Resolve(a)?.RepoId, GgufModelRegistry.Resolve(first)?.RepoId, StringComparison.OrdinalIgnoreCase));
        // This walks backwards from the entry just before the first model, so the catalog's first
        // entry ends the chain. With index 0 or -1, no fallbacks are added.
        for (var i = index - 1; i >= 0; i--)
            chain.Add(catalog[i]);
        return chain;
    }

    /// <summary>The model a local chat route asks for: the configured id when the provider is local, else <c>auto</c>.</summary>
    public static string LocalChatModelOrAuto(string? provider, string? model)
        => (string.IsNullOrEmpty(provider) || provider.Equals("local", StringComparison.OrdinalIgnoreCase))
           && !string.IsNullOrWhiteSpace(model) && !IsAutoSentinel(model) && model != "default"
            ? model
            : "auto";
}

/// <summary>
/// Owns the one local chat model of the process: loads it along a fallback chain, swaps it, unloads it,
/// and reports its state and the last load failure.
/// </summary>
public sealed partial class LocalModelManager : IAsyncDisposable
{
    /// <summary>How long after a failed load an automatic retry waits.</summary>
    public static readonly TimeSpan FailedRetryCooldown = TimeSpan.FromMinutes(1);

    private readonly LocalModelLoadOptions _options;
    private readonly ILogger<LocalModelManager> _logger;
    /// <summary>
    /// Loads and unloads hold this lock, so only one swap of the model runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _switchLock = new(1, 1);
    /// <summary>
    /// Readers such as CurrentModel and ContextLength read this without the lock. It is only
    /// written under _switchLock.
    /// </summary>
    private volatile IGeneratorModel? _current;

    public LocalModelManager(LocalModelLoadOptions options, ModelLifecycle lifecycle, ILogger<LocalModelManager> logger)
    {
        _options = options;
        Lifecycle = lifecycle;
        _logger = logger;
        SelectedModel = options.Model;
    }

    /// <summary>
    /// A retry is allowed when no failure is recorded or the cooldown has fully passed. With a
    /// failure at t and a 1-minute cooldown, the retry is allowed from t+60s on.
    /// </summary>
    public static bool ShouldRetryAfterFailure(DateTimeOffset? lastLoadErrorAt, DateTimeOffset now, TimeSpan cooldown)
        => lastLoadErrorAt is null || now - lastLoadErrorAt.Value >= cooldown;

    public ModelLifecycle Lifecycle { get; }

    public IGeneratorModel? CurrentModel => _current;

    public string? CurrentModelId => _current?.ModelId;

    /// <summary>The model the last load asked for first.</summary>
    public string? RequestedModelId { get; private set; }

    /// <summary>The user's selection (an alias or <c>auto</c>).</summary>
    public string SelectedModel { get; private set; }

    public LocalModelState State { get; private set; }

    public bool IsWarming => State is LocalModelState.Loading or LocalModelState.Downloading;

    /// <summary>
    /// The loaded model's window wins. Next comes the configured ceiling, and then 8192.
    /// </summary>
    public int ContextLength => _current?.MaxContextLength ?? _options.MaxContextLength ?? LocalAutoModelResolver.DefaultBudgetContextLength;

    public int? ConfiguredMaxContext { get; private set; }

    public bool IsGpuActive => _current?.IsGpuActive ?? false;

    /// <summary>Whether the loaded model is a fallback lower in the chain than the one asked for.</summary>
    public bool IsTierDowngrade { get; private set; }

    public QuantizationSubstitution? Substitution => _current is { } m ? QuantizationSubstitution.From(m.GetModelInfo()) : null;

    public double? DownloadProgressPercent { get; private set; }

    public string? DownloadFileName { get; private set; }

    public ModelDownloadEnding? LastDownload { get; private set; }

    public PendingModelDownload? PendingDownloadConsent { get; private set; }

    public string? LastLoadError { get; private set; }

    public DateTimeOffset? LastLoadErrorAt { get; private set; }

    public string? LastLoadErrorClass { get; private set; }

    public string? LastLoadErrorExceptionType { get; private set; }

    public string? LastLoadErrorModelId { get; private set; }

    public IReadOnlyList<string>? LastLoadErrorFailedCandidates { get; private set; }

    public long? OffloadEstimatedRamBytes => _current?.EstimatedMemoryBytes;

    public long? OffloadEstimatedVramBytes => null;

    public int? OffloadGpuLayers => null;

    public int? OffloadTotalLayers => null;

    /// <summary>Records the download the user must approve before a model can load (null clears it).</summary>
    public void SetPendingDownloadConsent(PendingModelDownload? pending) => PendingDownloadConsent = pending;

    /// <summary>Loads along <paramref name="chain"/> unless a model is already resident; null on success, else why not.</summary>
    public Task<string?> LoadIfNoneResidentAsync(
        IReadOnlyList<string> chain, int? maxContextLength, Action<string, Exception>? onFailed, string? selection, CancellationToken ct = default)
        => _current is not null
            ? Task.FromResult<string?>(null)
            : SwitchWithFallbackChainAsync(chain, maxContextLength, onFailed, selection, true, true, ct);

    /// <summary>
    /// Loads the first model of <paramref name="chain"/> that loads (only the first without
    /// <paramref name="allowTierFallback"/>) and makes it current; null on success, else the error.
    /// </summary>
    public async Task<string?> SwitchWithFallbackChainAsync(
        IReadOnlyList<string> chain,
        int? maxContextLength,
        Action<string, Exception>? onFailed = null,
        string? selection = null,
        bool awaitReady = true,
        bool allowTierFallback = true,
        CancellationToken ct = default)
    {
        // An empty chain returns at once, without taking the lock or changing State.
        if (chain.Count == 0)
            return "No local model to load.";

        await _switchLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // These are set before any load, so they describe this attempt even when every
            // candidate fails.
            RequestedModelId = chain[0];
            ConfiguredMaxContext = maxContextLength;
            if (selection is not null)
                SelectedModel = selection;
            State = LocalModelState.Loading;
            var failed = new List<string>();
            Exception? lastError = null;
            // Without tier fallback only chain[0] is tried. Its index stays 0, so IsTierDowngrade
            // stays false.
            var candidates = allowTierFallback ? chain : chain.Take(1);
            foreach (var (candidate, index) in candidates.Select((c, i) => (c, i)))
            {
                IGeneratorModel? model = null;
                try
                {
                    model = await LocalGenerator.LoadAsync(candidate, _options.GeneratorOptions(maxContextLength), ct).ConfigureAwait(false);
                    // Warmup runs before the model becomes current. If warmup throws, the next
                    // candidate is tried and the previous model stays current.
                    if (awaitReady)
                        await model.WarmupAsync(ct).ConfigureAwait(false);
                    // The new model becomes current before the old one is disposed.
                    var previous = _current;
                    _current = model;
                    // A success at any chain position after the first counts as a downgrade.
                    IsTierDowngrade = index > 0;
                    State = LocalModelState.Ready;
                    (LastLoadError, LastLoadErrorAt, LastLoadErrorClass, LastLoadErrorExceptionType, LastLoadErrorModelId, LastLoadErrorFailedCandidates)
                        = (null, null, null, null, null, null);
                    if (previous is not null)
                        await previous.DisposeAsync().ConfigureAwait(false);
                    LogLoaded(_logger, candidate, index);
                    return null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed.Add(candidate);
                    lastError = ex;
                    onFailed?.Invoke(candidate, ex);
                    LogCandidateFailed(_logger, candidate, ex);
                }
                finally
                {
                    // A loaded model that did not become current, for example after a failed
                    // warmup, is disposed here. The current one is kept.
                    if (model is not null && !ReferenceEquals(model, _current))
                        await model.DisposeAsync().ConfigureAwait(false);
                }
            }

            // Only reached when every candidate failed. A previously loaded model stays current,
            // so the state is Ready rather than Failed.
            State = _current is null ? LocalModelState.Failed : LocalModelState.Ready;
            LastLoadError = lastError?.Message;
            LastLoadErrorAt = DateTimeOffset.UtcNow;
            // Only the last candidate's exception decides the class.
            LastLoadErrorClass = lastError is LMSupply.Exceptions.ModelNotFoundException ? "model_not_found" : "load_failed";
            LastLoadErrorExceptionType = lastError?.GetType().Name;
            // The error is recorded against the chain head, not the last candidate tried. The
            // failed candidates are listed separately.
            LastLoadErrorModelId = chain[0];
            LastLoadErrorFailedCandidates = failed;
            return LastLoadError;
        }
        finally
        {
            // The state is still Loading here only if the loop threw, for example on cancellation,
            // which is not caught above. It falls back to Ready or Uninitialized depending on
            // whether an older model is still loaded.
            if (State == LocalModelState.Loading)
                State = _current is null ? LocalModelState.Uninitialized : LocalModelState.Ready;
            _switchLock.Release();
        }
    }

    /// <summary>Releases the current model.</summary>
    public async Task UnloadAsync()
    {
        // Waits for any switch in progress, so an unload never interleaves with a load.
        await _switchLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var previous = _current;
            _current = null;
            State = LocalModelState.Uninitialized;
            if (previous is not null)
                await previous.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _switchLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_current is { } model)
            await model.DisposeAsync().ConfigureAwait(false);
        _switchLock.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Local model {Model} loaded (chain position {Index})")]
    private static partial void LogLoaded(ILogger logger, string model, int index);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Local model {Model} did not load")]
    private static partial void LogCandidateFailed(ILogger logger, string model, Exception ex);
}

/// <summary>Text generation with the local LMSupply chat model: the prompt goes in as the user's message.</summary>
public sealed class LMSupplyGeneratorCompletionService : ITextGenerationService
{
    private readonly IGeneratorModel _generator;
    private readonly ILogger<LMSupplyGeneratorCompletionService> _logger;
    private readonly float _temperature;
    private readonly int _maxTokens;

    public LMSupplyGeneratorCompletionService(
        IGeneratorModel generator, ILogger<LMSupplyGeneratorCompletionService> logger, float temperature, int maxTokens)
    {
        _generator = generator;
        _logger = logger;
        _temperature = temperature;
        _maxTokens = maxTokens;
    }

    public Task<string> CompleteAsync(string prompt, CompletionOptions? options = null, CancellationToken cancellationToken = default)
        => _generator.GenerateChatCompleteAsync(Messages(prompt, options), Generation(options), cancellationToken);

    public async IAsyncEnumerable<string> CompleteStreamingAsync(
        string prompt, CompletionOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var token in _generator.GenerateChatAsync(Messages(prompt, options), Generation(options), cancellationToken).ConfigureAwait(false))
            yield return token;
    }

    /// <summary>
    /// A system message is added only when the options carry a non-empty one, and it always comes
    /// before the user prompt.
    /// </summary>
    private static List<ChatMessage> Messages(string prompt, CompletionOptions? options)
    {
        var messages = new List<ChatMessage>();
        if (!string.IsNullOrEmpty(options?.SystemPrompt))
            messages.Add(new ChatMessage(ChatRole.System, options.SystemPrompt));
        messages.Add(new ChatMessage(ChatRole.User, prompt));
        return messages;
    }

    /// <summary>
    /// Per-call options override the constructor defaults, and reasoning tokens are always
    /// filtered. Thinking is disabled only for an explicit Off; null options or any other mode give
    /// Auto.
    /// </summary>
    private GenerationOptions Generation(CompletionOptions? options) => new()
    {
        Temperature = options?.Temperature ?? _temperature,
        MaxTokens = options?.MaxTokens ?? _maxTokens,
        FilterReasoningTokens = true,
        Thinking = options?.Thinking == FluxImprover.Services.ThinkingMode.Off ? GeneratorThinking.Disabled : GeneratorThinking.Auto,
    };
}
