namespace DalraDex.Rag.Services;

/// <summary>Where the embedder warmup stands (<see cref="EmbeddingWarmupState.Status"/>).</summary>
public enum EmbeddingWarmupStatus
{
    /// <summary>
    /// First member, so it is the enum's default (0); an unset status reads as NotStarted.
    /// </summary>
    NotStarted,
    Running,
    Completed,
    Failed,
    TimedOut,
    Skipped,
    SkippedNoContent,
    Disabled,
}
