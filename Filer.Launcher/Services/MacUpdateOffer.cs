using Filer.Launcher.Models;

namespace Filer.Launcher.Services;

/// <summary>A newer macOS bundle the manifest offers: its version and the artifact to fetch.</summary>
public sealed record MacUpdateOffer(string Version, ArtifactInfo Artifact);
