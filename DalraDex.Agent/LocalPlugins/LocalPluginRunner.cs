using Microsoft.Extensions.Logging;
using SystemHarness;

namespace DalraDex.Agent.LocalPlugins;

/// <summary>
/// Launches a local plugin's entry script as a child process via the host's
/// <see cref="IShell"/> capability, with a 600s timeout.
/// </summary>
public sealed partial class LocalPluginRunner
{
    /// <summary>
    /// Same mapping as DependencyChecker.RuntimeExecutable; both must change together.
    /// </summary>
    private static readonly Dictionary<string, string> RuntimeProgram = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = "python",
        ["node"] = "node",
        ["powershell"] = "pwsh",
    };

    /// <summary>
    /// Passed to the shell as its output cap; the shell reports any cut through WasTruncated.
    /// </summary>
    private const int MaxOutputLength = 50000;
    private const int DefaultTimeoutSeconds = 600;
    private readonly IShell _shell;
    private readonly ILogger<LocalPluginRunner> _logger;

    public LocalPluginRunner(IShell shell, ILogger<LocalPluginRunner> logger)
    {
        _shell = shell;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the runtime interpreter and the arguments to pass to it,
    /// quoting paths/args that contain spaces. PowerShell is invoked via
    /// <c>-File</c>, other runtimes run the entry script directly.
    /// </summary>
    public static (string Program, string Arguments) BuildInvocation(LocalPluginManifest manifest, string pluginDir, IReadOnlyList<string> args)
    {
        if (!RuntimeProgram.TryGetValue(manifest.Runtime, out var program))
        {
            // Defensive guard only — Validate() rejects unsupported runtimes first.
            throw new InvalidOperationException($"Unsupported runtime '{manifest.Runtime}'.");
        }

        var entryPath = Path.Combine(pluginDir, manifest.Entry);
        var tokens = new List<string>();
        // With -File, pwsh runs the script and passes the remaining tokens to it as script
        // arguments.
        if (string.Equals(manifest.Runtime, "powershell", StringComparison.OrdinalIgnoreCase))
        {
            tokens.Add("-File");
        }
        tokens.Add(Quote(entryPath));
        foreach (var arg in args)
        {
            tokens.Add(Quote(arg));
        }
        // Tokens are joined by single spaces, e.g. python with entry C:\My Plugins\run.py and arg
        // "a b" gives "C:\My Plugins\run.py" "a b".
        return (program, string.Join(' ', tokens));
    }

    /// <summary>
    /// Runs the plugin's entry script and returns its captured output. A
    /// timeout beyond this runner's own cancellation is reported, not thrown,
    /// as a non-zero-exit LocalPluginRunResult.
    /// </summary>
    public async Task<LocalPluginRunResult> RunAsync(LocalPluginManifest manifest, string pluginDir, IReadOnlyList<string> args, CancellationToken ct = default)
    {
        var (program, arguments) = BuildInvocation(manifest, pluginDir, args);
        LogRunning(_logger, manifest.Name, program, arguments);

        var options = new ShellOptions
        {
            WorkingDirectory = pluginDir,
            MaxOutputChars = MaxOutputLength,
            Timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds),
        };

        // Cancellation by the caller's token propagates as OperationCanceledException; only the
        // shell's own timeout becomes an exit code -1 result.
        try
        {
            var result = await _shell.RunAsync(program, arguments, options, ct);
            var output = Combine(result);
            return new LocalPluginRunResult(result.ExitCode, output);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The shell's own timeout fired (distinct from our caller's `ct`).
            LogTimedOut(_logger, manifest.Name, DefaultTimeoutSeconds);
            return new LocalPluginRunResult(-1, $"Plugin '{manifest.Name}' timed out after {DefaultTimeoutSeconds}s.");
        }
    }

    private static string Combine(ShellResult result)
    {
        var sb = new System.Text.StringBuilder();
        // Whitespace-only stdout is dropped, and the truncation marker is only appended after
        // non-blank stdout.
        if (!string.IsNullOrWhiteSpace(result.StdOut))
        {
            sb.Append(result.StdOut);
            if (result.WasTruncated)
            {
                sb.Append("\n... (truncated)");
            }
        }
        if (!string.IsNullOrWhiteSpace(result.StdErr))
        {
            if (sb.Length > 0)
            {
                sb.AppendLine();
            }
            sb.Append("[stderr] ").Append(result.StdErr);
        }
        // When both streams are blank, a placeholder is returned so the caller never receives an
        // empty string.
        return sb.Length == 0 ? "(no output)" : sb.ToString();
    }

    /// <summary>
    /// Standard Windows CommandLineToArgvW quoting: leave a token bare when it
    /// has no spaces/tabs/quotes; otherwise wrap in quotes, doubling every
    /// backslash that precedes an embedded quote or the closing quote, and
    /// escaping any embedded quote as <c>\"</c>.
    /// </summary>
    private static string Quote(string value)
    {
        // An empty value falls through and is emitted as "" so it still counts as an argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            return value;
        }

        var sb = new System.Text.StringBuilder();
        sb.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            // Backslashes are literal unless they precede a quote, so a run is counted before
            // deciding how to emit it.
            var backslashes = 0;
            while (i < value.Length && value[i] == '\\')
            {
                backslashes++;
                i++;
            }

            if (i == value.Length)
            {
                // Trailing backslashes are doubled so they do not escape the closing quote.
                sb.Append('\\', backslashes * 2);
                break;
            }

            if (value[i] == '"')
            {
                // Example: a\"b has one backslash before the quote, emitted as three plus \",
                // giving "a\\\"b".
                sb.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                sb.Append('\\', backslashes).Append(value[i]);
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Running local plugin {Name}: {Program} {Arguments}")]
    private static partial void LogRunning(ILogger logger, string name, string program, string arguments);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Local plugin {Name} timed out after {TimeoutSeconds}s")]
    private static partial void LogTimedOut(ILogger logger, string name, int timeoutSeconds);
}

/// <summary>
/// Combined output and exit code of a local-plugin run; non-zero exit code
/// signals failure.
/// </summary>
public sealed record LocalPluginRunResult(int ExitCode, string Output);
