using System.Net.Http;
using System.Text.Json;
using LMSupply.Exceptions;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Turns backend exceptions into messages a person can act on, instead of raw
/// exception text that can carry the inner exception list of an
/// <c>AggregateException</c>. Anything not recognised falls back to a generic
/// message; we would rather say too little than leak internals.
/// </summary>
internal static class ChatErrorMessageSanitizer
{
    internal const string ModelResponseMalformed =
        "The model returned a malformed response. Please try again.";

    internal const string ProviderExhausted =
        "The AI provider isn't reachable (no backup responded either). " +
        "Open Settings and use \"Test connection\" to check the endpoint.";

    internal const string NetworkUnavailable =
        "Couldn't reach the AI provider's endpoint. Open Settings and use " +
        "\"Test connection\" to check it.";

    internal const string RequestCancelled = "The request was cancelled.";

    internal const string GenericFailure =
        "The chat request failed. Try again in a moment; if it keeps failing, restart Filer.";

    public static string SanitizeForUser(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Specific exceptions carry a message worth showing whole. Generic
        // faults must not surface verbatim: an AggregateException message
        // embeds the inner exception list.

        // A backend failure is reported with the library's own message,
        // wherever it sits in the exception chain.
        var backend = FindInChain<InferenceBackendException>(ex);
        // Checked in this order, so when several of these types sit in one chain, a backend
        // exception wins over an exited worker, and both win over a completion failure.
        if (backend is not null)
        {
            return backend.Message;
        }

        // The local worker exited rather than answering.
        if (FindInChain<InferenceBackendExitedException>(ex) is not null)
        {
            return "The local model stopped while it was answering. Try again — it restarts on the next request.";
        }

        // A completion failure already carries a message meant for the person.
        var completion = FindInChain<AgentStackCompletionException>(ex);
        if (completion is not null)
        {
            return completion.Message;
        }

        return Classify(ex) switch
        {
            // The request was cancelled; say so instead of "A task was canceled."
            ErrorClass.Cancelled => RequestCancelled,

            ErrorClass.Network => NetworkUnavailable,

            // Every provider, including the fallbacks, failed.
            ErrorClass.Exhausted => ProviderExhausted,

            // The model's output could not be parsed as JSON. Distinct from
            // "all providers down".
            ErrorClass.MalformedJson => ModelResponseMalformed,

            _ => GenericFailure,
        };
    }

    /// <summary>
    /// Searches every inner exception of an aggregate first, flattened and depth first, and only
    /// then walks the InnerException chain. The first match wins. For an AggregateException, that
    /// walk starts at its first inner exception.
    /// </summary>
    private static T? FindInChain<T>(Exception ex) where T : Exception
    {
        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                if (FindInChain<T>(inner) is { } hit) return hit;
            }
        }
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is T typed) return typed;
        }
        return null;
    }

    private static ErrorClass Classify(Exception ex)
    {
        if (ex is AggregateException aggregate)
        {
            var flattened = aggregate.Flatten();
            if (flattened.InnerExceptions.Count > 0)
            {
                // The flattened message includes the inner messages, so an exhaustion phrase
                // raised at any depth is matched here.
                var message = flattened.Message;
                if (message.Contains("providers exhausted", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("cannot fall back", StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorClass.Exhausted;
                }

                // A single inner exception is classified as if it were thrown alone. With several,
                // the walk below only reaches the first one's chain.
                if (flattened.InnerExceptions.Count == 1)
                {
                    return Classify(flattened.InnerExceptions[0]);
                }
            }
        }

        for (var current = ex; current is not null; current = current.InnerException)
        {
            // The chain is checked from the outermost exception inward, and cancellation comes
            // before the other two at each level. So a cancel wrapping an HTTP failure reads as
            // cancelled. TaskCanceledException derives from OperationCanceledException and lands
            // here too.
            if (current is OperationCanceledException) return ErrorClass.Cancelled;
            if (current is JsonException) return ErrorClass.MalformedJson;
            if (current is HttpRequestException) return ErrorClass.Network;
        }

        return ErrorClass.Unknown;
    }

    private enum ErrorClass
    {
        Unknown,
        Cancelled,
        Network,
        Exhausted,
        MalformedJson,
    }
}
