using System.Diagnostics;
using DalraDex.Rag;
using DalraDex.Rag.Services;
using DalraDex.Wire;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// How the host starts the agent, <c>dalradex</c>: the packaged executable beside the host
/// (<c>../ai/dalradex[.exe]</c>), else <see cref="AgentProcessOptions.ExecutablePath"/>; when that is still the
/// development default <c>dotnet</c> and a <see cref="AgentProcessOptions.CliSourcePath"/> is set, the agent
/// runs from source through <c>dotnet run --project</c>.
/// </summary>
public static partial class DalraDexLaunch
{
    public static (string Command, string Arguments) ResolveCommand(AgentProcessOptions options, string arguments, ILogger logger)
    {
        // A packaged executable beside the host wins over any configured ExecutablePath.
        if (AgentProcessOptions.FindPackagedExecutable(AppContext.BaseDirectory) is { } packaged)
            return (packaged, arguments);

        // The comparison is ordinal and exact, so "Dotnet" or a full path to dotnet is not taken
        // as the development default.
        if (string.Equals(options.ExecutablePath, "dotnet", StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(options.CliSourcePath))
                return ("dotnet", $"run --project \"{options.CliSourcePath}\" -- {arguments}");
            // After the warning, this still falls through and returns "dotnet" with the bare
            // arguments.
            LogNoAgent(logger);
        }
        return (options.ExecutablePath, arguments);
    }

    /// <summary>The environment every agent child starts with: the host's URL and home, and the chat route the
    /// host resolved (provider and model), so the child answers with the model the window shows.</summary>
    public static void ApplyBaseEnvironment(ProcessStartInfo psi, AgentProcessOptions options, ResolvedChatRoute? route)
    {
        psi.Environment[AgentSpawnEnv.HostUrl] = options.HostUrl;
        psi.Environment[AgentSpawnEnv.Home] = FilerPaths.Home;
        // ProcessStartInfo's environment starts as a copy of the host's. With no route, any
        // provider or model variables the host already has reach the child unchanged.
        if (route is not { } r)
            return;
        // A local route is always announced as "local", whatever ProviderName holds.
        var provider = r.IsLocal ? "local" : r.ProviderName;
        if (!string.IsNullOrEmpty(provider))
            psi.Environment[AgentSpawnEnv.ChatProvider] = provider;
        if (!string.IsNullOrEmpty(r.Model))
            psi.Environment[AgentSpawnEnv.ChatModel] = r.Model;
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "No packaged dalradex beside the host and AgentProcess:ExecutablePath is 'dotnet' without AgentProcess:CliSourcePath; the agent cannot start")]
    private static partial void LogNoAgent(ILogger logger);
}

/// <summary>A Cancel arrived while the session was still starting, so the turn was never sent.</summary>
public sealed class TurnCancelledBeforeStartException(string sessionId)
    : OperationCanceledException($"Session {sessionId}: the turn was cancelled before it started.")
{
    public string SessionId { get; } = sessionId;
}
