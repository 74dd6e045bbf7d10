// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using FluxFeed.Domain.Enums;
using FluxIndex.Core.Domain.ValueObjects;

namespace FluxFeed.Domain.Entities;

/// <summary>One memorized source file, its stage and what was indexed for it.</summary>
public sealed class VaultEntry
{
    internal VaultEntry(string sourcePath, string filepathHash, string entryDirectory, Action<VaultEntry> save)
    {
        SourcePath = sourcePath;
        FilepathHash = filepathHash;
        EntryDirectory = entryDirectory;
        _save = save;
    }

    private readonly Action<VaultEntry> _save;

    public string SourcePath { get; }

    /// <summary>Hash of the source path; the document id of the entry's index rows.</summary>
    public string FilepathHash { get; }

    public ProcessingStage Stage { get; internal set; }

    public SyncStatus SyncStatus { get; internal set; }

    internal string EntryDirectory { get; }

    public string ExtractedMdPath => Path.Combine(EntryDirectory, "extracted.md");

    public string RefinedMdPath => Path.Combine(EntryDirectory, "refined.md");

    public bool ExtractedExists => File.Exists(ExtractedMdPath);

    public bool RefinedExists => File.Exists(RefinedMdPath);

    public int ChunkCount { get; internal set; }

    public int? EmbeddedDimension { get; internal set; }

    public EmbeddingIdentity? EmbeddedIdentity { get; internal set; }

    public string? LastError { get; internal set; }

    /// <summary>UTC time the source was last processed (or found unchanged).</summary>
    public DateTime? LastProcessedAt { get; internal set; }

    public DateTime CreatedAt { get; internal set; }

    /// <summary>SHA-256 of the source bytes last indexed.</summary>
    internal string? ContentHash { get; set; }

    /// <summary>Marks the entry for re-processing; call <see cref="SaveMetadata"/> to keep the mark.</summary>
    public void MarkStale() => SyncStatus = SyncStatus.Stale;

    /// <summary>Writes the entry's current state to the vault database.</summary>
    public void SaveMetadata() => _save(this);
}
