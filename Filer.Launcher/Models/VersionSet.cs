using System.Text.Json.Serialization;

namespace Filer.Launcher.Models;

/// <summary>
/// The versions of the three components that run together (ui, host, ai). A set that was
/// rolled back carries why and when.
/// </summary>
public sealed class VersionSet {
    /// <summary>
    /// The versions default to empty strings, not 0.0.0.
    /// </summary>
    [JsonPropertyName("ui")]
    public string Ui { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("ai")]
    public string Ai { get; set; } = "";

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }

    /// <summary>
    /// Reason and At are ignored by SameVersionsAs and left out of ToString.
    /// </summary>
    [JsonPropertyName("at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? At { get; set; }

    /// <summary>True when both sets name the same ui, host and ai versions.</summary>
    public bool SameVersionsAs(VersionSet other) =>
        Ui == other.Ui && Host == other.Host && Ai == other.Ai;

    public override string ToString() => $"ui {Ui} / host {Host} / ai {Ai}";
}

/// <summary>One rollback: the set that failed, the set restored, why and when.</summary>
public sealed class RollbackRecord {
    /// <summary>
    /// Same fields and JSON names as RollbackInfo, so FromRecord copies them one to one.
    /// </summary>
    [JsonPropertyName("from")]
    public VersionSet From { get; set; } = new();

    [JsonPropertyName("to")]
    public VersionSet To { get; set; } = new();

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }

    [JsonPropertyName("at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? At { get; set; }
}
