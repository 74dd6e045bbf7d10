/*
 * Reads YAML configuration into a FilerConfig tree and copies the set values onto
 * FilerAgentOptions. Load either uses one explicit file on its own, or starts from empty defaults,
 * merges the Filer home file and then the workspace .filer/config.yaml, so a field set in a later
 * layer overwrites an earlier one. LoadYaml turns blank or failing files into null so that layer
 * is simply skipped. ApplyTo is a separate later step that only writes options whose config value
 * is non-null, so unset keys leave the option defaults in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using DalraDex.Agent.Options;
using DesktopHost.Files;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace DalraDex.Agent.Config;

/// <summary>
/// Root configuration object for config.yaml.
/// </summary>
public sealed class FilerConfig
{
    [YamlMember(Alias = "agent")]
    public FilerAgentConfig Agent { get; set; } = new();

    [YamlMember(Alias = "host")]
    public FilerHostConfig Host { get; set; } = new();

    [YamlMember(Alias = "limits")]
    public FilerLimitsConfig Limits { get; set; } = new();
}

/// <summary>
/// Every field is nullable so Merge and ApplyTo can tell an absent key from an explicit value such
/// as 0 or false.
/// </summary>
public sealed class FilerAgentConfig
{
    [YamlMember(Alias = "defaultProvider")]
    public string? DefaultProvider { get; set; }

    [YamlMember(Alias = "defaultModel")]
    public string? DefaultModel { get; set; }

    [YamlMember(Alias = "temperature")]
    public float? Temperature { get; set; }

    [YamlMember(Alias = "maxTokens")]
    public int? MaxTokens { get; set; }
}

public sealed class FilerHostConfig
{
    [YamlMember(Alias = "url")]
    public string? Url { get; set; }

    [YamlMember(Alias = "autoConnect")]
    public bool? AutoConnect { get; set; }
}

public sealed class FilerLimitsConfig
{
    [YamlMember(Alias = "commandTimeoutSeconds")]
    public int? CommandTimeoutSeconds { get; set; }

    [YamlMember(Alias = "maxFileReadSize")]
    public long? MaxFileReadSize { get; set; }
}

public static class FilerConfigLoader
{
    private const string ConfigFileName = "config.yaml";

    /// <summary>
    /// Names both the workspace config directory used by Load and the prefix tested by
    /// IsFilerMarkerPath.
    /// </summary>
    internal const string FilerDirName = ".filer";

    /// <summary>
    /// True for the <c>.filer</c> directory and everything beneath it.
    /// </summary>
    internal static bool IsFilerMarkerPath(string relativePath) =>
        relativePath.Equals(FilerDirName, StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(FilerDirName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(FilerDirName + '/', StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Layers workspace config over the Filer home config, so per-project values win
    /// while machine-wide ones apply everywhere without repeating them. Env vars
    /// layer on top via ApplyTo.
    ///
    /// The optional explicit path comes from FILER_CONFIG_PATH when set. When that file
    /// loads, it is used on its own and the home and workspace files are not read.
    /// </summary>
    public static FilerConfig Load(string? projectPath = null) =>
        Load(projectPath, Environment.GetEnvironmentVariable("FILER_CONFIG_PATH"));

    /// <summary>
    /// An empty explicit path counts as unset, but a whitespace-only one is still handed to
    /// LoadYaml. If the explicit file is blank or fails to parse, control falls through to the
    /// normal home and workspace layering instead of returning empty defaults.
    /// </summary>
    internal static FilerConfig Load(string? projectPath, string? explicitConfigPath)
    {
        var config = new FilerConfig();

        var explicitPath = explicitConfigPath;
        if (!string.IsNullOrEmpty(explicitPath))
        {
            var explicitConfig = LoadYaml(explicitPath);
            if (explicitConfig != null)
            {
                Merge(config, explicitConfig);
                // Returning here means neither the home file nor the workspace file is read.
                return config;
            }
        }

        var homePath = FilerHome.In(ConfigFileName);
        var homeConfig = LoadYaml(homePath);
        if (homeConfig != null)
        {
            Merge(config, homeConfig);
        }

        // A null projectPath resolves against the current directory at the moment of the call.
        var projectDir = projectPath ?? Directory.GetCurrentDirectory();
        // For example, projectDir /work/app gives /work/app/.filer/config.yaml.
        var projectFilerPath = Path.Combine(projectDir, FilerDirName, ConfigFileName);
        var projectConfig = LoadYaml(projectFilerPath);
        if (projectConfig != null)
        {
            Merge(config, projectConfig);
        }

        return config;
    }

    public static void ApplyTo(FilerConfig config, FilerAgentOptions options)
    {
        if (config.Agent.DefaultProvider != null)
        {
            options.DefaultProvider = config.Agent.DefaultProvider;
        }

        if (config.Agent.DefaultModel != null)
        {
            options.DefaultModel = config.Agent.DefaultModel;
        }

        if (config.Host.Url != null)
        {
            options.FilerHostUrl = config.Host.Url;
        }

        if (config.Host.AutoConnect.HasValue)
        {
            options.AutoConnectHost = config.Host.AutoConnect.Value;
        }

        if (config.Limits.CommandTimeoutSeconds.HasValue)
        {
            options.CommandTimeoutSeconds = config.Limits.CommandTimeoutSeconds.Value;
        }

        if (config.Limits.MaxFileReadSize.HasValue)
        {
            options.MaxFileReadSize = config.Limits.MaxFileReadSize.Value;
        }
    }

    /// <summary>
    /// Unknown YAML keys are ignored rather than failing the whole file; the YamlMember aliases fix
    /// the key names explicitly.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private static FilerConfig? LoadYaml(string path)
    {
        try
        {
            var yaml = AtomicFile.ReadAllTextSharedIfExists(path);
            // Blank text returns null so the layer is skipped rather than merged as an empty
            // object.
            if (string.IsNullOrWhiteSpace(yaml))
            {
                return null;
            }

            return Deserializer.Deserialize<FilerConfig>(yaml);
        }
        catch (Exception ex)
        {
            // Don't crash startup on a bad config - warn and continue with defaults.
            Trace.TraceWarning("Failed to parse config YAML at {0}: {1}", path, ex.Message);
            // The catch covers both the read and the parse, so any failure in either just drops
            // this layer.
            return null;
        }
    }

    /// <summary>
    /// Example: home sets defaultModel A and url X, the workspace sets only defaultModel B; after
    /// both merges the model is B and the url stays X.
    /// </summary>
    private static void Merge(FilerConfig target, FilerConfig source)
    {
        // Later layers win. Only overwrite fields the source file explicitly set -
        // anything left unset falls through to the earlier layer.
        target.Agent.DefaultProvider = source.Agent.DefaultProvider ?? target.Agent.DefaultProvider;
        target.Agent.DefaultModel = source.Agent.DefaultModel ?? target.Agent.DefaultModel;
        target.Agent.Temperature = source.Agent.Temperature ?? target.Agent.Temperature;
        target.Agent.MaxTokens = source.Agent.MaxTokens ?? target.Agent.MaxTokens;

        target.Host.Url = source.Host.Url ?? target.Host.Url;
        target.Host.AutoConnect = source.Host.AutoConnect ?? target.Host.AutoConnect;

        target.Limits.CommandTimeoutSeconds = source.Limits.CommandTimeoutSeconds ?? target.Limits.CommandTimeoutSeconds;
        target.Limits.MaxFileReadSize = source.Limits.MaxFileReadSize ?? target.Limits.MaxFileReadSize;
    }
}
