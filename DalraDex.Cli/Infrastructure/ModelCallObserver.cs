using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// One-line rendering of a <see cref="ModelCallOutcome"/> for the diagnostics log.
/// Total by design: any outcome — including a faulted call with no tokens — produces a line, which
/// is the whole point of the observer.
/// </summary>
/// <remarks>
/// The line is a <c>key=value</c> record rather than prose so a before/after pair for a resource or
/// reasoning change can be diffed on the fields that move (elapsed time, request size, output
/// tokens) without re-reading the whole block, and a future regression has something grep-able to
/// assert against instead of a sentence to eyeball.
/// </remarks>
internal static class ModelCallLog
{
    /// <summary>Rendered for any field the provider did not report.</summary>
    internal const string Unreported = "n/a";

    /// <remarks>
    /// Renders one record. <c>[dalradex:WARN]</c> for a call that delivered nothing actionable (the
    /// turn could not advance on it) and for a faulted one; <c>[dalradex:diag]</c> for a normal
    /// round trip, so a grep for <c>WARN</c> isolates the calls that explain an empty reply.
    /// </remarks>
    internal static string Line(ModelCallOutcome outcome)
    {
        var quality = outcome.IsEmpty || outcome.Faulted is not null ? "[dalradex:WARN]" : "[dalradex:diag]";
        var line =
            $"{quality} model call #{outcome.Ordinal.ToString(CultureInfo.InvariantCulture)}: " +
            $"provider={outcome.Provider} model={outcome.Model ?? Unreported} " +
            $"sys={outcome.Request.SystemChars.ToString(CultureInfo.InvariantCulture)} msgs={outcome.Request.Messages.ToString(CultureInfo.InvariantCulture)} tools={outcome.Request.Tools.ToString(CultureInfo.InvariantCulture)} " +
            $"reasoning={outcome.Request.Reasoning ?? "default"} " +
            $"finish={outcome.FinishReason ?? Unreported} text={outcome.TextChars.ToString(CultureInfo.InvariantCulture)} toolCalls={outcome.ToolCalls.ToString(CultureInfo.InvariantCulture)} " +
            $"outTok={outcome.OutputTokens?.ToString(CultureInfo.InvariantCulture) ?? Unreported} " +
            $"ms={outcome.ElapsedMs.ToString(CultureInfo.InvariantCulture)}";

        if (outcome.Faulted is { } fault)
        {
            // The reason sentence is decided by whether content had arrived before the fault.
            return line + (outcome.TextChars == 0 && outcome.ToolCalls == 0
                ? " — the call threw " + fault +
                  " before any content arrived; see the gateway transition lines above for which provider failed."
                : " — the call threw " + fault +
                  " after content had arrived; the partial output above is what the turn saw.");
        }

        return outcome.IsEmpty
            ? line + " — provider returned no text and no tool call; this round-trip cannot advance the turn."
            : line;
    }
}

/// <summary>
/// A <see cref="DelegatingChatClient"/> that emits one diagnostic line per model round-trip.
/// </summary>
internal sealed class ModelCallObserver : DelegatingChatClient
{
    /// <summary>
    /// Static, so the numbering is shared by every observer in the process. Two clients wrapping
    /// different providers never issue the same ordinal.
    /// </summary>
    private static long _ordinal;

    private readonly string _provider;
    private readonly string _model;
    private readonly Action<string> _write;
    private readonly TurnRouteState? _routes;

