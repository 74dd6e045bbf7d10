using System.Xml.Linq;

namespace Filer.Launcher.Services;

/// <summary>
/// The macOS app bundle that holds the launcher, with the paths of the shell,
/// host and AI executables inside it and the bundle's version.
/// </summary>
public sealed record BundleLayout(
    string AppRoot,
    string ShellExecutable,
    string HostExecutable,
    string AiExecutable,
    string Version)
{
    public const string ShellName = "Filer";

    public const string HostName = "filer-host";

    public const string AiName = "dalradex";

    public string NodeExecutable =>
        Path.Combine(AppRoot, "Contents", "Resources", "node", "node");

    public string SidecarScript =>
        Path.Combine(HostDirectory, PluginRuntimeResolver.HostSidecarRelativePath);

    /// <summary>
    /// The command that runs the plugin runtime sidecar with the bundled node,
    /// or null unless both the node binary and the sidecar script are on disk.
    /// </summary>
    public PluginRuntimeCommand? PluginRuntime(Func<string, bool> exists) =>
        exists(NodeExecutable) && exists(SidecarScript)
            ? new PluginRuntimeCommand($"\"{NodeExecutable}\" \"{SidecarScript}\"", false)
            : null;

    /// <summary>
    /// The non-null assertion holds for layouts built by FromLauncherDirectory, whose host path
    /// always has a parent folder.
    /// </summary>
    public string HostDirectory => Path.GetDirectoryName(HostExecutable)!;

    /// <summary>
    /// Walks up from the launcher's directory to the first <c>.app</c> folder
    /// that contains the shell executable; null when there is none.
    /// </summary>
    public static BundleLayout? FromLauncherDirectory(string launcherDirectory)
    {
        // Trimming a trailing separator makes the first Name checked the launcher folder's own
        // last segment.
        for (var d = new DirectoryInfo(launcherDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
             d is not null;
             d = d.Parent)
        {
            // The ".app" suffix is matched case-sensitively.
            if (!d.Name.EndsWith(".app", StringComparison.Ordinal)) continue;

            var shell = Path.Combine(d.FullName, "Contents", "MacOS", ShellName);
            // A .app folder without the shell executable is passed over and the walk continues
            // upward.
            if (!File.Exists(shell)) continue;

            var resources = Path.Combine(d.FullName, "Contents", "Resources");
            return new BundleLayout(
                AppRoot: d.FullName,
                ShellExecutable: shell,
                HostExecutable: Path.Combine(resources, "host", HostName),
                AiExecutable: Path.Combine(resources, "ai", AiName),
                Version: ReadVersion(Path.Combine(d.FullName, "Contents", "Info.plist")));
        }

        return null;
    }

    /// <summary>
    /// Whether the path runs through Gatekeeper's <c>AppTranslocation</c> copy.
    /// </summary>
    public static bool IsTranslocated(string path) =>
        path.Replace('\\', '/').Split('/').Contains("AppTranslocation");

    /// <summary>
    /// Whether <paramref name="version"/> is safe to show on screen: at most 64
    /// characters, made only of ASCII letters, digits, '.', '-' and '+'.
    /// </summary>
    public static bool IsPlainVersion(string version) =>
        !string.IsNullOrEmpty(version)
        && version.Length <= 64
        && version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+');

    internal static string ReadVersion(string infoPlist)
    {
        try
        {
            // Find the CFBundleShortVersionString key among the dict's direct
            // children and take the element that follows it.
            var dict = XDocument.Load(infoPlist).Root?.Element("dict");
            if (dict is null) return "";

            var children = dict.Elements().ToList();
            // Stopping at Count - 1 means a key in the last position, with nothing after it,
            // yields "".
            for (var i = 0; i + 1 < children.Count; i++)
            {
                // The first matching key wins.
                if (children[i].Name == "key" &&
                    children[i].Value == "CFBundleShortVersionString")
                    return children[i + 1].Value;
            }
            return "";
        }
        catch (Exception e) when (e is IOException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
