using System.Net.Http;
using System.Text.Json;

namespace DalraDex.Rag.Media;

/// <summary>
/// Asks download questions under a time bound. A question that cannot be answered in time is
/// "declined now", not "never asked again".
/// </summary>
internal static class DownloadQuestions
{
    /// <summary>
    /// Bounds one question call.
    /// </summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long to wait before asking again after a question went unanswered.</summary>
    internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Runs question with a token that trips at timeout or on caller cancellation. A question that
    /// ignores the token still ends with TimeoutException from WaitAsync.
    /// </summary>
    internal static async Task<T> AskAsync<T>(
        Func<CancellationToken, Task<T>> question,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(timeout);

        // A question that ignores its token would otherwise stall forever.
        return await question(bounded.Token).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Caller cancellation returns false, so it propagates instead of being treated as unanswered.
    /// </summary>
    internal static bool IsUnanswerable(Exception ex, CancellationToken cancellationToken) =>
        // Network, file, parse, model and timeout failures count as unanswered.
        ex is IOException or HttpRequestException or UnauthorizedAccessException
            or JsonException or LMSupply.Exceptions.ModelNotFoundException
            or LMSupply.Exceptions.ModelDownloadException or TimeoutException ||
        // A cancellation that did not come from the caller is the time bound.
        (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);
}

/// <summary>
/// Remembers the download size answered for each acquisition key. A non-positive answer is a
/// decline and is not remembered; an unanswered question is not asked again until
/// <see cref="DownloadQuestions.DefaultRetryDelay"/> has passed.
/// </summary>
internal sealed class RememberedDownloadSizes
{
    /// <summary>
    /// Only positive answers are stored, and keys match case-insensitively.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _known =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// UTC ticks before which a key is not asked again. Entries are never removed; once a size is
    /// known, _known is checked first.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _retryAfterTicks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <returns>The remembered or answered size; null on a decline or while a retry is pending.</returns>
    internal async Task<long?> AskAsync(
        string key,
        Func<CancellationToken, Task<long>> question,
        TimeProvider clock,
        TimeSpan timeout,
        Action<Exception> onUnanswerable,
        CancellationToken cancellationToken)
    {
        if (_known.TryGetValue(key, out var known))
        {
            return known;
        }

        // A question that went unanswered is asked again only after the retry delay.
        if (_retryAfterTicks.TryGetValue(key, out var retryAfter) && clock.GetUtcNow().UtcTicks < retryAfter)
        {
            return null;
        }

        try
        {
            var gibibytes = await DownloadQuestions.AskAsync(question, timeout, cancellationToken)
                .ConfigureAwait(false);
            // A zero or negative answer is neither remembered nor delayed, so the next call asks
            // again at once.
            if (gibibytes <= 0)
            {
                return null;
            }
            _known[key] = gibibytes;
            return gibibytes;
        }
        catch (Exception ex) when (DownloadQuestions.IsUnanswerable(ex, cancellationToken))
        {
            // The caller gets null instead of an exception; the question is retried later.
            _retryAfterTicks[key] = (clock.GetUtcNow() + DownloadQuestions.DefaultRetryDelay).UtcTicks;
            // The retry time is already recorded, so an exception thrown here still leaves the
            // delay in place.
            onUnanswerable(ex);
            return null;
        }
    }
}
