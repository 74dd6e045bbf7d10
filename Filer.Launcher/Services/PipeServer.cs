using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Filer.Launcher.Models;

namespace Filer.Launcher.Services;

/// <summary>
/// Listens on the launcher's named pipe for NDJSON commands from renderers
/// and plugins. Each accepted client gets its own session task.
/// </summary>
public sealed partial class PipeServer : IHostedService
{
	private readonly string _pipeName;
	private readonly ILogger<PipeServer> _logger;
	private CancellationTokenSource? _cts;
	private Task? _acceptLoop;
	private readonly List<PipeSession> _sessions = [];
	private readonly Lock _sessionsLock = new();
	/// <summary>
	/// The map is not locked. Registrations must finish before StartAsync, after which sessions
	/// only read it.
	/// </summary>
	private readonly Dictionary<string, Func<PipeRequest, Task<PipeResponse>>> _handlers = new();

	/// <summary>
	/// Backoff ceiling for <see cref="AcceptLoopAsync"/>'s listening pipe re-arm.
	/// </summary>
	internal static readonly TimeSpan MaxAcceptBackoff = TimeSpan.FromSeconds(5);

	public PipeServer(string pipeName, ILogger<PipeServer> logger)
	{
		_pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	/// <summary>
	/// Register a command handler. Call this before StartAsync. The handler receives
	/// the full request and returns the response to send.
	/// </summary>
	public void RegisterHandler(string cmd, Func<PipeRequest, Task<PipeResponse>> handler)
		=> _handlers[cmd] = handler;

	/// <summary>
	/// Push an unsolicited event to every connected client.
	/// </summary>
	public async Task BroadcastEventAsync(PipeEvent evt)
	{
		PipeSession[] snapshot;
		// The list is copied under the lock, so sessions added or removed during the broadcast do
		// not disturb the enumeration. With no sessions, WhenAll completes at once.
		lock (_sessionsLock) snapshot = [.. _sessions];

		// SendEventAsync only buffers the line - no per-session guard needed.
		await Task.WhenAll(snapshot.Where(s => s.IsConnected).Select(s => s.SendEventAsync(evt)));
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		// The source is linked, so both the caller's token and StopAsync end the accept loop and
		// every session.
		_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		_acceptLoop = AcceptLoopAsync(_cts.Token);
		_logger.LogInformation("PipeServer started on pipe: {PipeName}", _pipeName);
		return Task.CompletedTask;
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		// The accept loop is awaited before the sessions are copied, so no session can be added
		// after the copy.
		if (_cts is not null) await _cts.CancelAsync();
		if (_acceptLoop is not null)
		{
			try { await _acceptLoop; } catch (OperationCanceledException) { }
		}

		PipeSession[] snapshot;
		lock (_sessionsLock)
		{
			snapshot = [.. _sessions];
			_sessions.Clear();
		}
		// RunSessionAsync's finally may dispose the same session at the same time. DisposeAsync
		// lets only one caller tear it down.
		foreach (var s in snapshot) await s.DisposeAsync();

		_cts?.Dispose();
		_logger.LogInformation("PipeServer stopped");
	}

	/// <summary>
	/// MaxAllowedServerInstances lets a new instance listen while earlier clients stay connected.
	/// CurrentUserOnly limits clients to the same user.
	/// </summary>
	private NamedPipeServerStream CreateListeningInstance() => new(_pipeName,
		PipeDirection.InOut,
		NamedPipeServerStream.MaxAllowedServerInstances,
		PipeTransmissionMode.Byte,
		PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

	private async Task RunSessionAsync(PipeSession session, CancellationToken ct)
	{
		try
		{
			await session.RunAsync(ct);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Session {SessionId} faulted", session.Id);
		}
		finally
		{
			_logger.LogDebug("Client disconnected: {SessionId}", session.Id);
			lock (_sessionsLock) _sessions.Remove(session);
			await session.DisposeAsync();
		}
	}

	private async Task<PipeResponse> RouteCommandAsync(string cmd, PipeRequest request)
	{
		if (_handlers.TryGetValue(cmd, out var handler))
			return await handler(request);
		// An unregistered command is answered rather than dropped, so the caller's id still gets a
		// reply.
		return new PipeResponse { Id = request.Id, Ok = false, Status = "unknown_command" };
	}
}

/// <summary>
/// A single accepted client connection. Speaks NDJSON in both directions over
/// the same pipe: commands from the client, events from server broadcasts.
/// </summary>
public sealed class PipeSession : IAsyncDisposable
{
	public string Id { get; } = Guid.NewGuid().ToString("N")[..8];

	public bool IsConnected => _pipe.IsConnected;

	private readonly NamedPipeServerStream _pipe;
	private readonly Func<string, PipeRequest, Task<PipeResponse>> _commandRouter;
	private readonly ILogger? _logger;
	private readonly System.Threading.CancellationTokenSource _cts = new();
	/// <summary>
	/// The channel is unbounded, so TryWrite fails only after the writer is completed. Lines
	/// written after that are dropped.
	/// </summary>
	private readonly System.Threading.Channels.Channel<string> _outbound = System.Threading.Channels.Channel.CreateUnbounded<string>();

	/// <summary>
	/// Reentrancy guard: DisposeAsync is reachable from StopAsync and from
	/// RunSessionAsync's finally. `Interlocked.Exchange` picks the sole disposer;
	/// `_disposed` lets every later caller wait for that teardown.
	/// </summary>
	private int _disposing;
	private readonly System.Threading.Tasks.TaskCompletionSource _disposed
		= new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
	private Task? _runTask;

	public PipeSession(NamedPipeServerStream pipe, Func<string, PipeRequest, Task<PipeResponse>> commandRouter, ILogger? logger = null)
	{
		_pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
		_commandRouter = commandRouter ?? throw new ArgumentNullException(nameof(commandRouter));
		_logger = logger;
	}

	public async Task RunAsync(CancellationToken ct)
	{
		// The session ends on server shutdown or on its own disposal.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
		var token = linked.Token;

		var writerTask = WriteLoopAsync(token);
		var readerTask = ReadLoopAsync(token);

		// Set _runTask BEFORE the await so a concurrent DisposeAsync sees it
		// and awaits its completion.
		_runTask = RunCoreAsync(readerTask, writerTask);

		await _runTask;
	}

	// The session is not down until both directions are down: wait for either,
	// then observe the reader and the writer in turn.
	private static async Task RunCoreAsync(Task readerTask, Task writerTask)
	{
		// When the reader ends it completes the outbox, which lets the writer drain what is queued
		// and then stop.
		await Task.WhenAny(readerTask, writerTask);
		try { await readerTask; } catch (OperationCanceledException) { }
		try { await writerTask; } catch (OperationCanceledException) { }
	}

	private async Task ReadLoopAsync(CancellationToken ct)
	{
		try
		{
			var buffer = new byte[4096];
			var pending = new StringBuilder();
			// The decoder carries a multi-byte UTF-8 sequence that is split across two reads into
			// the next read. chars holds the most that one 4096-byte read can decode.
			var decoder = Encoding.UTF8.GetDecoder();
			var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

			while (!ct.IsCancellationRequested && _pipe.IsConnected)
			{
				int n;
				try
				{
					n = await _pipe.ReadAsync(buffer, ct);
				}
				catch (OperationCanceledException) { return; }
				catch (IOException ex)
				{
					_logger?.LogDebug(ex, "Pipe read ended - peer closed (session {Session})", Id);
					return;
				}

				if (n == 0) break; // client closed

				var charCount = decoder.GetChars(buffer, 0, n, chars, 0);
				pending.Append(chars, 0, charCount);

				// Process full lines (NDJSON).
				while (true)
				{
					// Lines are handled one at a time, and each handler is awaited before the next
					// line, so one session's requests are answered in order.
					var content = pending.ToString();
					var idx = content.IndexOf('\n');
					if (idx < 0) break;

					// A trailing \r is dropped so CRLF lines parse. Blank lines get no reply.
					var line = content[..idx].TrimEnd('\r');
					pending.Remove(0, idx + 1);

					if (string.IsNullOrWhiteSpace(line)) continue;
					await ProcessLineAsync(line);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Clean shutdown; the finally below still completes the outbox.
		}
		catch (IOException ex)
		{
			_logger?.LogDebug(ex, "Pipe reader loop ended - peer closed (session {Session})", Id);
		}
		finally
		{
			// This runs on every exit, so the writer always ends.
			_outbound.Writer.TryComplete();
		}
	}

	private async Task ProcessLineAsync(string line)
	{
		PipeRequest? request;
		try
		{
			request = JsonSerializer.Deserialize(line, PipeJsonContext.Default.PipeRequest);
		}
		catch (JsonException ex)
		{
			_logger?.LogWarning(ex, "Pipe request is not valid JSON (session {Session})", Id);
			// The id cannot be read from invalid JSON, so the reply carries none.
			var malformed = new PipeResponse { Id = null, Ok = false, Status = "invalid_json" };
			_outbound.Writer.TryWrite(JsonSerializer.Serialize(malformed, PipeJsonContext.Default.PipeResponse));
			return;
		}
		// A line holding the JSON null literal gets no reply.
		if (request is null) return;

		PipeResponse response;
		try
		{
			response = await _commandRouter(request.Cmd, request);
		}
		catch (Exception ex)
		{
			// Answer the request instead of letting a throwing handler fault the session:
			// the caller is still holding its id.
			_logger?.LogError(ex, "Pipe command {Cmd} failed (session {Session})", request.Cmd, Id);
			// The reply uses the request's id, so the client is not left waiting.
			response = new PipeResponse { Id = request.Id, Ok = false, Status = "internal_error" };
		}
		var responseLine = JsonSerializer.Serialize(response, PipeJsonContext.Default.PipeResponse);
		_outbound.Writer.TryWrite(responseLine);
	}

	private async Task WriteLoopAsync(CancellationToken ct)
	{
		try
		{
			await foreach (var line in _outbound.Reader.ReadAllAsync(ct))
			{
				// Each message goes out as one line and is flushed at once.
				var bytes = Encoding.UTF8.GetBytes(line + "\n");
				await _pipe.WriteAsync(bytes, ct);
				await _pipe.FlushAsync(ct);
			}
		}
		catch (OperationCanceledException)
		{
			// Clean shutdown.
		}
		catch (IOException ex)
		{
			// Peer closed the duplex channel mid-write.
			_logger?.LogDebug(ex, "Pipe writer loop ended - peer closed (session {Session})", Id);
		}
	}

	public Task SendEventAsync(PipeEvent evt)
	{
		// Events for a disconnected session are dropped.
		if (!_pipe.IsConnected) return Task.CompletedTask;
		var line = JsonSerializer.Serialize(evt, PipeJsonContext.Default.PipeEvent);
		_outbound.Writer.TryWrite(line);
		return Task.CompletedTask;
	}

	public async ValueTask DisposeAsync()
	{
		// The first caller flips 0→1 and tears down; every later caller
		// awaits the same TCS the first will resolve.
		if (System.Threading.Interlocked.Exchange(ref _disposing, 1) != 0)
		{
			await _disposed.Task;
			return;
		}

		try
		{
			// Teardown runs in order: cancel, complete the outbox, wait for both loops, then
			// dispose the token source and the pipe. That way no loop is still using either when
			// it is disposed.
			await _cts.CancelAsync();
			_outbound.Writer.TryComplete();
			if (_runTask is not null)
			{
				// Faults are already logged by RunSessionAsync, so disposal goes on regardless.
				try { await _runTask; } catch { }
			}
			_cts.Dispose();
			await _pipe.DisposeAsync();
		}
		finally
		{
			// This is set even if teardown throws, so later callers are never left waiting.
			_disposed.TrySetResult();
		}
	}
}
