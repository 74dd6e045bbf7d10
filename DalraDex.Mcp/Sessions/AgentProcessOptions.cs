using System.ComponentModel.DataAnnotations;

namespace DalraDex.Mcp.Sessions;

/// <summary>How MCP spawns agent processes.</summary>
/// <remarks>
/// Bound from the <c>AgentProcess</c> section. The default mirrors the
/// pre-existing behavior — spawn <c>dotnet run --project DalraDex.Agent</c>
/// with the host URL on the command line. Launchers and prod configurations
/// override <see cref="ExecutablePath"/> with the path-resolver-chosen executable so
/// MCP does not depend on a developer SDK on PATH.
/// </remarks>
public class AgentProcessOptions
{
      /// <summary>Section name in configuration.</summary>
      public const string Section = "AgentProcess";

      /// <summary>The platform's agent executable name.</summary>
      public static string AgentExecutableName => OperatingSystem.IsWindows() ? "dalradex.exe" : "dalradex";

      /// <summary>
      /// Finds a packaged standalone agent executable relative to an application base
      /// directory. Production releases place this folder beside DalraDex.Mcp.
      /// </summary>
      public static string? FindPackagedExecutable(string baseDirectory)
      {
            // "ai" is probed before "dalradex", so when both folders hold the executable the "ai"
            // copy wins.
            foreach (var folder in new[] { "ai", "dalradex" })
            {
                  // The ".." makes the folders siblings of the base directory: base "/opt/app/mcp"
                  // probes "/opt/app/ai/dalradex" and then "/opt/app/dalradex/dalradex".
                  var candidate = Path.Combine(baseDirectory, "..", folder, AgentExecutableName);
                  // GetFullPath collapses the ".." segment, so callers get a normalized absolute
                  // path rather than the combined form.
                  if (File.Exists(candidate))
                        return Path.GetFullPath(candidate);
            }

            // Null when neither folder holds the executable; the caller keeps its own fallback,
            // such as ExecutablePath's default.
            return null;
      }

      /// <summary>
      /// Path to spawn. Default <c>dotnet</c> (PATH lookup). Production launchers set
      /// this to the path-resolver-resolved absolute path; packaging replaces
      /// it with the executable next to DalraDex.Mcp.
      /// </summary>
      [Required]
      public string ExecutablePath { get; set; } = "dotnet";

      /// <summary>
      /// Source-checkout CLI project used when the packaged production CLI is absent.
      /// </summary>
      public string? CliSourcePath { get; set; }

      /// <summary>
      /// Host URL the agent process talks to. MCP tools mutate state here; SignalR
      /// pushes events the agent should see. Defaults to local dev host.
      /// </summary>
      [Required]
      [Url]
      public string HostUrl { get; set; } = "http://localhost:5100";

      /// <summary>
      /// How long a session may sit <see cref="AgentSessionState.Idle"/> before the sweep
      /// disposes it and releases its process. A session persists for its Space's lifetime
      /// — parking between turns is the normal state, not a leak —
      /// this bounds how long one stays resident, the next continue finds it
      /// <see cref="AgentSessionState.Suspended"/> and <see cref="AgentProcessManager.ContinueAsync"/> resumes it.
      /// Set to <see cref="TimeSpan.Zero"/> to disable the sweep.
      /// </summary>
      public TimeSpan IdleSessionTimeout { get; set; } = TimeSpan.FromMinutes(60);

      /// <summary>How often the sweep scans the session table for idle ones.</summary>
      public TimeSpan IdleSessionSweepInterval { get; set; } = TimeSpan.FromMinutes(5);
}
