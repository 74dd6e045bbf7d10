using DalraDex.Rag.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Sessions;

/// <summary>Names chat sessions with the chat model when one is configured (AddFilerMcp registers it; the
/// routes that ask it for a title come with the session endpoints).</summary>
public sealed class SessionTitleService(ILogger<SessionTitleService> logger, IChatCompletionService? chat)
{
    internal ILogger Logger { get; } = logger;

    /// <summary>
    /// Null when no chat completion service is registered, so callers must cope with having no
    /// model.
    /// </summary>
    internal IChatCompletionService? Chat { get; } = chat;
}
