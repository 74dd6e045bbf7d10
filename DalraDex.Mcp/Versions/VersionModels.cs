using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// One recorded version of a file: its number, content hash, size, time, kind,
/// and optional actor, label and metadata.
/// </summary>
public sealed record FileVersion(
    [property: JsonPropertyName("n")] int Number,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("actor")] string? Actor = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("meta")] IReadOnlyDictionary<string, string>? Meta = null);

/// <summary>A file with its count of recorded versions and, optionally, the latest one.</summary>
public sealed record VersionedFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("versions")] int Versions,
    [property: JsonPropertyName("latest")] FileVersion? Latest = null);

/// <summary>
/// A diff between two versions of a file.
/// <see cref="FileDiff.Binary"/> true marks a binary pair that has no text diff.
/// </summary>
public sealed record FileDiff(
    [property: JsonPropertyName("binary")] bool Binary,
    [property: JsonPropertyName("diff")] string Diff,
    [property: JsonPropertyName("from")] int? From,
    [property: JsonPropertyName("to")] int? To);

/// <summary>
/// Result of a restore — the restored version plus the snapshot that was saved
/// before it.
/// </summary>
public sealed record RestoreReply(
    [property: JsonPropertyName("restored")] int Restored,
    [property: JsonPropertyName("savedBefore")] FileVersion SavedBefore);

/// <summary>A path together with one of its recorded versions.</summary>
public sealed record VersionMatch(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("version")] FileVersion Version);

/// <summary>
/// Result of a rewind pass: the files it handled and, optionally, the paths it did not attempt.
/// </summary>
public sealed record RewindReply(
    [property: JsonPropertyName("items")] IReadOnlyList<RewindItem> Items,
    [property: JsonPropertyName("notAttempted")] IReadOnlyList<string>? NotAttempted = null);

/// <summary>
/// One file handled by a rewind pass — the path, the version, and whether it was restored.
/// </summary>
public sealed record RewindItem(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("restored")] bool Restored);
