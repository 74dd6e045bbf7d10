using System.Text.Json;
using DesktopHost.Files;
using DalraDex.Rag.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace DalraDex.Rag.Services;
/// <summary>
/// A resolved chat route — where the assistant's model is served
/// ('Research · Chat from'). Resolved afresh
/// per use so a save in External providers takes effect without touching the index.
/// </summary>
/// <param name="IsLocal"><c>true</c> for the host's local model; <c>false</c> for a remote provider.</param>
/// <param name="Endpoint">The remote provider's OpenAI-compatible base URL.</param>
/// <param name="ApiKey">The remote provider's key — a credential that never leaves Research.</param>
/// <param name="Model">The remote model; falls back to the boot model when the file has none.</param>
/// <param name="Headers">Extra request headers the remote provider declares — a vendor might need
/// one for an abuse check (OpenRouter asks for <c>HTTP-Referer</c>) — or <c>null</c> for
/// none.</param>
/// <param name="ProviderName">The provider's <c>AgentProviderKind</c> wire value (e.g.,
/// <c>deepseek</c>, <c>lmstudio</c>) when the route came out of the UI-config mapper, or <c>null</c>
/// when it came from <c>FilerRag:Chat</c> config (which carries no provider identity).
/// <see cref="SpeaksHostWire"/> uses this to decide whether the resolver may rewrite the endpoint to
/// the local host model — a user-chosen local-server kind (<c>LmStudio</c>/<c>Ollama</c>) speaks
/// the wire, so the rewrite is correct; a hosted vendor kind does not, and the rewrite would
/// silently swap its model out.</param>
public readonly record struct ResolvedChatRoute(
    bool IsLocal,
    string? Endpoint,
    string? ApiKey,
    string? Model,
    System.Collections.Generic.IReadOnlyDictionary<string, string>? Headers = null,
    string? ProviderName = null)
{
    /// <summary>
    /// Whether the wire format this route carries is the host's OpenAI-compatible shape —
    /// true for a local model and for the user-chosen local-server kinds (<c>LmStudio</c>/<c>Ollama</c>)
    /// that speak it, false for a hosted vendor kind (OpenAI-native or Anthropic-native). Callers
    /// apply the "remote" rewrite (chat assist's host-model override, the assistant's
    /// route-to-model override) only when this is
    /// true; for a native hosted remote the rewrite would lie about which model the route means.
    /// </summary>
    public bool SpeaksHostWire => IsLocal || !UiConfigMapper.IsNativeVendorKind(ProviderName);
}

/// <summary>
/// Resolves <see cref="ResolvedChatRoute"/> from Research's settings sidecar with a fallback to
/// boot-time <see cref="FilerChatOptions"/>.
/// Used by chat assist (<see cref="Resolve()"/> — 'Chat from'
/// governs the assistant ONLY) and the deeper-search planner (<see cref="Resolve(ModelRole)"/> with
/// <see cref="ModelRole.Planner"/>) so a Settings → External providers save takes effect without
/// rebuilding the index.
/// </summary>
/// <remarks>
/// Resolution order, per call (<see cref="Resolve()"/> = <see cref="ModelRole.Chat"/>'s skip-qualified
/// resolution; <see cref="Resolve(ModelRole)"/> adds role-specific lookup):
/// 1. If <c>ui-config.json</c> exists AND parses AND maps to a usable
///    <c>FilerRag:Chat</c> shape (with the per-role projection, for <see cref="Resolve(ModelRole)"/>),
///    use that — reprojected to an equivalent <see cref="ResolvedChatRoute"/>. Return it.
/// 2. Otherwise fall back to the boot's projected <see cref="FilerChatOptions"/>. This preserves
///    the earlier behaviour byte-for-byte when no ui-config exists at all.
///
/// **Last-good on a corrupt/unreadable file.** A transient torn/partial file is possible: the host 
/// normally writes <c>ui-config.json</c> atomically (temp + rename), but the gate and other out-of-band 
/// writers don't, and rapid saves can transiently surface a half-read. On any failure to read OR apply 
/// the file, the resolver KEEPS serving its last-good route rather than flapping to the boot IsLocal
/// default, and retries the apply only when the file changes again (the stamp gate plus a short
/// settle window). Only when no good route was ever resolved does it fall back to boot. This is distinct
/// from the in-process optimistic-concurrency gate (ui_config_version), which rejects a racing writer
/// before it writes.
///
/// **Caching.** The result is keyed by the same gate the UI-config controller uses for its own
/// cache: <c>(LastWriteTimeUtc.UtcTicks, Length)</c>. We re-stat the file on every call (cheap;
/// kernel-cached stat) but only re-parse + re-secret-read when either metadata field changed.
/// </remarks>
public sealed partial class LiveChatRouteResolver
{
    /// <summary>How long to wait before RE-attempting the apply after a FAILED apply, even when the
    /// file stamp is unchanged. A transient torn/partial file is possible (the host writes atomically,
    /// but the gate and other out-of-band writers don't, and rapid saves can transiently surface a
    /// half-read); without this, a torn snapshot whose stamp matched the last failure would be served
    /// last-good forever with no retry on an unchanged file. While the window is open we keep serving
    /// last-good WITHOUT re-running the apply — so a file that is genuinely unreadable doesn't pay a
    /// read/secret round trip on every Chat request either. Modest because the file path is rarely hot.</summary>
    internal static readonly TimeSpan RetryFailedApplyAfter = TimeSpan.FromSeconds(30);

