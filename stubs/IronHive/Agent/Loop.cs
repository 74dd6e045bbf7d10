// A small replacement of the IronHive package, which no registry here serves.
using IronHive.Agent.Context;
using IronHive.Agent.Tracking;
using Microsoft.Extensions.AI;

namespace IronHive.Agent.Loop;

public enum TurnStopReason
{
    Completed,
    StepLimit,
    Cancelled,
}

/// <summary>How a turn ended, sent as the last chunk of its stream.</summary>
public sealed record TurnRecord(TurnStopReason StopReason, string Text, int ToolCalls, string Reasoning = "");

/// <summary>A tool call the model made; the name starts it.</summary>
public sealed record ToolCallChunk(string? Id, string? NameDelta, string? ArgumentsDelta, bool IsComplete);

/// <summary>One piece of a streamed turn.</summary>
public sealed record AgentResponseChunk
{
    public string? TextDelta { get; init; }
    public string? ThinkingDelta { get; init; }
    public string? Addendum { get; init; }
    public TurnRecord? Turn { get; init; }
    public ToolCallChunk? ToolCallDelta { get; init; }
}

/// <summary>Sees each finished turn of a loop.</summary>
public interface ITurnObserver
{
    void OnTurnCompleted(TurnRecord turn);
}

public sealed class AgentLoopFactoryOptions
{
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public string? SystemPrompt { get; set; }
    public float? Temperature { get; set; }
    public int? MaxTokens { get; set; }
}

public sealed class AgentOptions
{
    public string? SystemPrompt { get; set; }
    public string? ModelId { get; set; }
    public float? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public IList<AITool> Tools { get; set; } = [];
    public ToolRetrievalOptions? ToolRetrievalOptions { get; set; }
    public ToolSchemaCompressionLevel ToolSchemaCompression { get; set; }
}

public interface IAgentLoop
{
    IReadOnlyList<ChatMessage> History { get; }

    void InitializeHistory(List<ChatMessage> history);

    Task<IReadOnlyList<ChatMessage>> GetHistoryAsync(CancellationToken cancellationToken = default);

    Task InitializeHistoryAsync(List<ChatMessage> history, CancellationToken cancellationToken = default);

    /// <summary>Runs one turn on <paramref name="input"/>, streaming its text, reasoning and tool calls.</summary>
    /// <param name="toolMode">How tools are offered this turn; null for the model's own choice.</param>
    IAsyncEnumerable<AgentResponseChunk> RunStreamingAsync(string input, ChatToolMode? toolMode = null, CancellationToken cancellationToken = default);
}

public interface IAgentLoopFactory
{
    Task<IAgentLoop> CreateAsync(CancellationToken cancellationToken = default);

    Task<IAgentLoop> CreateAsync(AgentLoopFactoryOptions options, CancellationToken cancellationToken = default);
}

/// <summary>The agent loop: history, the system prompt, tool selection, and one streamed model call per turn
/// (the client's function invocation runs the tool rounds).</summary>
public class AgentLoop : IAgentLoop
{
    private readonly IChatClient _client;
    private readonly AgentOptions _options;
    private readonly IUsageTracker? _usage;
    private readonly ContextManager? _context;
    private readonly IToolRetriever? _retriever;
    private readonly IReadOnlyList<ITurnObserver> _observers;
    private List<ChatMessage> _history = [];

    public AgentLoop(IChatClient client, AgentOptions options, IUsageTracker? usageTracker = null, ContextManager? contextManager = null,
        IToolRetriever? toolRetriever = null, IEnumerable<ITurnObserver>? turnObservers = null)
    {
        _client = client;
        _options = options;
        _usage = usageTracker;
        _context = contextManager;
        _retriever = toolRetriever;
        _observers = turnObservers?.ToList() ?? [];
    }

    public IReadOnlyList<ChatMessage> History => _history;

    public void InitializeHistory(List<ChatMessage> history) => _history = [.. history];

    public Task<IReadOnlyList<ChatMessage>> GetHistoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ChatMessage>>(_history.ToList());

    public Task InitializeHistoryAsync(List<ChatMessage> history, CancellationToken cancellationToken = default)
    {
        InitializeHistory(history);
        return Task.CompletedTask;
    }

    protected virtual ChatOptions BuildChatOptions(IList<AITool> tools, ChatToolMode? toolMode) => new()
    {
        ModelId = _options.ModelId,
        Temperature = _options.Temperature,
        MaxOutputTokens = _options.MaxTokens,
        Tools = tools.Count > 0 && toolMode != ChatToolMode.None ? tools : null,
        ToolMode = tools.Count > 0 ? toolMode : null,
    };

    public async IAsyncEnumerable<AgentResponseChunk> RunStreamingAsync(string input, ChatToolMode? toolMode = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _history.Add(new ChatMessage(ChatRole.User, input));

        var tools = _options.Tools;
        if (_retriever is not null && _options.ToolRetrievalOptions is { } retrieval)
            tools = (await _retriever.RetrieveAsync(input, tools, retrieval, cancellationToken)).SelectedTools.ToList();

        var messages = new List<ChatMessage>();
        var system = _options.SystemPrompt + _context?.Instructions();
        if (!string.IsNullOrEmpty(system))
            messages.Add(new ChatMessage(ChatRole.System, system));
        messages.AddRange(_context?.Prepare(_history) ?? _history);

        var updates = new List<ChatResponseUpdate>();
        await foreach (var update in _client.GetStreamingResponseAsync(messages, BuildChatOptions(tools, toolMode), cancellationToken))
        {
            updates.Add(update);
            foreach (var content in update.Contents)
            {
                switch (content)
                {
                    case TextReasoningContent { Text.Length: > 0 } reasoning:
                        yield return new AgentResponseChunk { ThinkingDelta = reasoning.Text };
                        break;
                    case TextContent { Text.Length: > 0 } text:
                        yield return new AgentResponseChunk { TextDelta = text.Text };
                        break;
                    case FunctionCallContent call:
                        yield return new AgentResponseChunk
                        {
                            ToolCallDelta = new ToolCallChunk(call.CallId, call.Name,
                                System.Text.Json.JsonSerializer.Serialize(call.Arguments ?? new Dictionary<string, object?>()), true),
                        };
                        break;
                    case UsageContent usage:
                        _usage?.Record(_options.ModelId ?? "default", usage.Details);
                        break;
                }
            }
        }

        var response = updates.ToChatResponse();
        _history.AddRange(response.Messages);
        // A last round that still asks for tools is one the invocation limit cut off.
        var last = response.Messages.LastOrDefault();
        var stop = last is not null && last.Role == ChatRole.Assistant && last.Contents.OfType<FunctionCallContent>().Any()
            ? TurnStopReason.StepLimit
            : TurnStopReason.Completed;
        var turn = new TurnRecord(stop, response.Text, response.Messages.Sum(m => m.Contents.OfType<FunctionCallContent>().Count()),
            string.Concat(response.Messages.SelectMany(m => m.Contents).OfType<TextReasoningContent>().Select(r => r.Text)));
        foreach (var observer in _observers)
            observer.OnTurnCompleted(turn);
        yield return new AgentResponseChunk { Turn = turn };
    }
}
