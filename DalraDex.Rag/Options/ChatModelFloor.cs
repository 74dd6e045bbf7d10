namespace DalraDex.Rag.Options;

/// <summary>
/// The weakest model the user accepts when the chat model is <c>"auto"</c>
/// (<see cref="FilerChatOptions.PreferredModelFloor"/>).
/// </summary>
public enum ChatModelFloor
{
    /// <summary>
    /// Reordering these members changes their underlying numeric values.
    /// </summary>
    KoreanQuality,
    ToolUseReliable,
    Balanced,
    Sufficient,
}
