namespace DalraDex.Rag.Services;

/// <summary>
/// Single serialization mapping for retrieval health. Every layer that renders <c>retrievalStatus</c>
/// uses <see cref="For"/> so the same enum value always maps to the same wire string.
/// Any value without its own arm is reported as <c>ok</c>.
/// </summary>
public static class RetrievalStatusWire
{
    public static string For(RetrievalStatus status) => status switch
    {
        RetrievalStatus.Empty => "empty",
        RetrievalStatus.TimedOut => "timeout",
        RetrievalStatus.Error => "error",
        RetrievalStatus.NothingRelevant => "nothing_relevant",
        _ => "ok",
    };
}

public sealed class ChatResult
{
    public string Content { get; init; } = string.Empty;
    public IReadOnlyList<ChatSource> Sources { get; init; } = [];

    /// <summary>
    /// Retrieval health surfaced to callers. Success/failure is encoded here — never a sentinel
    /// string in <see cref="Content"/> matched by consumers.
    /// </summary>
    public RetrievalStatus RetrievalStatus { get; init; }
}

public sealed class ChatSource
{
    public string SourcePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int ChunkIndex { get; init; }
    public string Snippet { get; init; } = string.Empty;
    public float Score { get; init; }

    /// <summary>
    /// ScopePath the source file is bound to, when one is known. Null when unknown.
    /// </summary>
    public string? ScopePath { get; init; }
}

public sealed class StreamingChatResult
{
    public StreamingChatResult(
        IReadOnlyList<ChatSource> sources,
        IAsyncEnumerable<string> tokens,
        RetrievalStatus retrievalStatus = RetrievalStatus.Ok)
    {
        Sources = sources;
        Tokens = tokens;
        RetrievalStatus = retrievalStatus;
    }

    public IReadOnlyList<ChatSource> Sources { get; }
    public IAsyncEnumerable<string> Tokens { get; }

    /// <summary>
    /// The turn's retrieval health, exposed on the streaming path where the result is not
    /// produced in a single terminal step.
    /// </summary>
    public RetrievalStatus RetrievalStatus { get; }
}

/// <summary>
/// One prior conversation exchange that the CALLER owns and supplies explicitly. The RAG
/// layer never stores or scopes conversation state on its own; each surface threads its own history.
/// </summary>
/// <param name="Role"><see cref="PriorTurn.User"/> (the user's content) or <see cref="PriorTurn.Assistant"/>
/// (the model's content).</param>
/// <param name="Text">The turn text.</param>
public sealed record PriorTurn(string Role, string Text)
{
    public const string User = "user";
    public const string Assistant = "assistant";
}
