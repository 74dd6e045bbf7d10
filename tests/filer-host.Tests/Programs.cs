using System.Runtime.CompilerServices;

namespace FilerHost.Tests;

/// <summary>The test run's Filer home (a temporary folder, set before anything reads it) and the built
/// programs the host starts: dalradex, oops and the plugin runtime, from their own bin folders.</summary>
internal static class Programs
{
    /// <summary>
    /// Eight hex characters from a fresh GUID keep concurrent test runs in separate folders.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "filer-host-tests-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// A module initializer runs before any test code in the assembly, so FILER_HOME is set before
    /// anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("FILER_HOME", Home);
        // Setting the variable to null removes it, so a DO_NOT_TRACK in the runner's environment
        // cannot change the telemetry tests.
        Environment.SetEnvironmentVariable("DO_NOT_TRACK", null);
    }

    public static string FilerHost => Built("DalraDex.Mcp", "filer-host");
    public static string Dalradex => Built("DalraDex.Cli", "dalradex");
    public static string Oops => Built("stubs/Oops", "oops");
    public static string PluginRuntime => Built("stubs/PluginRuntime", "plugin-runtime");

    /// <summary>A fresh folder outside the Filer home (what the home holds is Filer's own).</summary>
    public static string NewFolder()
    {
        // Work folders live under "<home>-work", beside the home and never inside it.
        var dir = Path.Combine(Home + "-work", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // <repo>/tests/filer-host.Tests/bin/<Configuration>/<tfm>/ → <repo>/<project>/bin/<Configuration>/<tfm>/<name>
    private static string Built(string project, string name)
    {
        // Trimming the trailing separator makes DirectoryInfo name the tfm folder itself.
        var tfmDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = tfmDir.Parent!.Name;
        // Five levels up from the tfm folder: Configuration, bin, filer-host.Tests, tests, then
        // the repo.
        var repo = tfmDir.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        var exe = Path.Combine(repo, project, "bin", configuration, tfmDir.Name, OperatingSystem.IsWindows() ? name + ".exe" : name);
        // Fails with the expected path when the program has not been built yet.
        return File.Exists(exe) ? exe : throw new FileNotFoundException("Build " + project + " first", exe);
    }
}
