// A small replacement of the LMSupply package, which no registry here serves: the chat types its generator speaks.
using System.Text.Json;

namespace LMSupply.Generator.Models;

public enum ChatRole
{
    System,
    Developer,
    User,
    Assistant,
    Tool,
}

public sealed record ChatToolCall(string Id, string FunctionName, string Arguments);

public sealed record ChatToolDefinition(string Name, string Description, JsonElement? Parameters);

public sealed class ChatMessage
{
    public ChatMessage(ChatRole role, string? content)
    {
        Role = role;
        Content = content;
    }

    public ChatRole Role { get; }

    public string? Content { get; }

    /// <summary>For a tool result: the call it answers.</summary>
    public string? ToolCallId { get; private init; }

    /// <summary>For an assistant turn that called tools.</summary>
    public IReadOnlyList<ChatToolCall>? ToolCalls { get; private init; }

    public static ChatMessage ToolResult(string callId, string content)
        => new(ChatRole.Tool, content) { ToolCallId = callId };

    public static ChatMessage AssistantToolCalls(IReadOnlyList<ChatToolCall> toolCalls)
        => new(ChatRole.Assistant, null) { ToolCalls = toolCalls };
}

public enum ThinkingMode
{
    Auto,
    Enabled,
    Disabled,
}

public sealed class ToolChoice
{
    private ToolChoice(string mode, string? functionName = null)
    {
        Mode = mode;
        FunctionName = functionName;
    }

    public static ToolChoice Auto { get; } = new("auto");

    public static ToolChoice Required { get; } = new("required");

    public static ToolChoice None { get; } = new("none");

    /// <summary>auto, required, none or function.</summary>
    public string Mode { get; }

    public string? FunctionName { get; }

    public static ToolChoice Function(string name) => new("function", name);
}

public sealed class GenerationOptions
{
    public int? MaxTokens { get; set; }

    public float? Temperature { get; set; }

    public float? TopP { get; set; }

    public float? FrequencyPenalty { get; set; }

    public float? PresencePenalty { get; set; }

    public int? Seed { get; set; }

    public List<ChatToolDefinition>? Tools { get; set; }

    public ToolChoice? ToolChoice { get; set; }

    public bool FilterReasoningTokens { get; set; }

    public bool ExtractReasoningTokens { get; set; }

    public ThinkingMode Thinking { get; set; }
}

public sealed class ChatTokenUsage
{
    public int PromptTokens { get; init; }

    public int CompletionTokens { get; init; }

    public int TotalTokens => PromptTokens + CompletionTokens;
}

public sealed class GenerationTimings
{
    public TimeSpan? PromptDuration { get; init; }

    public double? CompletionTokensPerSecond { get; init; }

    public int? CachedPromptTokens { get; init; }
}

public sealed record PromptProgress(int ProcessedTokens, int TotalTokens);

/// <summary>A piece of a streamed tool call; pieces with one index belong to one call.</summary>
public sealed record ToolCallDelta(int Index, string? Id, string? Name, string? Arguments);

public sealed class ChatStreamChunk
{
    public string? Text { get; init; }

    public string? ReasoningDelta { get; init; }

    public IReadOnlyList<ToolCallDelta>? ToolCalls { get; init; }

    public string? FinishReason { get; init; }

    public ChatTokenUsage? Usage { get; init; }

    public GenerationTimings? Timings { get; init; }

    public PromptProgress? PromptProgress { get; init; }
}

public sealed class TextStreamChunk
{
    public string Text { get; init; } = string.Empty;

    public string? FinishReason { get; init; }
}

public sealed class GenerationResult
{
    public string Text { get; init; } = string.Empty;

    public string? FinishReason { get; init; }

    public ChatTokenUsage? Usage { get; init; }
}

public sealed class ChatCompletionResult
{
    public string? Content { get; init; }

    public IReadOnlyList<ChatToolCall> ToolCalls { get; init; } = [];

    public bool HasToolCalls => ToolCalls.Count > 0;

    public string? FinishReason { get; init; }

    public ChatTokenUsage? Usage { get; init; }
}
