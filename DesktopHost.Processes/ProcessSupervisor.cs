using System.ComponentModel;
using System.Diagnostics;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DesktopHost.Processes;

/// <summary>
/// Keeps one child process going: starts it from <see cref="ProcessSupervisorOptions.Command" />,
/// waits for it to report ready, restarts it under the <see cref="RestartPolicy" /> when it exits,
/// fails readiness or stops answering its liveness probe, and stops it under the
/// <see cref="StopPolicy" />. The child's stdin and stderr are redirected, and its stdout when there
/// is a ready callback: that callback owns stdin and stdout, the supervisor keeps the last stderr lines.
/// </summary>
public sealed partial class ProcessSupervisor : IAsyncDisposable
{
    private readonly ProcessSupervisorOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Serialises start, stop, restart and scheduled restarts; LaunchAsync and StopChildAsync run
    /// only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only the stderr tail, which the pump appends to from another thread.
    /// </summary>
    private readonly Lock _stateLock = new();
    private readonly Queue<string> _stderrTail = new();
    /// <summary>
    /// Replaced on every stop: restarts scheduled before it are cancelled, later ones get a fresh
    /// token.
    /// </summary>
    private CancellationTokenSource _restarts = new();
    private Child? _child;
    /// <summary>
    /// Index into Restart.Delays; reset by an explicit start or restart, or after a run that lasted
    /// StableAfter.
    /// </summary>
    private int _attempt;
    private bool _disposed;

    public ProcessSupervisor(ProcessSupervisorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _options = options;
        _logger = options.Logger ?? NullLogger.Instance;
    }

    /// <summary>Raised when the child exits by itself: its exit code, and whether a restart follows.</summary>
    public event Action<int, bool>? Exited;

    public ProcessState State { get; private set; } = ProcessState.Stopped;

    /// <summary>The running child's process id; null when there is none.</summary>
    public int? Pid => _child?.Process.Id;

    /// <summary>How many times the child was started again after its first start.</summary>
    public int Restarts { get; private set; }

    /// <summary>How many times the child exited without being asked to.</summary>
    public int UnexpectedExits { get; private set; }

    /// <summary>Why the last start or run failed; null while nothing has.</summary>
    public string? LastError { get; private set; }

    /// <summary>The child's most recent stderr lines, oldest first.</summary>
    public IReadOnlyList<string> StderrTail
    {
        // A copy taken under the lock, so callers can enumerate while the pump appends.
        get { lock (_stateLock) return [.. _stderrTail]; }
    }

