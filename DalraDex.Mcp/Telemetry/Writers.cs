/*
 * Implements two ITelemetryWriter sinks. AppInsightsTelemetryWriter passes events, metrics and
 * exceptions to a TelemetryClient whose configuration keeps every item and stores unsent data in
 * an outbox directory. FileSinkTelemetryWriter serializes each call as one timestamped JSON line
 * and appends it to a file under a lock.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Resources;
using AzureExporter = Azure.Monitor.OpenTelemetry.Exporter;
namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// The LIVE sink: Application Insights over the Azure Monitor exporter under OpenTelemetry.
/// </summary>
internal sealed class AppInsightsTelemetryWriter : ITelemetryWriter
{
    /// <summary>
    /// Bounds only the "stack" property, while the exception details still receive the full stack.
    /// </summary>
    internal const int MaxStackLength = 8000;
    /// <summary>
    /// Applied as the Azure Monitor exporter's network timeout for each send attempt.
    /// </summary>
    internal static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>The cloud role name reported for every item.</summary>
    public const string RoleName = "filer-ui";
    /// <summary>The outbox folder name.</summary>
    public const string OutboxFolder = "telemetry-outbox";

    public AppInsightsTelemetryWriter(string connectionString, TelemetryIdentity identity, string outboxDirectory)
    {
        // A SamplingRatio of 1.0 keeps every item, and StorageDirectory points the exporter's
        // local storage at the outbox. Trace-based log sampling and live metrics are off.
        _configuration = new TelemetryConfiguration
        {
            ConnectionString = connectionString,
            SamplingRatio = 1.0f,
            StorageDirectory = outboxDirectory,
            EnableTraceBasedLogsSampler = false,
            EnableLiveMetrics = false,
        };
        _configuration.ConfigureOpenTelemetryBuilder(builder =>
        {
            // Every item carries the role name, the app version and the install id as its service
            // instance.
            builder.ConfigureResource(resource => resource.AddService(RoleName, serviceVersion: identity.AppVersion, serviceInstanceId: identity.InstallId));
            builder.Services.Configure<AzureExporter.AzureMonitorExporterOptions>(options => options.Retry.NetworkTimeout = SendTimeout);
        });
        _client = new TelemetryClient(_configuration);
        // The install id also becomes the user id, so items group by installation.
        _client.Context.User.Id = identity.InstallId;
    }

    /// <summary>
    /// The properties are copied into a new ordinal Dictionary because TrackEvent and TrackMetric
    /// take a mutable dictionary.
    /// </summary>
    public void Event(string name, IReadOnlyDictionary<string, string> properties) => _client.TrackEvent(name, Copy(properties));
    public void Metric(string name, double value, IReadOnlyDictionary<string, string> properties) => _client.TrackMetric(name, value, Copy(properties));

    public void RemoteException(string typeName, string message, string? stack, IReadOnlyDictionary<string, string> properties)
    {
        var props = Copy(properties);
        props["exceptionType"] = typeName;
        // For example, a 10,000-character stack keeps its first 8,000 characters here. A null or
        // empty stack adds no property.
        if (!string.IsNullOrEmpty(stack)) props["stack"] = stack.Length > MaxStackLength ? stack[..MaxStackLength] : stack;
        // The details flag a full stack whenever stack is non-null, including an empty string.
        _client.TrackException(new ExceptionTelemetry([new ExceptionDetailsInfo(1, 0, typeName, message, stack != null, stack, [])], SeverityLevel.Error, typeName, props));
    }

    public Task<bool> FlushAsync(CancellationToken cancellationToken) => _client.FlushAsync(cancellationToken);
    /// <summary>
    /// Only the configuration is disposed here.
    /// </summary>
    public void Dispose() => _configuration.Dispose();

    private static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> properties) => new(properties, StringComparer.Ordinal);
    private readonly TelemetryConfiguration _configuration;
    private readonly TelemetryClient _client;
}

/// <summary>
/// The FILE sink: one JSON object per line, each stamped with the time it was written.
/// </summary>
internal sealed class FileSinkTelemetryWriter : ITelemetryWriter
{
    public FileSinkTelemetryWriter(string path) => _path = path;

    public void Event(string name, IReadOnlyDictionary<string, string> properties) =>
        Write(new Dictionary<string, object?> { ["kind"] = "event", ["name"] = name, ["properties"] = properties });

    public void Metric(string name, double value, IReadOnlyDictionary<string, string> properties) =>
        Write(new Dictionary<string, object?> { ["kind"] = "metric", ["name"] = name, ["value"] = value, ["properties"] = properties });

    public void RemoteException(string typeName, string message, string? stack, IReadOnlyDictionary<string, string> properties) =>
        Write(new Dictionary<string, object?> { ["kind"] = "exception", ["name"] = typeName, ["message"] = message, ["properties"] = properties });

    /// <summary>
    /// Each record is written at once, so nothing is buffered and flush reports success
    /// immediately.
    /// </summary>
    public Task<bool> FlushAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    public void Dispose() { }

    private void Write(Dictionary<string, object?> record)
    {
        // The UTC timestamp in round-trip "o" format is added before the record's own keys, which
        // never include "at".
        var ordered = new Dictionary<string, object?> { ["at"] = DateTimeOffset.UtcNow.ToString("o") };
        foreach (var (key, value) in record) ordered[key] = value;
        var line = System.Text.Json.JsonSerializer.Serialize(ordered);
        // The lock serializes writes from one instance only, and other instances on the same path
        // are not coordinated.
        lock (_gate)
        {
            // The directory is recreated on every write if it was deleted. A relative path
            // resolves against the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Records end with "\n" on every platform.
            File.AppendAllText(_path, line + "\n");
        }
    }

    private readonly string _path;
    private readonly Lock _gate = new();
}
