namespace Filer.Launcher.Services;

/// <summary>
/// The launcher's command line: <c>--hidden</c> (started at login: bring no window up) and
/// <c>--launcher-exe &lt;path&gt;</c> (the launcher the user started, passed on when the
/// shadow copy re-launches itself, so "start at login" keeps naming the original).
/// </summary>
public sealed class LaunchArgs
{
    public const string HiddenFlag = "--hidden";
    public const string LauncherExeOption = "--launcher-exe";

    public bool Hidden { get; private init; }

    public string? LauncherExe { get; private init; }

    public static LaunchArgs Parse(string[] args)
    {
        var hidden = false;
        string? launcherExe = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == HiddenFlag)
                hidden = true;
            else if (args[i] == LauncherExeOption && i + 1 < args.Length)
                launcherExe = args[++i];
            else if (args[i].StartsWith(LauncherExeOption + "=", StringComparison.Ordinal))
                launcherExe = args[i][(LauncherExeOption.Length + 1)..];
        }
        return new LaunchArgs { Hidden = hidden, LauncherExe = launcherExe };
    }

    /// <summary>
    /// The arguments for the shadow copy's re-launch: the original ones, with the launcher
    /// that was started named once (an earlier <c>--launcher-exe</c> wins over this process).
    /// </summary>
    public static IEnumerable<string> ForShadowRelaunch(string[] args, string? originalProcessPath)
    {
        var parsed = Parse(args);
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == LauncherExeOption) { i++; continue; }
            if (args[i].StartsWith(LauncherExeOption + "=", StringComparison.Ordinal)) continue;
            yield return args[i];
        }
        var exe = parsed.LauncherExe ?? originalProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            yield return LauncherExeOption;
            yield return exe;
        }
    }
}
