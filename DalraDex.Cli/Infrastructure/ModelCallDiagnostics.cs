/*
 * Holds the size and shape of each model call, never the message text. ModelCallRequest.From
 * derives the request shape from the messages and options sent, and ModelCallOutcome carries that
 * request together with the result counts, timing and fault.
 */
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

// モデル呼び出しの形状を記録するための値。本文は持たず、
// 型・件数・終端・時間・要求の形状だけを持つ。

/// <summary>
/// モデル呼び出し 1 回の結果の形状（読み取り専用）。
/// <see cref="IsEmpty"/> は失敗ではなく、本文も tool 呼び出しもない応答を表す。
/// </summary>
internal readonly record struct ModelCallOutcome
{
    public required long Ordinal { get; init; }
    public required string Provider { get; init; }
    public string? Model { get; init; }
    public required int TextChars { get; init; }
    public required int ToolCalls { get; init; }
    public string? FinishReason { get; init; }
    public long? OutputTokens { get; init; }
    public required long ElapsedMs { get; init; }
    public ModelCallRequest Request { get; init; }
    public string? Faulted { get; init; }
    /// <summary>
    /// IsEmpty is false whenever Faulted is set, so a failed call with no output is counted as
    /// faulted, not empty.
    /// </summary>
    public bool IsEmpty => Faulted is null && TextChars == 0 && ToolCalls == 0;
}

/// <summary>
/// モデルへ送る要求の形状（本文を渡さない。文字数・件数だけ）。
/// Reasoning は要求に指定された effort の名前で、指定がなければ null。
/// </summary>
internal readonly record struct ModelCallRequest
{
    public int SystemChars { get; init; }
    public int Messages { get; init; }
    public int Tools { get; init; }
    public string? Reasoning { get; init; }

    /// <summary>
    /// For example, 20 characters of Instructions plus one system message with 30 characters of
    /// text give SystemChars 50. Null text counts as 0 and non-text contents are ignored. Messages
    /// counts every message, system ones included. With null options the instructions count as 0,
    /// Tools is 0 and Reasoning is null.
    /// </summary>
    internal static ModelCallRequest From(
        IReadOnlyCollection<ChatMessage> messages, ChatOptions? options) => new()
    {
        // Instructions と System ロールのメッセージ本文の両方を数える。
        SystemChars = (options?.Instructions?.Length ?? 0)
            + messages
                .Where(message => message.Role == ChatRole.System)
                .SelectMany(message => message.Contents)
                .OfType<TextContent>()
                .Sum(c => c.Text?.Length ?? 0),
        Messages = messages.Count,
        Tools = options?.Tools?.Count ?? 0,
        Reasoning = options?.Reasoning?.Effort?.ToString(),
    };
}
