using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// Telemetry the Mcp host sends itself, under origin <see cref="TelemetryOrigin.Host"/>:
/// fixed properties added to every event, the registry applied on the way out, a failed send a
/// warning and never a failure, and one flush at the end.
/// </summary>
public sealed partial class HostTelemetry : IDisposable
{
	private readonly TelemetryRegistry _registry;
	private readonly TelemetryConsent _consent;
	private readonly ILogger<HostTelemetry> _logger;
	private readonly TelemetryScrubber _scrubber;
	private readonly ITelemetryWriter? _writer;
	private readonly IReadOnlyDictionary<string, string> _commonProps;
	/// <summary>
	/// One id per instance. It is the session for any record whose caller gives none.
	/// </summary>
	private readonly string _hostSessionId = Guid.NewGuid().ToString();
	private readonly HashSet<string> _dropsReported = new(StringComparer.Ordinal);
	private readonly Lock _dropsGate = new();
	private readonly string _previewPath;
	private readonly Lock _previewGate = new();
	private int _previewRemaining;
	private IReadOnlyDictionary<string, string> _shellContext = new Dictionary<string, string>();
	private long _events, _exceptions, _metrics;
	private DateTimeOffset? _lastEmit, _lastFlush;
	private string? _lastFlushError;

	/// <summary>The host's telemetry, dependency-injected for the sidecar.</summary>
	public HostTelemetry(
		HostTelemetryOptions options,
		TelemetryRegistry registry,
		ILogger<HostTelemetry> logger)
		: this(options, registry, logger, writer: null)
	{
	}

