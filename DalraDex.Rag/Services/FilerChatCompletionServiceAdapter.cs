using FluxImprover.Services;

namespace DalraDex.Rag.Services;

/// <summary>
/// Marks a FluxImprover text-generation service as callable through the chat completion contract.
///
/// The RAG prompt is already composed by the time the LLM backend is called, so the
/// text-generation service is exposed as-is without any extra system-prompt envelope.
/// </summary>
public sealed class FilerChatCompletionServiceAdapter : IChatCompletionService, IDisposable
{
    public FilerChatCompletionServiceAdapter(ITextGenerationService completionService)
    {
        CompletionService = completionService;
    }

    public ITextGenerationService CompletionService { get; }

    /// <summary>
    /// The adapter owns the wrapped service. Disposing the adapter disposes that service whenever
    /// it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        (CompletionService as IDisposable)?.Dispose();
    }
}
