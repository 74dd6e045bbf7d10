// A small replacement of the SystemHarness package, which no registry here serves.
using System.Text.RegularExpressions;

namespace SystemHarness;

public sealed class ShellOptions
{
    public string? WorkingDirectory { get; init; }
    public TimeSpan? Timeout { get; init; }
    public int? MaxOutputChars { get; init; }
}

public sealed class ShellResult
{
    public int ExitCode { get; init; }
    public string StdOut { get; init; } = string.Empty;
    public string StdErr { get; init; } = string.Empty;
    public TimeSpan Elapsed { get; init; }
    public bool WasTruncated { get; init; }
    public long OriginalByteCount { get; init; }
}

public interface IShell
{
    Task<ShellResult> RunAsync(string command, ShellOptions? options = null, CancellationToken ct = default);

    Task<ShellResult> RunAsync(string program, string arguments, ShellOptions? options = null, CancellationToken ct = default);
}

/// <summary>A command the policy refuses.</summary>
public sealed class CommandPolicyException(string message) : Exception(message);

/// <summary>Commands that are never run: ones that wipe disks, format, shut the machine down or fork-bomb.</summary>
public sealed class CommandPolicy
{
    private readonly List<(Regex Pattern, string Reason)> _blocked = [];

    public static CommandPolicy CreateDefault()
    {
        var policy = new CommandPolicy();
        policy.Block(@"\brm\s+(-[a-z]*r[a-z]*f|-[a-z]*f[a-z]*r)[a-z]*\s+(/|~|\*)(\s|$)", "recursive delete of a root or home folder");
        policy.Block(@"\b(mkfs(\.\w+)?|format\s+[a-z]:|diskpart)\b", "formats a disk");
        policy.Block(@"\bdd\s+.*\bof=/dev/", "writes a raw device");
        policy.Block(@"\b(shutdown|reboot|halt|poweroff)\b", "shuts the machine down");
        policy.Block(@":\(\)\s*\{\s*:\|:&\s*\};:", "fork bomb");
        policy.Block(@"\b(rd|rmdir)\s+/s\s+/q\s+[a-z]:\\?(\s|$)", "recursive delete of a drive");
        return policy;
    }

    public void Block(string pattern, string reason) =>
        _blocked.Add((new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), reason));

    /// <summary>Throws <see cref="CommandPolicyException"/> when <paramref name="command"/> is blocked.</summary>
    public void Validate(string command)
    {
        foreach (var (pattern, reason) in _blocked)
        {
            if (pattern.IsMatch(command))
                throw new CommandPolicyException($"'{command}' is not allowed: {reason}.");
        }
    }
}

/// <summary>A shell that checks each command against a policy before the inner shell runs it.</summary>
public sealed class PolicyEnforcingShell(IShell inner, CommandPolicy policy) : IShell
{
    public Task<ShellResult> RunAsync(string command, ShellOptions? options = null, CancellationToken ct = default)
    {
        policy.Validate(command);
        return inner.RunAsync(command, options, ct);
    }

    public Task<ShellResult> RunAsync(string program, string arguments, ShellOptions? options = null, CancellationToken ct = default)
    {
        policy.Validate(program + " " + arguments);
        return inner.RunAsync(program, arguments, options, ct);
    }
}

public enum EmergencyStopSource
{
    Agent,
    User,
    System,
}

/// <summary>A switch that stops the agent's actions until it is reset.</summary>
public sealed class EmergencyStop
{
    private volatile bool _triggered;

    public bool IsTriggered => _triggered;

    public EmergencyStopSource? Source { get; private set; }

    public void Trigger(EmergencyStopSource source)
    {
        Source = source;
        _triggered = true;
    }

    public void Reset()
    {
        _triggered = false;
        Source = null;
    }
}
