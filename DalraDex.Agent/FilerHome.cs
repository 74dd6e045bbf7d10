namespace DalraDex.Agent;

/// <summary>
/// Where this agent keeps its per-instance state: an absolute <c>FILER_HOME</c>, else the user's <c>.filer</c>.
/// Every caller in a process gets the same path, resolved once.
/// </summary>
public static class FilerHome
{
    /// <summary>
    /// The variable is read only on the first use of Home, so setting or changing FILER_HOME later
    /// in this process has no effect. A relative value such as "state" falls back to the user's
    /// .filer.
    /// </summary>
    private static readonly Lazy<string> HomeLazy = new(() => Resolve(
        Environment.GetEnvironmentVariable("FILER_HOME")));

    /// <summary>The process-wide filer home: an absolute <c>FILER_HOME</c>, else the user's <c>.filer</c>.</summary>
    public static string Home => HomeLazy.Value;

    /// <summary>
    /// Path under the filer home. Never creates anything.
    /// </summary>
    public static string In(params string[] segments)
        => segments.Length == 0 ? Home : Path.Combine([Home, .. segments]);

    /// <summary>
    /// The home rule itself, separated out of the environment read so a test — or a caller with its own
    /// configuration — can resolve one without owning process-wide environment state.
    /// </summary>
    internal static string Resolve(string? filerHomeEnv) =>
        string.IsNullOrWhiteSpace(filerHomeEnv) || !Path.IsPathRooted(filerHomeEnv)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer")
            : filerHomeEnv;
}
