using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopHost.Files;

namespace Filer.Launcher.Models;

/// <summary>
/// The launcher's UpdateComponent state, serialized as JSON: the installed version of each
/// component, the sets known to fail and the probation of an update not yet proven to work.
/// </summary>
public sealed class ComponentState {
    /// <summary>
    /// Each section defaults to version 0.0.0 with an empty UpdatedAt, so a section missing from
    /// the file never reads as null.
    /// </summary>
    [JsonPropertyName("launcher")]
    public ComponentVersion Launcher { get; set; } = new();

    [JsonPropertyName("ui")]
    public ComponentVersion Ui { get; set; } = new();

    [JsonPropertyName("host")]
    public ComponentVersion Host { get; set; } = new();

    [JsonPropertyName("ai")]
    public ComponentVersion Ai { get; set; } = new();

    /// <summary>Sets a UI has refused to start — skipped at auto-offer.</summary>
    [JsonPropertyName("badSets")]
    public List<VersionSet> BadSets { get; set; } = new();

    /// <summary>
    /// Null when no update is on probation; it is left out of the file then.
    /// </summary>
    [JsonPropertyName("probation")]
    public UpdateProbation? Probation { get; set; }

    /// <summary>The maintainer's record of the last rollback it performed.</summary>
    [JsonPropertyName("lastRollback")]
    public RollbackRecord? LastRollback { get; set; }

    /// <summary>
    /// Property names are read case-insensitively, and null values are omitted on write.
    /// </summary>
    private static StateJsonContext Context { get; } = new(new JsonSerializerOptions {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });

    /// <summary>
    /// Reads the state file. Missing yields the state before the first version: every component
    /// at 0.0.0. Version 0.0.0 is below any manifest version, so the update check treats the
    /// install as not installed (component-model.md).
    ///
    /// <para>
    /// A file from before the launcher section — one with an "installer" section and no
    /// "launcher" — is brought forward here: its ui, host and ai sections are kept, the launcher
    /// starts at the default, and the migrated state is written back at once.
    /// </para>
    /// </summary>
    public static ComponentState Read(string path) {
        // A missing file yields null, and with it the all-0.0.0 default.
        var text = AtomicFile.ReadAllTextSharedIfExists(path);
        if (text is null) {
            return CreateDefault();
        }

        // Parsed as a document first, to tell the old layout apart; malformed JSON throws from
        // here.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // The old layout is detected only when "installer" is present and "launcher" is absent.
        // Anything besides ui, host and ai, such as badSets or probation, is dropped.
        if (root.TryGetProperty("installer", out _) && !root.TryGetProperty("launcher", out _)) {
            var migrated = new ComponentState();
            if (root.TryGetProperty("ui", out var ui)) {
                // A section that is JSON null falls back to the 0.0.0 default.
                migrated.Ui = JsonSerializer.Deserialize(ui.GetRawText(), Context.ComponentVersion) ?? new ComponentVersion();
            }
            if (root.TryGetProperty("host", out var host)) {
                migrated.Host = JsonSerializer.Deserialize(host.GetRawText(), Context.ComponentVersion) ?? new ComponentVersion();
            }
            if (root.TryGetProperty("ai", out var ai)) {
                migrated.Ai = JsonSerializer.Deserialize(ai.GetRawText(), Context.ComponentVersion) ?? new ComponentVersion();
            }
            // Written back at once, so the next read finds "launcher" and takes the normal path.
            Write(path, migrated);

            return migrated;
        }

        // A file holding just null yields the default state.
        return JsonSerializer.Deserialize(text, Context.ComponentState) ?? CreateDefault();
    }

    public static void Write(string path, ComponentState state) {
        var directory = Path.GetDirectoryName(path);
        // The directory is empty when the path has no directory part, and then nothing is created.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) {
            Directory.CreateDirectory(directory);
        }
        var json = JsonSerializer.Serialize(state, Context.ComponentState);
        AtomicFile.WriteAllText(path, json);
    }

    /// <summary>
    /// Copies only the three versions; Reason and At stay null.
    /// </summary>
    public VersionSet CurrentSet() => new() {
        Ui = Ui.Version,
        Host = Host.Version,
        Ai = Ai.Version,
    };

    private static ComponentState CreateDefault() {
        // The round-trip "o" format of a UTC time, the same stamp for all four components.
        var now = DateTime.UtcNow.ToString("o");
        return new ComponentState {
            Launcher = new ComponentVersion { Version = "0.0.0", UpdatedAt = now },
            Ui = new ComponentVersion { Version = "0.0.0", UpdatedAt = now },
            Host = new ComponentVersion { Version = "0.0.0", UpdatedAt = now },
            Ai = new ComponentVersion { Version = "0.0.0", UpdatedAt = now },
        };
    }
}

/// <summary>One component's installed version and the one before it.</summary>
public sealed class ComponentVersion {
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("previousVersion")]
    public string PreviousVersion { get; set; } = "";

    /// <summary>A runtime-layer slot's digest; <c>null</c> when the slot has none.</summary>
    [JsonPropertyName("runtime")]
    public string? Runtime { get; set; }

    /// <summary>The runtime the previous slot carries, so a runtime rollback returns the whole app.</summary>
    [JsonPropertyName("previousRuntime")]
    public string? PreviousRuntime { get; set; }
}

/// <summary>
/// The maintainer's record of a self-update not yet proven to work: which UI slot just got
/// the update, and which sets it replaced.
/// </summary>
public sealed class UpdateProbation {
    [JsonPropertyName("uiGeneration")]
    public int UiGeneration { get; set; }

    /// <summary>
    /// The components the updating pass applied, each from the set it replaced to the set it
    /// applied. A rollback undoes exactly these: the maintainer knows what it activated, so it
    /// knows what to restore.
    /// </summary>
    [JsonPropertyName("components")]
    public Dictionary<string, ProbationComponent> Components { get; set; } = new();

    [JsonPropertyName("startedAt")]
    public string StartedAt { get; set; } = "";
}

/// <summary>One component a probation updated, with the set it replaced.</summary>
public sealed class ProbationComponent {
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";
}
