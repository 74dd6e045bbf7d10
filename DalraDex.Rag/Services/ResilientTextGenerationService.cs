using System.Net;
using System.Runtime.ExceptionServices;
using DalraDex.Net;
using Flux.Abstractions;
using FluxImprover.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Decorator for <see cref="ITextGenerationService"/> that retries transient failures
/// (HTTP 408, 502, 503, 504, dropped connections, timeouts) with exponential backoff.
///
/// When a fallback is supplied, a streaming call whose primary fails falls through to
/// the fallback instead of surfacing the failure — but only <i>before</i> the consumer
/// has seen any tokens; once tokens have flowed, the failure is surfaced so the
/// consumer learns the response is partial rather than spliced with a fallback's
/// answer. A truncated completion is never replaced by the fallback.
/// </summary>
public sealed partial class ResilientTextGenerationService : ITextGenerationService
{
    private readonly ITextGenerationService _primary;
    private readonly ITextGenerationService? _fallback;
    private readonly ILogger<ResilientTextGenerationService> _logger;
    private const int MaxRetries = 3;
    private static readonly TimeSpan[] BackoffIntervals =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(16)
    ];

    /// <summary>
    /// Initializes a new instance of the <see cref="ResilientTextGenerationService"/> class.
    /// </summary>
    /// <param name="primary">The remote primary that owns retry and backoff for transient failures.</param>
    /// <param name="fallback">The local last-resort tier consulted when a streaming call's primary fails before yielding any token.</param>
    /// <param name="logger">The log sink. Fallback is logged at <see cref="LogLevel.Warning"/> so a healthy local-first stack is distinguishable from a quiet remote-only one.</param>
    public ResilientTextGenerationService(
        ITextGenerationService primary,
        ITextGenerationService? fallback,
        ILogger<ResilientTextGenerationService> logger)
    {
        // Only the primary is required. A null fallback means a streaming failure surfaces as it
        // is.
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> CompleteAsync(
        string prompt,
        CompletionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The non-streaming path retries the primary only. The fallback is never consulted here.
        return await CallWithRetryAsync(_primary, prompt, options, cancellationToken);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<string> CompleteStreamingAsync(
        string prompt,
        CompletionOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Exception? primaryFailure = null;

        // Streaming calls are not retried. A primary failure either moves to the fallback or
        // propagates. This enumerator stays undisposed until the whole method ends, including
        // while the fallback streams.
        await using var enumerator = _primary
            .CompleteStreamingAsync(prompt, options, cancellationToken)
            .GetAsyncEnumerator(cancellationToken);

        // yieldToConsumer is true the moment the consumer is holding a token the
        // primary produced. From that point a fallback would splice a second answer
        // onto a partial first, so the failure is surfaced instead.
        var yieldToConsumer = false;
        while (true)
        {
            bool hasNext;
            try
            {
                // A failure propagates from here unchanged after the first token, with no
                // fallback, on cancellation, or on truncation.
                hasNext = await enumerator.MoveNextAsync();
            }
            catch (Exception ex) when (!yieldToConsumer && _fallback is not null
                && !cancellationToken.IsCancellationRequested
                // A truncated completion is surfaced, not replaced by the fallback.
                && ex is not TextCompletionTruncatedException)
            {
                LogFallback(_logger, ex.Message);
                primaryFailure = ex;
                // The break is the only way out of this loop that reaches the fallback. Every
                // other exit either ends the stream or propagates the exception.
                break;
            }

            if (!hasNext)
            {
                yield break;
            }

            yieldToConsumer = true;
            yield return enumerator.Current;
        }

        if (_fallback is null || primaryFailure is null)
        {
            yield break;
        }

        var fallbackYielded = false;
        await using var fallback = _fallback
            .CompleteStreamingAsync(prompt, options, cancellationToken)
            .GetAsyncEnumerator(cancellationToken);
        while (true)
        {
            bool hasNext;
            try
            {
                hasNext = await fallback.MoveNextAsync();
            }
            catch (Exception ex) when (!fallbackYielded && !cancellationToken.IsCancellationRequested)
            {
                // The local tier is a last resort: if it fails too, report the
                // primary's failure rather than the fallback's. The consumer asked
                // for the remote path and the profile names it; a local-only error
                // would point at a process the profile never selected.
                LogFallbackFailed(_logger, ex.Message);
                // Rethrowing through ExceptionDispatchInfo keeps the primary's original stack
                // trace.
                ExceptionDispatchInfo.Capture(primaryFailure).Throw();
                // This line never runs. It lets the catch end in a throw, so hasNext counts as
                // assigned.
                throw;
            }

            if (!hasNext)
            {
                yield break;
            }

            // Once a fallback token is out, a later fallback failure propagates as its own
            // exception.
            fallbackYielded = true;
            yield return fallback.Current;
        }
    }

    private static async Task<string> CallWithRetryAsync(
        ITextGenerationService service,
        string prompt,
        CompletionOptions? options,
        CancellationToken ct)
    {
        Exception? lastException = null;

        // Attempts run from 0 to MaxRetries, giving four calls. The three waits of 1, 4 and 16
        // seconds total at most 21 seconds.
        for (var attempt = 0; attempt <= MaxRetries; attempt++)
        {
            try
            {
                if (attempt > 0)
                {
                    // This bound keeps the last interval if MaxRetries ever exceeds the table
                    // length.
                    var delay = attempt - 1 < BackoffIntervals.Length
                        ? BackoffIntervals[attempt - 1]
                        : BackoffIntervals[^1];
                    // A cancelled token makes the delay throw. The catch filter lets that pass
                    // without a retry.
                    await Task.Delay(delay, ct);
                }

                return await service.CompleteAsync(prompt, options, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastException = ex;

                if (!IsTransient(ex))
                {
                    throw;
                }
            }
        }

        // This is reached only after the final attempt failed transiently.
        throw lastException!;
    }

    private static bool IsTransient(Exception ex)
    {
        // Remote-LLM errors arrive either bare (HttpRequestException) or wrapped
        // with the HttpRequestException preserved as InnerException. Walk the chain.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // The first HttpRequestException carrying a status decides the outcome. For example, a
            // 500 returns false even if a deeper cause is a dropped connection.
            if (current is HttpRequestException httpEx && httpEx.StatusCode.HasValue)
            {
                var code = httpEx.StatusCode.Value;
                return code is HttpStatusCode.RequestTimeout          // 408
                              or HttpStatusCode.BadGateway            // 502
                              or HttpStatusCode.ServiceUnavailable    // 503
                              or HttpStatusCode.GatewayTimeout;       // 504
            }

            // A cut-off connection can surface at any level of the cause chain,
            // so each exception in it is checked.
            if (DroppedConnection.Is(current))
            {
                return true;
            }

            // A cancellation whose own token was never cancelled is a timeout rather than a caller
            // cancellation, so it is retried.
            if (current is TaskCanceledException tce && !tce.CancellationToken.IsCancellationRequested)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Warning level, so falling back stands out from a healthy remote-only run.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "LLM primary failed, falling back to local: {ErrorMessage}")]
    private static partial void LogFallback(ILogger logger, string errorMessage);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The local fallback could not answer either ({ErrorMessage}) — reporting the primary's failure, which is the provider the profile names")]
    private static partial void LogFallbackFailed(ILogger logger, string errorMessage);
}
