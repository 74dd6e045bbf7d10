using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Promotion/probation protocol for the applied set. <c>components.json.probation</c>
/// holds a pending record; the first UI generation started after the apply
/// verifies the whole set by sending <c>ui-ready</c>; a generation that
/// counts against probation exits without it and
/// <see cref="UpdateManager.RollbackProbationSet"/> restores the previous set.
/// </summary>
public sealed class ProbationCoordinator
{
    /// <summary>
    /// Backstop after which a UI that neither says <c>ui-ready</c> nor signs
    /// out counts as proven.
    /// </summary>
    public static readonly TimeSpan AliveFallback = TimeSpan.FromSeconds(120);

    private readonly UpdateManager _updateManager;
    private readonly ILogger _logger;
    private readonly LauncherEventSink? _telemetry;
    private readonly Lock _gate = new();
    /// <summary>
    /// Starts at -1 because generations count up from 0, so no real generation matches until
    /// OnUiReady sets it.
    /// </summary>
    private int _readyGeneration = -1;

    public ProbationCoordinator(
        UpdateManager updateManager,
        ILogger logger,
        LauncherEventSink? telemetry = null)
    {
        _updateManager = updateManager;
        _logger = logger;
        _telemetry = telemetry;

        // Boot starts at generation 0. A pending probation record raises the
        // baseline to the record's generation, so only a UI started after it
        // can verify the set.
        UpdateProbation? probation = ReadProbation();
        // With no record, the baseline is 0 and the first OnUiStarted returns 1.
        UiGeneration = probation?.UiGeneration ?? 0;
        _updateManager.UiGeneration = UiGeneration;

        if (probation is not null)
        {
            _logger.LogWarning(
                "Probation pending from a previous session: {Components} — this boot must prove the set",
                string.Join(", ", probation.Components.Select(kv => $"{kv.Key} {kv.Value.From}→{kv.Value.To}")));
        }
    }

    /// <summary>Generation of the most recently announced UI (ui-ready source).</summary>
    public int UiGeneration { get; private set; }

    /// <summary>True while a pending apply has not yet been proven by a live UI.</summary>
    public bool HasPendingProbation => ReadProbation() is not null;

    /// <summary>
    /// A UI generation is starting. Returns its announcement generation: what
    /// the UI must echo in <c>ui-ready</c>, in its <c>ui-closing</c>, and in
    /// its exit report.
    /// </summary>
    public int OnUiStarted()
    {
        // The same gate guards every event handler, so a generation bump cannot interleave with a
        // ready or exit decision.
        using var _ = _gate.EnterScope();
        // Pre-increment, so the first UI after a record at generation 3 gets 4, which passes the
        // post-date check in OnUiReady and OnUiExited.
        int gen = ++UiGeneration;
        _updateManager.UiGeneration = gen;
        return gen;
    }

    /// <summary>
    /// The UI reported ready for the given announced generation. Returns the
    /// result of clearing the pending probation record. The host side of the
    /// set must be running, and the generation must post-date the record.
    /// </summary>
    public bool OnUiReady(int generation, bool hostRunning, string source = "ui-ready")
    {
        using var _ = _gate.EnterScope();

        if (generation != UiGeneration)
        {
            _logger.LogDebug("{Source} from UI generation {Gen} ignored — current is {Current}",
                source, generation, UiGeneration);
            return false;
        }
        UpdateProbation? probation = ReadProbation();
        if (probation is null)
        {
            _logger.LogInformation("{Source} from UI generation {Gen} — nothing on probation (host running: {HostRunning})",
                source, generation, hostRunning);
            // ClearProbation is still called, so the return value is that call's result even with
            // no record found.
            return _updateManager.ClearProbation();
        }
        // Equal counts as pre-apply too: the record's own generation cannot verify the set.
        if (generation <= probation.UiGeneration)
        {
            // A UI that started before the apply can still be connected and
            // report ready; that must not prove the new set.
            _logger.LogInformation(
                "{Source} from UI generation {Gen} does not verify the set — it was started before the apply (record generation {RecordGen})",
                source, generation, probation.UiGeneration);
            return false;
        }
        // The generation check comes first, so a stale UI is rejected even when the host is up.
        if (!hostRunning)
        {
            // A set with a dead host is not proven — keep probation pending.
            _logger.LogWarning("{Source} received but the host is not running — probation stays pending", source);
            return false;
        }

        // Set before clearing so that if ClearProbation returns false and the record stays, this
        // generation's later exit still returns None instead of rolling back.
        _readyGeneration = generation;
        _logger.LogInformation("Set verified by {Source} (UI generation {Gen})", source, generation);
        return _updateManager.ClearProbation();
    }