    /// <summary>
    /// Starts the child unless one is already starting or running, and returns once it is ready
    /// or its start has failed (<see cref="State" /> and <see cref="LastError" /> say which).
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // StopAsync has no such check, so DisposeAsync can call it after setting _disposed.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Restarting and Failed fall through: a pending restart then sees State is no longer
            // Restarting and does nothing.
            if (State is ProcessState.Starting or ProcessState.Running) return;
            _attempt = 0;
            await LaunchAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Stops the child, from the politest step to a kill of its tree, and cancels a pending restart.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await StopChildAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Stops the child and starts a fresh one.</summary>
    public async Task RestartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopChildAsync(ct).ConfigureAwait(false);
            Restarts++;
            _attempt = 0;
            await LaunchAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Pending restarts and the child's readiness and probe are cancelled, but the process is
        // left running.
        if (_options.ChildOutlivesSupervisor)
        {
            await _restarts.CancelAsync().ConfigureAwait(false);
            _child?.Watch.Cancel();
        }
        else
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    // One start: resolve the command, spawn, wait for ready. A spawn failure leaves the state Failed; a readiness
    // failure kills the child and schedules a restart.
    private async Task LaunchAsync(CancellationToken ct)
    {
        SupervisedCommand? command;
        Process? process;
        try
        {
            command = _options.Command();
            // Command may return null, meaning there is nothing to start; that and a null from
            // Spawn both end as Failed.
            process = command is null ? null : Spawn(command);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or ArgumentException)
        {
            Fail(ex.Message);
            return;
        }

        if (process is null)
        {
            Fail(command is null ? "no command to start" : $"{command.FileName} did not start");
            return;
        }

        // StartedAt is what StableAfter is measured against when the next restart is scheduled.
        var child = new Child(process, _options.TimeProvider.GetTimestamp());
        _child = child;
        State = ProcessState.Starting;
        LogStarted(_logger, _options.Name, process.Id);
        // Started before readiness so an unread stderr pipe cannot fill and block the child while
        // it starts.
        _ = PumpStderrAsync(child);
        // Started before readiness so an exit during it cancels Watch, which ends the linked
        // readiness wait.
        _ = WatchExitAsync(child);

        try
        {
            if (_options.Ready is { } ready)
            {
                // The caller, the child's exit, or the timeout can each end the wait.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, child.Watch.Token);
                if (_options.ReadyTimeout is { } limit) timeout.CancelAfter(limit);
                await ready(process, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            if (!child.TryClaimEnd()) return; // it exited by itself; the exit watcher restarts it
            LastError = ex is OperationCanceledException
                ? $"not ready within {_options.ReadyTimeout?.TotalSeconds:0.#} s"
                : ex.Message;
            LogNotReady(_logger, _options.Name, LastError);
            await KillAsync(child).ConfigureAwait(false);
            _child = null;
            ScheduleRestart(child);
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !_disposed)
        {
            if (child.TryClaimEnd())
            {
                await KillAsync(child).ConfigureAwait(false);
                _child = null;
                State = ProcessState.Stopped;
            }
            throw;
        }

        if (child.Watch.IsCancellationRequested) return; // it exited during readiness; the watcher has it
        State = ProcessState.Running;
        LogReady(_logger, _options.Name, process.Id);
        if (_options.Liveness is { } liveness) _ = ProbeAsync(child, liveness);
    }

    private Process? Spawn(SupervisedCommand command)
    {
        var start = new ProcessStartInfo(command.FileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = _options.Ready is not null,
            RedirectStandardError = true,
            WorkingDirectory = command.WorkingDirectory ?? "",
        };
        foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
        // The child sees only the command's variables; nothing is inherited from this process.
        start.Environment.Clear();
        foreach (var (name, value) in command.Environment) start.Environment[name] = value;

        return _options.Guardian is { } guardian
            ? guardian.StartProcessWithStartInfo(start)
            : Process.Start(start);
    }

    private void Fail(string error)
    {
        LastError = error;
        State = ProcessState.Failed;
        LogStartFailed(_logger, _options.Name, error);
    }

    private async Task WatchExitAsync(Child child)
    {
        await child.Process.WaitForExitAsync().ConfigureAwait(false);
        // Cancelled before claiming, so readiness and the probe stop even when a stop already owns
        // this end.
        await child.Watch.CancelAsync().ConfigureAwait(false);
        if (!child.TryClaimEnd()) return; // asked to stop, or given up on by its start

        var code = child.Process.ExitCode;
        // With no IsPermanentExit every exit is restarted.
        var permanent = _options.Restart.IsPermanentExit?.Invoke(code) == true;
        UnexpectedExits++;
        LastError = $"exited with code {code}";
        // Leaves alone a newer child started in the meantime.
        if (ReferenceEquals(_child, child)) _child = null;
        LogExited(_logger, _options.Name, code, !permanent);

        if (permanent) State = ProcessState.Stopped;
        else ScheduleRestart(child);
        // Raised on the watcher's thread, outside _gate.
        Exited?.Invoke(code, !permanent);
    }

    private void ScheduleRestart(Child previous)
    {
        if (_disposed) return;
        // With StableAfter at 30 s, a child that ran 45 s starts the delays over from the first.
        if (_options.TimeProvider.GetElapsedTime(previous.StartedAt) >= _options.Restart.StableAfter) _attempt = 0;
        var delays = _options.Restart.Delays;
        // With Delays of 1 s, 5 s, 30 s, attempts 0 to 4 wait 1, 5, 30, 30, 30 s; an empty list
        // restarts at once.
        var delay = delays.Count == 0 ? TimeSpan.Zero : delays[Math.Min(_attempt, delays.Count - 1)];
        _attempt++;
        State = ProcessState.Restarting;
        // Captured now: a later stop swaps _restarts, and this token still cancels the sleep and
        // the gate wait.
        var token = _restarts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, _options.TimeProvider, token).ConfigureAwait(false);
                await _gate.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            try
            {
                // Rechecked under the gate: a start or stop may have run during the delay.
                if (State != ProcessState.Restarting || token.IsCancellationRequested) return;
                Restarts++;
                LogRestarting(_logger, _options.Name, Restarts);
                await LaunchAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally { _gate.Release(); }
        }, CancellationToken.None);
    }

