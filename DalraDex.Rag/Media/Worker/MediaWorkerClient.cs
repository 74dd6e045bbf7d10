/*
 * Runs a transcription worker as a child process that is started only on first use, and talks to
 * it by JSON-RPC over the child's standard streams. Each public request first calls
 * EnsureRunningAsync, which starts or restarts the supervisor under the _lifecycle semaphore. The
 * supervisor's Ready callback, BindAsync, creates a fresh wire and exit source for each child and
 * pings it. RequestAsync counts pending calls and arms the idle timer only when that count falls
 * to zero, so UnloadIfIdleAsync can stop an unused worker. A closed pipe becomes
 * MediaWorkerCrashedException carrying the exit code from OnExited and the stderr tail.
 */
using System.Diagnostics;
using ChildProcessGuard;
using DesktopHost.Processes;
using DalraDex.Rag.Processes;
using LMSupply.Transcriber;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// Owns the child process and gives everything else a plain
/// transcription API: <see cref="LoadAsync"/>, <see cref="TranscribeAsync"/>,
/// <see cref="PingAsync"/>. The child is only started by
/// <see cref="EnsureRunningAsync"/> — an installation that never
/// transcribes never launches the worker either.
///
/// Lifetime. <see cref="ProcessSupervisor"/> starts the child, binds the
/// pipe and reports its exits; the optional guardian ties the child to
/// this process. Requests are counted while in flight, and the worker is
/// stopped once it has been idle for the configured timeout.
/// </summary>
public sealed partial class MediaWorkerClient : IAsyncDisposable
{
    /// <summary>
    /// Number of trailing stderr lines the supervisor keeps; RequestAsync joins them into the crash
    /// detail.
    /// </summary>
    private const int StderrTailLines = 20;

    private readonly MediaRuntimeOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MediaWorkerClient> _logger;
    private readonly TimeProvider _clock;
    private readonly ProcessSupervisor _supervisor;
    private readonly ITimer _idleTimer;

    /// <summary>
    /// Channel to the current child, replaced by BindAsync on every start and cleared by StopAsync;
    /// null makes RequestAsync fail with "not running".
    /// </summary>
    private JsonRpcStdioClient? _wire;
    /// <summary>
    /// Completed by OnExited with the child's exit code. A new one is made per bind, so a failing
    /// request can wait for the code of the child it was talking to.
    /// </summary>
    private TaskCompletionSource<int>? _exit;
    /// <summary>
    /// Number of pending RequestAsync calls, changed only through Interlocked; the idle timer is
    /// armed only when it drops to zero.
    /// </summary>
    private int _inFlight;
    /// <summary>
    /// Set after a successful "load" and cleared on stop, crash, exit and rebind; IsLoaded also
    /// requires the Running state.
    /// </summary>
    private bool _loaded;
    private bool _disposed;

    /// <summary>
    /// Serialises start, restart and stop so that concurrent callers cannot launch or tear down the
    /// child at the same time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly object _stateLock = new();

