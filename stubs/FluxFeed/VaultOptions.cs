// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
namespace FluxFeed;

/// <summary>Settings of the file vault registered by AddFileVaultWithFluxIndex.</summary>
public sealed class VaultOptions
{
    /// <summary>Where extracted text is kept: &lt;VaultBasePath&gt;/&lt;sourceId&gt;/&lt;entryId&gt;/extracted.md.</summary>
    public string VaultBasePath { get; set; } = ".vault";

    public int MaxFileSizeMB { get; set; } = 100;

    /// <summary>Accepted for compatibility; MemorizeAsync runs the whole pipeline before it returns.</summary>
    public bool EnableBackgroundProcessing { get; set; }

    /// <summary>Accepted for compatibility; this vault keeps no git history, so git is never needed.</summary>
    public bool AllowMissingGit { get; set; }

    public VaultChunkingOptions Chunking { get; set; } = new();
}

/// <summary>How extracted text is split into chunks.</summary>
public sealed class VaultChunkingOptions
{
    /// <summary>Auto, Sentence, Paragraph, Token, Semantic or Hierarchical.</summary>
    public string Strategy { get; set; } = "Auto";

    /// <summary>Maximum characters per chunk.</summary>
    public int MaxChunkSize { get; set; } = 1024;

    /// <summary>Characters a chunk repeats from the end of the one before it.</summary>
    public int OverlapSize { get; set; } = 128;

    /// <summary>Accepted for compatibility; sentence ends are recognized for every language.</summary>
    public string? Language { get; set; }

    /// <summary>Strategy per file extension (".csv" → "Paragraph").</summary>
    public Dictionary<string, string> FormatStrategies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
