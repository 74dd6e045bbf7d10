/*
 * Reports the external plugin runtime's readiness by mapping the supervisor's snapshot to a health
 * result. Only a ready runtime is Healthy; every other state is Degraded, never Unhealthy.
 */
using System.Threading;
using System.Threading.Tasks;
using DalraDex.Mcp.Plugins.Runtime;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace DalraDex.Mcp.Endpoints;

/// <summary>Readiness slice for the external plugin runtime. Degraded rather
/// than Unhealthy so an unconfigured runtime never fails readiness.</summary>
public sealed class PluginRuntimeReadinessCheck : IHealthCheck
{
    private readonly PluginRuntimeSupervisor runtime;

    public const string UnconfiguredReason = "plugin runtime not configured (FILER_PLUGIN_RUNTIME_CMD is empty) — plugin tools are unavailable";

    public PluginRuntimeReadinessCheck(PluginRuntimeSupervisor runtime) =>
        this.runtime = runtime;

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Evaluate works on the snapshot alone, with no further calls into the supervisor.
        return Task.FromResult(Evaluate(runtime.Snapshot()));
    }

    internal static HealthCheckResult Evaluate(PluginRuntimeSnapshot snap)
    {
        // This is checked before Ready, so an unconfigured runtime always reports Degraded with
        // UnconfiguredReason.
        if (snap.State == "unconfigured")
        {
            return HealthCheckResult.Degraded(UnconfiguredReason);
        }
        if (snap.Ready)
        {
            return HealthCheckResult.Healthy($"plugin runtime ready: {snap.Plugins.Count} plugin(s)");
        }
        // "failed" falls back to "unknown" when Error is null. Any other non-ready state names
        // itself, with Error when present and otherwise with a note that it restarts on its own.
        var detail = snap.State switch
        {
            "failed" => "plugin runtime failed: " + (snap.Error ?? "unknown"),
            "stopped" => "plugin runtime stopped",
            _ => snap.Error != null
                ? $"plugin runtime {snap.State}: {snap.Error}"
                : $"plugin runtime {snap.State} — it restarts on its own; plugin tools return once it reports ready",
        };
        return HealthCheckResult.Degraded(detail);
    }
}
