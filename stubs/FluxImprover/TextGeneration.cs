// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
namespace FluxImprover.Services;

/// <summary>The text generator the improver's features run on (Filer supplies it).</summary>
public interface ITextGenerationService
{
    Task<string> CompleteAsync(string prompt, CompletionOptions? options = null, CancellationToken cancellationToken = default);

    IAsyncEnumerable<string> CompleteStreamingAsync(string prompt, CompletionOptions? options = null, CancellationToken cancellationToken = default);
}

public sealed record CompletionOptions
{
    public string? SystemPrompt { get; init; }

    public float? Temperature { get; init; }

    public int? MaxTokens { get; init; }

    /// <summary>Reasoning before the answer; null leaves it to the model.</summary>
    public ThinkingMode? Thinking { get; init; }
}

public enum ThinkingMode
{
    Auto,
    On,
    Off,

    /// <summary>Another name for <see cref="Off"/> (both are used by callers).</summary>
    Disabled = Off,
}
