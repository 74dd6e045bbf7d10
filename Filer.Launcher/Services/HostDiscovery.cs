namespace Filer.Launcher.Services;

/// <summary>Where the Filer programs find each other's files.</summary>
public static class HostDiscovery
{
    /// <summary>The Filer home directory: <c>FILER_HOME</c> when set, else <c>~/.filer</c>.</summary>
    public static string DefaultFilerHome() =>
        Environment.GetEnvironmentVariable("FILER_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer");
}
