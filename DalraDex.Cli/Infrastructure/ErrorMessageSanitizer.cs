using DalraDex.Agent;
using DalraDex.Agent.Turns;
using IronHive.Abstractions.Exceptions;
using LMSupply;
using LMSupply.Exceptions;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Converts the provider's raw failure into a one-line, user-appropriate message. The message
/// carries NO HTTP status code, endpoint path, URL or provider JSON. All of these would be
/// meaningless to a user who can't run curl against <c>127.0.0.1:8000</c>.
/// </summary>
/// <remarks>
/// The full technical exception stays in the log file via <see cref="FilerExceptionLogger"/>. This
/// helper governs only what the user sees at the end of the CLI and in the chat UI's failure tile.
/// </remarks>
internal static class ErrorMessageSanitizer
{
    internal const string ModelResponseMalformed =
        "The model returned a malformed response. Please try again.";

    internal const string ProviderExhausted =
        "The AI provider isn't reachable (no backup responded either). Open Settings and " +
        "use \"Test connection\" to check the endpoint.";

    internal const string NetworkUnavailable =
        "Couldn't reach the AI provider's endpoint. Open Settings and use \"Test connection\" to check it.";

    internal const string RequestCancelled =
        "The request was cancelled.";

    internal const string TimedOut =
        "The AI provider took too long to answer, so the reply was stopped. Try again in a moment.";

    internal const string GenericFailure =
        "The chat request failed. Try again in a moment; if it keeps failing, restart Filer.";

    /// <summary>
    /// Returned when the provider ends its answer early. This happens when the
    /// connection drops partway through, or when the stream can't be parsed as received.
    /// The message names the cause instead of the generic failure text.
    /// </summary>
    internal const string AnswerCutOff =
        "The AI provider stopped partway through its answer, so the reply is incomplete. Try again in a moment.";

    /// <summary>
    /// Maps a thrown exception to the message the card surface should show. Raw HTTP problem
    /// messages are never shown. The failure is classified instead and mapped to a fixed message.
    /// </summary>
    /// <param name="ex">Captured exception. <c>throw</c>-nested inner exceptions are walked.</param>
    /// <returns>A single-line message fit for the log panel and the chat tile.</returns>
    public static string SanitizeForUser(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // Framework signals from the layer below each carry their own wording.
        // They are shown as stated rather than buried under the generic classification
        // the chain walk below would give them.
        FilerModelNotAvailableException? missingModel = FindInChain<FilerModelNotAvailableException>(ex);
        if (missingModel is not null)
        {
            return missingModel.Message;
        }

        // Context overflow is a task-size problem, not a provider outage. It gets
        // its own sanitised message before any classification below.
        if (ContextOverflowFailure.Find(ex) is { } overflow)
        {
            return overflow.UserMessage;
        }

        // A local runtime failure keeps the library's own wording on purpose. That message
        // already reads in the user's terms and tells them how to get further.
        if (FindInChain<InferenceBackendException>(ex) is { } backend)
        {
            return backend.Message;
        }

        // A failure the local route could not recover from keeps the local-specific
        // wording, because "reaching the AI provider's endpoint" is wrong for someone who
        // never left their machine.
        if (LocalRouteFailure.Find(ex) is { } localRoute)
        {
            return localRoute.Message;
        }

        // The model wrote its tool call as plain text, so the file was never opened.
        // This is checked before the generic classification so a task-shape failure isn't
        // shown as an outage with an "Open Settings" suggestion.
        if (FindInChain<LeakedToolCallMarkupException>(ex) is { } leaked)
        {
            return leaked.Message;
        }

        if (FindInChain<StepLimitReachedException>(ex) is { } stepLimit)
        {
            return stepLimit.Message;
        }

        ErrorClass cls = Classify(ex);
        return cls switch
        {
            ErrorClass.Cancelled => RequestCancelled,
            ErrorClass.Network => NetworkUnavailable,
            ErrorClass.CutOff => AnswerCutOff,
            ErrorClass.Exhausted => ProviderExhausted,
            ErrorClass.MalformedJson => ModelResponseMalformed,
            _ => GenericFailure,
        };
    }

