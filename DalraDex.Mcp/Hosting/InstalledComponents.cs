/*
 * Reads components.json from the given home and pulls out two version strings. A missing file
 * gives (null, "") without logging. JSON, IO and access errors also give (null, ""), but they log
 * a warning first. An unknown application version is null, while an unknown launcher version is an
 * empty string.
 */
using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Hosting;

/// <summary>
/// The versions the launcher recorded in <c>components.json</c> in the Filer home: the application's
/// (its <c>ui</c> component) and the launcher's, which hosts the window.
/// </summary>
public static partial class InstalledComponents
{
    public static (string? AppVersion, string WindowHost) ReadVersions(string home, ILogger logger)
    {
        try
        {
            var text = AtomicFile.ReadAllTextSharedIfExists(Path.Combine(home, "components.json"));
            if (text is null)
                return (null, "");
            using var doc = JsonDocument.Parse(text);
            return (Version(doc.RootElement, "ui"), Version(doc.RootElement, "launcher") ?? "");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The catch filter lets only these three kinds of error get here; any other exception
            // reaches the caller.
            LogUnreadable(logger, ex);
            return (null, "");
        }
    }

    /// <summary>
    /// Yields null unless the root and the component entry are both objects and version is a
    /// non-empty string other than 0.0.0. For example, {"ui":{"version":"0.0.0"}} gives a null
    /// AppVersion.
    /// </summary>
    private static string? Version(JsonElement root, string component) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(component, out var entry) && entry.ValueKind == JsonValueKind.Object
        && entry.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { Length: > 0 } s && s != "0.0.0"
            ? s : null;

    [LoggerMessage(Level = LogLevel.Warning, Message = "components.json could not be read; versions unknown")]
    private static partial void LogUnreadable(ILogger logger, Exception exception);
}
