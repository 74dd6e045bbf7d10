using Microsoft.Extensions.Configuration;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Locator for the bundled <c>oops</c> binary — the object-stream store the
/// file-version subsystem shells to (FILE-VERSIONS-1 L1).
/// </summary>
/// <remarks>
/// The app ships oops at <c>oops/oops(.exe)</c> next to the application
/// assemblies. A missing binary yields a locator without a path rather than
/// failing.
/// </remarks>
public sealed class OopsBinary
{
    /// <summary>The version oops is bundled at.</summary>
    public const string PinnedVersion = "0.5.0";

    /// <summary>
    /// Initializes a locator for a known binary path.
    /// </summary>
    /// <param name="path">Absolute path, or null when there is no binary.</param>
    public OopsBinary(string? path) => Path = path;

    /// <summary>Absolute path to the binary, or null when none was found.</summary>
    public string? Path { get; }

    /// <summary>
    /// Resolve the binary: <c>FilerVersions:BinaryPath</c> configuration
    /// first, then the bundle layout next to the application assemblies.
    /// </summary>
    public static OopsBinary Resolve(IConfiguration configuration, string? baseDirectory = null)
    {
        var configured = configuration["FilerVersions:BinaryPath"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured path always wins, even when that file is missing. The result is then a
            // locator with no path, and the bundle layout is never tried.
            return new OopsBinary(File.Exists(configured) ? configured : null);
        }

        // Otherwise the bundle layout under the app base directory is used. On Linux, for example,
        // this is <base>/oops/oops.
        var root = baseDirectory ?? AppContext.BaseDirectory;
        var name = OperatingSystem.IsWindows() ? "oops.exe" : "oops";
        var candidate = System.IO.Path.Combine(root, "oops", name);
        return new OopsBinary(File.Exists(candidate) ? candidate : null);
    }
}