    /// <summary>
    /// A UI generation exited. Only the current generation started after the
    /// probation record, and not yet verified, can count. Declared reasons
    /// <c>"user"</c>, <c>"restart"</c> and <c>"unknown"</c> keep probation
    /// pending; any other declared reason, or a non-zero exit code without a
    /// declared reason, triggers the rollback.
    /// </summary>
    /// <remarks>
    /// <c>closingReason == null</c> with exit code 0 or no code does not roll
    /// back; a crash with a non-zero exit code does.
    /// </remarks>
    public ProbationOutcome OnUiExited(int generation, int? exitCode, string? closingReason)
    {
        using var _ = _gate.EnterScope();

        UpdateProbation? probation = ReadProbation();
        if (probation is null)
        {
            return ProbationOutcome.None;
        }
        // Only the generation that carries the applied set can prove or fail it.
        if (generation != UiGeneration || generation <= probation.UiGeneration)
        {
            _logger.LogInformation(
                "UI generation {Gen} exit does not count against probation (current {Current}, record {RecordGen})",
                generation, UiGeneration, probation.UiGeneration);
            return ProbationOutcome.None;
        }
        if (_readyGeneration == generation)
        {
            return ProbationOutcome.None;
        }

        // A user press, an honored restart or an unknown reason keeps
        // probation pending for the next start.
        if (closingReason is "user" or "restart" or "unknown")
        {
            _logger.LogInformation(
                "UI closed ({Reason}) before reporting ready — probation stays pending for the next start",
                closingReason);
            return ProbationOutcome.None;
        }

        // Any other declared reason counts against probation.
        if (closingReason != null)
        {
            return RollBack($"ui-exit:{closingReason}");
        }
        // Without a declared reason, only a non-zero exit code counts.
        if (exitCode is { } code and not 0)
        {
            return RollBack($"ui-exit:code={code}");
        }

        _logger.LogInformation("UI exited (code {Code}) with no ui-closing before reporting ready — not treated as a failed update; probation stays pending",
            (object?)exitCode ?? "unknown");
        return ProbationOutcome.None;
    }

    /// <summary>
    /// The host gave up permanently. This counts against probation too, so
    /// both components return to the previous version.
    /// </summary>
    public ProbationOutcome OnHostGaveUp(string reason)
    {
        using var _ = _gate.EnterScope();

        UpdateProbation? probation = ReadProbation();
        if (probation is null)
        {
            return ProbationOutcome.None;
        }
        // Restart the UI only when a UI generation has started since the record.
        bool uiHasProvenLife = UiGeneration > probation.UiGeneration;
        return RollBack($"host:{reason}", restartUi: uiHasProvenLife);
    }

    /// <summary>
    /// The UI generation could not even start. Counts against probation.
    /// </summary>
    public ProbationOutcome OnUiStartFailed()
    {
        using var _ = _gate.EnterScope();

        // No generation check here: any start failure while a record exists rolls back.
        if (ReadProbation() is null)
        {
            return ProbationOutcome.None;
        }
        return RollBack("ui-start-failed");
    }

    private ProbationOutcome RollBack(string reason, bool restartUi = true)
    {
        try
        {
            RollbackRecord? record = _updateManager.RollbackProbationSet(reason);
            // A null record yields None and emits no telemetry.
            if (record is null)
            {
                return ProbationOutcome.None;
            }

            var data = new Dictionary<string, string>
            {
                ["reason"] = reason,
                ["from"] = record.From.ToString(),
                ["to"] = record.To.ToString()
            };
            _telemetry?.LogEvent("update_rolled_back", data);
            _telemetry?.TrackCrash("update-rolled-back", $"Update set {record.From} could not start ({reason}); rolled back to {record.To}.", null, data);
            return ProbationOutcome.RolledBack(record, restartUi: restartUi);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Automatic rollback failed ({Reason}) — the applied set stays in place", reason);
            _telemetry?.TrackCrash("update-rollback-failed", ex.Message, null, new Dictionary<string, string> { ["reason"] = reason });
            return ProbationOutcome.Failed(ex.Message);
        }
    }

    private UpdateProbation? ReadProbation()
    {
        try
        {
            // The state is read fresh on every call and not cached, so each decision sees the
            // current record.
            return _updateManager.ReadState().Probation;
        }
        catch (Exception ex)
        {
            // An unreadable state file must not invent a rollback story.
            _logger.LogWarning(ex, "components.json unreadable — treating as no probation");
            return null;
        }
    }
}

/// <summary>
/// Result of feeding a UI-generation event into the probation state machine:
/// nothing, a completed rollback (with the restored record), or a rollback
/// that itself failed.
/// </summary>
public sealed class ProbationOutcome
{
    /// <summary>No probation decision: nothing pending, or not the generation that counts.</summary>
    public static readonly ProbationOutcome None = new(ProbationResult.None, null, null, false);

    /// <summary>
    /// Callers that omit restartUi get a UI relaunch after rollback.
    /// </summary>
    public static ProbationOutcome RolledBack(RollbackRecord record, bool restartUi = true)
    {
        return new ProbationOutcome(ProbationResult.RolledBack, record, null, restartUi);
    }

    public static ProbationOutcome Failed(string error)
    {
        // A failed rollback never asks for a UI relaunch.
        return new ProbationOutcome(ProbationResult.RollbackFailed, null, error, false);
    }

    private ProbationOutcome(ProbationResult result, RollbackRecord? record, string? error, bool restartUi)
    {
        Result = result;
        Record = record;
        Error = error;
        RestartUi = restartUi;
    }

    public ProbationResult Result { get; }
    public RollbackRecord? Record { get; }
    public string? Error { get; }

    /// <summary>Whether the caller should relaunch the UI after the rollback.</summary>
    public bool RestartUi { get; }

    /// <summary>
    /// True only for a completed rollback, not for RollbackFailed.
    /// </summary>
    public bool DidRollBack => Result == ProbationResult.RolledBack;
}
