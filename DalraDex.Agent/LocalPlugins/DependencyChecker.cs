using System.Diagnostics;

namespace DalraDex.Agent.LocalPlugins;

/// <summary>
/// Lightweight dependency check for a local plugin — verifies the binaries a
/// manifest declares (plus the runtime executable) resolve on PATH. This only
/// probes; it installs nothing.
/// </summary>
public sealed class DependencyChecker
{
    /// <summary>
    /// Maps a manifest runtime to the executable probed on PATH (powershell is probed as pwsh).
    /// Keep in step with LocalPluginRunner.RuntimeProgram so the probe checks the program that is
    /// actually launched.
    /// </summary>
    private static readonly Dictionary<string, string> RuntimeExecutable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = "python",
        ["node"] = "node",
        ["powershell"] = "pwsh",
    };

    private readonly Func<string, bool> _exists;

    /// <summary>Default: real PATH probe. Tests inject a fake existence check.</summary>
    public DependencyChecker()
        : this(ExistsOnPath) { }

    /// <summary>Injectable existence check; the seam keeps tests off the real PATH.</summary>
    public DependencyChecker(Func<string, bool> exists)
    {
        _exists = exists;
    }

    public DependencyCheckResult Check(LocalPluginManifest manifest)
    {
        var missing = new List<string>();

        if (RuntimeExecutable.TryGetValue(manifest.Runtime, out var runtimeExe))
        {
            if (!_exists(runtimeExe))
            {
                missing.Add(runtimeExe);
            }
        }
        else if (!string.IsNullOrWhiteSpace(manifest.Runtime))
        {
            // A non-blank runtime missing from the map is reported missing by its own name without
            // probing; a blank runtime adds nothing.
            missing.Add(manifest.Runtime);
        }

        // Blank entries are skipped rather than reported; duplicate entries are probed and
        // reported once per occurrence.
        foreach (var binary in manifest.Dependencies.Binaries)
        {
            if (!string.IsNullOrWhiteSpace(binary) && !_exists(binary))
            {
                missing.Add(binary);
            }
        }

        // Ok only when nothing is missing; the list keeps check order, runtime first, then
        // binaries in manifest order.
        return new DependencyCheckResult(missing.Count == 0, missing);
    }

    private static bool ExistsOnPath(string command)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "where" : "which",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes the command as one argument, so spaces in it need no quoting.
            startInfo.ArgumentList.Add(command);
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // Each probe may block the caller for up to 5 seconds.
            if (!process.WaitForExit(5000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already exited, or the process cannot be killed.
                }
                return false; // probe timed out: treat as not found
            }
            // where and which exit 0 only when the command resolves.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Probe failure means "not found", never a Check() failure.
            Console.Error.WriteLine($"[dalradex:WARN] dependency probe failed, treating as not found: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
