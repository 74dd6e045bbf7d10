using System.ComponentModel;
using System.Globalization;
using System.Text;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using DalraDex.Agent.Options;

using SystemHarness;

namespace DalraDex.Agent.Tools;

/// <summary>Runs shell commands. Every command goes through SystemHarness.IShell and its
/// CommandPolicy -- the safety ring -- which blocks destructive patterns
/// (format, rm -rf, etc.) before anything executes.</summary>
/// <remarks>Each call runs a fresh process. Working directory is per call: pass
/// workingDirectory rather than `cd` (a leading cd is refused, since it cannot
/// persist).</remarks>
public sealed partial class ShellTools
{
    private readonly FilerAgentOptions _options;
    private readonly ILogger<ShellTools> _logger;
    private readonly IShell _shell;

    /// <summary>
    /// Passed to the shell as MaxOutputChars, so the cap counts characters, not bytes.
    /// </summary>
    private const int MaxOutputLength = 50_000;

    /// <summary>Creates a ShellTools with the given shell implementation. If null, creates
    /// a <see cref="BasicProcessShell"/> wrapped in a <see cref="PolicyEnforcingShell"/>
    /// with the default <see cref="CommandPolicy.CreateDefault"/> policy.</summary>
    /// <param name="options">Agent options.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="shell">Optional shell implementation (for testing or custom policy).</param>
    public ShellTools(IOptions<FilerAgentOptions> options, ILogger<ShellTools> logger, IShell? shell = null)
    {
        _options = options.Value;
        _logger = logger;
        _shell = shell ?? CreateDefaultShell();
    }

    /// <summary>Gets the underlying shell instance so other components can share it.</summary>
    public IShell InnerShell => _shell;

    /// <summary>Executes a shell command and returns its output.</summary>
    [Description(
        "Execute a shell command and return the output. Use for system operations like git, npm, dotnet, etc. "
        + "Dangerous commands (format, rm -rf, etc.) are automatically blocked for safety. "
        + "To search file contents use GrepFiles, to list or find files use ListDirectory or GlobFiles — not a shell command. "
        + "Every call starts a new shell: to run in another folder pass it as workingDirectory; a command that begins with cd is refused.")]
    public async Task<string> ExecuteCommand(
        [Description("The command to execute, without a leading cd")] string command,
        [Description("The folder to run the command in (use this instead of cd)")] string? workingDirectory = null)
    {
        // Logged before any check, so refused working folders and blocked commands also appear in
        // the log.
        LogExecutingCommand(_logger, command);

        string? validated = null;
        // A blank workingDirectory counts as omitted and falls back to the process's current
        // directory.
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            // A denylisted folder returns its refusal text without running anything. Otherwise the
            // canonical form, not the raw text, becomes the working directory.
            var refusal = DenylistedPath.Refusal(workingDirectory, out var canonical);
            if (refusal is not null)
            {
                return refusal;
            }
            validated = canonical;
        }

        try
        {
            var shellOptions = new ShellOptions
            {
                WorkingDirectory = validated ?? Directory.GetCurrentDirectory(),
                Timeout = TimeSpan.FromSeconds(_options.CommandTimeoutSeconds),
                MaxOutputChars = MaxOutputLength,
            };

            // No cancellation token is passed, so any OperationCanceledException caught below is
            // reported as the timeout.
            var result = await _shell.RunAsync(command, shellOptions);

            return FormatResult(result);
        }
        catch (CommandPolicyException ex)
        {
            LogCommandBlocked(_logger, command, ex.Message);
            return $"Error: Command blocked by safety policy — {ex.Message}";
        }
        catch (OperationCanceledException)
        {
            return $"Error: Command timed out after {_options.CommandTimeoutSeconds}s";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>Formats a shell result for agent display. Combines stdout and stderr,
    /// adds an exit-code footer on any nonzero exit, and annotates truncation when the
    /// output was capped at MaxOutputChars.</summary>
    /// <param name="result">The shell execution result.</param>
    /// <returns>Formatted output string.</returns>
    private static string FormatResult(ShellResult result)
    {
        var output = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(result.StdOut))
        {
            output.Append(result.StdOut);
            // The truncation note follows stdout and is added only when stdout has content.
            if (result.WasTruncated)
            {
                output.Append("\n... (truncated)");
            }
        }

        if (!string.IsNullOrWhiteSpace(result.StdErr))
        {
            // The line break goes in only when stdout was written, so stderr-only output starts
            // with the tag.
            if (output.Length > 0)
            {
                output.AppendLine();
            }
            output.Append("[stderr] ");
            output.Append(result.StdErr);
        }

        // The footer is added on any nonzero exit, even with no output, and then follows a line
        // break.
        if (result.ExitCode != 0)
        {
            output.AppendLine();
            output.Append(CultureInfo.InvariantCulture, $"[exit code: {result.ExitCode}]");
        }

        // "(no output)" appears only when both streams are blank and the exit code is zero.
        return output.Length > 0 ? output.ToString() : "(no output)";
    }

    /// <summary>Creates the default shell: a real <see cref="BasicProcessShell"/> wrapped
    /// in a <see cref="PolicyEnforcingShell"/> with the CommandPolicy.CreateDefault() guardrails.</summary>
    /// <returns>A policy-enforcing shell ready for guarded command execution.</returns>
    private static PolicyEnforcingShell CreateDefaultShell()
    {
        var inner = new BasicProcessShell();
        var policy = CommandPolicy.CreateDefault();
        return new PolicyEnforcingShell(inner, policy);
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Executing command: {Command}")]
    private static partial void LogExecutingCommand(ILogger logger, string command);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Command blocked: {Command} — {Reason}")]
    private static partial void LogCommandBlocked(ILogger logger, string command, string reason);
}
