using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

public sealed partial class PipeServer
{
	/// <summary>
	/// Keeps one listening pipe instance armed: each accepted client becomes a
	/// <see cref="PipeSession"/> run on its own task, and a fresh instance listens for the
	/// next. A pipe that cannot be created or accepted on is re-armed after a pause that
	/// doubles up to <see cref="MaxAcceptBackoff"/>.
	/// </summary>
	private async Task AcceptLoopAsync(CancellationToken ct)
	{
		// Backoff returns to zero after every accepted client. Repeated failures wait 100, 200,
		// 400, 800, 1600 and 3200 ms, then 5 s each time.
		var backoff = TimeSpan.Zero;
		while (!ct.IsCancellationRequested)
		{
			System.IO.Pipes.NamedPipeServerStream? pipe = null;
			try
			{
				pipe = CreateListeningInstance();
				await pipe.WaitForConnectionAsync(ct);
			}
			catch (OperationCanceledException)
			{
				if (pipe is not null) await pipe.DisposeAsync();
				return;
			}
			catch (IOException ex)
			{
				if (pipe is not null) await pipe.DisposeAsync();
				backoff = backoff == TimeSpan.Zero
					? TimeSpan.FromMilliseconds(100)
					: TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxAcceptBackoff.Ticks));
				_logger.LogWarning(ex, "Pipe {PipeName} could not accept a client; re-arming in {Backoff}", _pipeName, backoff);
				try { await Task.Delay(backoff, ct); }
				catch (OperationCanceledException) { return; }
				continue;
			}

			backoff = TimeSpan.Zero;
			var session = new PipeSession(pipe, RouteCommandAsync, _logger);
			// The session is added before it runs, so broadcasts reach it and StopAsync disposes
			// it.
			lock (_sessionsLock) _sessions.Add(session);
			_logger.LogDebug("Client connected: {SessionId}", session.Id);
			// This is not awaited, so a fresh instance starts listening while this client is
			// served.
			_ = RunSessionAsync(session, ct);
		}
	}
}
