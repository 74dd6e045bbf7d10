using System.Text.Json;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>Outcome of <see cref="DotFilerManager.InitializeAsync"/>.</summary>
/// <param name="RootAgentsMdCollision">
/// True only when the seeded placeholder <c>AGENTS.md</c> had to be written under <c>.filer/</c>
/// while a root-level <c>AGENTS.md</c> already existed, so the caller can warn the user.
/// </param>
public readonly record struct DotFilerInitResult(bool RootAgentsMdCollision);

/// <summary>
/// Manages the .filer directory within each watched folder.
/// Handles both global (user-level) and per-folder settings.
/// </summary>
public static class DotFilerManager
{
    public const string DotFilerDir = ".filer";
    public const string AgentsMdFile = "AGENTS.md";
    public const string SettingsFile = "settings.json";
    public const string IndexFile = "index.json";
    public const string CompiledRulesFile = "compiled-rules.json";

    // The shared settings serialization options (AgentSettingsJson.File).
    private static readonly JsonSerializerOptions JsonOptions = AgentSettingsJson.File;

    /// <summary>
    /// Initializes the .filer directory in a folder.
    /// Creates AGENTS.md and settings.json if they don't exist.
    /// </summary>
    public static async Task<DotFilerInitResult> InitializeAsync(string folderPath, CancellationToken ct = default)
    {
        var dotFilerPath = Path.Combine(folderPath, DotFilerDir);
        // CreateDirectory does nothing when the directory already exists, so initialization can
        // safely run again on a folder.
        Directory.CreateDirectory(dotFilerPath);
        Directory.CreateDirectory(Path.Combine(dotFilerPath, "logs"));

        // Create AGENTS.md if it doesn't exist
        var agentsMdPath = Path.Combine(dotFilerPath, AgentsMdFile);
        // Only a placeholder seeded by this call counts toward the collision. A placeholder left
        // by an earlier initialization does not.
        var seededPlaceholder = false;
        // An existing AGENTS.md is never overwritten, whether it holds user instructions or a
        // default body.
        if (!File.Exists(agentsMdPath))
        {
            await DesktopHost.Files.AtomicFile.WriteAllTextAsync(agentsMdPath, DefaultAgentsMd(), ct);
            seededPlaceholder = true;
        }

        // Create settings.json if it doesn't exist
        var settingsPath = Path.Combine(dotFilerPath, SettingsFile);
        // Existing settings are left untouched. The defaults are written with the same options
        // ReadSettingsAsync uses, so they read back as the same values.
        if (!File.Exists(settingsPath))
        {
            var defaultSettings = new AgentSettingsDto();
            var json = JsonSerializer.Serialize(defaultSettings, JsonOptions);
            await DesktopHost.Files.AtomicFile.WriteAllTextAsync(settingsPath, json, ct);
        }

        // A collision is reported only when a placeholder was just seeded while a root-level
        // AGENTS.md already exists.
        var collision = seededPlaceholder && File.Exists(Path.Combine(folderPath, AgentsMdFile));
        return new DotFilerInitResult(collision);
    }

    /// <summary>
    /// Checks if a folder has a .filer directory.
    /// </summary>
    public static bool Exists(string folderPath)
    {
        return Directory.Exists(Path.Combine(folderPath, DotFilerDir));
    }

    /// <summary>
    /// Reads the AGENTS.md content from a folder's .filer directory.
    /// </summary>
    public static Task<string?> ReadAgentsMdAsync(string folderPath, CancellationToken ct = default)
    {
        var path = Path.Combine(folderPath, DotFilerDir, AgentsMdFile);
        return ReadSharedAsync(path, ct);
    }

    /// <summary>
    /// Reads a file through the sharing-tolerant reader, so a file that is being rewritten
    /// by another writer can still be read.
    /// </summary>
    internal static Task<string?> ReadSharedAsync(string path, CancellationToken ct)
        => DesktopHost.Files.AtomicFile.ReadAllTextSharedAsync(path, ct);

    /// <summary>
    /// Writes the AGENTS.md content to a folder's .filer directory.
    /// </summary>
    public static async Task WriteAgentsMdAsync(string folderPath, string content, CancellationToken ct = default)
    {
        var path = Path.Combine(folderPath, DotFilerDir, AgentsMdFile);
        await DesktopHost.Files.AtomicFile.WriteAllTextAsync(path, content, ct);
    }

