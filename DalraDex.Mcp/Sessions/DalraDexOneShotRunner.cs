/*
 * Starts dalradex once, waits for it to exit and returns its exit code and full output. The
 * command and base environment come from DalraDexLaunch. A fresh host token is added for this run
 * only. That token is revoked in the finally block, so it stops working whether the run succeeds,
 * fails to start, throws or is cancelled.
 */
using System.Diagnostics;
using DalraDex.Mcp.Hosting;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Runs <c>dalradex</c> once for a one-shot mode (<c>--complete</c>, <c>--probe</c>, <c>--list-skills</c>):
/// started through <see cref="DalraDexLaunch"/>, with its own ai-oneshot token for the host, the request on
/// stdin and the whole answer read from stdout.
/// </summary>
public sealed partial class DalraDexOneShotRunner(
    IOptions<AgentProcessOptions> options,
    ILogger<DalraDexOneShotRunner> logger,
    HostCredentials? credentials = null)
{
    public sealed record Result(int ExitCode, string Stdout, string Stderr);

    public async Task<Result> RunAsync(string arguments, string? stdin, ResolvedChatRoute? route, CancellationToken ct)
    {
        var opts = options.Value;
        var (command, args) = DalraDexLaunch.ResolveCommand(opts, arguments, logger);
        var psi = new ProcessStartInfo(command, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        DalraDexLaunch.ApplyBaseEnvironment(psi, opts, route);
        // Credentials are optional. Without them no token is issued and FILER_HOST_TOKEN is left
        // unset.
        var token = credentials?.Issue(ClientKind.AiOneShot, null);
        if (token is not null)
            psi.Environment["FILER_HOST_TOKEN"] = token;
        try
        {
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("dalradex could not be started.");
            // Both reads start before stdin is written. This way a child that writes a lot before
            // reading all its input cannot block on a full pipe.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            await process.StandardInput.WriteAsync(stdin ?? "");
            // Closing stdin marks the end of the request; a child reading input to its end would
            // otherwise wait forever.
            process.StandardInput.Close();
            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation kills the whole process tree, which also covers the child that
                // dotnet run starts, and then rethrows.
                process.Kill(entireProcessTree: true);
                throw;
            }
            var result = new Result(process.ExitCode, await stdout, await stderr);
            LogRan(logger, arguments, result.ExitCode);
            return result;
        }
        finally
        {
            // Revoke ignores null, so a run without credentials skips this.
            credentials?.Revoke(token);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "dalradex {Arguments} exited {ExitCode}")]
    private static partial void LogRan(ILogger logger, string arguments, int exitCode);
}