    private async Task StopChildAsync(CancellationToken ct)
    {
        // Cancelled first, so a restart waiting on the gate returns instead of launching after
        // this stop.
        await _restarts.CancelAsync().ConfigureAwait(false);
        _restarts.Dispose();
        _restarts = new CancellationTokenSource();

        var child = _child;
        _child = null;
        if (child is not null)
        {
            // Claiming stops the exit watcher from counting or restarting this exit; a child
            // already claimed is still stopped and waited for.
            child.TryClaimEnd();
            var process = child.Process;
            var stop = _options.Stop;
            // Steps run politest first: graceful callback, main-window close, tree kill; each is
            // skipped once the child has exited.
            if (stop.GracefulStop is { } graceful && !process.HasExited)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // GracefulTimeout covers both the callback and the wait for exit.
                timeout.CancelAfter(stop.GracefulTimeout);
                try
                {
                    await graceful(process, timeout.Token).ConfigureAwait(false);
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    LogGracefulStopFailed(_logger, _options.Name, ex.Message);
                }
            }

            // CloseMainWindow returns false when there is no main window, and the wait is skipped.
            if (stop.CloseMainWindow && !process.HasExited && process.CloseMainWindow())
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(stop.CloseMainWindowTimeout);
                try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }

            // Always reached, so the stop waits for the exit even when an earlier step ended the
            // child.
            await KillAsync(child).ConfigureAwait(false);
            LogStopped(_logger, _options.Name);
        }

        State = ProcessState.Stopped;
    }

    private async Task KillAsync(Child child)
    {
        var process = child.Process;
        if (!process.HasExited)
        {
            if (_options.Guardian is { } guardian)
            {
                await guardian.TerminateProcessAsync(process, TimeSpan.Zero).ConfigureAwait(false);
            }
            else
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { } // it exited in between
            }
        }

        // No token: returns only once the process is gone.
        await process.WaitForExitAsync().ConfigureAwait(false);
        await child.Watch.CancelAsync().ConfigureAwait(false);
    }

    private async Task PumpStderrAsync(Child child)
    {
        try
        {
            while (await child.Process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                lock (_stateLock)
                {
                    // Keeps the newest StderrTailLines lines; with 50, the 51st drops the oldest.
                    _stderrTail.Enqueue(line);
                    while (_stderrTail.Count > _options.StderrTailLines) _stderrTail.Dequeue();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // the pipe went with the child
        }
    }

    // A child that misses its probe too many times in a row is killed; its exit takes the normal restart path.
    private async Task ProbeAsync(Child child, LivenessPolicy liveness)
    {
        var time = _options.TimeProvider;
        var token = child.Watch.Token;
        try
        {
            // The first probe comes after StartupGrace plus one Period.
            await Task.Delay(liveness.StartupGrace, time, token).ConfigureAwait(false);
            var misses = 0;
            while (true)
            {
                await Task.Delay(liveness.Period, time, token).ConfigureAwait(false);
                bool alive;
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    timeout.CancelAfter(liveness.Timeout);
                    alive = await liveness.Probe!(child.Process, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    alive = false;
                }

                // With a threshold of 3, miss, miss, ok, miss, miss, miss kills on the sixth
                // probe.
                misses = alive ? 0 : misses + 1;
                if (misses < liveness.FailureThreshold) continue;

                LogUnresponsive(_logger, _options.Name, misses);
                // The end is not claimed here, so the exit watcher counts this as an unexpected
                // exit and restarts under the policy.
                try { child.Process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return;
            }
        }
        catch (OperationCanceledException) { }
    }

    private sealed class Child(Process process, long startedAt)
    {
        public Process Process { get; } = process;
        public long StartedAt { get; } = startedAt;
        public CancellationTokenSource Watch { get; } = new();
        private int _ended;

        // The end of a child is handled once: by a stop, by a failed start, or by its own exit, whichever is first.
        public bool TryClaimEnd() => Interlocked.Exchange(ref _ended, 1) == 0;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "{Name}: started (pid {Pid})")]
    private static partial void LogStarted(ILogger logger, string name, int pid);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Name}: ready (pid {Pid})")]
    private static partial void LogReady(ILogger logger, string name, int pid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Name}: not ready — {Error}")]
    private static partial void LogNotReady(ILogger logger, string name, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "{Name}: could not be started — {Error}")]
    private static partial void LogStartFailed(ILogger logger, string name, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Name}: exited with code {ExitCode} (restart: {Restart})")]
    private static partial void LogExited(ILogger logger, string name, int exitCode, bool restart);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Name}: restart {Restarts}")]
    private static partial void LogRestarting(ILogger logger, string name, int restarts);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Name}: graceful stop did not finish — {Error}")]
    private static partial void LogGracefulStopFailed(ILogger logger, string name, string error);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Name}: stopped")]
    private static partial void LogStopped(ILogger logger, string name);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Name}: missed {Misses} liveness probes in a row; killing it")]
    private static partial void LogUnresponsive(ILogger logger, string name, int misses);
}
