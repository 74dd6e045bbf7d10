using System.Text.Json.Serialization;

namespace Filer.Launcher.Models;

/// <summary>
/// The remote manifest shape (<c>latest.json</c> and its versioned successors).
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// The wire protocol this client consumes. A future breaking change ships at
    /// <c>latest-v{Protocol+1}.json</c>.
    /// </summary>
    public const int Protocol = 2;

    /// <summary>The manifest filename for protocol <paramref name="protocol"/>.</summary>
    /// <remarks>
    /// v1 keeps the bare <c>latest.json</c> name; v2+ carry the version in the name.
    /// </remarks>
    public static string FileName(int protocol) =>
        protocol > 1 ? $"latest-v{protocol}.json" : "latest.json";

    /// <summary>This build's manifest filename (<see cref="FileName"/> <see cref="Protocol"/>).</summary>
    public static string ProtocolFileName => FileName(Protocol);

    /// <summary>Default manifest URL, resolved against the protocol version.</summary>
    public static string DefaultUrl =>
        "https://github.com/evlato/Filer-releases/releases/latest/download/" + ProtocolFileName;

    /// <summary>
    /// Wire-protocol generation. Distinct from per-component
    /// <see cref="ComponentManifest.Version"/>.
    /// </summary>
    [JsonPropertyName("manifestVersion")]
    public int? ManifestVersion { get; set; }

    /// <summary>
    /// The null! initializer stays null when the JSON omits the key, unlike Ui, Host and Ai, which
    /// default to empty sections.
    /// </summary>
    [JsonPropertyName("launcher")]
    public ComponentManifest Launcher { get; set; } = null!;

    [JsonPropertyName("app")]
    public ComponentManifest App { get; set; } = null!;

    /// <summary>
    /// The runtime layers the manifest carries, keyed by runtime name.
    /// </summary>
    [JsonPropertyName("runtimes")]
    public Dictionary<string, ComponentManifest>? Runtimes { get; set; }

    /// <summary>
    /// The runtime layer <paramref name="component"/> declares, looked up among
    /// <paramref name="manifest"/>'s <see cref="Runtimes"/>.
    /// </summary>
    /// <returns>
    /// <see cref="RuntimeLookup.Unusable"/> when the component declares a
    /// <see cref="ComponentManifest.Runtime"/> the manifest cannot serve — an unknown
    /// name, a missing entry, an unsafe version, or no usable artifact.
    /// <see cref="RuntimeLookup.None"/> only when nothing was declared.
    /// </returns>
    public static RuntimeLookup TryGetRuntime(
        UpdateManifest manifest, ComponentManifest component, out RuntimeLayer layer)
    {
        // The out value must be set on every path, so this empty placeholder is what None and
        // Unusable hand back. Callers should read the layer only on Found.
        layer = new RuntimeLayer("", "", new ArtifactInfo());
        // Null, empty or whitespace-only counts as nothing declared (None), not a failure.
        if (component.Runtime is not { } declared || string.IsNullOrWhiteSpace(declared))
            return RuntimeLookup.None;
        // Whitelist, not an open map.
        if (!RuntimeLayer.KnownNames.Contains(declared)) return RuntimeLookup.Unusable;
        // Once a runtime is declared, a missing map, a missing key or a JSON null entry all make
        // it Unusable rather than None.
        if (manifest.Runtimes is null
            || !manifest.Runtimes.TryGetValue(declared, out var rt) || rt is null)
            return RuntimeLookup.Unusable;
        // Never blank or unsafe.
        if (!RuntimeLayer.IsPlainToken(rt.Version)) return RuntimeLookup.Unusable;
        // Only the win-x64 artifact is consulted, and it needs a non-blank URL. Size and hash are
        // not checked here.
        if (rt.Artifacts is null
            || !rt.Artifacts.TryGetValue("win-x64", out var artifact) || artifact is null
            || string.IsNullOrWhiteSpace(artifact.Url)) return RuntimeLookup.Unusable;
        // Id is the runtime entry's own version, not the component's. It has passed IsPlainToken,
        // so it can serve as a directory name.
        layer = new RuntimeLayer(declared, rt.Version, artifact);
        return RuntimeLookup.Found;
    }

    /// <summary>UI layer.</summary>
    [JsonPropertyName("ui")]
    public ComponentManifest Ui { get; set; } = new();

    /// <summary>Host layer.</summary>
    [JsonPropertyName("host")]
    public ComponentManifest Host { get; set; } = new();

    /// <summary>AI server layer.</summary>
    [JsonPropertyName("ai")]
    public ComponentManifest Ai { get; set; } = new();
}

/// <summary>
/// A declared runtime layer resolved from <see cref="UpdateManifest.Runtimes"/>.
/// </summary>
public sealed record RuntimeLayer(string Name, string Id, ArtifactInfo Artifact)
{
    /// <summary>
    /// The runtime names a manifest may declare.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownNames =
        new HashSet<string>(StringComparer.Ordinal) { Electron, Node };

    /// <summary>
    /// These names are compared ordinally in KnownNames and CanCarry, so "Electron" in a manifest
    /// is Unusable.
    /// </summary>
    public const string Electron = "electron";
    public const string Node = "node";

    /// <summary>
    /// Whether <paramref name="layer"/> may be carried by <paramref name="component"/>:
    /// the UI carries Electron, the host carries Node.
    /// </summary>
    public static bool CanCarry(string component, string layer) => (component, layer) switch
    {
        ("ui", Electron) => true,
        ("host", Node) => true,
        _ => false,
    };

    /// <summary>
    /// Whether a token may be used as a directory name: 1 to 128 ASCII letters,
    /// digits, <c>-</c>, <c>.</c> or <c>_</c>, and never <c>"."</c> or <c>".."</c>.
    /// </summary>
    public static bool IsPlainToken(string id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 128
        && id != "." && id != ".."
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
}

/// <summary>
/// One component's section of the manifest: its version, artifacts and optional floors.
/// </summary>
public sealed class ComponentManifest
{
    [JsonPropertyName("minHost")]
    public string? MinHost { get; set; }

    [JsonPropertyName("minAi")]
    public string? MinAi { get; set; }

    [JsonPropertyName("minUi")]
    public string? MinUi { get; set; }

    /// <summary>
    /// The <see cref="UpdateManifest.Runtimes"/> key this component declares
    /// (e.g. <c>"electron"</c>), or null when it declares none.
    /// </summary>
    [JsonPropertyName("runtime")]
    public string? Runtime { get; set; }

    /// <summary>
    /// Stays empty when the manifest omits the version.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// Keyed by platform; TryGetRuntime looks up "win-x64" only.
    /// </summary>
    [JsonPropertyName("artifacts")]
    public Dictionary<string, ArtifactInfo> Artifacts { get; set; } = new();
}

/// <summary>
/// One platform artifact.
/// </summary>
public sealed class ArtifactInfo
{
    /// <summary>Artifact size in bytes.</summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>Download URL of the artifact.</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    /// <summary>SHA-256 hash of the artifact.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