    private readonly string? _uiConfigPath;
    private readonly SecretLookup _getSecret;
    private readonly FilerChatOptions _bootChat;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards every mutable field below. Resolve(ModelRole) re-enters it through Resolve(), which
    /// Monitor allows on the same thread.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Stamp of the last file applied successfully. Only a successful apply moves it, so after a
    /// failure the gate keeps missing and the retry window decides.
    /// </summary>
    private FileStamp _lastStamp;
    private ResolvedChatRoute? _cached;
    private Dictionary<ModelRole, ResolvedChatRoute> _cachedRoles = new();
    private string? _lastApplyFailure;
    private string? _lastApplyFailureCode;
    /// <summary>
    /// _failedStamp and _failedAt describe the latest failed apply. They matter only while
    /// _lastApplyFailure is non-null.
    /// </summary>
    private FileStamp _failedStamp;
    private DateTimeOffset _failedAt;

    [LoggerMessage(Level = LogLevel.Debug, SkipEnabledCheck = true,
        Message = "ui-config.json stat failed; keeping the last good chat route")]
    private static partial void LogStatFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, SkipEnabledCheck = true,
        Message = "ui-config.json could not be applied live; keeping the last good chat route")]
    private static partial void LogApplyFailed(ILogger logger, Exception ex);

    /// <summary>Why the LAST live-apply failed (<see cref="ClassifyApplyFailure"/>), or <c>null</c>
    /// when the last apply succeeded / no live settings are configured. Surfaced so a startup that
    /// comes up on boot config reports WHY live settings were skipped (e.g. an <c>ENCRYPTED:</c> guard
    /// token the DPAPI key can't decrypt) instead of dying silently in a fire-and-forget background.
    /// Never carries secret material — only the error-class shape.</summary>
    public string? LastApplyFailure
    {
        // Read under the lock so it pairs with the values Resolve writes together.
        get { lock (_lock) return _lastApplyFailure; }
    }

    /// <summary>Stable machine code for <see cref="LastApplyFailure"/> (<see cref="ClassifyApplyFailure"/>),
    /// or <c>null</c> when the last apply succeeded / no live settings are configured.</summary>
    public string? LastApplyFailureCode
    {
        get { lock (_lock) return _lastApplyFailureCode; }
    }

    /// <summary>Constructs a resolver. <paramref name="uiConfigPath"/> may be null/empty (e.g.
    /// <c>Research:StateDirectory</c> unset) — <see cref="Resolve()"/> then returns the boot
    /// <paramref name="bootChat"/> projection regardless of <paramref name="getSecret"/>.</summary>
    /// <param name="uiConfigPath">The resolved <c>ui-config.json</c> path, or null/empty.</param>
    /// <param name="getSecret">
    /// Reads a stored provider secret from the host's secret store.</param>
    /// <param name="bootChat">
    /// The boot-time chat shape ALREADY projected from the options' chat section by
    /// <c>FilerIndexHost.Configure</c> — a provider card's connection fields override
    /// <c>RemoteModel</c>/<c>RemoteEndpoint</c> there BEFORE this resolver ever sees it, so the
    /// resolver reads the POST-override shape, never the raw blueprint chat. Used as the fallback
    /// when <paramref name="uiConfigPath"/> has no file or yields no usable chat shape.
    /// </param>
    /// <param name="logger">Logger for the (rare) secret-read failures.</param>
    /// <param name="timeProvider">The resolver's clock — the gate re-check window (<see cref="RetryFailedApplyAfter"/>)
    /// compares wall-clock instants, so it's measured against THIS provider rather than bare
    /// <c>DateTimeOffset.UtcNow</c> (a test can inject one to drive the
    /// window deterministically). Defaults to <see cref="TimeProvider.System"/>.</param>
    public LiveChatRouteResolver(
        string? uiConfigPath,
        SecretLookup getSecret,
        FilerChatOptions bootChat,
        ILogger<LiveChatRouteResolver>? logger = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger ?? NullLogger<LiveChatRouteResolver>.Instance;
        _time = timeProvider ?? TimeProvider.System;
        _uiConfigPath = uiConfigPath;
        // Only getSecret and bootChat are required. A null or empty path just means boot routes.
        _getSecret = getSecret ?? throw new ArgumentNullException(nameof(getSecret));
        _bootChat = bootChat ?? throw new ArgumentNullException(nameof(bootChat));
    }

    /// <summary>
    /// Resolves the assistant's CURRENT chat route per the contract above ('Chat from' governs the assistant
    /// ONLY). Safe to call from any thread;
    /// in practice called on every <c>AnswerStreamAsync</c> invocation so an edit lands on the
    /// very next message.
    /// </summary>
    public ResolvedChatRoute Resolve()
    {
        lock (_lock)
        {
            // File.Exists is false for an empty path too, so null and empty both take the boot
            // route.
            if (_uiConfigPath is null || !File.Exists(_uiConfigPath))
            {
                // No file → boot fallback; drop any live snapshot so role routes fall back too.
                _cached = FromBoot();
                _cachedRoles = new();
                // Clearing the stamp forces a full apply when the file reappears, even though
                // _cached is now non-null.
                _lastStamp = default;
                return _cached.Value;
            }

            FileStamp stamp;
            try
            {
                var info = new FileInfo(_uiConfigPath);
                stamp = new FileStamp(info.LastWriteTimeUtc, info.Length);
            }
            catch (Exception ex)
            {
                // A stat failure records no apply failure and moves no stamp, so the next call
                // stats again.
                LogStatFailed(_logger, ex);
                if (_cached is null)
                {
                    _cached = FromBoot();
                }
                return _cached.Value;
            }

            // Fast path: an unchanged stamp after a successful apply serves the cache with no read
            // and no secret lookup.
            if (_cached is not null && stamp == _lastStamp)
            {
                return _cached.Value;
            }

            // A failed apply keeps serving LAST-GOOD, so the stamp gate alone could
            // keep that last-good for the life of an unchanged file. While the retry window is
            // open (and this is the same failed stamp), stop short — no apply, no log, no
            // last-good overwrite — and serve the cache. A genuinely corrupt file pays the
            // read-failure ONCE per stamp-change plus once per RetryFailedApplyAfter, not once
            // per Chat request.
            var now = _time.GetUtcNow();
            // Example: after a failure at t=0s on an unchanged file, a call at t=29s serves the
            // cache and a call at t=30s re-applies. A changed stamp skips the wait.
            if (_lastApplyFailure is not null
                && stamp == _failedStamp
                && now - _failedAt < RetryFailedApplyAfter)
            {
                if (_cached is null)
                {
                    _cached = FromBoot();
                }
                return _cached.Value;
            }

            try
            {
                // The file read, JSON parsing and secret reads all happen inside the lock, so
                // concurrent callers wait for one apply instead of racing.
                var json = AtomicFile.ReadAllTextShared(_uiConfigPath);
                var map = UiConfigMapper.Map(json, _getSecret);
                // ONE lock-guarded read builds the whole snapshot. A role resolved between
                // two reads of the file could otherwise mix values from two different saves.
                var rolesMap = UiConfigMapper.MapRoles(json, _getSecret);
                var rolesMapped = rolesMap.ToDictionary(static r => r.Key, r => FromMap(r.Value));
                var generalMapped = FromMap(map);
                // Both snapshots are built into locals before these assignments, so a throw above
                // leaves _cached and _cachedRoles as the last good pair.
                _cached = generalMapped;
                _cachedRoles = rolesMapped;
                // The stamp moves only here, after every mapped value is in place.
                _lastStamp = stamp;
                // Success clears the failure state, which also closes the retry window.
                _lastApplyFailure = null;
                _lastApplyFailureCode = null;
            }
            catch (Exception ex)
            {
                // A transient torn/partial read or secret-store hiccup must never flap the live route
                // to the boot IsLocal default. Keep serving the last-good route and retry on the next
                // change; only fall back to boot when we have nothing good to keep.
                // Stamp the gate with the file we are NOT applying, so an unchanged failed file
                // doesn't re-run the apply next call — the retry window above
                // reopens it after RetryFailedApplyAfter.
                var firstFailureForStamp = _lastApplyFailure is null || stamp != _failedStamp;
                _lastApplyFailure = DescribeApplyFailure(ex);
                _lastApplyFailureCode = ClassifyApplyFailure(ex);
                _failedStamp = stamp;
                // _failedAt is refreshed on every failed retry, so an unchanged broken file is
                // re-applied at most once per RetryFailedApplyAfter.
                _failedAt = now;
                if (firstFailureForStamp)
                {
                    // Logged once per distinct failed stamp. A retry of the same stamp after the
                    // window fails silently; a new stamp logs again.
                    LogApplyFailed(_logger, ex);
                }
                // Roles are left as they were, so role routes also stay last-good, or stay empty
                // before any success.
                if (_cached is null)
                {
                    _cached = FromBoot();
                }
            }

            return _cached.Value;
        }
    }

    /// <summary>
    /// Resolves the route for a specific <see cref="ModelRole"/>. Same
    /// file-stamp gate and last-good fallback as <see cref="Resolve()"/>; THE difference is the
    /// role-specific selection: the role's own route when the current snapshot holds one,
    /// otherwise the assistant's general route. A <see cref="ModelRole.Chat"/> call is
    /// byte-equivalent to <see cref="Resolve()"/> — assist behaviour is unchanged.
    /// The stamped-retry talks through
    /// <see cref="Resolve()"/> (the gate and the shared apply state); this method only SELECTS
    /// among the already-built snapshot.
    /// </summary>
    public ResolvedChatRoute Resolve(ModelRole role)
    {
        lock (_lock)
        {
            // The stamp gate, the failed-apply retry window, and the (re)build of BOTH snapshots
            // (general + per-role) all live in Resolve() — one code path, the same fallback chain
            // the assistant uses (the stamped-retry keeps talking through it).
            var snapshot = Resolve();
            // A Chat call always gets the general route, even if the roles snapshot holds a Chat
            // entry. A role with no entry also gets it.
            return role != ModelRole.Chat && _cachedRoles.TryGetValue(role, out var roleRoute)
                ? roleRoute
                : snapshot;
        }
    }

    // -- Live-apply failure CLASSIFICATION ---------------------
    // A live-apply failure must never INVENT a state (mislabelling an expired session as a reset) and
    // must never carry secret material into a log line or a user message. The exception TYPE is the
    // only thing every failure path shares and that is safe to describe: store/file text and headers
    // (AtomicFile, UiConfigMapper's InvalidDataException) can carry credential material for the very
    // values this live path reads out of secrets.bin. Key material itself (DPAPI key files on
    // unprotected hosts) is redacted one layer down, in
    // DesktopHost.Processes.ProviderSecretsCipher — that is the chokepoint every such Try*
    // decrypt-failure reason flows through, so describing only the error class here lets the
    // vocabulary GROW there with no change to this redaction boundary.

    /// <summary>
    /// Describes a live-apply failure by exception TYPE only, for <see cref="LastApplyFailure"/> —
    /// never the exception message, which for these paths can carry secret material.
    /// Malformed JSON is called out precisely (a readiness note on a broken
    /// settings file reading as "hosted &amp; key-locked"); a <see cref="InvalidDataException"/> from
    /// <see cref="UiConfigMapper"/> means a stored provider secret's custom headers could not be
    /// read, not that the file is invalid; a dead session is already a distinct warden-availability
    /// state, so the apply message names whatever class it is instead.
    /// </summary>
    internal static string DescribeApplyFailure(Exception ex) => ex switch
    {
        JsonException => "ui-config.json is not valid JSON",
        InvalidDataException => "a stored provider secret (custom headers) could not be read",
        IOException or UnauthorizedAccessException => "ui-config.json could not be read",
        _ => "unexpected " + ex.GetType().Name,
    };

    /// <summary>
    /// Stable machine code for <see cref="LastApplyFailureCode"/> — the same exception-TYPE
    /// classification as <see cref="DescribeApplyFailure"/>. The vocabulary grows with the failure
    /// cases the shape supports.
    /// </summary>
    internal static string ClassifyApplyFailure(Exception ex) => ex switch
    {
        JsonException => "settings-file-invalid",
        InvalidDataException => "stored-secret-unreadable",
        IOException or UnauthorizedAccessException => "settings-file-unreadable",
        _ => "unexpected",
    };

    /// <summary>
    /// Only a Provider of "remote", in any casing, is remote; null or any other value is local.
    /// Boot routes carry no ProviderName.
    /// </summary>
    private ResolvedChatRoute FromBoot() => new(
        IsLocal: !string.Equals(_bootChat.Provider, "remote", StringComparison.OrdinalIgnoreCase),
        Endpoint: _bootChat.Endpoint,
        ApiKey: _bootChat.ApiKey,
        Model: _bootChat.Model,
        Headers: _bootChat.Headers,
        ProviderName: null);

    private ResolvedChatRoute FromMap(Dictionary<string, string> map)
    {
        // The mapped shape is the standard .NET config triad. IsLocal is determined by the
        // FilerRag:Chat:Provider key — present and "remote" for a remote shape, otherwise we
        // treat everything else (typically the resolver's Local default or any
        // unknown value) as local.
        var providerKey = map.TryGetValue("FilerRag:Chat:Provider", out var p) ? p : null;
        // A missing Provider key counts as local, the same as in FromBoot.
        var isLocal = !string.Equals(providerKey, "remote", StringComparison.OrdinalIgnoreCase);

        // ProviderName is the kind wire name the mapper recorded into the map (null when there's no
        // provider). It tells SpeaksHostWire whether THIS remote route is the OpenAI-compatible
        // LM Studio kind (which may be rewritten to the local model) or a hosted vendor kind
        // (which speaks its own wire and must never be rewritten).
        var providerName = map.GetValueOrDefault("FilerRag:Chat:ProviderName");
        // A local route keeps only the model from the map. Any endpoint, key or headers in the map
        // are ignored.
        if (isLocal)
        {
            // Local shape carries no endpoint/key (the resolver injects those from its IDalraDexHost).
            return new ResolvedChatRoute(
                IsLocal: true,
                Endpoint: null,
                ApiKey: null,
                Model: map.GetValueOrDefault("FilerRag:Chat:Model") ?? _bootChat.Model,
                ProviderName: providerName);
        }

        // Each field falls back to boot on its own, so a route can pair a mapped endpoint with the
        // boot key or model.
        var endpoint = map.GetValueOrDefault("FilerRag:Chat:Endpoint") ?? _bootChat.Endpoint;
        var apiKey = map.GetValueOrDefault("FilerRag:Chat:ApiKey") ?? _bootChat.ApiKey;
        var model = map.GetValueOrDefault("FilerRag:Chat:Model") ?? _bootChat.Model;
        // Headers are all-or-nothing: any mapped header replaces the whole boot set rather than
        // merging with it.
        var headers = ExtractHeaders(map, "FilerRag:Chat:Headers:") ?? _bootChat.Headers;
        return new ResolvedChatRoute(
            IsLocal: false,
            Endpoint: endpoint,
            ApiKey: apiKey,
            Model: model,
            Headers: headers,
            ProviderName: providerName);
    }

    /// <summary>Lifts every <c>&lt;prefix&gt;&lt;HeaderName&gt;</c> pair the mapper wrote into the map back
    /// out as a header dictionary — the place this resolver reads a provider's
    /// declared request headers. Header NAMES preserve the store's casing. Returns <c>null</c> when
    /// no such pairs are present, letting the caller
    /// fall back to a boot projection.</summary>
    private static Dictionary<string, string>? ExtractHeaders(
        Dictionary<string, string> map,
        string prefix)
    {
        // The dictionary uses the default ordinal comparer, so names that differ only by case stay
        // separate entries.
        Dictionary<string, string>? result = null;
        foreach (var (key, value) in map)
        {
            // The prefix match is ordinal, so a differently cased prefix is not read as a header.
            // Example: "FilerRag:Chat:Headers:HTTP-Referer" yields the header "HTTP-Referer".
            if (value is not null && key.StartsWith(prefix, StringComparison.Ordinal))
            {
                (result ??= new Dictionary<string, string>())[key[prefix.Length..]] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Record-struct equality compares both fields, so a change in either counts as a new file.
    /// </summary>
    private readonly record struct FileStamp(DateTime WriteUtc, long Length);
}
