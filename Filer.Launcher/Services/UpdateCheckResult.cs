namespace Filer.Launcher.Services;

/// <summary>What an update check found against the manifest.</summary>
public sealed class UpdateCheckResult {
    /// <summary>
    /// Defaults to true, so a result built without setting it counts as compatible.
    /// </summary>
    public bool Compatible { get; init; } = true;

    public string? IncompatibleReason { get; init; }

    public int ManifestProtocol { get; init; } = 2;

    public string? NewestUi { get; init; }

    /// <summary>
    /// Starts empty rather than null; empty means no component has a newer version.
    /// </summary>
    public List<UpdateAvailable> Available { get; init; } = new();
}

/// <summary>One component with a newer version to download.</summary>
public sealed class UpdateAvailable {
    public string Component { get; init; } = "";

    public string FromVersion { get; init; } = "";

    public string ToVersion { get; init; } = "";

    public string ArtifactUrl { get; init; } = "";

    public string Sha256 { get; init; } = "";

    public long Size { get; init; }
}
