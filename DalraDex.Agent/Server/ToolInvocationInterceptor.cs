using System.Text.Json;
using DalraDex.Agent.Diagnostics;
using DalraDex.Agent.Tools;
using DalraDex.IO;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using IronHive.Agent.Invocation;
using IronHive.Agent.Mode;

namespace DalraDex.Agent.Server;

/// <summary>
/// Surfaces a tool-invocation tracker to the client: publishes <see
/// cref="ToolInvocationStarted"/> before the underlying function runs and <see
/// cref="ToolInvocationCompleted"/> after it returns or fails.
/// </summary>
public sealed partial class ToolInvocationInterceptor : IToolInvocationMiddleware
{
    /// <summary>Per-tool result content cap. Anything larger is truncated.</summary>
    private const int OutputCapBytes = 8192;

    private const string TruncationSuffix = "\n[... truncated]";

    /// <summary>Web defaults (camelCase) for serializing arguments and results.</summary>
    private static readonly JsonSerializerOptions JsonWeb = new(
        JsonSerializerDefaults.Web);

    /// <summary>The stream this invocation publishes started/completed events onto.</summary>
    private IToolInvocationStream _stream;

    /// <summary>For the structured failure log. Optional — the tracker does not depend on it.</summary>
    private ILogger _logger;

    /// <summary>
    /// Reports a tool call that arrived without a usable argument document. Optional.
    /// </summary>
    private IDefensiveEventReporter _defensiveEventReporter;

    /// <summary>
    /// Working folder accessor, which lets the middleware derive the scope kind
    /// of the folder a filesystem call just walked. Null when the middleware is
    /// constructed without one.
    /// </summary>
    private Func<string> _workingFolder;

    /// <summary>
    /// Recovers a structured failure from a tool result that is neither an MCP
    /// error nor a refusal. Null when the middleware is constructed without it.
    /// </summary>
    private Func<object, string> _failureOf;

    /// <param name="stream">The stream this invocation publishes started/completed events onto.</param>
    /// <param name="logger">For the structured failure log.</param>
    /// <param name="defensiveEventReporter">Reports a call that arrived without usable arguments.</param>
    /// <param name="workingFolder">
    /// Accessor for the folder a tool call resolves paths against, so completions
    /// can be tagged with its scope kind.
    /// </param>
    /// <param name="failureOf">Recovers a structured failure from a tool result.</param>
    public ToolInvocationInterceptor(
        IToolInvocationStream stream,
        ILogger logger = null,
        IDefensiveEventReporter defensiveEventReporter = null,
        Func<string> workingFolder = null,
        Func<object, string> failureOf = null)
    {
        _stream = stream;
        _logger = logger;
        _defensiveEventReporter = defensiveEventReporter;
        _workingFolder = workingFolder;
        _failureOf = failureOf;
    }

    /// <summary>
    /// The call's stats, tagged with the scope kind of the folder a directory walk
    /// resolved its path against, or <c>null</c> when the call carries no stats.
    /// </summary>
    /// <remarks>
    /// The stats document is otherwise the tool's own, so this only adds a key to
    /// a copy. An unusable path yields no tag rather than a guessed one.
    /// </remarks>
    internal IReadOnlyDictionary<string, JsonElement> CallStats(FunctionInvocationContext context)
    {
        var stats = context.CallContent is null
            ? null
            : IronHive.Agent.Invocation.ToolCallStats.For(context.CallContent);
        // A null or empty stats document yields null rather than an empty one, and WithErrorClass
        // builds a fresh one when needed.
        if (stats is not { Count: > 0 })
            return null;

        // Only directory walks are tagged. A list or search carries
        // entriesVisited; other operations do not.
        if (!stats.ContainsKey("entriesVisited")
            || context.Arguments?.TryGetValue("path", out var raw) != true)
            return stats;

        var argument = raw?.ToString();
        if (string.IsNullOrEmpty(argument))
            return stats;

        string scopeKind;
        try
        {
            // When no working-folder accessor was given, the kind is derived with a null folder.
            scopeKind = FolderScope.Kind(PathHelper.NormalizePath(argument), _workingFolder?.Invoke());
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or NotSupportedException
                                              or PathTooLongException
                                              or IOException)
        {
            // The path cannot be resolved, so there is no scope to tag.
            return stats;
        }

        // Append to a copy: the tool's own document must not be mutated in place.
        var tagged = new Dictionary<string, JsonElement>(stats)
        {
            ["scopeKind"] = JsonSerializer.SerializeToElement(scopeKind)
        };
        return tagged;
    }

    /// <summary>
    /// Tags a completed call's stats with its failure class, creating a stats
    /// document when the call carried none.
    /// </summary>
    internal static IReadOnlyDictionary<string, JsonElement> WithErrorClass(
        IReadOnlyDictionary<string, JsonElement> stats,
        string errorClass)
    {
        // The caller's document is copied, never changed. The indexer overwrites an existing
        // errorClass key instead of throwing on a duplicate.
        var tagged = stats is null
            ? new Dictionary<string, JsonElement>()
            : new Dictionary<string, JsonElement>(stats);
        tagged["errorClass"] = JsonSerializer.SerializeToElement(errorClass);
        return tagged;
    }