	internal HostTelemetry(
		HostTelemetryOptions options,
		TelemetryRegistry registry,
		ILogger<HostTelemetry> logger,
		ITelemetryWriter? writer)
	{
		_registry = registry;
		_logger = logger;
		Identity = options.Identity;
		_consent = new TelemetryConsent(options.FilerHome, logger);
		_scrubber = options.Scrubber ?? TelemetryScrubber.ForThisMachine();
		_previewPath = Path.Combine(options.FilerHome, "telemetry-preview.ndjson");
		// DoNotTrack wins even over an injected writer, so nothing is ever sent while it is set.
		_writer = options.DoNotTrack
			? null
			: writer ?? CreateWriter(options);
		// "local sink" only when SinkPath is set and the writer was built here. An injected writer
		// always reads as "on", and DO_NOT_TRACK is checked before any writer.
		Mode = options.DoNotTrack
			? "off (DO_NOT_TRACK)"
			: _writer is null
				? "off (no connection string)"
				: string.IsNullOrEmpty(options.SinkPath)
					|| writer is not null
						? "on"
						: "local sink";
		var commonProps = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
			["platform"] = OperatingSystem.IsWindows() ? "win32"
				: OperatingSystem.IsMacOS() ? "darwin" : "linux",
			["osRelease"] = Environment.OSVersion.Version.ToString(3),
			["hostVersion"] = options.Identity.HostVersion,
		};
		var launcher = options.Identity.LauncherVersion;
		// Left out when empty, rather than sent as an empty value.
		if (!string.IsNullOrEmpty(launcher))
			commonProps["launcherVersion"] = launcher;
		_commonProps = commonProps;
	}

	/// <summary>off (DO_NOT_TRACK), off (no connection string), on, or local sink.</summary>
	public string Mode { get; }

	/// <summary>Whether anything can leave this process at all.</summary>
	public bool IsActive => _writer is not null;

	/// <summary>The identity every event carries.</summary>
	public TelemetryIdentity Identity { get; }

	private static ITelemetryWriter? CreateWriter(HostTelemetryOptions options)
	{
		// SinkPath is checked first, so a local sink replaces the cloud upload even when a
		// connection string is also set.
		if (!string.IsNullOrEmpty(options.SinkPath))
			return new FileSinkTelemetryWriter(options.SinkPath);
		if (!string.IsNullOrEmpty(options.ConnectionString))
			return new AppInsightsTelemetryWriter(
				options.ConnectionString, options.Identity,
				Path.Combine(options.FilerHome, "telemetry-outbox"));
		return null;
	}

	/// <summary>A declared event. An undeclared name or property is dropped and reported.</summary>
	public void TrackEvent(
		TelemetryOrigin origin,
		string name,
		IReadOnlyDictionary<string, string>? properties,
		string? sessionId = null)
	{
		if (_writer is null)
			return;
		if (!_registry.TryGetEvent(name, out var spec))
		{
			NoteDrop("(unregistered)", "(name)", TelemetryTier.Usage, $"{origin} event name '{name}'");
			return;
		}
		// Core events are accepted only from the renderer or the host. Any other origin is
		// reported as a usage-tier drop and nothing is sent.
		if (spec.Tier == TelemetryTier.Core && origin != TelemetryOrigin.Renderer
			&& origin != TelemetryOrigin.Host)
		{
			NoteDrop(name, "(tier)", TelemetryTier.Usage, $"{origin} asked for core event {name}");
			return;
		}
		if (!_consent.Allows(spec.Tier))
			return; // consent is a choice, not a deviation
		var props = Build(name, spec.Props, properties, spec.Tier, origin, sessionId);
		// Set after Build, so the tier sent always comes from the registry spec.
		props["tier"] = Tier(spec.Tier);
		Send("event", name, props, () => _writer.Event(name, props));
	}

	/// <summary>A declared measurement - a duration, a token count, an output size. Its
	/// properties are checked exactly as an event's.</summary>
	public void TrackMetric(
		TelemetryOrigin origin,
		string name,
		double value,
		IReadOnlyDictionary<string, string>? properties,
		string? sessionId = null)
	{
		if (_writer is null)
			return;
		if (!_registry.TryGetMetric(name, out var spec))
		{
			NoteDrop("(unregistered)", "(name)", TelemetryTier.Usage, $"{origin} metric name '{name}'");
			return;
		}
		// Metrics carry no tier of their own; consent is always checked as Usage.
		if (!_consent.Allows(TelemetryTier.Usage))
			return;
		var props = Build(name, spec, properties, TelemetryTier.Usage, origin, sessionId);
		// A JSON number cannot carry NaN or infinity.
		var sent = double.IsFinite(value) ? value : 0;
		Send("metric", name, props, () => _writer.Metric(name, sent, props));
	}

	/// <summary>An exception the host met on its own, scrubbed. Core - it is operational.</summary>
	public void TrackException(Exception exception, string kind = "exception", string? sessionId = null)
	{
		// A null exception throws here; it is not turned into a record.
		ArgumentNullException.ThrowIfNull(exception);
		TrackRemoteException("filer-host", kind, exception.GetType().Name,
			exception.Message, exception.StackTrace, null, sessionId);
	}

	/// <summary>The same, for a surface reporting its own (renderer, launcher sidecar).
	/// Scrubbed again here: the receiving end is the one place every path must end anonymous.</summary>
	public void TrackRemoteException(
		string source,
		string kind,
		string typeName,
		string message,
		string? stack,
		IReadOnlyDictionary<string, string>? properties,
		string? sessionId = null)
	{
		if (_writer is null)
			return;
		// Unlike events, these properties are not checked against the registry, only scrubbed. The
		// four keys set next overwrite any caller keys with the same name.
		var props = Common();
		if (properties is not null)
		{
			foreach (var (key, value) in properties)
				props[key] = _scrubber.Scrub(value);
		}
		props["source"] = source;
		props["kind"] = kind;
		props["sessionId"] = sessionId ?? _hostSessionId;
		props["tier"] = "core";
		// A type name is code's identifier, so kept; a message free text, so scrubbed.
		var type = !string.IsNullOrEmpty(typeName) && TypeNameRe().IsMatch(typeName)
			? typeName : "Error";
		// An empty message falls back to the kind, so the record never carries an empty message.
		var scrubbedMessage = _scrubber.Scrub(message.Length > 0 ? message : kind);
		var scrubbedStack = string.IsNullOrEmpty(stack) ? null : _scrubber.Scrub(stack);
		Send("exception", type, props,
			() => _writer.RemoteException(type, scrubbedMessage, scrubbedStack, props));
	}

	/// <summary>Names the active model, into every later event's props. The provider's own name
	/// registry-valid; the model id kept as "(empty)" or registry-valid.</summary>
	public void SetShellContext(string? modelProvider, string? modelId, string? resolvedModelId)
	{
		var context = new Dictionary<string, string>(StringComparer.Ordinal);
		if (!string.IsNullOrEmpty(modelProvider))
			context["modelProvider"] = TelemetryRegistry.NameValue(modelProvider, 128);
		if (!string.IsNullOrEmpty(modelId))
			context["modelId"] = modelId == "(empty)" ? modelId : TelemetryRegistry.NameValue(modelId, 128);
		if (!string.IsNullOrEmpty(resolvedModelId))
			context["resolvedModelId"] = TelemetryRegistry.NameValue(resolvedModelId, 128);
		// A whole new dictionary is published, never mutated, so Common sees either the old
		// context or the new one in full. A null argument removes that key from later events.
		Volatile.Write(ref _shellContext, context);
	}

	/// <summary>Starts the preview: empties the preview file and records the next count.</summary>
	public void EnablePreview(int count)
	{
		lock (_previewGate)
		{
			File.WriteAllText(_previewPath, "");
			// The count is clamped, e.g. 250 becomes 100 and -5 becomes 0, which leaves the
			// preview off.
			_previewRemaining = Math.Clamp(count, 0, 100);
		}
	}

	/// <summary>What has been recorded, and what is able to be recorded.</summary>
	public TelemetryPipeDiagnostics Diagnostics()
	{
		int preview;
		// Read under the lock so the count matches what CapturePreview last wrote.
		lock (_previewGate)
			preview = _previewRemaining;
		return new TelemetryPipeDiagnostics(Mode, _consent.Allows(TelemetryTier.Usage),
			_consent.Allows(TelemetryTier.Diagnostics), Interlocked.Read(ref _events),
			Interlocked.Read(ref _exceptions), Interlocked.Read(ref _metrics),
			_lastEmit, _lastFlush, _lastFlushError, preview > 0, preview, _previewPath);
	}

	/// <summary>The final flush - bounded by the token, always attempted.</summary>
	public async Task FlushAsync(CancellationToken cancellationToken)
	{
		if (_writer is null)
			return;
		var started = Stopwatch.GetTimestamp();
		try
		{
			// FlushAsync honours its token but can still block once, past a point it cannot
			// interrupt - so the wait is bounded too, and a wedged flush is reported, not waited on.
			var complete = await _writer.FlushAsync(cancellationToken)
				.WaitAsync(cancellationToken).ConfigureAwait(false);
			if (complete)
			{
				_lastFlush = DateTimeOffset.UtcNow;
				_lastFlushError = null;
				return;
			}
			// A writer that returned false while the token was cancelled is reported as cut by the
			// time limit.
			_lastFlushError = cancellationToken.IsCancellationRequested
				? "cut by its time limit" : "not everything was sent";
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			_lastFlushError = "cut by its time limit";
		}
		catch (Exception ex)
		{
			// A throwing flush is logged as a send failure and returns, so it is not also logged
			// as incomplete.
			_lastFlushError = ex.Message;
			LogSendFailed(_logger, "flush", ex);
			return;
		}
		LogFlushIncomplete(_logger, _lastFlushError, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
	}

	/// <summary>Disposes the underlying writer.</summary>
	public void Dispose() => _writer?.Dispose();

	private Dictionary<string, string> Build(
		string name,
		IReadOnlyDictionary<string, TelemetryPropKind> spec,
		IReadOnlyDictionary<string, string>? properties,
		TelemetryTier tier,
		TelemetryOrigin origin,
		string? sessionId)
	{
		var props = Common();
		if (properties is not null)
		{
			foreach (var (key, value) in properties)
			{
				if (!spec.TryGetValue(key, out var kind))
				{
					NoteDrop(name, "(unregistered)", tier, $"{name}: unregistered key '{key}'");
					continue;
				}
				var stored = _registry.CheckPropValue(kind, value);
				if (stored is null)
				{
					NoteDrop(name, key, tier, $"{name}.{key}: value outside its kind ({kind.Kind})");
					continue;
				}
				props[key] = stored;
			}
		}
		// After the properties: a caller must not be able to overwrite the session or the origin.
		props["sessionId"] = sessionId ?? _hostSessionId;
		// Host origin sets no source here; only the renderer and the launcher get a fixed source.
		switch (origin)
		{
			case TelemetryOrigin.Renderer: props["source"] = "renderer"; break;
			case TelemetryOrigin.Launcher: props["source"] = "filer-launcher"; break;
		}
		return props;
	}

	/// <summary>A dropped name or prop value is reported through the pipe itself, once per name
	/// and key.</summary>
	private void NoteDrop(string ev, string key, TelemetryTier tier, string detail)
	{
		LogDropped(_logger, detail);
		if (_writer is null || !_consent.Allows(tier))
			return;
		lock (_dropsGate)
		{
			// The key is recorded before sending, so each name and key pair is reported once per
			// instance, even if that send fails.
			if (!_dropsReported.Add(ev + " " + key))
				return;
		}
		// The drop report is labelled core, but the consent check above used the tier of the
		// dropped item.
		var props = new Dictionary<string, string>(Common(), StringComparer.Ordinal)
		{
			["event"] = ev,
			["key"] = key,
			["sessionId"] = _hostSessionId,
			["tier"] = "core",
		};
		Send("event", "telemetry_prop_dropped", props,
			() => _writer.Event("telemetry_prop_dropped", props));
	}

	private Dictionary<string, string> Common()
	{
		// A fresh copy per event, so per-event keys never reach _commonProps. Shell context is
		// laid over the fixed properties.
		var props = new Dictionary<string, string>(_commonProps, StringComparer.Ordinal);
		foreach (var (key, value) in Volatile.Read(ref _shellContext))
			props[key] = value;
		return props;
	}

	private void Send(string kind, string name, IReadOnlyDictionary<string, string> props, Action write)
	{
		try
		{
			write();
		}
		catch (Exception ex)
		{
			// One failed send must never become the host's failure.
			LogSendFailed(_logger, name, ex);
			// A failed send is neither counted nor previewed.
			return;
		}
		switch (kind)
		{
			case "event": Interlocked.Increment(ref _events); break;
			case "metric": Interlocked.Increment(ref _metrics); break;
			default: Interlocked.Increment(ref _exceptions); break;
		}
		_lastEmit = DateTimeOffset.UtcNow;
		CapturePreview(kind, name, props);
	}

	/// <summary>Appends the record to the preview file, in a {kind,name,props} shape.</summary>
	private void CapturePreview(string kind, string name, IReadOnlyDictionary<string, string> props)
	{
		lock (_previewGate)
		{
			if (_previewRemaining <= 0)
				return;
			try
			{
				File.AppendAllText(_previewPath,
					JsonSerializer.Serialize(new { kind, name, props }) + "\n");
				// Decremented only after a successful append, so a preview of 3 records three
				// sends that were made.
				_previewRemaining--;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				LogPreviewFailed(_logger, ex);
				// One write failure ends the preview instead of retrying on every later send.
				_previewRemaining = 0;
			}
		}
	}

	[GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_.]{0,79}\z")]
	private static partial Regex TypeNameRe();

	[LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] dropped - {Detail}")]
	private static partial void LogDropped(ILogger logger, string detail);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] the preview file could not be written - the preview stopped")]
	private static partial void LogPreviewFailed(ILogger logger, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] {What} could not be recorded")]
	private static partial void LogSendFailed(ILogger logger, string what, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] flush incomplete ({Reason}) after {ElapsedMs} ms")]
	private static partial void LogFlushIncomplete(ILogger logger, string reason, long elapsedMs);

	private static string Tier(TelemetryTier tier) => tier switch
	{
		TelemetryTier.Core => "core",
		TelemetryTier.Usage => "usage",
		_ => "diagnostics",
	};

}
