using FluxImprover.Services;
using LMSupply.Generator.Abstractions;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Chat text generation whose route follows the runtime model target of its role:
/// the active source — the bundled model or a remote OpenAI-compatible server —
/// is resolved <b>per call</b> and the matching completion service is built
/// lazily for it, so switching what the model points at lands without a restart.
///
/// A Local route with no generator configured is a state the caller checks first.
///
/// Routes that don't speak the host wire are answered through
/// <see cref="IAgentStackCompletion"/>; a process whose resolved route needs it
/// but where none was wired fails closed with a NotSupportedException rather
/// than assuming implicit authority.
/// </summary>
public sealed class LiveTextGenerationService : ITextGenerationService, IDisposable
{
    private readonly LiveChatRouteResolver _resolver;
    private readonly IGeneratorModel? _generatorModel;
    private readonly bool _offlineEnabled;
    private readonly float _offlineTemperature;
    private readonly int _offlineMaxTokens;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IAgentStackCompletion? _agentStack;
    private readonly ModelRole _role;

    /// <summary>
    /// This is filled only on the Chat instance; siblings route ForRole through _root and leave
    /// their own cache empty.
    /// </summary>
    private readonly Dictionary<ModelRole, LiveTextGenerationService> _byRole = new();

    private ResolvedChatRoute? _builtFor;
    private ResilientTextGenerationService? _current;
    private LMSupplyGeneratorCompletionService? _localInstance;
    private OpenAICompatibleCompletionService? _remoteInstance;
    private ResolvedChatRoute? _remoteBuiltFor;
    private readonly object _buildLock = new();

    public LiveTextGenerationService(
        LiveChatRouteResolver resolver,
        IGeneratorModel? generatorModel,
        bool offlineEnabled,
        float offlineTemperature,
        int offlineMaxTokens,
        ILoggerFactory loggerFactory,
        IAgentStackCompletion? agentStack = null,
        ModelRole role = ModelRole.Chat)
    {
        _agentStack = agentStack;
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _generatorModel = generatorModel;
        _offlineEnabled = offlineEnabled;
        _offlineTemperature = offlineTemperature;
        _offlineMaxTokens = offlineMaxTokens;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _role = role;
    }

    public ITextGenerationService PinnedRoute
    {
        get
        {
            // Pinned calls always run on the Structured role's instance, so any other role hands
            // off to it; the view is created once and then reused.
            if (_role != ModelRole.Structured) return ForRole(ModelRole.Structured).PinnedRoute;
            return _pinnedRoute ??= new PinnedRouteView(this);
        }
    }

    private PinnedRouteView? _pinnedRoute;

    private LiveTextGenerationService? _root;

    public LiveTextGenerationService ForRole(ModelRole role)
    {
        if (role == _role) return this;
        // Only the Chat instance holds the per-role cache; siblings it creates have _root set to
        // it and send role lookups back through it.
        if (_role != ModelRole.Chat) return _root!.ForRole(role);
        lock (_byRole)
        {
            if (!_byRole.TryGetValue(role, out var sibling))
            {
                sibling = new LiveTextGenerationService(
                    _resolver, _generatorModel, _offlineEnabled, _offlineTemperature, _offlineMaxTokens,
                    _loggerFactory, _agentStack, role)
                { _root = this };
                // One sibling per role is cached, so repeated ForRole calls return the same
                // instance and its built services; Dispose walks this cache.
                _byRole[role] = sibling;
            }
            return sibling;
        }
    }


    private ResolvedChatRoute Route() => _resolver.Resolve(_role);

