// A small replacement of the LMSupply package, which no registry here serves: the generator's contract (its one model here is a stand-in).
using LMSupply.Generator.Models;

namespace LMSupply.Generator.Abstractions;

public interface ITextGenerator
{
    string ModelId { get; }

    IAsyncEnumerable<string> GenerateAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    Task<string> GenerateCompleteAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    Task<GenerationResult> GenerateCompleteResultAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    Task WarmupAsync(CancellationToken cancellationToken = default);

    Task<string> GenerateChatCompleteAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    Task<GenerationResult> GenerateChatCompleteResultAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    IAsyncEnumerable<string> GenerateChatAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    Task<ChatCompletionResult> GenerateChatWithToolsAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    IAsyncEnumerable<ChatStreamChunk> GenerateChatStreamAsync(IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default);

    IAsyncEnumerable<TextStreamChunk> GenerateStreamAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default);
}

public interface IGeneratorModel : ITextGenerator, IAsyncDisposable
{
    int MaxContextLength { get; }

    IChatFormatter ChatFormatter { get; }

    bool IsGpuActive { get; }

    IReadOnlyList<string> ActiveProviders { get; }

    ExecutionProvider RequestedProvider { get; }

    long? EstimatedMemoryBytes { get; }

    GeneratorModelInfo GetModelInfo();

    Task<int> CountTokensAsync(string text, CancellationToken cancellationToken = default);

    Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, CancellationToken cancellationToken = default);

    Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, GenerationOptions options, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<int>> TokenizeAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>Turns a conversation into the model's prompt text.</summary>
public interface IChatFormatter
{
    string FormatPrompt(IEnumerable<ChatMessage> messages);
}

public sealed class GgufMetadata
{
    public int? ContextLength { get; init; }
}

public sealed class SelectionDiagnostics
{
    public long? TotalVramBytes { get; init; }

    public long? FreeVramBytes { get; init; }

    public long? BudgetVramBytes { get; init; }

    public double? SafetyMargin { get; init; }

    public string? SelectionReason { get; init; }

    public bool EnvOverrideApplied { get; init; }
}

/// <summary>What was loaded: the file, its context window and how it was chosen.</summary>
public readonly record struct GeneratorModelInfo
{
    public string? ModelId { get; init; }

    public string? ModelPath { get; init; }

    public int? AdjustedContextLength { get; init; }

    public GgufMetadata? GgufMetadata { get; init; }

    public SelectionDiagnostics? Diagnostics { get; init; }

    public bool IsQuantizationSubstituted { get; init; }

    public string? RequestedFile { get; init; }

    public string? LoadedFile { get; init; }
}
