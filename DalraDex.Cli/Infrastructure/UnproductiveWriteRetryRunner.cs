using DalraDex.Agent.Routing;
using IronHive.Agent.Loop;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.AI;
using MergeCounters = DalraDex.Agent.Turns.TurnEventMerge.MergeCounters;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Shared turn-retry runner — retries a turn that ended unproductively based on a
/// list of policies.
///
/// The runner wraps one agent turn: it streams every event of each attempt to
/// the caller, counts the attempt's outcome, and on an unproductive turn (per
/// the policy list) re-runs it with a nudge, optionally announcing the retry
/// with a "still working" banner. When the retries run out it streams a
/// give-up message.
/// </summary>
public sealed class UnproductiveWriteRetryRunner
{
    private readonly int _maxRetries;
    private readonly Action<string>? _log;
    private readonly Func<string, CancellationToken, Task>? _onGiveUp;
    private readonly bool _announceRetries;

    /// <summary>Banner shown to the user while an unproductive turn is being retried.</summary>
    internal const string StillWorkingMessage =
        "\n\n_The model stalled before saving the file — still working on it…_\n\n";

    /// <summary>Appended to the final streamed reply when the runner gives up.</summary>
    internal const string GiveUpMessage =
        "\n\nI couldn't complete the file write after several attempts. The local model stalled — please try again, or switch to a larger model in Settings for this kind of task.";

    /// <summary>
    /// Streamed when the turn produced no text and no retry policy matched.
    /// Surfaces a visible note instead of an empty response the user would see
    /// as a hang.
    /// </summary>
    internal const string UnansweredNoRetryMessage =
        "I wasn't able to answer that. Please try sending your message again.";

    /// <summary>Banner shown while an unanswered turn is being retried.</summary>
    internal const string UnansweredStillWorkingMessage =
        "\n\n_The model stopped before answering — still working on it…_\n\n";

    /// <summary>Appended to the final streamed reply when the runner gives up on an unanswered turn.</summary>
    internal const string UnansweredGiveUpMessage =
        "\n\nI couldn't produce an answer after several attempts. The local model stopped without responding — please try again, or switch to a larger model in Settings.";

    /// <summary>Appended to the final streamed reply when the runner gives up on a stalled turn.</summary>
    internal const string StalledGiveUpMessage =
        "\n\nI completed some actions but couldn't report the outcome after several attempts. Check the results directly, or switch to a larger model in Settings for this kind of task.";

    /// <summary>Banner shown to the user while a stalled turn is being retried.</summary>
    internal const string StalledStillWorkingMessage =
        "\n\n_The model finished some actions but hasn't reported the outcome — still working on it…_\n\n";

    /// <summary>
    /// Retry policies consulted in order — the first whose predicate matches a
    /// finished attempt decides the nudge, the banner, and whether the context
    /// is reset before the retry. Checked in list order:
    ///   1. write-unproductive — no write happened
    ///   2. unanswered        — no text reply
    ///   3. stalled            — tool calls ran but no text reply
    /// </summary>
    private static readonly TurnRetryPolicy[] Policies =
    [
        new("223",
            (content, counters) =>
                DalraDex.Agent.Routing.UnproductiveTaskRetry.ShouldRetry(content, counters.Text, counters.SuccessfulToolNames),
            DalraDex.Agent.Routing.UnproductiveTaskRetry.BuildRetryMessage,
            StillWorkingMessage,
            GiveUpMessage,
            "write_retry_exhausted", TurnRetryPolicy.Always, ForceTextOnRetry: false, ForceToolOnRetry: true),
        new("unanswered",
            (content, counters) =>
                DalraDex.Agent.Routing.UnproductiveTaskRetry.ShouldRetryUnanswered(content, counters.Text),
            DalraDex.Agent.Routing.UnproductiveTaskRetry.BuildUnansweredRetryMessage,
            UnansweredStillWorkingMessage,
            UnansweredGiveUpMessage,
            "unanswered_retry_exhausted", TurnRetryPolicy.UnlessToolsAnswered, ForceTextOnRetry: true, ForceToolOnRetry: false),
        new("stalled",
            (content, counters) =>
                DalraDex.Agent.Routing.UnproductiveTaskRetry.ShouldRetryTriggerStalled(content, counters.Text, counters.ToolEnd),
            DalraDex.Agent.Routing.UnproductiveTaskRetry.BuildTriggerStalledRetryMessage,
            StalledStillWorkingMessage,
            StalledGiveUpMessage,
            "trigger_stalled_retry_exhausted", TurnRetryPolicy.Never, ForceTextOnRetry: true, ForceToolOnRetry: false),
    ];

    public UnproductiveWriteRetryRunner(
        int maxRetries = 2,
        Action<string>? log = null,
        Func<string, CancellationToken, Task>? onGiveUp = null,
        bool announceRetries = true)
    {
        // A negative count is clamped to 0, meaning one attempt and no retries.
        _maxRetries = Math.Max(0, maxRetries);
        _log = log;
        _onGiveUp = onGiveUp;
        _announceRetries = announceRetries;
    }

