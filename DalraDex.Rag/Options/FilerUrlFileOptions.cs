using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for URL-to-file conversion operations.
/// </summary>
public sealed class FilerUrlFileOptions
{
    /// <summary>
    /// Whether URL-to-file conversion is enabled. Defaults to true.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Download timeout in seconds. Defaults to 30 seconds.
    /// </summary>
    [Range(1, 300)]
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Output format for converted content. One of: Markdown, Text.
    /// Defaults to Markdown.
    /// </summary>
    public string OutputFormat { get; set; } = "Markdown";

    /// <summary>
    /// Maximum content length in characters. Null means no limit.
    /// </summary>
    public int? MaxContentLength { get; set; }

    /// <summary>
    /// Whether to remove navigation, header, footer, and ad content from web pages.
    /// Defaults to true.
    /// </summary>
    public bool RemoveBoilerplate { get; set; } = true;
}
