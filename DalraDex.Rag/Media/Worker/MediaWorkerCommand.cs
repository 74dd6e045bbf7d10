using System.Runtime.InteropServices;
using DesktopHost.Processes;

namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// Resolves the command the supervisor launches for the child process:
/// the host (<c>DalraDex.App.exe</c>, <c>dotnet.exe</c> or an override
/// launcher) started with <c>--media-worker</c>.
/// </summary>
public static class MediaWorkerCommand
{
    /// <summary>
    /// Resolves the command the supervisor launches for the child:
    /// <para>- Default: the exact app executable (<c>DalraDex.App.exe</c> in production,
    /// <c>dotnet.exe</c> in development) with contract arguments
    /// (<c>{entryAssemblyPath} --media-worker</c> under <c>dotnet.exe</c>).</para>
    /// <para>- Override: a command line from <c>WorkerCommand</c> whose first token is the launcher,
    /// with <c>--media-worker</c> appended when missing.</para>
    /// <para>Environment: <see cref="DesktopHost.Processes.SupervisedCommand.SafeEnvironment"/>, with
    /// <c>DOTNET_ROOT</c> inferred from <c>RuntimeEnvironment.GetRuntimeDirectory()</c> when it is not
    /// set, so the worker finds the runtime without a preinstalled global .NET. Returns null when no
    /// executable can be resolved.</para>
    /// </summary>
    public static SupervisedCommand? Resolve(
        string? processPath,
        string? entryAssemblyPath,
        string? overrideCommandLine)
        => Resolve(processPath, entryAssemblyPath, overrideCommandLine,
                   SupervisedCommand.SafeEnvironment(),
                   RuntimeEnvironment.GetRuntimeDirectory());

    /// <summary>
    /// The resolution implementation. <paramref name="env"/> is the variable block the
    /// child starts with (the test passes a fixed one); <paramref name="runtimeDirectory"/>
    /// is the shared runtime folder the child host runs from — needed by the DOTNET_ROOT
    /// inference fallback.
    /// </summary>
    internal static SupervisedCommand? Resolve(
        string? processPath,
        string? entryAssemblyPath,
        string? overrideCommandLine,
        Dictionary<string, string> env,
        string runtimeDirectory)
    {
        // Runs before either branch, so override and default commands both get the inferred
        // DOTNET_ROOT. This writes into the caller's dictionary, and a value that is already
        // present is never replaced.
        if (!env.ContainsKey("DOTNET_ROOT"))
        {
            string? root = DotnetRootFromRuntimeDirectory(runtimeDirectory);
            if (root is not null)
            {
                env["DOTNET_ROOT"] = root;
            }
        }

        if (!string.IsNullOrWhiteSpace(overrideCommandLine))
        {
            var split = SupervisedCommand.SplitCommandLine(overrideCommandLine);
            // An override that splits into no tokens returns null rather than falling back to
            // processPath.
            if (split.Count == 0)
            {
                return null;
            }

            var args = split.Skip(1).ToList();
            // Ordinal match, so only the exact token counts. A missing flag is appended after the
            // override's own arguments.
            if (!args.Contains("--media-worker", StringComparer.Ordinal))
            {
                args.Add("--media-worker");
            }

            return new SupervisedCommand(split[0], args, env);
        }

        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        // Ignoring the extension and case matches both "dotnet" and "dotnet.exe". That host needs
        // the entry assembly as its first argument, so without one there is no command.
        if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(entryAssemblyPath))
            {
                return null;
            }
            return new SupervisedCommand(processPath, [entryAssemblyPath, "--media-worker"], env);
        }

        return new SupervisedCommand(processPath, ["--media-worker"], env);
    }

    /// <summary>
    /// Returns the dotnet root path derived from the shared runtime directory, or null.
    /// Path pattern: {dotnet-root}/shared/Microsoft.NETCore.App/{version}/.
    /// Walks the path components to extract {dotnet-root} (the segment three levels above the final directory).
    /// </summary>
    internal static string? DotnetRootFromRuntimeDirectory(string? runtimeDirectory)
    {
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            return null;
        }

        // Trimming trailing separators makes dir the version folder itself. For example,
        // "/usr/share/dotnet/shared/Microsoft.NETCore.App/{ver}/" yields "/usr/share/dotnet".
        var dir = new DirectoryInfo(runtimeDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var version = dir.Parent;
        var sharedFolder = version?.Parent;

        // The path needs three ancestors; shallower paths yield null.
        if (version?.Parent is null || sharedFolder?.Parent is null)
        {
            return null;
        }

        // Despite its name, version holds the parent of the version folder.
        if (!string.Equals(version.Name, "Microsoft.NETCore.App", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.Equals(sharedFolder.Name, "shared", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return sharedFolder.Parent!.FullName;
    }
}
