namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// The identity every telemetry event carries: an anonymous install id, the application's own
/// version, the host's version, and the launcher's version.
/// </summary>
public sealed record TelemetryIdentity(
	string InstallId, string AppVersion, string HostVersion, string LauncherVersion);

/// <summary>
/// Options for the <see cref="HostTelemetry"/> on the DalraDex.Mcp host.
/// </summary>
public sealed record HostTelemetryOptions
{
	/// <summary>The Application Insights connection string; empty means no cloud upload.</summary>
	public string? ConnectionString { get; init; }

	/// <summary>When non-empty, events go to this NDJSON file instead of the cloud.</summary>
	public string? SinkPath { get; init; }

	/// <summary>The scrubber; null meaning the default for this machine.</summary>
	public TelemetryScrubber? Scrubber { get; init; }

	/// <summary>Whether telemetry is off outright.</summary>
	public bool DoNotTrack { get; init; }

	/// <summary>The telemetry's own home - the consent file, the outbox, the preview.</summary>
	public required string FilerHome { get; init; }

	/// <summary>The identity every event carries.</summary>
	public required TelemetryIdentity Identity { get; init; }
}
