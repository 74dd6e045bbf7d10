// A small replacement of the IronHive package, which no registry here serves.
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

using IronHive.Agent.Mode;

namespace IronHive.Agent.Invocation;

/// <summary>The rest of the pipeline after a middleware; the last step invokes the tool.</summary>
public delegate ValueTask<object?> ToolInvocationNext(FunctionInvocationContext context, CancellationToken cancellationToken);

/// <summary>One step around a tool call: it may pass the call on, change it, or refuse it.</summary>
public interface IToolInvocationMiddleware
{
    ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken);
}

/// <summary>One step over a tool's result before the model sees it.</summary>
public interface IToolResultMiddleware
{
    ValueTask<object?> ProcessAsync(FunctionInvocationContext context, object? result, CancellationToken cancellationToken);
}

public sealed class ToolInvocationOptions
{
    public bool RefuseInvalidArguments { get; set; }
    public int MaxRepeatedCalls { get; set; } = 3;
    public int MaxRefusedRepeats { get; set; } = 2;
    public int MaxRepeatedErrors { get; set; } = 3;
    public int MaxRepeatedResults { get; set; } = 3;
    /// <summary>The failure a result reports, or null when it reports none.</summary>
    public Func<object?, string?>? FailureOf { get; set; }
    public TimeSpan? MaxInvocationDuration { get; set; }
}

/// <summary>Figures a tool reports about the call it is running, read back by the call's id.</summary>
public static class ToolCallStats
{
    private static readonly AsyncLocal<Dictionary<string, JsonElement>?> s_current = new();
    private static readonly Dictionary<string, IReadOnlyDictionary<string, JsonElement>> s_byCall = new();

    internal static void Begin() => s_current.Value = new Dictionary<string, JsonElement>();

    internal static void End(FunctionCallContent? call)
    {
        if (s_current.Value is { Count: > 0 } stats && call is not null)
            lock (s_byCall) s_byCall[call.CallId] = stats;
        s_current.Value = null;
    }

    public static IReadOnlyDictionary<string, JsonElement>? For(FunctionCallContent call)
    {
        lock (s_byCall)
            return s_byCall.Remove(call.CallId, out var stats) ? stats : s_current.Value;
    }

    public static void Report(string key, long value) => Put(key, JsonSerializer.SerializeToElement(value));

    public static void Report(string key, string value) => Put(key, JsonSerializer.SerializeToElement(value));

    private static void Put(string key, JsonElement value)
    {
        if (s_current.Value is { } stats)
            stats[key] = value;
    }
}

/// <summary>The middlewares in order, then the tool, then the result middlewares.</summary>
public sealed class ToolInvocationPipeline(
    IEnumerable<IToolInvocationMiddleware> middlewares,
    IEnumerable<IToolResultMiddleware> resultMiddlewares,
    ToolInvocationOptions options)
{
    private readonly IToolInvocationMiddleware[] _middlewares = middlewares.ToArray();
    private readonly IToolResultMiddleware[] _resultMiddlewares = resultMiddlewares.ToArray();

    public ToolInvocationOptions Options => options;

    public async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, CancellationToken cancellationToken)
    {
        ToolInvocationNext next = InvokeToolAsync;
        for (var i = _middlewares.Length - 1; i >= 0; i--)
        {
            var middleware = _middlewares[i];
            var inner = next;
            next = (c, ct) => middleware.InvokeAsync(c, inner, ct);
        }
        return await next(context, cancellationToken);
    }

    private async ValueTask<object?> InvokeToolAsync(FunctionInvocationContext context, CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (options.MaxInvocationDuration is { } limit)
            deadline.CancelAfter(limit);
        object? result;
        ToolCallStats.Begin();
        try
        {
            result = await context.Function.InvokeAsync(context.Arguments, deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            result = new ToolCallRefusal(ToolCallRefusalKind.Timeout,
                $"The tool '{context.Function.Name}' did not finish within {options.MaxInvocationDuration}.");
        }
        finally
        {
            ToolCallStats.End(context.CallContent);
        }
        foreach (var middleware in _resultMiddlewares)
            result = await middleware.ProcessAsync(context, result, cancellationToken);
        return result;
    }
}

/// <summary>Refuses a call whose arguments lack what the tool's schema requires.</summary>
public sealed class InvalidArgumentsMiddleware(ToolInvocationOptions options, ILogger? logger = null) : IToolInvocationMiddleware
{
    public ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        if (!options.RefuseInvalidArguments)
            return next(context, cancellationToken);
        var schema = context.Function.JsonSchema;
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
        {
            var missing = required.EnumerateArray().Select(r => r.GetString()).OfType<string>()
                .Where(name => !context.Arguments.ContainsKey(name)).ToList();
            if (missing.Count > 0)
            {
                logger?.LogDebug("Refused {Tool}: missing {Missing}", context.Function.Name, string.Join(",", missing));
                return ValueTask.FromResult<object?>(new ToolCallRefusal(ToolCallRefusalKind.InvalidArguments,
                    $"The call to '{context.Function.Name}' is missing required argument(s): {string.Join(", ", missing)}.")
                { Reason = "missing: " + string.Join(",", missing) });
            }
        }
        return next(context, cancellationToken);
    }
}

/// <summary>Counts consecutive identical outcomes of one kind and refuses once the count passes its limit.</summary>
public abstract class RepetitionGuardMiddleware : IToolInvocationMiddleware
{
    private string? _lastKey;
    private int _count;

