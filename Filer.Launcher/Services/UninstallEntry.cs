/*
 * Writes the given version as DisplayVersion under the current user's Filer uninstall key on
 * Windows only, logging success and turning any failure into a logged warning instead of throwing.
 */
using Filer.Launcher.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Filer.Launcher.Services;

internal static class UninstallEntry
{
    const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Filer";

    public static void SetDisplayVersion(string version, ILogger logger)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            // OpenSubKey yields null when the key is absent, so nothing is written or created and
            // nothing is logged.
            if (key is null)
                return;
            key.SetValue("DisplayVersion", version);
            logger.LogInformation("Updated registry DisplayVersion to {Version}", version);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to update registry DisplayVersion");
        }
    }
}
