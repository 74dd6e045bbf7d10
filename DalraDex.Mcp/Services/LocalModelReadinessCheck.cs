using DalraDex.Rag.Services;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace DalraDex.Mcp.Services;

/// <summary>
/// Reports whether the host's local-model generator is resident and ready,
/// or whether chat is routed to a non-local provider that needs no local model.
/// </summary>
/// <remarks>
/// <para>
/// <c>Healthy</c> means the live generator can answer — either a resident
/// local model, a non-local chat route, or local model mode is off;
/// <c>Degraded</c> means a local model is downloading/loading, failed to load,
/// is not resident yet, or the latest route settings failed to apply.
/// </para>
/// <para>
/// The check never throws: an absent model surfaces as a readiness status.
/// </para>
/// </remarks>
public sealed class LocalModelReadinessCheck : IHealthCheck
{
    /// <summary>
    /// Tag for the readiness health-check registration.
    /// </summary>
    public const string ReadyTag = "ready";

    private readonly LocalModelManager? _manager;
    private readonly LiveChatRouteResolver? _chatRoute;

    /// <param name="manager">The local model manager; null means local model mode is off.</param>
    /// <param name="chatRoute">
    /// The resolver for the live chat route; when its latest route revision failed
    /// to apply, the result description carries the cause.
    /// </param>
    public LocalModelReadinessCheck(LocalModelManager? manager = null, LiveChatRouteResolver? chatRoute = null)
    {
        _manager = manager;
        _chatRoute = chatRoute;
    }

    /// <inheritdoc />
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Evaluate(_manager, _chatRoute));

    /// <summary>
    /// The checks run in a fixed order: a non-local route first, then warming, then a resident
    /// model id, then Failed. A warming manager therefore reports Degraded even when a model id is
    /// set.
    /// </summary>
    internal static HealthCheckResult Evaluate(
        LocalModelManager? manager,
        LiveChatRouteResolver? chatRoute = null)
    {
        // With no manager, neither the route nor its apply failure is consulted, so this result
        // never carries an apply-failure cause.
        if (manager is null)
            return HealthCheckResult.Healthy("local model mode is off");

        // Without a resolver, every route value is null. A null routeIsLocal is not false, so the
        // local-model checks decide the status.
        var route = chatRoute?.Resolve();
        var result = Evaluate(
            manager.IsWarming,
            manager.State,
            manager.CurrentModelId,
            route?.IsLocal,
            route?.Model,
            route?.SpeaksHostWire,
            route?.ProviderName);
        // The apply failure is added after the status is chosen, so it changes only the
        // description.
        return WithApplyFailure(result, chatRoute?.LastApplyFailure);
    }

    /// <summary>
    /// Appends the apply-failure cause to the result description when the newest
    /// route revision was rejected and the host is still on the previous route.
    /// The status itself is kept.
    /// </summary>
    internal static HealthCheckResult WithApplyFailure(
        HealthCheckResult result,
        string? applyFailure)
    {
        if (applyFailure is null)
            return result;

        var withCause = $"{result.Description} — the current Settings are NOT " +
            $"applied to the host's model route ({applyFailure}); the host is " +
            $"still on the previous route. Re-save the provider in Settings.";
        // Status, Exception and Data carry over unchanged.
        return new HealthCheckResult(result.Status, withCause, result.Exception, result.Data);
    }

    /// <summary>
    /// Pure mapping from plain values, so the route dimension can be exercised
    /// without constructing a real <see cref="LocalModelManager"/>.
    /// </summary>
    internal static HealthCheckResult Evaluate(
        bool isWarming,
        LocalModelState state,
        string? modelId,
        bool? routeIsLocal = null,
        string? routeModel = null,
        bool? speaksHostWire = null,
        string? providerName = null)
    {
        // A non-local chat route needs no resident local model, so it is Healthy
        // whatever the local model state is.
        if (routeIsLocal == false)
        {
            // On a non-local route, background warming only adds a note and never lowers the
            // status.
            var suffix = isWarming ? " (a local model is warming in the background)" : string.Empty;
            // Only an explicit false selects the native-provider message. A null value falls
            // through to the remote-endpoint message.
            if (speaksHostWire == false)
                return HealthCheckResult.Healthy(
                    $"chat routes to {providerName ?? "a native provider"} ({routeModel ?? "model unnamed"}); " +
                    $"the host's own generation runs through the agent process on this provider; " +
                    $"no local model required{suffix}");
            return HealthCheckResult.Healthy(
                $"chat routes to a remote endpoint ({routeModel ?? "model unnamed"}); " +
                $"no local model required{suffix}");
        }

        // A local model is actively being downloaded or loaded.
        if (isWarming)
        {
            // Any warming state other than Downloading is reported as loading.
            return HealthCheckResult.Degraded(
                state == LocalModelState.Downloading ? "local model is downloading" : "local model is loading");
        }

        // A resident model is ready; otherwise the check degrades with the reason.
        return modelId is not null
            ? HealthCheckResult.Healthy($"local model ready: {modelId}")
            : state == LocalModelState.Failed
                ? HealthCheckResult.Degraded("local model failed to load")
                : HealthCheckResult.Degraded("no local model resident yet");
    }
}
