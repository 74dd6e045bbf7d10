using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;

using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Provides read access to URL shortcut files —
/// Windows <c>.url</c> (Internet Shortcut) and macOS <c>.webloc</c> (plain-text plist).
/// </summary>
public static class UrlFileTools
{
    /// <summary>
    /// This lookup ignores case. The switch in ReadUrlFile does not, which is why the extension is
    /// lowercased first.
    /// </summary>
    private static readonly HashSet<string> UrlExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".url",
        ".webloc"
    };

    /// <summary>
    /// Reads a URL shortcut file and extracts the target URL.
    /// Supports <c>.url</c> (Windows Internet Shortcut, section-based
    /// key=value format) and <c>.webloc</c> (macOS plain-text plist).
    /// </summary>
    /// <param name="path">Absolute or relative path to the .url or .webloc file.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A formatted string showing the target URL and file metadata.</returns>
    [Description("Read a URL shortcut file (.url or .webloc) and extract the target URL. Returns the URL, file format, and any additional metadata found. Use this instead of ReadFile for .url and .webloc files to get the actual link.")]
    public static Task<string> ReadUrlFile(
        [Description("Absolute or relative path to the .url or .webloc file")] string path,
        CancellationToken cancellationToken = default)
    {
        // The denylist check runs before any file access. From here on, the resolved fullPath is
        // used, while messages echo the caller's path.
        if (DenylistedPath.Refusal(path, out string fullPath) is { } denied)
        {
            return Task.FromResult(denied);
        }

        if (!File.Exists(fullPath))
        {
            return Task.FromResult($"Error: File not found: {path}");
        }

        // Lowercasing is required because the switch below compares extensions exactly.
        string extension = Path.GetExtension(fullPath).ToLowerInvariant();
        if (!UrlExtensions.Contains(extension))
        {
            return Task.FromResult($"Error: Not a URL shortcut file (expected .url or .webloc): {path}");
        }

        try
        {
            // The default arm is reached only if the extension set gains an entry without a
            // matching arm.
            return Task.FromResult(extension switch
            {
                ".url" => ReadWindowsUrlFile(fullPath),
                ".webloc" => ReadMacWeblocFile(fullPath),
                _ => $"Error: Unsupported extension: {extension}"
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error: Failed to read URL file: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses a Windows .url Internet Shortcut file.
    /// The format is an INI-style text file with a <c>[InternetShortcut]</c>
    /// section containing <c>URL=</c>, <c>IconFile=</c>, <c>IconIndex=</c>, etc.
    /// </summary>
    private static string ReadWindowsUrlFile(string fullPath)
    {
        // The section header is not checked. A matching key in any section is taken, and a later
        // line overwrites an earlier one.
        string[] lines = File.ReadAllLines(fullPath);

        string? url = null;
        string? iconFile = null;
        int? iconIndex = null;

        foreach (string line in lines)
        {
            string trimmed = line.Trim();

            if (trimmed.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                // The slice offsets are the prefix lengths: "URL=" is 4, "IconFile=" is 9 and
                // "IconIndex=" is 10.
                url = trimmed[4..].Trim();
            }
            else if (trimmed.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase))
            {
                iconFile = trimmed[9..].Trim();
            }
            else if (trimmed.StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase)
                     && int.TryParse(trimmed[10..].Trim(), out int parsedIndex))
            {
                // An IconIndex that does not parse is ignored, so any earlier parsed value is
                // kept.
                iconIndex = parsedIndex;
            }
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return "Error: No URL found in .url file. Expected [InternetShortcut] section with URL= entry.";
        }

        StringBuilder sb = new();
        sb.AppendLine(CultureInfo.InvariantCulture, $"URL Shortcut: {Path.GetFileName(fullPath)}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Format: Windows Internet Shortcut (.url)");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  URL: {url}");

        if (!string.IsNullOrWhiteSpace(iconFile))
        {
            // The index is printed only together with an icon file. An index on its own is never
            // shown.
            sb.AppendLine(CultureInfo.InvariantCulture, $"  Icon: {iconFile}{(iconIndex.HasValue ? $" (index: {iconIndex})" : "")}");
        }

        // File metadata
        FileInfo info = new(fullPath);
        // Times are local and use a fixed format, independent of culture.
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Created: {info.CreationTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Modified: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Parses a macOS .webloc file.
    /// The format is a minimal plain-text plist (XML) containing a
    /// <c>URL</c> string entry.
    /// </summary>
    private static string ReadMacWeblocFile(string fullPath)
    {
        // Plist files normally carry a DOCTYPE. Ignoring DTD processing lets them load, and the
        // null resolver means no external reference is fetched.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null
        };
        using XmlReader reader = XmlReader.Create(fullPath, settings);
        XDocument doc = XDocument.Load(reader);
        // Only a dict directly under the root is searched. Nested dicts are not examined.
        XElement? dict = doc.Root?.Element("dict");

        if (dict is null)
        {
            return "Error: Invalid .webloc file — missing <dict> element.";
        }

        // Look for <key>URL</key><string>...</string>
        string? url = null;
        List<XElement> children = [.. dict.Elements()];

        // The loop stops one before the end so that children[i + 1] always exists. The first URL
        // key (case-insensitive) followed directly by a string element wins.
        for (int i = 0; i < children.Count - 1; i++)
        {
            if (children[i].Name == "key"
                && string.Equals(children[i].Value, "URL", StringComparison.OrdinalIgnoreCase)
                && children[i + 1].Name == "string")
            {
                url = children[i + 1].Value?.Trim();
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return "Error: No URL found in .webloc file. Expected <key>URL</key><string>...</string> in plist.";
        }

        StringBuilder sb = new();
        sb.AppendLine(CultureInfo.InvariantCulture, $"URL Shortcut: {Path.GetFileName(fullPath)}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Format: macOS Web Location (.webloc)");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  URL: {url}");

        FileInfo info = new(fullPath);
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Created: {info.CreationTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Modified: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");

        return sb.ToString().TrimEnd();
    }
}
