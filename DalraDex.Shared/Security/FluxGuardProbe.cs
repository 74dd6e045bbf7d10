using System.Globalization;
using FluxGuard;
using FluxGuard.Core;

namespace DalraDex.Security;

/// <summary>
/// Non-enforcing observability probe around the in-process <see cref="IFluxGuard"/> pipeline.
/// A trip is LOGGED ONLY — the wrapped agent call always proceeds. Raw classifier
/// verdicts must NOT surface to the chat turn.
///
/// Every failure mode — a FluxGuard-internal error, a vendor outage, or the wall-clock
/// timeout — degrades to a single defensive verdict instead of throwing: the classifier's
/// failure must never crash the agent. The log payload is bounded (no raw prompt text, no
/// vendor responses).
/// </summary>
public static class FluxGuardProbe
{
    /// <summary>The inspection budget.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Hard cap on the text passed to the <i>tool_result</i> classifier. Every in-turn
    /// tool result the agent reads passes through <see cref="RunToolResultAsync"/>, so bounding
    /// the input bounds the cost and the exposure of classifying a large read.</summary>
    public const int MaxInspectedChars = 32_000;

    /// <summary>
    /// Defensive stage tag for a FluxGuard error, uniform for every caller:
    /// <c>fluxguard_input</c> / <c>fluxguard_tool_result</c> / <c>fluxguard_output</c>.
    /// </summary>
    public static string DefensiveCategory(string stage) => $"fluxguard_{stage}";

    /// <summary>Outcome of one advisory check. <see cref="Detail"/> is bounded and safe to log;
    /// raw prompt text and vendor internals never appear in it.</summary>
    public readonly record struct Verdict(string Kind, string? Detail);

    /// <summary>User-input check. A blocking result is recorded as <c>would_block</c>;
    /// it is never enforced.</summary>
    public static Task<Verdict> RunInputAsync(
        IFluxGuard guard,
        string input,
        Action<string> log,
        CancellationToken ct)
        => RunAsync("input", null, t => guard.CheckInputAsync(input, t), log, ct);

    /// <summary>Tool-result check (the <c>tool_result</c> stage), applied to each in-turn tool
    /// result the agent reads. Observability-only — a <c>would_block</c> verdict is logged and
    /// the tool result still reaches the agent. The result is bounded to
    /// <see cref="MaxInspectedChars"/> before classification.</summary>
    public static Task<Verdict> RunToolResultAsync(
        IFluxGuard guard,
        string toolName,
        string result,
        Action<string> log,
        CancellationToken ct)
    {
        // The limit counts UTF-16 chars. The cut text is what gets classified, and the prefix
        // records that it was cut.
        var truncated = result.Length > MaxInspectedChars;
        var text = truncated ? result[..MaxInspectedChars] : result;
        var prefix = $"tool={toolName}" + (truncated ? " truncated=true" : "");
        // Tool results go through the input classifier: they are treated as text arriving at the
        // agent.
        return RunAsync("tool_result", prefix, t => guard.CheckInputAsync(text, t), log, ct);
    }

    /// <summary>Output check. Same observability-only contract as <see cref="RunInputAsync"/>.</summary>
    public static Task<Verdict> RunOutputAsync(
        IFluxGuard guard,
        string input,
        string output,
        Action<string> log,
        CancellationToken ct)
        => RunAsync("output", null, t => guard.CheckOutputAsync(input, output, t), log, ct);

    private static async Task<Verdict> RunAsync(
        string stage,
        string? prefix,
        Func<CancellationToken, Task<GuardResult>> check,
        Action<string> log,
        CancellationToken ct)
    {
        Verdict verdict;
        // Linked so the caller's cancellation still reaches the check; the 5-second timer cancels
        // only this linked source.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            var result = await check(cts.Token);
            var detail = Describe(result);
            // Kind is "pass" when Describe returns null (Detail stays null), else "would_block" or
            // "flagged".
            verdict = new Verdict(
                detail is null ? "pass" : result.IsBlocked ? "would_block" : "flagged",
                detail);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own wall-clock budget expired, not external cancellation from `ct`.
            verdict = new Verdict("timeout", "verdict=timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Guard-internal / vendor failure modes all degrade to a defensive verdict — the
            // classifier's failure must never crash the agent. Only the exception TYPE leaves
            // this scope as verdict detail: a raw message could leak prompt text or vendor
            // internals into the log.
            verdict = new Verdict("error", $"verdict=error type={ex.GetType().Name}");
        }

        // Example detail: "tool=read truncated=true verdict=flagged score=0.50 guards=A". The log
        // line slices this prefix back off the detail so it appears only once, and a pass logs
        // "verdict=pass".
        if (prefix is not null && verdict.Detail is not null)
            verdict = verdict with { Detail = $"{prefix} {verdict.Detail}" };

        // Advisory posture: this guard is observability, NOT enforcement — a would_block verdict
        // is logged but the wrapped agent call always proceeds.
        log($"{stage}{(prefix is null ? "" : $" {prefix}")} {verdict.Detail?[((prefix?.Length ?? 0) + (prefix is null ? 0 : 1))..] ?? "verdict=pass"} (flag-only, not enforced — HD-187)");

        return verdict;
    }

    /// <summary>Renders a <see cref="GuardResult"/> into a secret-safe detail string built from
    /// the triggered guard names. Returns null for a plain pass. Deliberately omits
    /// <c>TriggeredGuard.Details</c> and <c>GuardResult.Metadata</c> — those can carry
    /// vendor paths or snippets, not just the enumerated guard names.</summary>
    public static string? Describe(GuardResult result)
    {
        // A plain pass has no detail at all; RunAsync turns that null into the "pass" kind.
        if (!result.IsBlocked && !result.IsFlagged)
            return null;

        // Distinct lists a guard that triggered more than once only once, in order of its first
        // appearance.
        var guards = string.Join(",", result.TriggeredGuards.Select(g => g.GuardName).Distinct(StringComparer.Ordinal));
        var verdict = result.IsBlocked ? "would_block" : "flagged";
        // Invariant culture with two decimals: 0.873 gives "0.87" whatever the locale.
        return $"verdict={verdict} score={result.Score.ToString("F2", CultureInfo.InvariantCulture)} guards={guards}";
    }
}
