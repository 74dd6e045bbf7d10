// A small replacement of the LMSupply package, which no registry here serves. The generator is a plain stand-in model (no weights here): it repeats the last user message with the first lines of any document context, and answers "/call <tool> <json>" with that tool call, then with the tool's result.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LMSupply.Exceptions;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Models;

namespace LMSupply.Generator;

internal sealed partial class StandInGenerator(
    string modelId, string modelPath, int maxContextLength, int nativeContextLength, ExecutionProvider requestedProvider) : IGeneratorModel
{
    internal const string FirstLine = "[LMSupply stand-in model: no model weights here, so this answer only repeats what it was given]";
    private const int PerMessageTokens = 4;
    private const int ContextLines = 3;

    public string ModelId { get; } = modelId;

    public int MaxContextLength { get; } = maxContextLength;

    public IChatFormatter ChatFormatter { get; } = new PlainChatFormatter();

    public bool IsGpuActive => false;

    public IReadOnlyList<string> ActiveProviders { get; } = ["CPUExecutionProvider"];

    public ExecutionProvider RequestedProvider { get; } = requestedProvider;

    public long? EstimatedMemoryBytes => 0;

    public GeneratorModelInfo GetModelInfo() => new()
    {
        ModelId = ModelId,
        ModelPath = modelPath,
        AdjustedContextLength = MaxContextLength,
        GgufMetadata = new GgufMetadata { ContextLength = nativeContextLength },
        LoadedFile = Path.GetFileName(modelPath),
    };

    public Task WarmupAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Tokens here are whole words and single punctuation marks, so counts differ from those of a
    /// model's subword tokenizer, which usually splits rarer words into several tokens.
    /// </summary>
    public Task<int> CountTokensAsync(string text, CancellationToken cancellationToken = default)
        => Task.FromResult(TextUnits.Tokens(text).Count);

    public Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, CancellationToken cancellationToken = default)
        => Task.FromResult(Count(messages));

    public Task<int> CountTokensAsync(IEnumerable<ChatMessage> messages, GenerationOptions options, CancellationToken cancellationToken = default)
        => Task.FromResult(Count(messages)
            + (options.Tools?.Sum(t => TextUnits.Tokens(t.Name + " " + t.Description + " " + t.Parameters?.GetRawText()).Count) ?? 0));

    /// <summary>
    /// Each id is a hash of the word or mark modulo 50000, not an entry of a model vocabulary as a
    /// real tokenizer's ids are, so equal words share an id and different words can collide.
    /// </summary>
    public Task<IReadOnlyList<int>> TokenizeAsync(string text, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<int>>(TextUnits.Tokens(text).Select(m => (int)(TextUnits.Hash(m.Value) % 50000)).ToList());

    public async IAsyncEnumerable<ChatStreamChunk> GenerateChatStreamAsync(
        IEnumerable<ChatMessage> messages, GenerationOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        var list = messages.ToList();
        var promptTokens = Count(list);
        if (promptTokens > MaxContextLength)
        {
            throw new ContextLengthExceededException(promptTokens, MaxContextLength);
        }
        yield return new ChatStreamChunk { PromptProgress = new PromptProgress(promptTokens, promptTokens) };
        var promptDone = Stopwatch.GetElapsedTime(started);

        var reply = Answer(list, options);
        var completionTokens = 0;
        string finish;
        if (reply.Call is { } call)
        {
            completionTokens = TextUnits.Tokens(call.FunctionName + " " + call.Arguments).Count;
            yield return new ChatStreamChunk { ToolCalls = [new ToolCallDelta(0, call.Id, call.FunctionName, call.Arguments)] };
            finish = "tool_calls";
        }
        else
        {
            finish = "stop";
            foreach (Match piece in Piece().Matches(reply.Text))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tokens = TextUnits.Tokens(piece.Value).Count;
                if (options?.MaxTokens is { } max && completionTokens + tokens > max)
                {
                    finish = "length";
                    break;
                }
                completionTokens += tokens;
                await Task.Yield();
                yield return new ChatStreamChunk { Text = piece.Value };
            }
        }

        var decode = Stopwatch.GetElapsedTime(started) - promptDone;
        yield return new ChatStreamChunk
        {
            FinishReason = finish,
            Usage = new ChatTokenUsage { PromptTokens = promptTokens, CompletionTokens = completionTokens },
            Timings = new GenerationTimings
            {
                PromptDuration = promptDone,
                CompletionTokensPerSecond = decode.TotalSeconds > 0 ? completionTokens / decode.TotalSeconds : null,
            },
        };
    }

    public async Task<ChatCompletionResult> GenerateChatWithToolsAsync(
        IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var text = new StringBuilder();
        var calls = new List<ChatToolCall>();
        ChatStreamChunk? last = null;
        await foreach (var chunk in GenerateChatStreamAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            text.Append(chunk.Text);
            calls.AddRange(chunk.ToolCalls?.Select(d => new ChatToolCall(d.Id!, d.Name!, d.Arguments ?? "{}")) ?? []);
            last = chunk;
        }
        return new ChatCompletionResult
        {
            Content = text.Length > 0 ? text.ToString() : null,
            ToolCalls = calls,
            FinishReason = last?.FinishReason,
            Usage = last?.Usage,
        };
    }

    public async Task<GenerationResult> GenerateChatCompleteResultAsync(
        IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var result = await GenerateChatWithToolsAsync(messages, options, cancellationToken).ConfigureAwait(false);
        var text = result.Content ?? string.Join('\n', result.ToolCalls.Select(c => $"{c.FunctionName} {c.Arguments}"));
        return new GenerationResult { Text = text, FinishReason = result.FinishReason, Usage = result.Usage };
    }

    public async Task<string> GenerateChatCompleteAsync(
        IEnumerable<ChatMessage> messages, GenerationOptions? options = null, CancellationToken cancellationToken = default)
        => (await GenerateChatCompleteResultAsync(messages, options, cancellationToken).ConfigureAwait(false)).Text;

    public async IAsyncEnumerable<string> GenerateChatAsync(
        IEnumerable<ChatMessage> messages, GenerationOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var chunk in GenerateChatStreamAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            if (!string.IsNullOrEmpty(chunk.Text))
            {
                yield return chunk.Text;
            }
        }
    }

    public IAsyncEnumerable<string> GenerateAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default)
        => GenerateChatAsync([new ChatMessage(ChatRole.User, prompt)], options, cancellationToken);

    public async IAsyncEnumerable<TextStreamChunk> GenerateStreamAsync(
        string prompt, GenerationOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var chunk in GenerateChatStreamAsync([new ChatMessage(ChatRole.User, prompt)], options, cancellationToken).ConfigureAwait(false))
        {
            if (!string.IsNullOrEmpty(chunk.Text) || chunk.FinishReason is not null)
            {
                yield return new TextStreamChunk { Text = chunk.Text ?? string.Empty, FinishReason = chunk.FinishReason };
            }
        }
    }

    public Task<string> GenerateCompleteAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default)
        => GenerateChatCompleteAsync([new ChatMessage(ChatRole.User, prompt)], options, cancellationToken);

    public Task<GenerationResult> GenerateCompleteResultAsync(string prompt, GenerationOptions? options = null, CancellationToken cancellationToken = default)
        => GenerateChatCompleteResultAsync([new ChatMessage(ChatRole.User, prompt)], options, cancellationToken);

    private static int Count(IEnumerable<ChatMessage> messages)
        => messages.Sum(m => PerMessageTokens + TextUnits.Tokens(m.Content ?? string.Empty).Count
            + (m.ToolCalls?.Sum(c => TextUnits.Tokens(c.FunctionName + " " + c.Arguments).Count) ?? 0));

    private readonly record struct Reply(string Text, ChatToolCall? Call);

    /// <summary>The stand-in's whole decision: a tool call, a tool's result, or the echo.</summary>
    private static Reply Answer(IReadOnlyList<ChatMessage> messages, GenerationOptions? options)
    {
        var lastUser = -1;
        for (var i = messages.Count - 1; i >= 0 && lastUser < 0; i--)
        {
            lastUser = messages[i].Role == ChatRole.User ? i : -1;
        }
        var said = lastUser >= 0 ? messages[lastUser].Content ?? string.Empty : string.Empty;

        if (CallCommand().Match(said.Trim()) is { Success: true } command
            && options?.ToolChoice?.Mode != "none"
            && options?.Tools?.Any(t => t.Name == command.Groups[1].Value) == true
            && IsJson(command.Groups[2].Value is { Length: > 0 } a ? a : "{}"))
        {
            var name = command.Groups[1].Value;
            var results = messages.Skip(lastUser + 1).Where(m => m.Role == ChatRole.Tool).ToList();
            if (results.Count > 0)
            {
                return new Reply($"{FirstLine}\nThe tool {name} returned:\n{string.Join("\n", results.Select(r => r.Content))}", null);
            }
            var arguments = command.Groups[2].Value is { Length: > 0 } json ? json : "{}";
            return new Reply(string.Empty, new ChatToolCall($"call_{lastUser}_{name}", name, arguments));
        }

        var (question, context) = Split(said);
        var text = new StringBuilder(FirstLine).Append('\n').Append(question);
        if (context.Count > 0)
        {
            text.Append("\n\nDocument context:\n").Append(string.Join('\n', context));
        }
        return new Reply(text.ToString(), null);
    }

    /// <summary>
    /// A message laid out in <c>### Heading</c> sections gives its Question section (or the whole message)
    /// and the first lines of its Context sections.
    /// </summary>
    private static (string Question, List<string> Context) Split(string message)
    {
        var sections = Heading().Split(message);
        if (sections.Length < 3)
        {
            return (message.Trim(), []);
        }
        string? question = null;
        var context = new List<string>();
        for (var i = 1; i + 1 < sections.Length; i += 2)
        {
            var title = sections[i].Trim();
            var body = sections[i + 1].Trim();
            if (title.Contains("question", StringComparison.OrdinalIgnoreCase))
            {
                question = body;
            }
            else if (title.Contains("context", StringComparison.OrdinalIgnoreCase) && context.Count < ContextLines)
            {
                context.AddRange(body.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l != "---").Take(ContextLines - context.Count));
            }
        }
        return (question ?? message.Trim(), context);
    }

    private static bool IsJson(string text)
    {
        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // The user's own words may follow bracketed context lines ([Now: …], [WorkingPath: …], [Selected: …]).
    [GeneratedRegex(@"^(?:\[[^\n]*\]\s*)*/call\s+(\S+)\s*(.*)$", RegexOptions.Singleline)]
    private static partial Regex CallCommand();

    [GeneratedRegex(@"^#{1,6}[ \t]+(.+)$", RegexOptions.Multiline)]
    private static partial Regex Heading();

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Piece();

    private sealed class PlainChatFormatter : IChatFormatter
    {
        public string FormatPrompt(IEnumerable<ChatMessage> messages)
            => string.Concat(messages.Select(m => $"{m.Role.ToString().ToLowerInvariant()}: {m.Content}\n")) + "assistant: ";
    }
}
