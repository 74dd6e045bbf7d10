namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for OCR agent.
/// </summary>
public sealed class FilerOcrOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerOcr";

    /// <summary>
    /// Gets or sets whether OCR agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Default language code for OCR (e.g., "en-US", "ko-KR").
    /// </summary>
    public string DefaultLanguage { get; set; } = "en-US";
}