    /// <param name="loop">the agent loop whose history to snapshot and restore.</param>
    /// <param name="userContent">the user message for this turn.</param>
    /// <param name="runAttempt">runs one turn: (content, isFinalAttempt, forceText, forceTool, counters) → events.</param>
    /// <param name="toolScoped">
    /// True when the request narrowed this turn's tools — the policies that
    /// force a tool call on retry stand down.
    /// </param>
    /// <param name="ct">cancellation token.</param>
    public async IAsyncEnumerable<ServerEvent> RunAsync(
        IAgentLoop loop,
        string userContent,
        Func<string, bool, bool, bool, MergeCounters, IAsyncEnumerable<ServerEvent>> runAttempt,
        bool toolScoped = false,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var userMessageContent = userContent;
        // Tool-scoped turns drop every policy that would force a tool call on retry. Of the shown
        // policies, only the first sets ForceToolOnRetry.
        var policies = toolScoped
            ? Policies.Where(p => !p.ForceToolOnRetry).ToArray()
            : Policies;
        if (toolScoped)
            _log?.Invoke("[dalradex:retry] tool-scoped turn: the write-retry policy stands down (the request narrowed this turn's tools)");

        // Snapshot taken once, before any attempt. ToList copies it, so messages added by later
        // attempts never reach it and every reset rewinds to the same point.
        var preTurnHistory = loop.History.ToList();
        var content = userMessageContent;
        var forceText = false;
        var forceTool = false;

        _log?.Invoke($"[dalradex:retry] turn-retry runner: maxRetries={_maxRetries} preTurnHistory={preTurnHistory.Count}");

        for (var attempt = 0; ; attempt++)
        {
            // Fresh counters per attempt, so the retry decision reflects only that attempt's
            // events.
            var counters = new MergeCounters();
            var faulted = false;
            // The final-attempt flag is set when attempt >= _maxRetries. With the default of 2,
            // attempts 0 and 1 are not final and attempt 2 is. With 0, the first attempt is
            // already final.
            await foreach (var e in runAttempt(content, attempt >= _maxRetries, forceText, forceTool, counters).WithCancellation(ct))
            {
                // Events are still yielded after an error, so the caller receives the error
                // itself.
                if (e is ErrorEvent)
                    faulted = true;
                yield return e;
            }

            if (faulted)
            {
                // Faulted attempts are not retried — the (possibly partial)
                // output and the error have already been streamed.
                break;
            }

            if (counters.LoopStoppedTool is not null)
            {
                // A loop guard stopped the turn for policy reasons — the stop
                // holds, never a stall.
                _log?.Invoke($"[dalradex:retry] a loop guard stopped the turn on '{counters.LoopStoppedTool}' — not retried");
                break;
            }

            if (counters.StopReason == TurnStopReason.StepLimit)
            {
                // The turn reached the configured step ceiling — an expected,
                // bounded stop, not a stall.
                _log?.Invoke("[dalradex:retry] the turn reached the step limit — not retried");
                break;
            }

            // The first match wins, so list order decides which policy handles a turn. Policies
            // always see the original user message, never the nudge.
            var matched = policies.FirstOrDefault(p => p.ShouldRetry(userMessageContent, counters));
            if (matched is null)
            {
                // Only reached when no policy matched. The note is streamed just when the attempt
                // produced no text.
                if (counters.Text == 0)
                {
                    // Nothing answered the user and no policy wanted a retry.
                    // Surface a visible note rather than streaming nothing and
                    // leaving an empty response.
                    yield return new TextDeltaEvent(UnansweredNoRetryMessage);
                }
                break;
            }
            // At most _maxRetries + 1 attempts run. With the default of 2, giving up logs "3
            // attempt(s)".
            if (attempt >= _maxRetries)
            {
                _log?.Invoke($"[dalradex:{matched.LogTag}] gave up after {attempt + 1} attempt(s) — turn unfulfilled");
                // The give-up hook is awaited before the give-up message is streamed.
                if (_onGiveUp is not null)
                    await _onGiveUp(matched.GiveUpReason, ct);
                yield return new TextDeltaEvent(matched.GiveUpMessage);
                break;
            }

            // The banner is streamed before any history reset, while the failed attempt's output
            // is still on screen.
            if (_announceRetries)
                yield return new TextDeltaEvent(matched.StillWorkingMessage);

            // Policies that keep history let the retry report on tool results already in context.
            if (matched.ResetsContext(counters))
            {
                // Rewind to the pre-turn snapshot so the nudge runs on a clean
                // context.
                var beforeReset = loop.History.Count;
                // A fresh copy each time keeps the snapshot unshared with the loop, so a second
                // reset still restores the true pre-turn history.
                loop.InitializeHistory(new List<ChatMessage>(preTurnHistory));
                _log?.Invoke($"[dalradex:{matched.LogTag}] unproductive turn (attempt {attempt + 1}) — context reset: " +
                             $"history {beforeReset} -> {loop.History.Count} (target {preTurnHistory.Count}); retrying with nudge");
            }
            else
            {
                _log?.Invoke($"[dalradex:{matched.LogTag}] unproductive turn (attempt {attempt + 1}) — history preserved ({loop.History.Count}); retrying with nudge to report what is already in context");
            }

            // The nudge is rebuilt from the original message on each retry, so nudges never stack
            // across attempts.
            content = matched.BuildRetryMessage(userMessageContent);
            // Force flags carry over only to the next attempt and are replaced on every retry.
            forceText = matched.ForceTextOnRetry;
            forceTool = matched.ForceToolOnRetry;
        }
    }
}