    public MediaWorkerClient(
        IOptions<MediaRuntimeOptions> options,
        ILoggerFactory loggerFactory,
        TimeProvider? clock = null,
        ProcessGuardian? guardian = null)
    {
        _options = options.Value;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<MediaWorkerClient>();
        _clock = clock ?? TimeProvider.System;

        // No ReadyTimeout is set here because BindAsync applies WorkerReadyTimeout to its own
        // ready ping.
        _supervisor = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "media-worker",
            Command = ResolveCommand,
            Ready = BindAsync,
            ReadyTimeout = null,
            StderrTailLines = StderrTailLines,
            Guardian = guardian,
            Logger = loggerFactory.CreateLogger<ProcessSupervisor>(),
            TimeProvider = _clock,
        });
        _supervisor.Exited += OnExited;
        // Created disarmed, with infinite due time and period; RequestAsync later arms it as a
        // one-shot. The task returned by UnloadIfIdleAsync is discarded.
        _idleTimer = _clock.CreateTimer(
            state => _ = UnloadIfIdleAsync(),
            state: null,
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    public ProcessState State => _supervisor.State;
    public string? LastError => _supervisor.LastError;
    public int? Pid => _supervisor.Pid;
    public int Restarts => _supervisor.Restarts;
    public int UnexpectedExits => _supervisor.UnexpectedExits;
    public bool IsLoaded => _loaded && _supervisor.State == ProcessState.Running;

    private SupervisedCommand? ResolveCommand()
        => MediaWorkerCommand.Resolve(
            Environment.ProcessPath,
            EntryAssemblyPath(),
            _options.WorkerCommand);

    /// <summary>
    /// The DLL the <c>dotnet</c> host runs. Needed because the installed
    /// app's binary is <c>DalraDex.App.exe</c>, not <c>dotnet.exe</c>.
    /// </summary>
    private static string? EntryAssemblyPath()
    {
        // Example: an entry assembly named DalraDex.App gives "{BaseDirectory}/DalraDex.App.dll";
        // with no entry assembly the result is null.
        string? name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
        return name is null
            ? null
            : Path.Combine(AppContext.BaseDirectory, name + ".dll");
    }

    /// <summary>
    /// Every request call comes through <see cref="EnsureRunningAsync"/> —
    /// that is how the child gets started at all.
    /// </summary>
    public async Task EnsureRunningAsync(CancellationToken ct)
    {
        // The disposed check runs before the semaphore, so calls made after DisposeAsync fail
        // immediately.
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Fast path only when the process is Running and a wire is bound; any other
            // combination goes on to start the child.
            if (_supervisor.State is ProcessState.Running && _wire is not null)
                return;

            // A Failed child is restarted; any other non-running state is started.
            if (_supervisor.State is ProcessState.Failed)
                await _supervisor.RestartAsync(ct).ConfigureAwait(false);
            else
                await _supervisor.StartAsync(ct).ConfigureAwait(false);

            // The state is checked rather than relying on an exception, so a start that ends in
            // any state other than Running surfaces the supervisor's LastError.
            if (_supervisor.State is not ProcessState.Running)
                throw new InvalidOperationException(
                    $"The transcription worker could not be started: {_supervisor.LastError ?? "unknown"}");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task RestartAsync(CancellationToken ct)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Stopped goes to StartAsync. Any other state, Running included, gets RestartAsync,
            // which is how CancelAsync replaces a worker that ignored a cancel.
            if (_supervisor.State is ProcessState.Stopped)
                await _supervisor.StartAsync(ct).ConfigureAwait(false);
            else
                await _supervisor.RestartAsync(ct).ConfigureAwait(false);

            if (_supervisor.State is not ProcessState.Running)
                throw new InvalidOperationException(
                    $"The transcription worker could not be restarted: {_supervisor.LastError ?? "unknown"}");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task<MediaWorkerProtocol.LoadResult> LoadAsync(
        MediaWorkerProtocol.LoadParams load, CancellationToken ct)
    {
        await EnsureRunningAsync(ct).ConfigureAwait(false);
        // The flag below is set only after the request returns, so a load that throws leaves
        // _loaded false.
        var result = await RequestAsync<MediaWorkerProtocol.LoadResult>(
            "load", load, ct).ConfigureAwait(false);

        lock (_stateLock)
        {
            _loaded = true;
        }
        return result;
    }

    public async Task<TranscriptionResult> TranscribeAsync(
        string path,
        bool wordTimestamps,
        bool diarize,
        int? maxSpeakers,
        CancellationToken ct)
    {
        await EnsureRunningAsync(ct).ConfigureAwait(false);

        // Per-call id in "N" format (32 hex digits, no hyphens); sent with the request so a later
        // cancel notification can name this transcription.
        string requestId = Guid.NewGuid().ToString("N");
        try
        {
            return await RequestAsync<TranscriptionResult>(
                "transcribe",
                new MediaWorkerProtocol.TranscribeParams(
                    path, wordTimestamps, diarize, requestId, maxSpeakers),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Runs only when the caller's own token was cancelled. The worker is told to stop, or
            // is replaced, before the caller sees the cancellation.
            await CancelAsync(requestId).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<MediaWorkerProtocol.PingResult> PingAsync(CancellationToken ct)
    {
        await EnsureRunningAsync(ct).ConfigureAwait(false);
        return await RequestAsync<MediaWorkerProtocol.PingResult>(
            "ping", null, ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_stateLock)
            {
                // Cleared before the stop so that IsLoaded turns false even if stopping takes a
                // while.
                _loaded = false;
            }

            await _supervisor.StopAsync(ct).ConfigureAwait(false);

            // The wire is detached after the supervisor stops, so later RequestAsync calls fail
            // fast instead of writing to a dead pipe.
            var wire = _wire;
            _wire = null;
            if (wire is not null)
            {
                await wire.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task<T> RequestAsync<T>(string method, object? @params, CancellationToken ct)
    {
        // Wire and exit source are read once, so the whole call uses the same snapshot even if
        // BindAsync swaps them meanwhile.
        var wire = _wire ?? throw new InvalidOperationException("The transcription worker is not running.");
        var exit = _exit;

        Interlocked.Increment(ref _inFlight);
        // Disarming while any call is pending keeps a long transcription from being cut off by the
        // idle unload.
        _idleTimer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        try
        {
            return await wire.RequestAsync<T>(method, @params, ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            // The pipe closed: the child died. Report the exit code so
            // "the call returned no result" becomes "the worker was
            // killed, and here is what it last said".
            int? code = null;
            if (exit is not null)
            {
                try
                {
                    // Waits up to 2 s for OnExited, since the pipe can close before the exit is
                    // reported. If ct is cancelled here, an OperationCanceledException replaces
                    // the crash exception.
                    code = await exit.Task.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                }
                catch (TimeoutException t)
                { // intended — the exit notification just has not arrived yet; report the crash without a code
                    LogExitNotYetObserved(_logger, t);
                }
            }

            var tail = _supervisor.StderrTail;
            // Tail lines are joined with '\n'; an empty tail gives a null detail.
            string? detail = tail.Count == 0 ? null : string.Join('\n', tail);

            lock (_stateLock)
            {
                _loaded = false;
            }

            LogCrashed(_logger, ex, method, code, detail);
            throw new MediaWorkerCrashedException(code, detail);
        }
        finally
        {
            // Example: with a 5-minute timeout and two concurrent calls, the first to finish
            // leaves the count at 1 and arms nothing; the second brings it to 0 and arms a single
            // 5-minute shot. A zero or negative timeout disables idle unload.
            if (Interlocked.Decrement(ref _inFlight) == 0
                && _options.WorkerIdleTimeout > TimeSpan.Zero)
            {
                _idleTimer.Change(_options.WorkerIdleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
    }

    private async Task CancelAsync(string requestId)
    {
        var wire = _wire;
        // Without a wire there is no child to cancel.
        if (wire is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None is used because the caller's token is already cancelled and
            // would stop the notification from being sent.
            await wire.NotifyAsync(
                "cancel",
                new MediaWorkerProtocol.CancelParams(requestId),
                CancellationToken.None).ConfigureAwait(false);

            // An answer within WorkerCancelGrace is taken as the worker having given way. Example:
            // with a 5 s grace, a worker still busy after 5 s makes the ping cancel, which leads
            // to a restart.
            using var grace = new CancellationTokenSource(_options.WorkerCancelGrace);
            await wire.RequestAsync(
                "ping", null, grace.Token).ConfigureAwait(false);

            LogCancelHonoured(_logger, requestId);
        }
        catch (Exception ex) when (ex is OperationCanceledException
            or IOException or ObjectDisposedException or JsonRpcException)
        {
            // The worker did not give way in time, so replace the process.
            LogCancelIgnored(_logger, ex, requestId, _options.WorkerCancelGrace);
            try
            {
                // Uses CancellationToken.None; a failed restart is logged rather than thrown, so
                // the caller still receives its original cancellation.
                await RestartAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidOperationException i)
            {
                LogRestartAfterCancelFailed(_logger, i);
            }
        }
    }

    private async Task UnloadIfIdleAsync()
    {
        // Rechecked when the timer fires, because a request may have started after the timer was
        // armed, or the client may have been disposed or stopped.
        if (_disposed || Volatile.Read(ref _inFlight) != 0 || _supervisor.State is not ProcessState.Running)
        {
            return;
        }

        LogIdleUnload(_logger, _options.WorkerIdleTimeout);
        try
        {
            // StopAsync waits on the lifecycle semaphore, which DisposeAsync disposes; that case
            // surfaces as ObjectDisposedException.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // supervisor already stopped with client disposal; idle unload is no-op
        }
    }

    /// <summary>
    /// Runs on every (re)start, after the supervisor has started the
    /// process: point the pipe at the new child's standard streams and
    /// confirm it answers.
    /// </summary>
    private async Task BindAsync(Process process, CancellationToken ct)
    {
        // The old wire is disposed only after the swap, so new requests already see the new
        // child's streams.
        var previous = _wire;
        var wire = new JsonRpcStdioClient(
            process.StandardOutput.BaseStream,
            process.StandardInput.BaseStream,
            _loggerFactory.CreateLogger<JsonRpcStdioClient>(),
            peerName: "the transcription worker");

        lock (_stateLock)
        {
            _wire = wire;
            // RunContinuationsAsynchronously stops a waiter in RequestAsync from running inline on
            // the thread that calls TrySetResult in OnExited.
            _exit = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _loaded = false;
        }

        if (previous is not null)
        {
            await previous.DisposeAsync().ConfigureAwait(false);
        }

        // The model is *not* loaded here: the ready ping only confirms
        // the wire; loading the model is a separate request.
        using var ready = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires on either the caller's cancellation or WorkerReadyTimeout.
        ready.CancelAfter(_options.WorkerReadyTimeout);

        try
        {
            var pong = await wire.RequestAsync<MediaWorkerProtocol.PingResult>(
                "ping", null, ready.Token).ConfigureAwait(false);
            LogReady(_logger, pong.Pid);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation not caused by ct can only be the ready timeout; for example, a 30 s
            // timeout reads "did not answer within 30 s".
            throw new TimeoutException(
                $"the transcription worker did not answer within {_options.WorkerReadyTimeout.TotalSeconds:F0} s");
        }
    }

    private void OnExited(int code, bool restartScheduled)
    {
        // _exit is read under the lock and completed outside it; TrySetResult means a second exit
        // report for the same source does nothing.
        TaskCompletionSource<int>? exit;
        lock (_stateLock)
        {
            exit = _exit;
            _loaded = false; // the model loads again in the replacement process
        }

        exit?.TrySetResult(code);
    }

#pragma warning disable CHILDPROCESSGUARD001,CHILDPROCESSGUARD002 // teardown; the idle timer is disposed before the child is killed
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // The timer is disposed first so an idle unload cannot start during teardown; the
        // semaphore is disposed last because StopAsync still uses it.
        _idleTimer.Dispose();
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        await _supervisor.DisposeAsync().ConfigureAwait(false);
        _lifecycle.Dispose();
    }
#pragma warning restore CHILDPROCESSGUARD001,CHILDPROCESSGUARD002


    [LoggerMessage(Level = LogLevel.Information, Message = "MEDIA-WORKER: ready (pid {Pid})")]
    private static partial void LogReady(ILogger logger, int pid);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "MEDIA-WORKER: the worker died during '{Method}' (exit code {ExitCode}); last stderr lines: {Tail}")]
    private static partial void LogCrashed(
        ILogger logger, Exception ex, string method, int? exitCode, string? tail);

    [LoggerMessage(Level = LogLevel.Information, Message = "MEDIA-WORKER: cancel of {RequestId} honoured")]
    private static partial void LogCancelHonoured(ILogger logger, string requestId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "MEDIA-WORKER: cancel of {RequestId} not honoured within {Grace}; replacing the worker")]
    private static partial void LogCancelIgnored(
        ILogger logger, Exception ex, string requestId, TimeSpan grace);

    [LoggerMessage(Level = LogLevel.Error, Message = "MEDIA-WORKER: restart after an ignored cancel failed")]
    private static partial void LogRestartAfterCancelFailed(ILogger logger, Exception ex);

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "MEDIA-WORKER: the pipe closed but the exit was not observed within 2 s; reporting the crash without a code")]
    private static partial void LogExitNotYetObserved(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "MEDIA-WORKER: idle for {IdleTimeout}; unloading the worker")]
    private static partial void LogIdleUnload(ILogger logger, TimeSpan idleTimeout);
}