    public async Task<string> CompleteAsync(string prompt, CompletionOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The route is resolved once and handed to the agent stack, so that call sees a single
        // snapshot of it.
        var route = Route();
        if (AgentStackFor(route) is { } stack)
            return await stack.CompleteAsync(
                    route, prompt, options, Array.Empty<string>(), false, cancellationToken)
                .ConfigureAwait(false);
        return await Current().CompleteAsync(prompt, options, cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<string> CompleteStreamingAsync(string prompt, CompletionOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var route = Route();
        if (AgentStackFor(route) is { } stack)
        {
            // The agent stack owns this call wholesale: full text in one piece.
            yield return await stack.CompleteAsync(
                    route, prompt, options, Array.Empty<string>(), false, cancellationToken)
                .ConfigureAwait(false);
            yield break;
        }
        var current = Current();
        // Drain the instance built for this call so the enumeration stays
        // coherent even if the route changes meanwhile.
        await foreach (var token in current.CompleteStreamingAsync(prompt, options, cancellationToken).ConfigureAwait(false))
            yield return token;
    }

    public async Task<string?> TryCompleteWithImagesAsync(
        string prompt,
        IReadOnlyList<string> imageDataUrls,
        CompletionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Image calls always run on the Visual role's instance, whatever role they were made on.
        if (_role != ModelRole.Visual) return await ForRole(ModelRole.Visual).TryCompleteWithImagesAsync(prompt, imageDataUrls, options, cancellationToken).ConfigureAwait(false);

        // Images only flow over a non-local route: the bundled model is
        // text-only, so a Local route answers null.
        var route = Route();
        // A Local route answers null here before the agent stack is consulted, so a local route
        // never reaches it with images.
        if (route.IsLocal) return null;
        if (AgentStackFor(route) is { } stack)
            return await stack.CompleteAsync(
                    route, prompt, options, imageDataUrls, false, cancellationToken)
                .ConfigureAwait(false);

        return await RemoteInstanceForPublic(route)
            .CompleteWithImagesAsync(prompt, imageDataUrls, options, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Native routes only exist where the wire client is wired (host-served or
    /// co-located agent); everywhere else they're a configuration error the
    /// resolver can emit but no caller can satisfy — refuse rather than
    /// assume implicit authority.
    /// </summary>
    private IAgentStackCompletion? AgentStackFor(ResolvedChatRoute route)
    {
        // Routes on the host wire use the services built here; every other route must go through
        // the agent stack.
        if (route.SpeaksHostWire) return null;
        return _agentStack ?? throw new NotSupportedException(
            AgentStackUnavailableMessage(route.ProviderName));
    }

    internal static string AgentStackUnavailableMessage(string? kind)
        => "The '" + (kind ?? "native") + "' AI provider is served by the Filer agent process, " +
           "and none is available to this component — text generation on that provider " +
           "cannot run here.";

    /// <summary>Locked factory access for <see cref="TryCompleteWithImagesAsync"/>.</summary>
    private OpenAICompatibleCompletionService RemoteInstanceForPublic(ResolvedChatRoute route)
    {
        // The lock is needed because Current and CurrentPinned replace _remoteInstance under the
        // same lock.
        lock (_buildLock) return RemoteInstanceFor(route);
    }

    /// <summary>The instance a pinned call uses: the local model, or the remote one with no fallback.</summary>
    private ITextGenerationService CurrentPinned(ResolvedChatRoute route)
    {
        lock (_buildLock)
        {
                // A new wrapper is built per pinned call and not cached in _current, so a pinned
                // call never picks up the local fallback.
                return route.IsLocal
                    ? LocalInstance()
                    : new ResilientTextGenerationService(
                        RemoteInstanceFor(route),
                        fallback: null,
                        _loggerFactory.CreateLogger<ResilientTextGenerationService>());
        }
    }

    /// <summary>
    /// The surfaced message for a request the chosen provider did not answer:
    /// names the provider and the cause, and says the request was NOT sent
    /// elsewhere.
    /// </summary>
    internal static string UnavailableMessage(string? provider, Exception cause)
        => $"The configured AI provider '{provider ?? "remote"}' did not answer " +
           $"({cause.GetType().Name}: {cause.Message}); " +
           "this call accepts only that provider's answer, so no other model was asked.";

    private ResilientTextGenerationService Current()
    {
        var route = Route();
        lock (_buildLock)
        {
                // The wrapper is reused while the resolved route compares equal to the one it was
                // built for; any change to the route builds a new wrapper.
                if (_current is not null && _builtFor == route) return _current;

                ITextGenerationService primary;
                ITextGenerationService? fallback = null;
                if (route.IsLocal)
                {
                    primary = LocalInstance();
                }
                else
                {
                    // The local fallback covers a remote that fails, and only
                    // when offline mode is enabled with a local model present.
                    primary = RemoteInstanceFor(route);
                    // With offline mode disabled or no generator model, a remote failure has no
                    // fallback.
                    if (_offlineEnabled && _generatorModel is not null)
                        fallback = LocalInstance();
                }

                _current = new ResilientTextGenerationService(
                    primary,
                    fallback,
                    _loggerFactory.CreateLogger<ResilientTextGenerationService>());
                _builtFor = route;
                return _current;
        }
    }

    private LMSupplyGeneratorCompletionService LocalInstance()
    {
        // The local service is built once and shared by every route, both as primary and as
        // fallback.
        if (_localInstance is not null) return _localInstance;
        if (_generatorModel is null)
            throw new InvalidOperationException(
                "Local chat provider selected but offline mode is not enabled " +
                "(FilerRag:Offline:Enabled=false) — no local model is available.");

        _localInstance = new LMSupplyGeneratorCompletionService(
            _generatorModel,
            _loggerFactory.CreateLogger<LMSupplyGeneratorCompletionService>(),
            temperature: _offlineTemperature,
            maxTokens: _offlineMaxTokens);
        return _localInstance;
    }

    private OpenAICompatibleCompletionService RemoteInstanceFor(ResolvedChatRoute route)
    {
        // The remote client is kept only while endpoint, key, model and headers all match; any
        // difference disposes it and builds a new one.
        if (_remoteInstance is not null &&
            _remoteBuiltFor is { IsLocal: false } b &&
            b.Endpoint == route.Endpoint && b.ApiKey == route.ApiKey &&
            b.Model == route.Model && HeadersEqual(b.Headers, route.Headers))
            return _remoteInstance;

        _remoteInstance?.Dispose();
        _remoteInstance = new OpenAICompatibleCompletionService(
            route.Endpoint ?? throw new InvalidOperationException(
                "Remote chat provider selected but no endpoint is configured."),
            route.ApiKey,
            route.Model,
            _loggerFactory.CreateLogger<OpenAICompatibleCompletionService>(),
            route.Headers);
        _remoteBuiltFor = route;
        return _remoteInstance;
    }

    /// <summary>Value-level comparison for the cache key (header dictionaries compare by reference otherwise).</summary>
    private static bool HeadersEqual(
        IReadOnlyDictionary<string, string>? a,
        IReadOnlyDictionary<string, string>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Two nulls count as equal; a null and a non-null do not.
        if (a is null || b is null) return a is null && b is null;
        // The equal count plus a lookup of each key in a makes the two key sets identical, so a
        // single pass is enough.
        if (a.Count != b.Count) return false;
        foreach (var (k, v) in a)
            if (!b.TryGetValue(k, out var other) || other != v) return false;
        return true;
    }

    public void Dispose()
    {
        _remoteInstance?.Dispose();
        // Disposing the Chat root cascades to every sibling it created, and the cache is then
        // emptied.
        lock (_byRole)
        {
            foreach (var sibling in _byRole.Values) sibling.Dispose();
            _byRole.Clear();
        }
    }

    private sealed class PinnedRouteView : ITextGenerationService
    {
        private readonly LiveTextGenerationService _owner;
        public PinnedRouteView(LiveTextGenerationService owner) => _owner = owner;

        public async Task<string> CompleteAsync(string prompt, CompletionOptions? options = null, CancellationToken cancellationToken = default)
        {
            var route = _owner.Route();
            if (_owner.AgentStackFor(route) is { } stack)
                return await stack.CompleteAsync(
                        route, prompt, options, Array.Empty<string>(), true, cancellationToken)
                    .ConfigureAwait(false);
            var current = _owner.CurrentPinned(route);
            // On a Local route, exceptions propagate as they are, without the pinned wrapper.
            if (route.IsLocal) return await current.CompleteAsync(prompt, options, cancellationToken).ConfigureAwait(false);
            // Remote failures are wrapped with a message saying no other model was asked.
            // Cancellation and truncation pass through unchanged, so callers can still tell them
            // apart.
            try { return await current.CompleteAsync(prompt, options, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException
                                          and not Flux.Abstractions.TextCompletionTruncatedException)
            { throw new PinnedRouteUnavailableException(UnavailableMessage(route.ProviderName, ex), ex); }
        }

        public async IAsyncEnumerable<string> CompleteStreamingAsync(string prompt, CompletionOptions? options = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // A pinned route answers whole: one piece, with the same
            // fail-closed handling as CompleteAsync.
            yield return await CompleteAsync(prompt, options, cancellationToken).ConfigureAwait(false);
        }

    }
}
