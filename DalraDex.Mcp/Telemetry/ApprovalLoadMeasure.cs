using System.Collections.Concurrent;
using System.Threading;

namespace DalraDex.Mcp.Telemetry;

/// <summary>Maps each numeric turn-level measure to a fixed bucket — an exact count, a measured duration,
/// or a free-form label is never emitted (PRIVACY.md: no exact in-turn counts, no per-request wait, no
/// names).</summary>
public static class ApprovalLoadBuckets
{
    /// <summary>How long one decision waited, by user friction rather than raw milliseconds — an
    /// instantly answered step is a different kind of fact from one that sat for minutes.</summary>
    public static string Wait(long milliseconds) => milliseconds switch
    {
        < 5000 => "lt5s",
        < 30000 => "5to30s",
        < 120000 => "30to120s",
        _ => "ge120s",
    };

    /// <summary>How many decision steps an ended turn had asked — an exact count is never emitted
    /// (STEERING.md #24).</summary>
    public static string Asks(int count) => count switch
    {
        <= 1 => "1",
        <= 3 => "2to3",
        <= 9 => "4to9",
        _ => "10plus",
    };

    /// <summary>The longest run of consecutive approvals within one ended turn.</summary>
    public static string Streak(int count) => count switch
    {
        <= 0 => "none",
        1 => "1",
        <= 3 => "2to3",
        <= 9 => "4to9",
        _ => "10plus",
    };

    /// <summary>The share of approvals among the turn's asks, bucketed (STEERING.md #24).</summary>
    public static string Share(int approved, int asks)
    {
        // No asks reads as "all" rather than dividing by zero, and a count of approvals at or
        // above the asks also lands in "all". Because of this, the division below only runs when
        // approved < asks.
        if (asks <= 0 || approved >= asks) return "all";
        // Integer division truncates, so with approved < asks the percentage stays below 100. For
        // example, 2 of 3 gives 66 ("50to89"), 9 of 10 gives 90 ("90to99"), and 199 of 200 gives
        // 99, not 100.
        var percent = approved * 100 / asks;
        return percent < 50 ? "lt50" : percent < 90 ? "50to89" : "90to99";
    }

    /// <summary>Classifies the origin action onto a bounded type vocabulary, folding any unrecognised
    /// value into "other" — the action type is the only part of the decision this instrument records
    /// (STEERING.md #24, PRIVACY.md: no target path, File Mode item, source, or document name).</summary>
    public static string Kind(string? action)
    {
        // Null or whitespace never reaches the classifier. Any classifier result outside the five
        // known kinds is folded into "other" on the next line.
        var kind = string.IsNullOrWhiteSpace(action) ? "other" : WorkingAgent.ActionClassifier.ClassifyToString(action);
        return kind is "create" or "modify" or "delete" or "execute" or "external" ? kind : "other";
    }
}

/// <summary>The closed answer-kind vocabulary on the <c>approval_answered</c> event
/// (STEERING.md #24: siphon in-turn decisions) — one fact per human decision point, "never a
/// prompt or an outcome" (PRIVACY.md). The controlling model's own questions go to
/// <c>client_question_answered</c> instead.</summary>
public static class ApprovalAnswers
{
    public const string Approved = "approved";
    public const string ApprovedForChat = "approved_for_chat";
    public const string Denied = "denied";

    /// <summary>A decision point that was offered but did not return an answer within the request window:
    /// the wrapper host cannot tell expiry from the user walking away, and the honest record is the one
    /// it can actually prove — no decision came back (STEERING.md #24). Lets the ledger and the dashboard
    /// pair a request with its answers without dropping expired ones.</summary>
    public const string TimedOut = "timed_out";

    /// <summary>Whether a decision let the work proceed — the share denominator is asks, not approvals,
    /// and "approved for the rest of the chat" counts the same as a one-off yes.</summary>
    public static bool IsApproval(string answer) => answer is Approved or ApprovedForChat;
}

/// <summary>One decision point that actually reached the human, with how it went (STEERING.md #24) — the
/// vocabulary values the <c>approval_answered</c> event carries, and nothing the user wrote.</summary>
public sealed record ApprovalAnswered(string Kind, string Answer, string Wait);

/// <summary>One ended turn's decision counters for `approval_turn_summary` (STEERING.md #24) — everything
/// numeric arrives already bucketed by the ledger, so exact in-turn counts never leave the process.</summary>
public sealed record ApprovalTurnSummary(string Asks, string ApprovedShare, string LongestApprovedStreak);

/// <summary>Counts one chat turn's decisions without ever holding what they refer to: a request's
/// correlation id, its classified kind, and when it was asked — nothing identifying (STEERING.md #24,
/// PRIVACY.md). Lives behind the wrapper host for the whole connection; <see cref="EndTurn"/> reads and
/// clears, so each finished turn gets its own summary.</summary>
public sealed class ApprovalTurnLedger
{
    /// <summary>
    /// Guards _waiting and all four counters together. Each public call reads and updates them as
    /// one step.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Waiting questions by request id.</summary>
    private readonly Dictionary<string, (string Kind, long AskedMs)> _waiting = new(StringComparer.Ordinal);

    private int _asks;
    private int _approved;
    private int _streak;
    private int _longestStreak;

    /// <summary>Records a question going out, classifying its origin action before the target path is
    /// forgotten; null and empty request ids are ignored, since a question without one can never be
    /// paired with its answer.</summary>
    public void Asked(string requestId, string? action, long nowMs)
    {
        if (string.IsNullOrEmpty(requestId)) return;
        // A repeated request id overwrites the earlier entry's kind and ask time. Only one answer
        // can then be counted for that id.
        lock (_gate) _waiting[requestId] = (ApprovalLoadBuckets.Kind(action), nowMs);
    }

