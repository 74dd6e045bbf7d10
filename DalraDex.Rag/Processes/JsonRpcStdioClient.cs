using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Processes;

/// <summary>JSON-RPC 2.0 over a pair of streams. Transport-only: every message on the
/// pipe is a newline-terminated JSON object; requests, responses and notifications all
/// share that shape. The class knows nothing of the methods carried over it.</summary>
public sealed partial class JsonRpcStdioClient : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. They apply both to serializing
    /// params and to deserializing typed results.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Stream _input;
    private readonly Stream _output;
    private readonly ILogger _logger;
    private readonly string _peer;
    private readonly bool _concurrentRequests;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _readLoop;

    private long _nextId;
    private volatile bool _closed;
    private int _disposed;

    /// <param name="peerName">Named in log lines and error messages only.</param>
    /// <param name="concurrentRequests">false: incoming requests are answered one at a time,
    /// the read loop waiting until the handler returns. true: each request is answered on
    /// its own task and the read loop keeps consuming.</param>
    public JsonRpcStdioClient(Stream input, Stream output, ILogger logger,
        string peerName = "the plugin runtime", bool concurrentRequests = false)
    {
        _input = input;
        _output = output;
        _logger = logger;
        _peer = peerName;
        _concurrentRequests = concurrentRequests;
        _readLoop = Task.Run(ReadLoopAsync);
    }

    /// <summary>One notification arrived — method and params.</summary>
    public event Action<string, JsonNode?>? NotificationReceived;

    /// <summary>Answers incoming requests. Return the result object; throw
    /// <see cref="JsonRpcException"/> for a deliberate error reply — e.g. -32601 for an
    /// unknown method — anything else propagates as a -32603 carrying the message.</summary>
    public Func<string, JsonNode?, Task<JsonNode?>>? RequestHandler { get; set; }

    /// <summary>Completes when the read loop ends — peer EOF, a read fault or disposal.</summary>
    public Task Completion => _readLoop;

    public async Task<JsonNode?> RequestAsync(string method, object? @params, CancellationToken ct)
    {
        if (_closed) throw PeerClosed();
        // Ids start at 1 and only grow, so each stays unique for this instance. Responses are
        // matched on them.
        var id = Interlocked.Increment(ref _nextId);
        // Results are set from the read loop. Without asynchronous continuations, the caller's
        // code after the await would run on the read loop and stall reading.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;

        // close-after-register race: the read loop's finally may already have swept
        // _pending and exited. _closed is set before that sweep, so this catches it.
        if (_closed) tcs.TrySetException(PeerClosed());
        try
        {
            await WriteAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method,
                ["params"] = @params is null ? null : JsonSerializer.SerializeToNode(@params, JsonOptions),
            }, ct);
            // Registered only after the write, because cancellation during the write is handled by
            // WriteAsync. After a cancel, a late reply finds no entry and is dropped.
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task;
        }
        finally
        {
            // Runs on every exit (result, error, cancel or write failure), so _pending only holds
            // requests still awaiting a reply.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Typed convenience over the node-tree <see cref="RequestAsync(string,object?,CancellationToken)"/>:
    /// an empty or non-deserializable result becomes a -32603 <see cref="JsonRpcException"/>.</summary>
    public async Task<T> RequestAsync<T>(string method, object? @params, CancellationToken ct)
    {
        var result = await RequestAsync(method, @params, ct);
        // Covers both a JSON null result and a response with no "result" member.
        if (result is null) throw new JsonRpcException(-32603, _peer + " answered '" + method + "' with an empty result");
        return JsonSerializer.Deserialize<T>(result, JsonOptions)
            ?? throw new JsonRpcException(-32603, $"{_peer} answered '{method}' with a result that is not a {typeof(T).Name}");
    }

    public Task NotifyAsync(string method, object? @params, CancellationToken ct) => WriteAsync(new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["method"] = method,
        ["params"] = @params is null ? null : JsonSerializer.SerializeToNode(@params, JsonOptions),
    }, ct);

    private async Task WriteAsync(JsonNode message, CancellationToken ct)
    {
        // One write per message: the finished line with its newline, then a flush.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        // Requests, notifications and answers can be written from different tasks. Without the
        // lock, two writes could interleave the bytes of two lines.
        await _writeLock.WaitAsync(ct);
        try
        {
            await _output.WriteAsync(bytes, ct);
            await _output.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>Reads messages line by line until EOF or cancellation. Unparseable lines are
    /// logged and skipped.</summary>
    private async Task ReadLoopAsync()
    {
        // leaveOpen: the input stream belongs to whoever passed it in, so ending the loop must not
        // close it.
        using var reader = new StreamReader(_input, new UTF8Encoding(false), false, 65536, leaveOpen: true);
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(_cts.Token);
                if (line is null) break;                                  // EOF: peer closed its end or died
                if (string.IsNullOrWhiteSpace(line)) continue;

                JsonNode? parsed;
                try { parsed = JsonNode.Parse(line); }
                catch (JsonException ex)
                {
                    LogUnparseableLine(_logger, ex, _peer, line.Length > 200 ? line[..200] + "…" : line);
                    continue;
                }
                // Non-object JSON such as arrays is dropped. Dispatch is awaited, so in sequential
                // mode a request handler must not await RequestAsync on this client: its reply is
                // only read after the handler returns.
                if (parsed is JsonObject msg) await DispatchAsync(msg);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException
            || ex is IOException
            || ex is ObjectDisposedException)
        {
            LogReadLoopEnded(_logger, ex, _peer);
        }
        finally
        {
            // Must come before the sweep, because RequestAsync's second _closed check relies on
            // this order. This also runs when another exception escapes and faults Completion, so
            // pending callers fail either way.
            _closed = true;
            foreach (var (_, tcs) in _pending) tcs.TrySetException(PeerClosed());
        }
    }

    private IOException PeerClosed() => new(_peer + " closed its output before answering");

    private async Task DispatchAsync(JsonObject msg)
    {
        // An "id" of JSON null counts as no id.
        var hasId = msg.TryGetPropertyValue("id", out var id) && id is not null;
        var method = msg["method"]?.GetValue<string>();

        if (method is null && hasId)
        {
            // response
            if (id!.GetValueKind() == JsonValueKind.Number && _pending.TryRemove(id.GetValue<long>(), out var tcs))
            {
                if (msg["error"] is JsonObject error)
                    tcs.TrySetException(new JsonRpcException(error["code"]?.GetValue<int>() ?? -32603,
                        error["message"]?.GetValue<string>() ?? "unknown error"));
                else tcs.TrySetResult(msg["result"]);
            }
            return;
        }
        if (method is null) return;

        var @params = msg["params"];
        if (!hasId)
        {
            // Caught so one failing subscriber cannot end the read loop.
            try { NotificationReceived?.Invoke(method, @params); }
            catch (Exception ex) { LogNotificationHandlerFailed(_logger, ex, _peer, method); }
            return;
        }

        // request
        var requestId = id!.DeepClone();
        if (_concurrentRequests)
        {
            // Not awaited, because AnswerAsync catches handler and write failures itself.
            _ = Task.Run(() => AnswerAsync(requestId, method, @params));
        }
        else
        {
            await AnswerAsync(requestId, method, @params);
        }
    }

    private async Task AnswerAsync(JsonNode requestId, string method, JsonNode? @params)
    {
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = requestId };
        var handler = RequestHandler;
        if (handler is null)
        {
            // With no handler set, every request gets -32601.
            reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Unknown method: " + method };
        }
        else
        {
            // A null result is sent as {}, so a success reply always has a "result" member.
            try { reply["result"] = await handler(method, @params) ?? new JsonObject(); }
            catch (JsonRpcException ex) { reply["error"] = new JsonObject { ["code"] = ex.Code, ["message"] = ex.Message }; }
            catch (Exception ex)
            {
                LogRequestHandlerFailed(_logger, ex, _peer, method);
                reply["error"] = new JsonObject { ["code"] = -32603, ["message"] = ex.Message };
            }
        }
        // Disposal cancels this write. A failed write means the peer is gone; it is logged and not
        // rethrown, so it never faults the read loop.
        try { await WriteAsync(reply, _cts.Token); }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
        {
            LogReadLoopEnded(_logger, ex, _peer);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Set before cancelling so that a RequestAsync starting now fails fast.
        _closed = true;
        _cts.Cancel();
        // the read may not respond to _cts promptly —
        // time-bounded, so a parked pipe never hangs shutdown.
        try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException ex) { LogReadLoopEnded(_logger, ex, _peer); }
        _cts.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[json-rpc] unparseable line from {Peer}: {Line}")]
    private static partial void LogUnparseableLine(ILogger logger, Exception ex, string peer, string line);

    [LoggerMessage(Level = LogLevel.Debug, Message = "[json-rpc] read loop for {Peer} ended")]
    private static partial void LogReadLoopEnded(ILogger logger, Exception ex, string peer);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[json-rpc] notification handler failed for {Method} from {Peer}")]
    private static partial void LogNotificationHandlerFailed(ILogger logger, Exception ex, string peer, string method);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[json-rpc] request handler failed for {Method} from {Peer}")]
    private static partial void LogRequestHandlerFailed(ILogger logger, Exception ex, string peer, string method);
}

/// <summary>A deliberate JSON-RPC error reply — not a transport fault, a message the peer
/// was meant to receive.</summary>
public sealed class JsonRpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