    /// <summary>
    /// Reads the per-folder settings from a folder's .filer directory.
    /// </summary>
    /// <remarks>
    /// Reads through the same sharing-tolerant reader as <see cref="ReadAgentsMdAsync"/>.
    /// </remarks>
    public static async Task<AgentSettingsDto> ReadSettingsAsync(string folderPath, CancellationToken ct = default)
    {
        var path = Path.Combine(folderPath, DotFilerDir, SettingsFile);
        // A missing settings file yields defaults instead of an error.
        if (!File.Exists(path))
            return new AgentSettingsDto();

        var json = await ReadSharedAsync(path, ct);

        // The JSON literal null deserializes to null and falls back to defaults. Malformed JSON
        // throws JsonException, which is not caught here.
        return JsonSerializer.Deserialize<AgentSettingsDto>(json!, JsonOptions) ?? new AgentSettingsDto();
    }

    /// <summary>
    /// Writes the per-folder settings to a folder's .filer directory.
    /// </summary>
    public static async Task WriteSettingsAsync(string folderPath, AgentSettingsDto settings, CancellationToken ct = default)
    {
        var path = Path.Combine(folderPath, DotFilerDir, SettingsFile);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await DesktopHost.Files.AtomicFile.WriteAllTextAsync(path, json, ct);
    }

    /// <summary>
    /// Reads the global AGENTS.md from the user's Filer application data folder.
    /// Used for global settings that apply to all watched folders.
    /// Returns null when the file does not exist.
    /// </summary>
    public static async Task<string?> ReadGlobalAgentsMdAsync(CancellationToken ct = default)
    {
        var path = GetGlobalAgentsMdPath();
        // A missing global file yields null, not an exception, so callers treat it as "no global
        // instructions".
        if (!File.Exists(path))
            return null;

        var content = await ReadSharedAsync(path, ct);
        return content;
    }

    private static string GetGlobalAgentsMdPath()
    {
        // Filer-managed app data.
        return DalraDex.Rag.FilerPaths.In(AgentsMdFile);
    }

    /// <summary>
    /// Any edit to this body must also keep the previous text recognized in IsDefaultAgentsMd.
    /// Otherwise folders seeded earlier would count as user-authored instructions and start runs.
    /// </summary>
    internal static string DefaultAgentsMd()
    {
        return """
            # Filer Instructions

            Describe in natural language what Filer should do with this folder.
            Until this file has instructions of its own, Filer watches the folder but starts no run on its own.

            ## Examples of instructions (replace with yours)
            - Notify me when new files are added
            - Summarize Word documents when they are added
            """;
    }

    /// <summary>
    /// An earlier default body. Kept so a folder still holding this exact body reads as
    /// <i>unconfigured</i>.
    /// </summary>
    internal static string Cycle1045DefaultAgentsMd()
    {
        // This body must stay exactly as it is so files already seeded with it still match. It
        // differs from the current body only in its last bullet.
        return """
            # Filer Instructions

            Describe in natural language what Filer should do with this folder.
            Until this file has instructions of its own, Filer watches the folder but starts no run on its own.

            ## Examples of instructions (replace with yours)
            - Notify me when new files are added
            - Summarize *.docx files when they are uploaded
            """;
    }

    /// <summary>
    /// This body has no "starts no run" sentence and uses a plain "Examples" heading. It is kept so
    /// files holding it still match.
    /// </summary>
    internal static string LegacyDefaultAgentsMd()
    {
        return """
            # Filer Instructions

            Describe in natural language what Filer should do with this folder.

            ## Examples
            - Notify me when new files are added
            - Summarize *.docx files when they are uploaded
            """;
    }

    /// <summary>
    /// True when the content is one of the default instruction bodies Filer itself wrote.
    /// Such files do not count as user-authored instructions. Comparison ignores line-ending
    /// differences and surrounding whitespace.
    /// </summary>
    public static bool IsDefaultAgentsMd(string? content)
    {
        // Empty or whitespace-only content is not a default body. HasInstructions also rejects it,
        // so such a file counts as neither.
        if (string.IsNullOrWhiteSpace(content)) return false;
        // Example: a seeded body saved with CRLF endings and a trailing blank line still equals
        // DefaultAgentsMd() after normalization.
        var normalized = NormalizeForComparison(content);
        return normalized == NormalizeForComparison(DefaultAgentsMd())
            || normalized == NormalizeForComparison(Cycle1045DefaultAgentsMd())
            || normalized == NormalizeForComparison(LegacyDefaultAgentsMd());
    }

    /// <summary>
    /// True when the content is user-authored instructions: non-empty and not a
    /// recognized default body (see <see cref="IsDefaultAgentsMd"/>).
    /// </summary>
    public static bool HasInstructions(string? content)
        => !string.IsNullOrWhiteSpace(content) && !IsDefaultAgentsMd(content);

    /// <summary>
    /// Only CRLF pairs and the outer whitespace are normalized. A lone CR, changed indentation or
    /// extra inner blank lines still make the content differ.
    /// </summary>
    private static string NormalizeForComparison(string content)
        => content.Replace("\r\n", "\n").Trim();
}