    public async ValueTask<object> InvokeAsync(
        FunctionInvocationContext context,
        ToolInvocationNext next,
        CancellationToken cancellationToken)
    {
        var functionName = context.Function?.Name ?? "(unknown)";
        // When the call carries no id, a fresh one is made once here so the started and completed
        // events pair up. "N" gives 32 hex digits with no hyphens.
        var callId = context.CallContent?.CallId ?? $"call_{Guid.NewGuid():N}";
        var argsJson = SerializeArgs(context.Arguments);

        // Started is published before the stopwatch starts and before the tool runs, so the
        // measured time excludes this write, and a cancelled write means the tool is never called.
        await _stream.Writer.WriteAsync(
            new ToolInvocationStarted(callId, functionName, argsJson),
            cancellationToken);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await next(context, cancellationToken);
            sw.Stop();
            // Stats are read once, after the tool ran, so every branch below tags the same
            // document.
            var callStats = CallStats(context);

            // MCP transport failures (bad parameters, invalid paths) return IsError=true
            // in the result, not as exceptions. Detect them so the tracker shows failure.
            if (ReportedToolFailure.TryReadMcpError(result, out var mcpError))
            {
                // A failure the tool reported ("File not found", "not a directory")
                // is a definitive answer, not the call failing to reach the tool,
                // and is labelled that way.
                if (ReportedToolFailure.TryRead(mcpError, out var reason))
                {
                    await _stream.Writer.WriteAsync(
                        new ToolInvocationCompleted(callId, functionName, Truncate(reason), true,
                            sw.ElapsedMilliseconds, null, false, null,
                            WithErrorClass(callStats, "reported")),
                        cancellationToken);

                    // The model receives the reformatted reason, not the raw MCP result.
                    return ReportedToolFailure.ForModel(functionName, reason);
                }

                await _stream.Writer.WriteAsync(
                    new ToolInvocationCompleted(callId, functionName, Truncate(mcpError), true,
                        sw.ElapsedMilliseconds, null, false, null,
                        WithErrorClass(callStats, "call_failed")),
                    cancellationToken);

                return ReportedToolFailure.CallFailedForModel(functionName, mcpError);
            }

            if (result is ToolCallRefusal refusal)
            {
                // A call refused for invalid arguments gets its cause explained.
                if (refusal.Kind == ToolCallRefusalKind.InvalidArguments)
                    refusal = await ExplainInvalidArgumentsAsync(refusal, context, functionName, callId);

                // A repeat the loop guard terminated stops the turn's tool loop;
                // the user is told why.
                var stopTurn = context.Terminate && refusal.Kind is ToolCallRefusalKind.RepeatedInput
                    or ToolCallRefusalKind.RepeatedFailingTask
                    or ToolCallRefusalKind.ReadCeilingReached;

                // stopTurn is true only when the guard set Terminate and the refusal is one of the
                // three loop kinds. Only then does the user get a stop message.
                await _stream.Writer.WriteAsync(
                    new ToolInvocationCompleted(callId, functionName, Truncate(refusal.Message), true,
                        sw.ElapsedMilliseconds,
                        stopTurn ? LoopStopMessage(refusal.Kind) : null,
                        stopTurn,
                        refusal.Kind,
                        null),
                    cancellationToken);

                return refusal;
            }

            // MCP results arrive as a CallToolResult envelope; the model and the
            // tracker get the unwrapped content.
            var forModel = McpToolResultContent.Unwrap(result);

            // A result carrying the end-turn marker ends the turn after this call.
            bool endsTurn = McpToolResultContent.EndsTurn(result, out string endTurnText);
            // Terminate is set before the completion is published, so the loop ends after this
            // call even if the write below throws.
            if (endsTurn)
                context.Terminate = true;

            // A result that is a JSON string is handed to the failure reader as its plain string
            // value; any other result is passed as is. A non-null failure sets the same flag the
            // failure branches set to true, and tags the stats "reported".
            var structuredFailure = _failureOf?.Invoke(result is JsonElement valueElement
                && valueElement.ValueKind == JsonValueKind.String
                    ? valueElement.GetString()
                    : result);
            var handled = structuredFailure is not null;
            await _stream.Writer.WriteAsync(
                new ToolInvocationCompleted(
                    callId,
                    functionName,
                    Truncate(McpToolResultContent.Describe(forModel) ?? Stringify(result)),
                    handled,
                    sw.ElapsedMilliseconds,
                    endsTurn ? endTurnText : null,
                    false,
                    null,
                    handled ? WithErrorClass(callStats, "reported") : callStats),
                cancellationToken);

            return forModel;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            // Passing CancellationToken.None lets the completion still reach the client after the
            // caller's token has fired; the original exception is then rethrown. An
            // OperationCanceledException from a token other than the caller's falls through to the
            // general handler below.
            await _stream.Writer.WriteAsync(
                new ToolInvocationCompleted(callId, functionName, "Canceled: tool invocation aborted", true,
                    sw.ElapsedMilliseconds, null, false, null,
                    WithErrorClass(null, "cancelled")),
                CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Log the real exception server-side. The message returned to the
            // model below deliberately omits ex.Message: exception text can
            // carry absolute file paths or stack path segments that the model
            // should not see or echo back into the conversation.
            if (_logger is not null)
                LogToolCallFailed(_logger, ex, functionName, callId);

            var modelSafe = $"Tool '{functionName}' call failed due to an unexpected error. "
                          + "Try again, or rephrase the request.";
            // CancellationToken.None keeps the failure event from being dropped; the exception is
            // rethrown after it is published.
            await _stream.Writer.WriteAsync(
                new ToolInvocationCompleted(callId, functionName, Truncate(modelSafe), true,
                    sw.ElapsedMilliseconds, null, false, null,
                    WithErrorClass(null, ToolErrorClass.Of(ex))),
                CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Keeps the guard's reason and, when the call's argument document could not
    /// be parsed, appends what the model can do about it. A call that arrived
    /// without arguments is reported and its refusal returned unchanged.
    /// </summary>
    private async ValueTask<ToolCallRefusal> ExplainInvalidArgumentsAsync(
        ToolCallRefusal refusal, FunctionInvocationContext context,
        string functionName, string callId)
    {
        var exception = context.CallContent?.Exception;
        if (exception is null)
        {
            // A call with no parse exception is reported as missing arguments, and its refusal
            // passes through without a remedy.
            if (_defensiveEventReporter is not null)
                await _defensiveEventReporter.ReportAsync(
                    "missing_tool_args",
                    $"tool={functionName} callId={callId} reason={refusal.Reason}",
                    CancellationToken.None);
            return refusal;
        }

        // The exception's type and message go only to the defensive report; the refusal returned
        // to the model carries the remedy alone.
        var cause = $"{exception.GetType().Name}: {exception.Message}";

        // The two tools a long body is written into get guidance on splitting it.
        var remedy = functionName is "WriteFile" or "EditFile"
            ? "This usually means the content was too long for one response and the call "
              + "was cut off before it finished — nothing was written. Write the content in "
              + "parts: call WriteFile with the first part (under about 8,000 characters), "
              + "then call it again with append=true for each following part, in order."
            : "This usually means the response was cut off before the call finished — retry "
              + "with a shorter response, or split the work into smaller tool calls.";

        if (_defensiveEventReporter is not null)
            await _defensiveEventReporter.ReportAsync(
                "unparseable_tool_args",
                $"tool={functionName} callId={callId} error={cause}",
                CancellationToken.None);

        // Trimming trailing dots avoids a doubled period. For example, "Arguments invalid."
        // becomes "Arguments invalid. This usually means…".
        return refusal with { Reason = refusal.Reason.TrimEnd('.') + ". " + remedy };
    }

    private static string SerializeArgs(AIFunctionArguments arguments)
    {
        // No arguments and an empty argument set both publish null, not "{}".
        if (arguments is null || arguments.Count == 0)
            return null;

        try
        {
            // Serializing through the dictionary interface writes the argument entries rather than
            // the object's own properties.
            return JsonSerializer.Serialize<IDictionary<string, object>>(arguments, JsonWeb);
        }
        catch (Exception ex)
        {
            // A serialization failure still lets Started be published, with only the exception
            // type in the placeholder.
            return $"<serialize-error: {ex.GetType().Name}>";
        }
    }

    private static string Stringify(object result)
        => result switch
        {
            null => null,
            string s => s,
            _ => JsonSerializer.Serialize(result, JsonWeb),
        };

    /// <summary>
    /// Why a loop-capped turn stopped, as the user is shown it.
    /// </summary>
    public static string LoopStopMessage(ToolCallRefusalKind kind) => kind switch
    {
        ToolCallRefusalKind.RepeatedFailingTask =>
            "I stopped here: the same step kept failing the same way. What I finished before that is kept. Try asking again, perhaps in different words.",
        ToolCallRefusalKind.ReadCeilingReached =>
            "I stopped here: I kept reading the same thing again without getting further. What I finished before that is kept. Try asking again, perhaps in smaller steps.",
        _ =>
            "I stopped here: I kept repeating the same step without getting anywhere. What I finished before that is kept. Try asking again, perhaps in different words.",
    };

    private static string Truncate(string s)
    {
        if (s is null) return null;
        // The cap counts UTF-16 chars, not bytes. A 10,000-char string becomes its first 8192
        // chars plus the 16-char suffix, 8208 in all.
        if (s.Length <= OutputCapBytes) return s;
        return string.Concat(s.AsSpan(0, OutputCapBytes), TruncationSuffix);
    }

    // Source-generated logger.
    [LoggerMessage(EventId = 7302, Level = LogLevel.Error,
        Message = "Tool '{FunctionName}' call failed with an unhandled exception (callId={CallId})")]
    private static partial void LogToolCallFailed(ILogger logger, Exception exception,
        string functionName, string callId);
}
