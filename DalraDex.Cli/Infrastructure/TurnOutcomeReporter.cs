/*
 * Sends outcome records for one session to the agent host, each a JSON object whose "outcome" key
 * names the kind and whose other keys carry that kind's fields. Every method builds the same
 * session URL from hostUrl and sessionId and posts through one static HttpClient shared by all
 * instances. Failures other than cancellation are written to the optional log and swallowed. An
 * OperationCanceledException reaches the caller, and that includes the TaskCanceledException
 * HttpClient throws when its 5-second timeout expires.
 */
using System.Net.Http.Json;
using DalraDex.Agent.Diagnostics;
using DalraDex.Wire;

namespace DalraDex.Cli.Infrastructure;

public sealed class TurnOutcomeReporter(string hostUrl, string sessionId, Action<string>? log = null) : IDefensiveEventReporter
{
    /// <summary>
    /// Explicit interface member, so callers holding only IDefensiveEventReporter post through
    /// ReportDefensiveEventAsync and get the same body and logging.
    /// </summary>
    async Task IDefensiveEventReporter.ReportAsync(string category, string detail, CancellationToken ct)
        => await ReportDefensiveEventAsync(category, detail, ct);

    /// <summary>
    /// Static, so the timeout and the HostAuth.Header value read at initialization apply to every
    /// reporter and session.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
        DefaultRequestHeaders = { Authorization = DalraDex.Agent.Config.HostAuth.Header },
    };

    public async Task ReportUnfulfilledAsync(string reason, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "unfulfilled", ["reason"] = reason },
                ct);
            // The status code is only logged; a non-success response is neither thrown nor
            // retried, so callers cannot tell it apart from success.
            log?.Invoke($"[dalradex:ot1] reported unfulfilled ({reason}) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // With a null log the failure leaves no trace.
            log?.Invoke($"[dalradex:ot1] outcome report failed ({reason}): {ex.Message}");
        }
    }

    /// <summary>
    /// Same request shape as ReportUnfulfilledAsync, differing only in the outcome value and the
    /// log tag.
    /// </summary>
    public async Task ReportAnswerFailedAsync(string reason, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "answer_failed", ["reason"] = reason },
                ct);
            log?.Invoke($"[dalradex:hd167] reported answer_failed ({reason}) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"[dalradex:hd167] answer-failed report failed ({reason}): {ex.Message}");
        }
    }

    public async Task ReportOfferedToolsAsync(IReadOnlyList<string> toolNames, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "offered_tools", ["toolNames"] = toolNames },
                ct);
            // Only the count is logged; the names go in the body as a JSON array.
            log?.Invoke($"[dalradex:hd51] reported {toolNames.Count} offered tool(s) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"[dalradex:hd51] offered-tools report failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The verdict goes out under the "reason" key, alongside a separate "stage" key.
    /// </summary>
    public async Task ReportGuardAsync(string stage, string verdict, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "guard", ["stage"] = stage, ["reason"] = verdict },
                ct);
            log?.Invoke($"[dalradex:guard] reported {stage} verdict ({verdict}) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"[dalradex:guard] {stage} verdict report failed ({verdict}): {ex.Message}");
        }
    }

    public async Task ReportReroutedAsync(string pinnedProvider, string? answeredModel, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "rerouted", ["provider"] = pinnedProvider, ["model"] = answeredModel },
                ct);
            log?.Invoke($"[dalradex:route] reported reroute (sent to {pinnedProvider}, answered by {answeredModel ?? "unnamed"}) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"[dalradex:route] reroute report failed: {ex.Message}");
        }
    }

    public async Task ReportDefensiveEventAsync(string category, string detail, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await Http.PostAsJsonAsync(
                AgentHostWire.OutcomeUrl(hostUrl, sessionId),
                new Dictionary<string, object?> { ["outcome"] = "defensive_event", ["category"] = category, ["detail"] = detail },
                ct);
            log?.Invoke($"[dalradex:hd55] reported defensive event ({category}) -> {(int)r.StatusCode}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke($"[dalradex:hd55] defensive-event report failed ({category}): {ex.Message}");
        }
    }
}