    /// <param name="inner">The client below this one.</param>
    /// <param name="provider">Provider descriptor name, as the rest of the diagnostics log it.</param>
    /// <param name="model">
    /// Configured model id. Fallback label only: the reported <see cref="ChatResponse.ModelId"/>
    /// overrides it, because it is what actually answered (see <see cref="ModelCallLog.Line"/>).
    /// </param>
    /// <param name="write">Sink; defaults to stderr. Injectable so the record is unit-testable.</param>
    /// <param name="routes">
    /// The turn's route state. Optional; without it a rerouted reply is not recorded.
    /// </param>
    public ModelCallObserver(IChatClient inner, string provider, string model,
        Action<string>? write = null, TurnRouteState? routes = null)
        : base(inner)
    {
        _provider = provider;
        _model = model;
        // Static lambda: the default sink captures nothing.
        _write = write ?? (static line => Console.Error.WriteLine(line));
        _routes = routes;
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The ordinal is taken when the call starts, not when it ends. Concurrent calls can
        // therefore log out of numeric order.
        var ordinal = Interlocked.Increment(ref _ordinal);
        var started = Stopwatch.GetTimestamp();
        // The messages are enumerated once and that copy is used for both the request summary and
        // the inner call. A lazy sequence would otherwise be enumerated twice and could differ
        // between the two.
        IReadOnlyCollection<ChatMessage> materialized = messages as IReadOnlyCollection<ChatMessage> ?? [.. messages];
        var request = ModelCallRequest.From(materialized, options);

        ChatResponse response;
        try
        {
            response = await base.GetResponseAsync(materialized, options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            // No reply exists here, so the model comes from the options or the configured id, and
            // the content counts are zero.
            Report(new ModelCallOutcome
            {
                Ordinal = ordinal,
                Provider = _provider,
                Model = options?.ModelId ?? _model,
                TextChars = 0,
                ToolCalls = 0,
                ElapsedMs = ElapsedMs(started),
                Request = request,
                Faulted = fault.GetType().Name,
            });
            // A bare rethrow keeps the original exception and stack trace for the caller.
            throw;
        }

        var textChars = 0;
        var toolCalls = 0;
        foreach (var message in response.Messages)
        {
            foreach (var content in message.Contents)
            {
                // A null text counts as zero. Content kinds other than text and function calls add
                // to neither count.
                if (content is TextContent text) textChars += text.Text?.Length ?? 0;
                else if (content is FunctionCallContent) toolCalls++;
            }
        }

        // Read on the success path only. A fault leaves the client below with nothing to report,
        // and a pinned route's reply has no stamp.
        if (ReroutedFrom(response.AdditionalProperties) is not null)
            _routes?.Record(_provider, response.ModelId);

        Report(new ModelCallOutcome
        {
            Ordinal = ordinal,
            Provider = RouteLabel(_provider, response.AdditionalProperties),
            // The configured id is only an upper bound: a routing client answers from down the
            // chain, and the reply names its own model.
            Model = response.ModelId ?? options?.ModelId ?? _model,
            TextChars = textChars,
            ToolCalls = toolCalls,
            FinishReason = response.FinishReason?.Value,
            OutputTokens = response.Usage?.OutputTokenCount,
            ElapsedMs = ElapsedMs(started),
            Request = request,
        });

        return response;
    }

    /// <remarks>
    /// Only the count of tool calls is recorded, never their arguments or the messages: this is a
    /// diagnostic and must not copy conversation content into stderr. A streamed reply folds like
    /// any other content, so this also names the provider that actually produced it.
    /// </remarks>
    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var ordinal = Interlocked.Increment(ref _ordinal);
        var started = Stopwatch.GetTimestamp();
        var textChars = 0;
        var toolCalls = 0;
        string? finish = null;
        long? outputTokens = null;
        string? model = null;
        string? rerouted = null;
        string? fault = null;
        IReadOnlyCollection<ChatMessage> materialized = messages as IReadOnlyCollection<ChatMessage> ?? [.. messages];
        var request = ModelCallRequest.From(materialized, options);

        // The enumerator is driven by hand because C# forbids a yield return inside a try that has
        // a catch. Only MoveNextAsync sits in the catching try; the yield stays under the outer
        // try/finally.
        var updates = base.GetStreamingResponseAsync(materialized, options, cancellationToken)
            .GetAsyncEnumerator(cancellationToken);
        try
        {
            while (true)
            {
                ChatResponseUpdate update;
                try
                {
                    if (!await updates.MoveNextAsync().ConfigureAwait(false)) break;
                    update = updates.Current;
                }
                catch (Exception exception)
                {
                    fault = exception.GetType().Name;
                    // Never swallowed: observation must not change what the caller can observe.
                    throw;
                }

                // The first update that names a model wins, and the same holds for the reroute
                // stamp. A finish reason from a later update replaces an earlier one.
                model ??= update.ModelId;
                rerouted ??= ReroutedFrom(update.AdditionalProperties);
                if (update.FinishReason is { } reason) finish = reason.Value;
                foreach (var content in update.Contents)
                {
                    if (content is TextContent text) textChars += text.Text?.Length ?? 0;
                    else if (content is FunctionCallContent) toolCalls++;
                    else if (content is UsageContent usage && usage.Details.OutputTokenCount is { } tokens)
                        outputTokens = tokens;
                }

                // If the consumer stops early, disposal runs the finally block. That reports the
                // counts seen so far with no fault.
                yield return update;
            }
        }
        finally
        {
            // The inner stream is disposed before reporting, so the elapsed time includes its
            // teardown.
            await updates.DisposeAsync().ConfigureAwait(false);

            // Reported once the stream has ended, so the live model name is known. A rerouted
            // stream is recorded only when it ended without a fault.
            if (rerouted is not null && fault is null)
                _routes?.Record(_provider, model);

            // Being in the finally block, this fires exactly once per stream, whether it
            // completed, faulted or was abandoned.
            Report(new ModelCallOutcome
            {
                Ordinal = ordinal,
                Provider = RouteLabel(_provider, rerouted),
                Model = model ?? options?.ModelId ?? _model,
                TextChars = textChars,
                ToolCalls = toolCalls,
                FinishReason = finish,
                OutputTokens = outputTokens,
                ElapsedMs = ElapsedMs(started),
                Request = request,
                Faulted = fault,
            });
        }
    }

    /// <summary>
    /// The record's provider field: <c>pinned</c> for a call that answered on the reply's credit,
    /// <c>pinned</c><c>→fallback(after:</c><c>provider-that-failed</c><c>)</c> for one the fallback
    /// chain answered.
    /// </summary>
    internal static string RouteLabel(string pinned, string? reroutedFrom)
        => reroutedFrom is null ? pinned : $"{pinned}→fallback(after:{reroutedFrom})";

    /// <summary>
    /// <paramref name="pinned"/> alone unless the carrying instance named an availability fallback,
    /// in which case the label names the instance the call was pinned to and the one the reply
    /// says answered it.
    /// </summary>
    /// <remarks>
    /// A blank stamp reads as unstamped: nothing in
    /// <see cref="AdditionalPropertiesDictionary"/> enforces a non-empty value.
    /// </remarks>
    internal static string RouteLabel(string pinned, AdditionalPropertiesDictionary? properties)
        => RouteLabel(pinned, ReroutedFrom(properties));

    /// <summary>
    /// A value that is missing, not a string, or empty all read as not rerouted.
    /// </summary>
    private static string? ReroutedFrom(AdditionalPropertiesDictionary? properties)
        => properties?.TryGetValue("filer.rerouted-from", out var value) == true &&
           value is string name && name.Length > 0
            ? name
            : null;

    private void Report(ModelCallOutcome outcome)
    {
        // Diagnostics must never be able to fail a model call.
        try { _write(ModelCallLog.Line(outcome)); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The cast truncates, so 1.9 ms is logged as 1.
    /// </summary>
    private static long ElapsedMs(long startedTimestamp)
        => (long)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
}
