using DalraDex.Agent.Tools;

namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Agent host.
/// </summary>
public sealed class FilerAgentOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerAgent";

    /// <summary>
    /// Default Provider ID to use when creating the Host.
    /// </summary>
    public string? DefaultProvider { get; set; }

    /// <summary>
    /// Default model to use.
    /// </summary>
    public string? DefaultModel { get; set; }

    /// <summary>
    /// Base path for Filer data.
    /// </summary>
    public string BasePath { get; set; } = FilerHome.Home;

    /// <summary>
    /// Gets the sessions path.
    /// </summary>
    public string SessionsPath => Path.Combine(BasePath, "sessions");

    /// <summary>
    /// Gets the scratch path for the specified session.
    /// </summary>
    public string GetScratchPath(string sessionId) => Path.Combine(SessionsPath, sessionId, "scratch");

    /// <summary>
    /// Filer Host URL.
    /// </summary>
    public string FilerHostUrl { get; set; } = "http://localhost:5100";

    /// <summary>
    /// Whether to automatically connect to the Filer Host on startup.
    /// </summary>
    public bool AutoConnectHost { get; set; } = true;

    /// <summary>
    /// Maximum time in seconds for executing commands.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum file size in bytes for reading file content (1 MB).
    /// </summary>
    public long MaxFileReadSize { get; set; } = 1048576; // 1 MB

    /// <summary>
    /// Resolves the effective Filer Host URL by merging sources in precedence order:
    /// environment variable (highest), <c>filer-host.yaml</c>, then <c>appsettings.json</c>.
    /// </summary>
    public static string ResolveHostUrl(string? envUrl, string? yamlUrl, string configuredUrl)
    {
        // Whitespace-only values count as unset, so a blank environment variable falls through to
        // the YAML value instead of overriding it.
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            return envUrl;
        }

        // The YAML value follows the same rule: blank means absent.
        if (!string.IsNullOrWhiteSpace(yamlUrl))
        {
            return yamlUrl;
        }

        // The configured URL is returned unchecked, with no blank test of its own.
        return configuredUrl;
    }
}
