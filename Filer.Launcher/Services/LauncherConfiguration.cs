using Microsoft.Extensions.Configuration;

namespace Filer.Launcher.Services;

/// <summary>
/// The launcher's settings: the payload's <c>appsettings.json</c> shipped beside the launcher,
/// then the user's own file under <c>~/.filer</c> on top. Both keep their settings in a
/// <c>Launcher</c> section. A user file that cannot be read is left out with a warning, so a
/// typo there never stops the launcher.
/// </summary>
public sealed class LauncherConfiguration
{
    public const string PayloadFileName = "appsettings.json";
    public const string UserFileName = "launcher-settings.json";
    public const string SectionName = "Launcher";

    private LauncherConfiguration(IConfigurationRoot root, bool userFilePresent, string? userFileWarning)
    {
        Root = root;
        Launcher = root.GetSection(SectionName);
        UserFilePresent = userFilePresent;
        UserFileWarning = userFileWarning;
    }

    public IConfigurationRoot Root { get; }

    /// <summary>The <c>Launcher</c> section.</summary>
    public IConfigurationSection Launcher { get; }

    public bool UserFilePresent { get; }

    /// <summary>Why the user file was left out; null when it was read or is absent.</summary>
    public string? UserFileWarning { get; }

    /// <summary>The directory that holds the shipped <c>appsettings.json</c>: the launcher's own.</summary>
    public static string PayloadDirectory(string baseDir) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));

    /// <summary>The user's settings file under the Filer home directory.</summary>
    public static string UserFilePath(string filerHome) => Path.Combine(filerHome, UserFileName);

    public static LauncherConfiguration Build(string payloadDir, string filerHome)
    {
        var payload = Path.Combine(payloadDir, PayloadFileName);
        var userFile = UserFilePath(filerHome);
        var present = File.Exists(userFile);

        if (present)
        {
            try
            {
                return new LauncherConfiguration(new ConfigurationBuilder()
                    .AddJsonFile(payload, optional: true)
                    .AddJsonFile(userFile, optional: true)
                    .Build(), true, null);
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException or IOException)
            {
                return new LauncherConfiguration(new ConfigurationBuilder()
                    .AddJsonFile(payload, optional: true)
                    .Build(), true, $"{userFile} could not be read and is ignored: {ex.Message}");
            }
        }

        return new LauncherConfiguration(new ConfigurationBuilder()
            .AddJsonFile(payload, optional: true)
            .Build(), false, null);
    }
}
