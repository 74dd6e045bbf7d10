using FluxImprover.Services;

namespace DalraDex.Rag.Services;

/// <summary>The chat completion contract: the text-generation service chat answers go through.</summary>
public interface IChatCompletionService
{
    ITextGenerationService CompletionService { get; }
}

/// <summary>
/// Completes a prompt through the agent stack, for routes whose vendor speaks its own wire
/// (implemented by the host).
/// </summary>
public interface IAgentStackCompletion
{
    Task<string> CompleteAsync(
        ResolvedChatRoute route,
        string prompt,
        CompletionOptions? options,
        IReadOnlyList<string> imageDataUrls,
        bool pinned,
        CancellationToken cancellationToken);
}

/// <summary>The host's view of what is memorized: the source paths of the vault's entries.</summary>
public interface IKnowledgeBaseFiles
{
    Task<IReadOnlyList<string>> ListFilePathsAsync(CancellationToken ct = default);
}

/// <summary>Whether the local reranker can run without a download.</summary>
public interface IRerankerAvailability
{
    bool ReadyWithoutDownload { get; }

    /// <summary>Forgets the cached answer, so the next read asks again.</summary>
    void Refresh();
}

/// <summary>Whether anything has been indexed yet, so the embedder warmup is worth running.</summary>
public interface IIndexedContentProbe
{
    bool HasIndexedContent();
}

/// <summary>Reads a stored provider secret bound to <paramref name="origin"/> (<c>FilerSecretStore.GetSecretFor</c>).</summary>
public delegate string? SecretLookup(string section, string key, string? origin);
