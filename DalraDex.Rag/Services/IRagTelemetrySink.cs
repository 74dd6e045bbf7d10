namespace DalraDex.Rag.Services;

/// <summary>
/// The consumers' only quality signal in privacy mode. Deliberately low-level and payload-free.
/// </summary>
public interface IRagTelemetrySink
{
    /// <summary>A scoped retrieval found nothing. Scope depth and query length only; no query.</summary>
    void OnRagZeroHit(int scopeDepth, int queryLength);

    /// <summary>A retrieval's latency, so the p95 the product is held to is measurable in the field.</summary>
    void OnRagRetrievalMs(double elapsedMs, int hitCount);

    /// <summary>A model download has ended. Names, digest, and reason only.</summary>
    void OnModelDownloadEnded(ModelDownloadEnding ending);

    /// <summary>The sink that observes nothing. Keeps callers free of null checks.</summary>
    public static readonly IRagTelemetrySink Null = new NullSink();

    /// <summary>
    /// Every member is an empty body, so calls through Null never throw. Callers can report
    /// unconditionally, even with no sink configured.
    /// </summary>
    private sealed class NullSink : IRagTelemetrySink
    {
        public void OnRagZeroHit(int scopeDepth, int queryLength)
        {
        }

        public void OnRagRetrievalMs(double elapsedMs, int hitCount)
        {
        }

        public void OnModelDownloadEnded(ModelDownloadEnding ending)
        {
        }
    }
}
