using System.Text.Json;
using DalraDex.Wire;

namespace DalraDex.Mcp.Sessions;

/// <summary>Tests a provider connection through the agent stack: one <c>dalradex --probe</c> with the request on
/// stdin and its one reply line read back; a probe that answers nothing is reported as an error.</summary>
public sealed class DalraDexProbeService(DalraDexOneShotRunner runner)
{
    public async Task<ProbeReply> ProbeAsync(ProbeRequest request, CancellationToken ct)
    {
        // No route is passed, so the child gets only the base environment.
        var result = await runner.RunAsync(ProbeWire.Flag, JsonSerializer.Serialize(request, CompletionWire.Json), null, ct);
        return OneReply<ProbeReply>(result.Stdout)
            ?? ProbeReply.Failed(ProbeWire.ErrorClass.Error, $"The connection test did not answer (exit {result.ExitCode}).");
    }

    /// <summary>
    /// Only the last non-empty line is parsed, so earlier lines on stdout are ignored; empty output
    /// or a last line that is not valid JSON gives null.
    /// </summary>
    internal static T? OneReply<T>(string stdout) where T : class
    {
        var last = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        try
        {
            return last is null ? null : JsonSerializer.Deserialize<T>(last, CompletionWire.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The Agent Skills on disk under the given roots, as the agent itself discovers them
/// (<c>dalradex --list-skills</c>).</summary>
public sealed class SkillCatalogService(DalraDexOneShotRunner runner)
{
    public async Task<SkillListReply> ListAsync(IReadOnlyList<string> roots, CancellationToken ct)
    {
        var request = JsonSerializer.Serialize(new SkillListRequest { Roots = roots }, CompletionWire.Json);
        DalraDexOneShotRunner.Result result;
        try
        {
            result = await runner.RunAsync("--list-skills", request, null, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new SkillCatalogException("Skill discovery could not start: " + ex.Message, ex);
        }
        // A nonzero exit is a failure even when stdout holds a parseable reply.
        return (result.ExitCode == 0 ? DalraDexProbeService.OneReply<SkillListReply>(result.Stdout) : null)
            ?? throw new SkillCatalogException($"Skill discovery failed (exit {result.ExitCode}): {result.Stderr.Trim()}");
    }
}

/// <summary>Skill discovery could not run, or gave no list.</summary>
public sealed class SkillCatalogException(string message, Exception? inner = null) : Exception(message, inner);
