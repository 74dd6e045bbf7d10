namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Outcome of classifying a provider exception.
/// </summary>
public enum ErrorCategory
{
    /// <summary>
    /// 5xx / 429 / network / timeout — retry the primary with backoff.
    /// </summary>
    Transient,

    /// <summary>
    /// 402 / 429-quota / explicit quota signals — switch permanently to the
    /// fallback because requests will keep failing.
    /// </summary>
    RateLimited,

    /// <summary>
    /// 400 invalid_request, 404 model not found, other client errors — don't
    /// retry, switch to fallback immediately.
    /// </summary>
    Fatal,
}