    /// <summary>Counts a question's answer into the turn tallies; unknown or already-counted ids return
    /// null, so a late duplicate never double-counts.</summary>
    public ApprovalAnswered? Answered(string requestId, string answer, long nowMs)
    {
        lock (_gate)
        {
            // The id is removed under the lock, so only the first answer for an id is counted. A
            // repeat, or an id never asked or already expired by EndTurn, returns null.
            if (string.IsNullOrEmpty(requestId) || !_waiting.Remove(requestId, out var question)) return null;
            return Count(question, answer, nowMs);
        }
    }

    /// <summary>Closes any question still waiting as timed out — the wrapper host cannot tell expiry from
    /// a user who walked away, and the honest field is the one it can prove: the decision did not happen
    /// inside the window (STEERING.md #24) — reads and clears the turn tallies; the summary is null when
    /// nothing was asked this turn, so a turn that needed no decision emits nothing.</summary>
    public (IReadOnlyList<ApprovalAnswered> Expired, ApprovalTurnSummary? Summary) EndTurn(long nowMs)
    {
        lock (_gate)
        {
            List<ApprovalAnswered> expired = [];
            // Expired questions go through Count before the summary is built. They therefore count
            // as asks, lower the approved share and break the running streak.
            foreach (var (_, question) in _waiting)
                expired.Add(Count(question, ApprovalAnswers.TimedOut, nowMs));
            _waiting.Clear();

            // A turn with no asks, including no expired ones, yields no summary.
            var summary = _asks == 0
                ? null
                : new ApprovalTurnSummary(
                    ApprovalLoadBuckets.Asks(_asks),
                    ApprovalLoadBuckets.Share(_approved, _asks),
                    ApprovalLoadBuckets.Streak(_longestStreak));
            // Reset only after the summary has read the tallies, so the next turn starts from
            // zero.
            _asks = _approved = _streak = _longestStreak = 0;
            return (expired, summary);
        }
    }

    /// <summary>
    /// Touches the tallies without locking, so it must only be called while _gate is held.
    /// </summary>
    private ApprovalAnswered Count((string Kind, long AskedMs) question, string answer, long nowMs)
    {
        _asks++;
        if (ApprovalAnswers.IsApproval(answer))
        {
            _approved++;
            // The streak is incremented before it is compared. For example, a run of 3 plus one
            // approval becomes 4 and raises the longest streak to at least 4.
            _longestStreak = Math.Max(_longestStreak, ++_streak);
        }
        else
        {
            _streak = 0;
        }

        // A clock that reads earlier than the ask time would give a negative wait. It is clamped
        // to 0, which buckets as "lt5s".
        return new ApprovalAnswered(question.Kind, answer, ApprovalLoadBuckets.Wait(Math.Max(0, nowMs - question.AskedMs)));
    }
}

/// <summary>Emits the two approval-load events through an attached <see cref="HostTelemetry"/>
/// (STEERING.md #24). The wrapper host pours its callbacks straight into this — answers go through
/// <see cref="Answered"/> as they arrive and <see cref="TurnEnded"/> closes the turn — so the wrapper
/// needs no telemetry dependency of its own. A meter built with the
/// <c>Telemetry:ApprovalLoadInPolicy</c> gate off (STEERING.md #7) records nothing while its bookkeeping
/// runs uninterrupted.</summary>
public sealed class ApprovalLoadMeter
{
    private readonly HostTelemetry? _telemetry;
    private readonly bool _enabled;

    /// <summary>The delivery-policy key that gates this instrument (STEERING.md #7).</summary>
    public const string ConfigKey = "Telemetry:ApprovalLoadInPolicy";

    /// <summary>The bounded <c>surface</c> values: the chat wrapper, and an unattended run's
    /// supervision of a launched controller (STEERING.md #24).</summary>
    public const string ChatSurface = "chat";
    public const string RunSurface = "run";

    public ApprovalLoadMeter(HostTelemetry? telemetry, bool enabled)
    {
        _telemetry = telemetry;
        _enabled = enabled;
    }

    /// <summary>Whether the gate admitted events.</summary>
    public bool Enabled => _enabled;

    /// <summary>Records one decision point that reached the human.</summary>
    public void Answered(string surface, ApprovalAnswered answered)
    {
        if (!_enabled) return;
        _telemetry!.TrackEvent(TelemetryOrigin.Host, "approval_answered", new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["surface"] = surface,
            ["kind"] = answered.Kind,
            ["answer"] = answered.Answer,
            ["wait"] = answered.Wait,
        });
    }

    /// <summary>Closes a turn on the ledger: the ledger is always read and cleared — only while the gate
    /// is on are timed-out questions recorded and the turn summary emitted.</summary>
    public void TurnEnded(string surface, ApprovalTurnLedger ledger, long nowMs)
    {
        // The ledger is read and cleared before the gate check. This way a disabled meter still
        // starts each turn from zero instead of carrying tallies into the next one.
        var (expired, summary) = ledger.EndTurn(nowMs);
        if (!_enabled) return;
        // Timed-out questions are emitted before the summary, each as its own approval_answered
        // event.
        foreach (var answered in expired) Answered(surface, answered);
        if (summary is null) return;
        _telemetry!.TrackEvent(TelemetryOrigin.Host, "approval_turn_summary", new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["surface"] = surface,
            ["asks"] = summary.Asks,
            ["approvedShare"] = summary.ApprovedShare,
            ["longestApprovedStreak"] = summary.LongestApprovedStreak,
        });
    }
}
