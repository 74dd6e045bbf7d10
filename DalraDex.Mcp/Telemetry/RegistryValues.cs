namespace DalraDex.Mcp.Telemetry;

/// <summary>A declared event: its tier and the kind of each property it may carry.</summary>
public sealed record TelemetryEventSpec(TelemetryTier Tier, IReadOnlyDictionary<string, TelemetryPropKind> Props);

/// <summary>A property's lexical kind (version, id, number, count, bitmask, name, typeName, bool, enum),
/// its allowed values for an enum, literal values also allowed, and a length bound (0 = the kind's own).</summary>
public sealed record TelemetryPropKind(string Kind, string[] Values, string[] Also, int Max);

public sealed partial class TelemetryRegistry
{
    /// <summary>The value as it may be stored under <paramref name="kind"/>, or null when it does not fit.
    /// A name that does not fit is kept as "other", never raw.</summary>
    public string? CheckPropValue(TelemetryPropKind kind, string value)
    {
        // Listed literals pass before any length or kind check.
        if (kind.Also.Contains(value, StringComparer.Ordinal))
            return value;
        // Names skip this cap because NameValue bounds them below instead of rejecting them.
        if (kind.Max > 0 && value.Length > kind.Max && kind.Kind != "name")
            return null;
        var fits = kind.Kind switch
        {
            "enum" => kind.Values.Contains(value, StringComparer.Ordinal),
            "version" => VersionRe().IsMatch(value),
            "id" => IdRe().IsMatch(value),
            "number" => NumberRe().IsMatch(value),
            "count" => CountRe().IsMatch(value),
            "bitmask" => BitmaskRe().IsMatch(value),
            "typeName" => TypeNameRe().IsMatch(value),
            "bool" => value is "true" or "false",
            "name" => true,
            _ => false,
        };
        if (!fits)
            return null;
        // A name with no bound of its own is cut to 128.
        return kind.Kind == "name" ? NameValue(value, kind.Max > 0 ? kind.Max : 128) : value;
    }
}
