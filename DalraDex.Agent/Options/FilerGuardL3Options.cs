namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer L3 LLM Guard.
/// </summary>
public sealed class FilerGuardL3Options
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerGuardL3";

    /// <summary>
    /// Off by default, so the L3 guard runs only when a configuration enables it.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string? ApiKey { get; set; }
    public string Model { get; set; } = "gpt-4o-mini";
    /// <summary>
    /// Milliseconds, unlike the seconds-based timeouts elsewhere.
    /// </summary>
    public int TimeoutMs { get; set; } = 5000;
    public bool EnableCache { get; set; } = true;
    public int CacheTtlSeconds { get; set; } = 3600;
    public double JudgeBlockThreshold { get; set; } = 0.8;
    public bool UseAzure { get; set; } = false;
    public string? AzureEndpoint { get; set; }
    public string? AzureDeploymentName { get; set; }
}