    /// <summary>
    /// The answer-stage plan failure reason for a turn whose plan step failed.
    /// Returns <c>"leaked_tool_call_markup"</c> when the captured failure carries the runtime's
    /// leaked-tool-call shape. The review shows it under its own heading, so the user sees that the
    /// model never opened their file, not just that the answer is "incomplete".
    /// Returns <c>null</c> for every other cause. The returned strings are deliberately the
    /// same values as <see cref="CliAnswerFailure.PlanFailureReason"/> and the desktop
    /// ExecutionOutcome's, so the three surfaces share one vocabulary.
    /// </summary>
    internal static string? AnswerStageFailureReason(Exception ex)
        => FindInChain<LeakedToolCallMarkupException>(ex) is not null
            ? "leaked_tool_call_markup"
            : null;

    /// <summary>
    /// Whether the failure is the agent's step ceiling. Every surface can then say
    /// the one true thing: a limit this high means the task is the problem, and retrying or
    /// lowering the setting would not help.
    /// </summary>
    internal static bool IsStepLimit(Exception ex)
        => FindInChain<StepLimitReachedException>(ex) is not null;

    /// <summary>
    /// Classifies the failure by walking the inner-exception chain. An aggregate is flattened
    /// first, and its message is checked for the providers-exhausted markers.
    /// </summary>
    private static ErrorClass Classify(Exception ex)
    {
        // An AggregateException shows up when an awaited task's failure is rethrown through
        // .GetAwaiter().GetResult() or a provider fallback. Exhausted fallbacks
        // are recognised from its message. A single leaf is classified on its own.
        if (ex is AggregateException aggregate)
        {
            AggregateException flat = aggregate.Flatten();
            if (flat.InnerExceptions.Count > 0)
            {
                if (flat.Message.Contains("providers exhausted", StringComparison.OrdinalIgnoreCase)
                    || flat.Message.Contains("cannot fall back", StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorClass.Exhausted;
                }
                if (flat.InnerExceptions.Count == 1)
                {
                    return Classify(flat.InnerExceptions[0]);
                }
            }
        }

        // Walk the inner exception chain from the outermost. Keeps the first *specific* match:
        //   AggregateException (IronHive's thread join)
        //   -> AggregateException (subscriber's fire-and-forget)
        //   -> ProviderResponseException (inside IronHive)
        //   -> HttpRequestException (transport) -> OperationCanceledException (cancel)

        for (Exception? step = ex; step is not null; step = step.InnerException)
        {
            switch (step)
            {
                case OperationCanceledException:
                    return ErrorClass.Cancelled;
                case IronHive.Abstractions.Exceptions.ProviderResponseException
                    when step.InnerException is not (OperationCanceledException or HttpRequestException):
                    // A response cut off mid-answer arrives as one of these. So it is classified
                    // as the interruption it reports, ABOVE the generic HTTP branch.
                    return ErrorClass.CutOff;
                case System.Text.Json.JsonException:
                    return ErrorClass.MalformedJson;
                default:
                    break;
            }

            // A truncated body can surface as a raw transport drop before the driver's own
            // wrapping runs. For example, LM Studio abandoning a generation mid-stream drops
            // the connection. Without this branch the user was told to "open Settings and use
            // Test connection", which is true only for an endpoint outage.
            if (DalraDex.Net.DroppedConnection.Is(step))
            {
                return ErrorClass.CutOff;
            }

            if (step is HttpRequestException)
            {
                return ErrorClass.Network;
            }
        }

        return ErrorClass.Unknown;
    }

    /// <summary>Walks the flattened aggregate leaves and the inner-exception chain, searching for <typeparamref name="T"/>.</summary>
    private static T? FindInChain<T>(Exception ex) where T : Exception
    {
        if (ex is AggregateException aggregate)
        {
            foreach (Exception leaf in aggregate.Flatten().InnerExceptions)
            {
                if (FindInChain<T>(leaf) is { } inner)
                {
                    return inner;
                }
            }
        }

        for (Exception? step = ex; step is not null; step = step.InnerException)
        {
            if (step is T match)
            {
                return match;
            }
        }

        return null;
    }

    private enum ErrorClass
    {
        Unknown = 0,
        Cancelled,
        Network,
        CutOff,
        Exhausted,
        MalformedJson,
    }
}
