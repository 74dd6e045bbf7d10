using System.Text.Json;
using System.Text.Json.Serialization;

namespace Filer.Launcher.Models;

/// <summary>
/// One NDJSON command line a client sends over the launcher's pipe:
/// <c>{"id":1,"cmd":"status"}</c>. The id is echoed back in the response.
/// </summary>
public sealed class PipeRequest
{
    /// <summary>
    /// Kept as a raw JSON element, so a number, a string or null id is echoed back unchanged.
    /// </summary>
    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }

    /// <summary>
    /// Empty when the line has no "cmd".
    /// </summary>
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "";

    /// <summary>The components an <c>apply-updates</c> asks for.</summary>
    [JsonPropertyName("components")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Components { get; set; }

    /// <summary>Why the UI is closing (<c>ui-closing</c>).</summary>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}

/// <summary>
/// The answer to one <see cref="PipeRequest"/>. The id is always written (null for a line
/// that was not JSON); every other field only when it is set.
/// </summary>
public sealed class PipeResponse
{
    /// <summary>
    /// Written even when null, unlike every optional field below.
    /// </summary>
    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }

    /// <summary>
    /// Always written, false included.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("status")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; set; }

    [JsonPropertyName("host")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Host { get; set; }

    [JsonPropertyName("hostUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostUrl { get; set; }

    /// <summary>The running host's current token, beside <see cref="HostUrl"/>.</summary>
    [JsonPropertyName("hostToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostToken { get; set; }

    [JsonPropertyName("rolledBack")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RollbackInfo? RolledBack { get; set; }

    [JsonPropertyName("available")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UpdateInfo[]? Available { get; set; }

    /// <summary>
    /// Nullable so false is still sent, while an unset value is left out.
    /// </summary>
    [JsonPropertyName("compatible")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Compatible { get; set; }

    [JsonPropertyName("launcher")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Launcher { get; set; }

    /// <summary>
    /// Nullable so an unset protocol is omitted rather than written as 0.
    /// </summary>
    [JsonPropertyName("manifestProtocol")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ManifestProtocol { get; set; }

    [JsonPropertyName("newestUi")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewestUi { get; set; }

    [JsonPropertyName("ui")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Ui { get; set; }

    [JsonPropertyName("ai")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Ai { get; set; }
}

/// <summary>An unsolicited line the launcher pushes to every connected client.</summary>
public sealed class PipeEvent
{
    /// <summary>
    /// Always written; every other event field appears only when set.
    /// </summary>
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    [JsonPropertyName("status")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; set; }

    [JsonPropertyName("url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }

    /// <summary>The host's current token, beside <see cref="Url"/>.</summary>
    [JsonPropertyName("token")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Token { get; set; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }

    [JsonPropertyName("phase")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Phase { get; set; }

    /// <summary>
    /// Nullable so 0 is still sent, while an unset value is left out.
    /// </summary>
    [JsonPropertyName("percent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Percent { get; set; }

    /// <summary>
    /// The components the apply-updates request named.
    /// </summary>
    [JsonPropertyName("applied")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Applied { get; set; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }

    [JsonPropertyName("updates")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UpdateInfo[]? Updates { get; set; }
}

/// <summary>One component with a newer version on offer.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Defaults to empty when not set.
    /// </summary>
    [JsonPropertyName("component")]
    public string Component { get; set; } = "";

    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";
}

/// <summary>The last rollback as the UI is told of it: the set that failed and the set restored.</summary>
public sealed class RollbackInfo
{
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

    /// <summary>
    /// Shares the record's VersionSet instances rather than copying them.
    /// </summary>
    public static RollbackInfo FromRecord(RollbackRecord record) => new()
    {
        From = record.From,
        To = record.To,
        Reason = record.Reason,
        At = record.At,
    };
}
