namespace DalraDex.Rag;

using System.IO;

/// <summary>
/// The single source of truth for where Filer puts what it writes for the current user.
/// <para>
/// Everything lives under one directory, <c>~/.filer/</c>.
/// </para>
/// <para>
/// Override the root with the <c>FILER_HOME</c> environment variable (it must be rooted).
/// </para>
/// </summary>
public static class FilerPaths
{
    /// <summary>
    /// The environment is read once, on first use, so changing FILER_HOME later in the process has
    /// no effect.
    /// </summary>
    private static readonly Lazy<string> HomeLazy = new(() =>
    {
        var overridePath = Environment.GetEnvironmentVariable("FILER_HOME");
        // A blank or relative FILER_HOME is ignored without error and the default under the user
        // profile is used.
        if (!string.IsNullOrWhiteSpace(overridePath) && Path.IsPathRooted(overridePath))
            return overridePath;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer");
    });

    /// <summary>The Filer data directory (<c>~/.filer</c>, or <c>FILER_HOME</c>).</summary>
    public static string Home => HomeLazy.Value;

    /// <summary>Build a path under the Filer data directory.</summary>
    public static string In(params string[] segments)
    {
        // Home goes in slot 0 so every segment resolves beneath it; a rooted segment would still
        // replace it, as Path.Combine does.
        var all = new string[segments.Length + 1];
        all[0] = Home;
        segments.CopyTo(all, 1);
        return Path.Combine(all);
    }
}
