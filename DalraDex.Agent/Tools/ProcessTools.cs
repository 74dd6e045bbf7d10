/*
 * Exposes process and port inspection tools, each of which returns a readable string instead of
 * throwing. Failures are caught, logged through source-generated warning methods, and turned into
 * an error message. Listing, lookup, kill and wait work through System.Diagnostics.Process. Port
 * lookup runs netstat on Windows or ss elsewhere, parses that text for PIDs, and then resolves
 * each PID to a name and memory figure. Small helpers wrap Process properties that can throw,
 * falling back to 0, an empty string or null. Before touching a file, the file lock check hands
 * the path to DenylistedPath.Refusal for resolving and screening.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Process inspection and management tools with timeout enforcement.
/// Provides process listing, details, search by name, TCP port lookup,
/// process tree termination, and file lock checking.
/// </summary>
public sealed partial class ProcessTools
{
    /// <summary>
    /// Read only by ListProcesses, where MaxListResults caps how many rows are returned.
    /// </summary>
    private readonly FilerProcessOptions _options;
    private readonly ILogger<ProcessTools> _logger;

    public ProcessTools(IOptions<FilerProcessOptions> options, ILogger<ProcessTools> logger)
    {
        // The options value is captured once here, and this instance keeps that snapshot.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Each generated method feeds the catch-all branch of one tool, so an unexpected failure is
    /// logged at Warning and still returns text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to list processes")]
    private partial void LogProcessListFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to get process info for PID {Pid}")]
    private partial void LogProcessInfoFailed(Exception ex, int pid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to check process: {Name}")]
    private partial void LogProcessCheckFailed(Exception ex, string name);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to check file lock: {Path}")]
    private partial void LogFileLockCheckFailed(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to find process by port: {Port}")]
    private partial void LogFindByPortFailed(Exception ex, int port);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to kill process tree for PID {Pid}")]
    private partial void LogKillTreeFailed(Exception ex, int pid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to wait for process exit: PID {Pid}")]
    private partial void LogWaitForExitFailed(Exception ex, int pid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read executable path for PID {Pid}")]
    private partial void LogExecutablePathReadFailed(Exception ex, int pid);

    [Description("List running processes with optional name filter. Returns process ID, name, memory usage, and window title. Use to find which processes are running or consuming resources.")]
    public Task<string> ListProcesses(
        [Description("Optional name filter (case-insensitive substring match). If empty, lists all processes.")] string? filter = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A snapshot of all processes; every element must be disposed, which the finally below
            // does even on the early returns.
            var processes = Process.GetProcesses();

            try
            {
                IEnumerable<Process> filtered = processes;
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Case-insensitive substring match, so a filter of "ost" keeps any name
                    // containing those letters in any case. The query is lazy and runs below while
                    // the snapshot is still undisposed.
                    filtered = processes.Where(p =>
                        p.ProcessName.Contains(filter, StringComparison.OrdinalIgnoreCase));
                }

                // Largest working set first, so with MaxListResults of 50 the 50 biggest matches
                // are kept. Unreadable processes report 0 and sink to the end.
                var results = filtered
                    .OrderByDescending(p => GetWorkingSet(p))
                    .Take(_options.MaxListResults)
                    .ToList();

                // Also reached when MaxListResults is zero or negative, because Take then yields
                // nothing.
                if (results.Count == 0)
                {
                    return Task.FromResult(string.IsNullOrWhiteSpace(filter)
                        ? "No processes found."
                        : $"No processes matching '{filter}' found.");
                }

                var sb = new StringBuilder();
                // The count shown is the capped row count, not the total number of matches.
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Processes{(string.IsNullOrWhiteSpace(filter) ? "" : $" matching '{filter}'")} ({results.Count} results):");
                sb.AppendLine();
                sb.AppendLine("| PID | Name | Memory (MB) | Window Title |");
                sb.AppendLine("|-----|------|-------------|--------------|");

                foreach (var p in results)
                {
                    // The working set is read again here, so it can differ slightly from the
                    // sorting value. For example, 157286400 bytes / 1048576 gives 150.0 under the
                    // invariant F1 format.
                    var memoryMb = GetWorkingSet(p) / (1024.0 * 1024.0);
                    var title = GetMainWindowTitle(p);
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"| {p.Id} | {p.ProcessName} | {memoryMb:F1} | {title} |");
                }

                return Task.FromResult(sb.ToString().TrimEnd());
            }
            finally
            {
                // Disposes every process in the snapshot, including ones filtered out or cut by
                // the cap.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            LogProcessListFailed(ex);
            return Task.FromResult($"Error listing processes: {ex.Message}");
        }
    }

    [Description("Get detailed information about a specific process by its PID. Returns name, executable path, start time, memory usage, and more.")]
    public Task<string> GetProcessInfo(
        [Description("Process ID (PID) to look up")] int pid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Throws ArgumentException when no process has this PID, which the first catch turns
            // into a not-found message.
            using var process = Process.GetProcessById(pid);

            var sb = new StringBuilder();
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Process: {process.ProcessName} (PID {pid})");
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  Status: Running");

            // Each optional field comes from a helper that hides read failures, so an unreadable
            // field just drops its line instead of failing the call.
            var executablePath = GetExecutablePath(process);
            if (executablePath is not null)
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  Executable: {executablePath}");

            var startTime = GetStartTime(process);
            if (startTime.HasValue)
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  Start Time: {startTime.Value:yyyy-MM-dd HH:mm:ss}");

            var memoryMb = GetWorkingSet(process) / (1024.0 * 1024.0);
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  Memory: {memoryMb:F1} MB");

            var title = GetMainWindowTitle(process);
            if (!string.IsNullOrEmpty(title))
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  Window Title: {title}");

            return Task.FromResult(sb.ToString().TrimEnd());
        }
        catch (ArgumentException)
        {
            return Task.FromResult($"Error: No process with PID {pid} found.");
        }
        catch (Exception ex)
        {
            LogProcessInfoFailed(ex, pid);
            return Task.FromResult($"Error getting process info: {ex.Message}");
        }
    }

    [Description("Check if a process with the given name is currently running. Returns whether the process is running and the count of instances.")]
    public Task<string> CheckProcess(
        [Description("Process name to check (without .exe extension)")] string name,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult("Error: Process name cannot be empty.");
        }

        try
        {
            // Matches the exact process name without extension and returns an empty array when
            // nothing matches.
            var processes = Process.GetProcessesByName(name);

            try
            {
                if (processes.Length == 0)
                {
                    return Task.FromResult($"'{name}' is not running.");
                }

                // Pluralises on count: 1 gives "1 instance", 3 gives "3 instances".
                return Task.FromResult($"'{name}' is running ({processes.Length} instance{(processes.Length > 1 ? "s" : "")}).");
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            LogProcessCheckFailed(ex, name);
            return Task.FromResult($"Error checking process: {ex.Message}");
        }
    }

    [Description("Check if a file is locked by another process. Attempts to open the file exclusively to detect locks. Useful before modifying or deleting files.")]
    public Task<string> CheckFileLock(
        [Description("Absolute or relative path to the file to check")] string path,
        CancellationToken cancellationToken = default)
    {
        // Returns a refusal message or null, and yields the resolved full path through the out
        // parameter. Later steps use that full path, while the not-found message echoes the path
        // as given.
        var denied = DenylistedPath.Refusal(path, out var full);
        if (denied is not null)
        {
            return Task.FromResult(denied);
        }

        if (!File.Exists(full))
        {
            return Task.FromResult($"Error: File not found: {path}");
        }

        try
        {
            // Asking for read-write with FileShare.None fails while any other handle is open. The
            // stream is disposed at once, so the check itself holds no lock afterwards.
            using var stream = File.Open(full, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return Task.FromResult($"'{Path.GetFileName(full)}' is not locked.");
        }
        catch (IOException)
        {
            // Any IOException on open is reported as a lock.
            return Task.FromResult($"'{Path.GetFileName(full)}' is locked by another process.");
        }
        catch (UnauthorizedAccessException)
        {
            // Requesting write access also raises this for read-only files, so it is not proof of
            // a lock.
            return Task.FromResult($"'{Path.GetFileName(full)}' — access denied (may be locked or permission restricted).");
        }
        catch (Exception ex)
        {
            LogFileLockCheckFailed(ex, full);
            return Task.FromResult($"Error checking file lock: {ex.Message}");
        }
    }

    [Description("Find which process is using a specific TCP port. Useful for diagnosing port conflicts (e.g. 'port 8080 already in use'). Uses netstat to identify the owning process.")]
    public async Task<string> FindProcessByPort(
        [Description("TCP port number to check (e.g. 80, 443, 8080)")] int port,
        CancellationToken cancellationToken = default)
    {
        // Rejects out-of-range ports before any external command is started.
        if (port < 1 || port > 65535)
        {
            return "Error: Port must be between 1 and 65535.";
        }

        try
        {
            // The command lists every socket; filtering by port happens only in
            // ParseNetstatOutput.
            var (exitCode, output) = await RunNetstatAsync(port, cancellationToken);

            // A -1 here means Process.Start returned null in RunNetstatAsync.
            if (exitCode != 0)
            {
                return $"Error: netstat command failed (exit code {exitCode}).";
            }

            var pids = ParseNetstatOutput(output, port);

            if (pids.Count == 0)
            {
                return $"No process is using port {port}.";
            }

            var sb = new StringBuilder();
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Processes using port {port}:");
            sb.AppendLine();

            // One PID can own several matching lines, such as IPv4 and IPv6 listeners, so
            // duplicates are dropped.
            foreach (var pid in pids.Distinct())
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    var mem = GetWorkingSet(proc) / (1024.0 * 1024.0);
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  PID {pid}: {proc.ProcessName} ({mem:F1} MB)");
                }
                catch (ArgumentException)
                {
                    // The process may exit between the listing and this lookup.
                    sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  PID {pid}: (process no longer running)");
                }
            }

            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            LogFindByPortFailed(ex, port);
            return $"Error finding process by port: {ex.Message}";
        }
    }

    [Description("Terminate a process and all its child processes (process tree kill). This is a destructive operation — use with caution. Returns success or error message.")]
    public Task<string> KillProcessTree(
        [Description("Process ID (PID) to terminate along with its entire process tree")] int pid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The name is read before Kill because ProcessName can no longer be read once the
            // process has exited.
            var name = process.ProcessName;
            process.Kill(entireProcessTree: true);
            return Task.FromResult($"Process '{name}' (PID {pid}) and its child processes have been terminated.");
        }
        catch (ArgumentException)
        {
            return Task.FromResult($"Error: No process with PID {pid} found.");
        }
        catch (InvalidOperationException)
        {
            // Raised when the process exits between lookup and Kill.
            return Task.FromResult($"Process with PID {pid} has already exited.");
        }
        catch (Exception ex)
        {
            LogKillTreeFailed(ex, pid);
            return Task.FromResult($"Error killing process tree: {ex.Message}");
        }
    }

    [Description("Wait for a process to exit with an optional timeout. Returns whether the process exited within the timeout period. Useful for waiting for long-running commands to finish.")]
    public async Task<string> WaitForProcessExit(
        [Description("Process ID (PID) to wait for")] int pid,
        [Description("Maximum time to wait in seconds. Default: 30")] int timeoutSeconds = 30,
        CancellationToken cancellationToken = default)
    {
        // Only a lower bound is enforced; large values just wait longer.
        if (timeoutSeconds < 1)
        {
            return "Error: Timeout must be at least 1 second.";
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            var processName = process.ProcessName;

            // A linked source lets either the caller's token or the timeout end the wait.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                await process.WaitForExitAsync(cts.Token);
                return $"Process '{processName}' (PID {pid}) has exited.";
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return $"Process '{processName}' (PID {pid}) is still running after {timeoutSeconds}s timeout.";
            }
        }
        catch (ArgumentException)
        {
            // A PID that cannot be found is treated as already finished rather than as an error.
            return $"Process with PID {pid} has already exited.";
        }
        catch (Exception ex)
        {
            LogWaitForExitFailed(ex, pid);
            return $"Error waiting for process: {ex.Message}";
        }
    }

    // ── Private Helpers ─────────────────────────────────────────────────

    private static long GetWorkingSet(Process process)
    {
        // Any failure, such as an exited or protected process, yields 0 so that sorting and
        // formatting carry on.
        try { return process.WorkingSet64; }
        catch { return 0; }
    }

    private static string GetMainWindowTitle(Process process)
    {
        // Processes with no window or an unreadable title yield an empty string, which
        // GetProcessInfo then omits.
        try { return process.MainWindowTitle; }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the main-module executable path for the process, or null if it cannot be read.
    /// </summary>
    internal string? GetExecutablePath(Process process)
    {
        // Reading MainModule can throw when access is refused or the process is gone. This helper
        // logs the failure and returns null, unlike the silent helpers around it.
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception ex)
        {
            LogExecutablePathReadFailed(ex, process.Id);
            return null;
        }
    }

    private static DateTime? GetStartTime(Process process)
    {
        // Null tells GetProcessInfo to leave out the Start Time line.
        try { return process.StartTime; }
        catch { return null; }
    }

    private static async Task<(int ExitCode, string Output)> RunNetstatAsync(int port, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "netstat" : "ss",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Platform-specific args
        if (OperatingSystem.IsWindows())
        {
            // netstat -ano lists all connections numerically, with the owning PID as the last
            // column.
            psi.Arguments = "-ano";
        }
        else
        {
            // ss -tlnp lists listening TCP sockets numerically, with process details, so only
            // listeners are found off Windows.
            psi.Arguments = "-tlnp";
        }

        using var proc = Process.Start(psi);

        if (proc is null)
        {
            return (-1, "");
        }

        // Standard output is read to the end before waiting for exit, so the wait does not block
        // on a full output pipe.
        var output = await proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        return (proc.ExitCode, output);
    }

    private static List<int> ParseNetstatOutput(string output, int port)
    {
        var pids = new List<int>();
        var portPattern = $":{port}";

        // Windows lines keep a trailing '\r', which ends up on the PID token. int.TryParse accepts
        // that trailing whitespace.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            if (!line.Contains(portPattern, StringComparison.Ordinal))
            {
                continue;
            }

            // RemoveEmptyEntries collapses runs of spaces, so column indexes stay fixed despite
            // padding.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // On Windows netstat the local address is the second column and the PID is the last column;
            // on ss the local address is the fourth column and PIDs appear as "pid=N" in the process column
            if (parts.Length >= 2)
            {
                var localAddress = OperatingSystem.IsWindows()
                    ? parts[1]
                    : (parts.Length >= 4 ? parts[3] : "");
                if (!localAddress.EndsWith(portPattern, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!OperatingSystem.IsWindows())
                {
                    // The ss process column can hold several "pid=" entries when processes share a
                    // socket, and each one is added.
                    foreach (Match match in Regex.Matches(line, @"pid=(\d+)"))
                    {
                        if (int.TryParse(match.Groups[1].Value, out var ssPid) && ssPid > 0)
                        {
                            pids.Add(ssPid);
                        }
                    }
                }
                else if (int.TryParse(parts[parts.Length - 1], out var processId) && processId > 0)
                {
                    pids.Add(processId);
                }
            }
        }

        return pids;
    }
}
