// A small replacement of the ChildProcessGuard package, which no registry here serves: only the members Filer calls.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ChildProcessGuard;

/// <summary>How a <see cref="ProcessGuardian"/> treats its children.</summary>
public sealed class ProcessGuardianOptions
{
    /// <summary>Whether the children keep running after their owner ends. Off by default.</summary>
    public bool ChildrenOutliveOwner { get; set; }
}

/// <summary>
/// Starts child processes and ends them with their owner: when the guardian is disposed, or when the owning
/// process exits, every child still running is killed with its tree, unless the options let them outlive it.
/// </summary>
public sealed class ProcessGuardian : IDisposable
{
    private readonly ConcurrentDictionary<int, Process> _children = new();
    private bool _disposed;

    public ProcessGuardian(ProcessGuardianOptions? options = null)
    {
        Options = options;
        AppDomain.CurrentDomain.ProcessExit += OnOwnerExit;
    }

    public ProcessGuardianOptions? Options { get; }

    /// <summary>Starts a child under this guardian; null when the system started none.</summary>
    public Process? StartProcessWithStartInfo(ProcessStartInfo startInfo)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var process = Process.Start(startInfo);
        if (process is null) return null;

        _children[process.Id] = process;
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => _children.TryRemove(process.Id, out _);
        if (process.HasExited) _children.TryRemove(process.Id, out _);
        return process;
    }

    /// <summary>Kills a child and its tree after giving it <paramref name="grace"/> to exit by itself.</summary>
    public async Task TerminateProcessAsync(Process process, TimeSpan grace)
    {
        ArgumentNullException.ThrowIfNull(process);
        if (grace > TimeSpan.Zero)
        {
            using var wait = new CancellationTokenSource(grace);
            try { await process.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        Kill(process);
        await process.WaitForExitAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        AppDomain.CurrentDomain.ProcessExit -= OnOwnerExit;
        EndChildren();
    }

    private void OnOwnerExit(object? sender, EventArgs e) => EndChildren();

    private void EndChildren()
    {
        if (Options is { ChildrenOutliveOwner: true }) return;
        foreach (var child in _children.Values) Kill(child);
        _children.Clear();
    }

    private static void Kill(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // it exited in between
    }
}
