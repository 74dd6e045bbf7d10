/*
 * Builds a lookup of telemetry events and metrics from registry JSON, either embedded in the
 * assembly or passed to Parse. Each event maps to a tier and its property kinds, and each metric
 * maps to its property kinds. Parse walks the "events" and "metrics" objects and hands every
 * "props" object to ParseProps. ParseProps reads each property's kind, its optional "values" and
 * "also" string arrays and its optional max. The static regex helpers check single values
 * lexically, without using the loaded data.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DalraDex.Mcp.Telemetry;

public sealed partial class TelemetryRegistry
{
    /// <summary>
    /// Must match the manifest resource name exactly, because LoadEmbedded throws
    /// InvalidOperationException when GetManifestResourceStream returns null for it.
    /// </summary>
    private const string ResourceName = "DalraDex.Mcp.Telemetry.telemetry-registry.json";
    /// <summary>
    /// Stands in for an unknown property NAME
    /// </summary>
    public const string Unregistered = "(unregistered)";
    /// <summary>Budget-dropped properties are reported under this key</summary>
    public const string DroppedNameKey = "(name)";
    /// <summary>Events the usage tier dropped are reported under this event name</summary>
    public const string DroppedTierKey = "(tier)";

    /// <summary>
    /// Keys are compared ordinally, so event names are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, TelemetryEventSpec> _events;
    private readonly Dictionary<string, IReadOnlyDictionary<string, TelemetryPropKind>> _metrics;
    private readonly HashSet<string> _allKeys;

    /// <summary>
    /// The default Lazy mode runs LoadEmbedded at most once across threads. A parse failure is
    /// cached, so every later read of Embedded rethrows it.
    /// </summary>
    private static readonly Lazy<TelemetryRegistry> EmbeddedLazy = new(LoadEmbedded);

    private TelemetryRegistry(Dictionary<string, TelemetryEventSpec> events, Dictionary<string, IReadOnlyDictionary<string, TelemetryPropKind>> metrics)
    {
        _events = events;
        _metrics = metrics;
        // Seeded with the three reserved report keys before any registry property names are added.
        _allKeys = new HashSet<string>(StringComparer.Ordinal) { Unregistered, DroppedNameKey, DroppedTierKey };
        // UnionWith collapses a property name used by several events or metrics into one entry.
        foreach (var e in events.Values) _allKeys.UnionWith(e.Props.Keys);
        foreach (var m in metrics.Values) _allKeys.UnionWith(m.Keys);
    }

    public static TelemetryRegistry Embedded => EmbeddedLazy.Value;

    public IReadOnlyCollection<string> EventNames => _events.Keys;
    public IReadOnlyCollection<string> MetricNames => _metrics.Keys;

    /// <summary>
    /// On a miss TryGetValue leaves spec null despite the non-nullable type, so read spec only when
    /// this returns true.
    /// </summary>
    public bool TryGetEvent(string name, out TelemetryEventSpec spec) => _events.TryGetValue(name, out spec!);
    public bool TryGetMetric(string name, out IReadOnlyDictionary<string, TelemetryPropKind>? props) => _metrics.TryGetValue(name, out props);

    /// <summary>Parse the registry JSON. Malformed or inconsistent files fail loudly. A silently wrong registry would wave junk through.</summary>
    public static TelemetryRegistry Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var events = new Dictionary<string, TelemetryEventSpec>(StringComparer.Ordinal);
        foreach (var e in root.GetProperty("events").EnumerateObject())
        {
            // A tier that is unknown or JSON null matches the var pattern and throws, naming the
            // event. A non-string tier throws from GetString.
            TelemetryTier tier = e.Value.GetProperty("tier").GetString() switch
            {
                "core" => TelemetryTier.Core,
                "usage" => TelemetryTier.Usage,
                "diagnostics" => TelemetryTier.Diagnostics,
                var t => throw new InvalidDataException($"telemetry registry: event {e.Name} has tier '{t}'"),
            };
            // If the JSON repeats an event name, the later entry overwrites the earlier one.
            events[e.Name] = new TelemetryEventSpec(tier, ParseProps(e.Value.GetProperty("props")));
        }
        var metrics = new Dictionary<string, IReadOnlyDictionary<string, TelemetryPropKind>>(StringComparer.Ordinal);
        foreach (var m in root.GetProperty("metrics").EnumerateObject())
        {
            metrics[m.Name] = ParseProps(m.Value.GetProperty("props"));
        }
        return new TelemetryRegistry(events, metrics);
    }

    private static Dictionary<string, TelemetryPropKind> ParseProps(JsonElement props)
    {
        var map = new Dictionary<string, TelemetryPropKind>(StringComparer.Ordinal);
        foreach (var p in props.EnumerateObject())
        {
            // A missing "kind" throws from GetProperty, while a JSON null kind throws
            // InvalidDataException.
            var kind = p.Value.GetProperty("kind").GetString() ?? throw new InvalidDataException($"telemetry registry: property {p.Name} has no kind");
            // For example, {"kind":"name","max":40} yields max 40 with empty value lists. With no
            // "max", the bound is 0.
            map[p.Name] = new TelemetryPropKind(kind, Strings(p.Value, "values"), Strings(p.Value, "also"),
                p.Value.TryGetProperty("max", out var max) ? max.GetInt32() : 0);
        }
        return map;
    }

    /// <summary>
    /// An absent array yields an empty array, and null entries become "". A present non-array value
    /// throws.
    /// </summary>
    private static string[] Strings(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) ? v.EnumerateArray().Select(v => v.GetString() ?? "").ToArray() : [];

    private static TelemetryRegistry LoadEmbedded()
    {
        using var stream = typeof(TelemetryRegistry).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"embedded resource {ResourceName} is missing from {typeof(TelemetryRegistry).Assembly.GetName().Name}");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    // ===== The manifest's lexical shapes, one line each. =====

    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?(?:-[0-9A-Za-z.-]{1,40})?\z")]
    private static partial Regex VersionRe();
    /// <summary>
    /// The {0,128} bound accepts the empty string, so IsId("") is true.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:-]{0,128}\z")]
    private static partial Regex IdRe();
    /// <summary>
    /// Accepts forms like "-12", "3.5" and "1e-3", with at most 20 digits on either side of the
    /// point and up to 3 exponent digits.
    /// </summary>
    [GeneratedRegex(@"^-?[0-9]{1,20}(?:\.[0-9]{1,20})?(?:[eE][-+]?[0-9]{1,3})?\z")]
    private static partial Regex NumberRe();
    /// <summary>
    /// Up to 15 decimal digits with no sign, so "0" passes and "-1" does not.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,15}\z")]
    private static partial Regex CountRe();
    /// <summary>
    /// Accepts 1 to 32 characters, each either 0 or 1.
    /// </summary>
    [GeneratedRegex(@"^[01]{1,32}\z")]
    private static partial Regex BitmaskRe();
    /// <summary>
    /// A name must start with a letter or digit, then may use dots, underscores, colons, slashes,
    /// at signs, plus and minus.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/@+-]*\z")]
    private static partial Regex NameRe();
    /// <summary>
    /// NameRe allows colons, so NameValue uses this to turn drive-like values such as "C:x" into
    /// "other".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:")]
    private static partial Regex DriveRe();
    /// <summary>
    /// Accepts one to three identifier segments joined by '|', each up to 80 characters, with dots
    /// and backticks allowed after the first character.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.`]{0,79}(?:\|[A-Za-z_][A-Za-z0-9_.`]{0,79}){0,2}\z")]
    private static partial Regex TypeNameRe();

    /// <summary>Lexical kind+bound check for ONE prop value. A value that does not fit is "other", never raw.</summary>
    public static string NameValue(string value, int max) =>
        (value.Length <= max && NameRe().IsMatch(value) && !DriveRe().IsMatch(value)) ? value : "other";
    /// <summary>The bounded-id token class</summary>
    public static bool IsId(string value) => IdRe().IsMatch(value);
}
