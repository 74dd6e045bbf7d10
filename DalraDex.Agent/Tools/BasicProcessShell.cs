/*
 * Runs an external program or a shell command line as a child process and gathers its stdout,
 * stderr, exit code and run time into a ShellResult. The command overload wraps the text for the
 * platform shell and hands off to the program overload. That overload links the caller's token
 * with an optional timeout, kills the whole process tree when either fires, drains both pipes, and
 * then truncates stdout to the configured character limit.
 */
using System.Diagnostics;
using SystemHarness;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Basic process shell implementation for .NET 10.0 (no Cli.Wrap dependency).
/// </summary>
internal sealed class BasicProcessShell : IShell
{
    public async Task<ShellResult> RunAsync(string command, ShellOptions? options = null, CancellationToken ct = default)
    {
        // Run the command through the platform shell
        var isWindows = OperatingSystem.IsWindows();
        var program = isWindows ? "cmd.exe" : "/bin/bash";
        // On Unix the command is put inside double quotes with its own quotes escaped, so echo
        // "hi" becomes -c "echo \"hi\"".
        var arguments = isWindows ? "/c " + command : "-c \"" + command.Replace("\"", "\\\"") + "\"";
        
        return await RunAsync(program, arguments, options, ct);
    }

    public async Task<ShellResult> RunAsync(string program, string arguments, ShellOptions? options = null, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        
        var startInfo = new ProcessStartInfo
        {
            FileName = program,
            Arguments = arguments,
            WorkingDirectory = options?.WorkingDirectory ?? Directory.GetCurrentDirectory(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start process");
        
        // The linked source follows the caller's token, and the timeout below adds its own
        // deadline.
        using var cts = options?.Timeout != null 
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : CancellationTokenSource.CreateLinkedTokenSource(ct);
        
        if (options?.Timeout != null)
        {
            cts.CancelAfter(options.Timeout.Value);
        }

        // Cancellation or timeout kills the child and all its descendants. If the process has
        // already exited, Kill throws InvalidOperationException, which is ignored.
        using var killOnCancel = cts.Token.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });

        // Read stdout and stderr
        var stdOutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
        var stdErrTask = process.StandardError.ReadToEndAsync(cts.Token);
        
        // Both reads are started before either is awaited, so a child that fills one pipe cannot
        // stall while the other is being read.
        var stdOut = await stdOutTask;
        var stdErr = await stdErrTask;
        
        // If the token fires during the reads or this wait, the awaits end with cancellation and
        // no ShellResult is returned.
        await process.WaitForExitAsync(cts.Token);
        
        stopwatch.Stop();
        
        // Handle output truncation
        var wasTruncated = false;
        // The UTF-8 byte count is taken before truncation, so it reports the full output size.
        var originalByteCount = System.Text.Encoding.UTF8.GetByteCount(stdOut);
        // The limit counts characters, not bytes, and stderr is never cut. For example, a limit of
        // 100 and 250 characters of output keep the first 100 characters and set WasTruncated.
        if (options?.MaxOutputChars != null && stdOut.Length > options.MaxOutputChars.Value)
        {
            stdOut = stdOut[..options.MaxOutputChars.Value];
            wasTruncated = true;
        }
        
        return new ShellResult
        {
            ExitCode = process.ExitCode,
            StdOut = stdOut,
            StdErr = stdErr,
            Elapsed = stopwatch.Elapsed,
            WasTruncated = wasTruncated,
            OriginalByteCount = originalByteCount
        };
    }
}