    protected static string CallKey(FunctionInvocationContext context) =>
        context.Function.Name + "|" + JsonSerializer.Serialize(context.Arguments.OrderBy(a => a.Key, StringComparer.Ordinal)
            .ToDictionary(a => a.Key, a => a.Value?.ToString()));

    protected bool Repeats(string? key, int limit)
    {
        if (key is null) { _lastKey = null; _count = 0; return false; }
        _count = key == _lastKey ? _count + 1 : 1;
        _lastKey = key;
        return limit > 0 && _count > limit;
    }

    public abstract ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken);
}

/// <summary>Refuses the same call with the same arguments made again and again.</summary>
public sealed class RepeatedCallGuardMiddleware(ToolInvocationOptions options, ILogger? logger = null) : RepetitionGuardMiddleware
{
    public override ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        if (!Repeats(CallKey(context), options.MaxRepeatedCalls))
            return next(context, cancellationToken);
        logger?.LogInformation("Refused a repeated call to {Tool}", context.Function.Name);
        return ValueTask.FromResult<object?>(new ToolCallRefusal(ToolCallRefusalKind.RepeatedCall,
            $"'{context.Function.Name}' was already called with these arguments {options.MaxRepeatedCalls} times; use the results you have."));
    }
}

/// <summary>Refuses a call once the same failure has come back repeatedly.</summary>
public sealed class RepeatedErrorGuardMiddleware(ToolInvocationOptions options, ILogger? logger = null) : RepetitionGuardMiddleware
{
    public override async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        var result = await next(context, cancellationToken);
        var failure = result is ToolCallRefusal ? null : options.FailureOf?.Invoke(result);
        if (!Repeats(failure is null ? null : context.Function.Name + "|" + failure, options.MaxRepeatedErrors))
            return result;
        logger?.LogInformation("Stopped repeated failures of {Tool}", context.Function.Name);
        return new ToolCallRefusal(ToolCallRefusalKind.RepeatedError,
            $"'{context.Function.Name}' failed the same way {options.MaxRepeatedErrors} times ({failure}); try another approach.");
    }
}

/// <summary>Withholds a result that came back identical again and again.</summary>
public sealed class RepeatedResultGuardMiddleware(ToolInvocationOptions options, ILogger? logger = null) : RepetitionGuardMiddleware
{
    public override async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        var result = await next(context, cancellationToken);
        var text = result is ToolCallRefusal ? null : result is JsonElement e ? e.GetRawText() : result?.ToString();
        if (!Repeats(text is null ? null : context.Function.Name + "|" + text, options.MaxRepeatedResults))
            return result;
        logger?.LogInformation("Withheld a repeated result of {Tool}", context.Function.Name);
        return new ToolCallRefusal(ToolCallRefusalKind.RepeatedResult,
            $"'{context.Function.Name}' returned the same result {options.MaxRepeatedResults} times; it will not change.");
    }
}

/// <summary>Repairs arguments a model sent as JSON text where the tool wants an object or a number.</summary>
public sealed class ResilientArgumentsMiddleware : IToolInvocationMiddleware
{
    public ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
    {
        foreach (var (key, value) in context.Arguments.ToList())
        {
            if (value is JsonElement { ValueKind: JsonValueKind.String } s && s.GetString() is { } text
                && (text.StartsWith('{') || text.StartsWith('[')))
            {
                try { context.Arguments[key] = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { }
            }
        }
        return next(context, cancellationToken);
    }
}

/// <summary>Runs a guard over each result; a withheld result becomes a refusal.</summary>
public sealed class ToolResultGuardMiddleware(IToolResultGuard guard, ILogger? logger = null) : IToolResultMiddleware
{
    public async ValueTask<object?> ProcessAsync(FunctionInvocationContext context, object? result, CancellationToken cancellationToken)
    {
        if (result is ToolCallRefusal)
            return result;
        var text = result is JsonElement e ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()) : result?.ToString();
        var verdict = await guard.InspectAsync(new ToolResultInspection(context.Function.Name, context.Arguments, text ?? string.Empty), cancellationToken);
        if (verdict.Allowed)
            return result;
        logger?.LogInformation("Withheld the result of {Tool}", context.Function.Name);
        return new ToolCallRefusal(ToolCallRefusalKind.ResultWithheld, verdict.Replacement ?? "The tool's result was withheld.");
    }
}

/// <summary>A tool call waits for approval when the permission rules ask for it.</summary>
public sealed class ApprovalGateMiddleware(
    Func<FunctionInvocationContext, CancellationToken, ValueTask<ToolCallRefusal?>> decide) : IToolInvocationMiddleware
{
    public async ValueTask<object?> InvokeAsync(FunctionInvocationContext context, ToolInvocationNext next, CancellationToken cancellationToken)
        => await decide(context, cancellationToken) is { } refusal ? refusal : await next(context, cancellationToken);
}

public static class ToolInvocationPipelineChatClientBuilderExtensions
{
    /// <summary>Function invocation whose every tool call goes through <paramref name="pipeline"/>.</summary>
    public static ChatClientBuilder UseToolInvocationPipeline(
        this ChatClientBuilder builder, ToolInvocationPipeline pipeline, Action<FunctionInvokingChatClient>? configure = null)
        => builder.UseFunctionInvocation(configure: client =>
        {
            client.FunctionInvoker = (context, ct) => pipeline.InvokeAsync(context, ct);
            configure?.Invoke(client);
        });
}
