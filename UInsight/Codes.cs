using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UInsight;

/// <summary>
/// A refusal code with the fields it concerns; Fields is deserialized by StrictStringListConverter
/// rather than the default list handling.
/// </summary>
public sealed record RefusalCode(
    string Code,
    [property: JsonConverter(typeof(StrictStringListConverter))] IReadOnlyList<string> Fields);

/// <summary>
/// A violation code, with the fields it is about (<c>fields</c>) and the
/// checkers that can locate the witness (<c>checkers</c>).
/// </summary>
public sealed record ViolationCode(
    string Code,
    [property: JsonConverter(typeof(StrictStringListConverter))] IReadOnlyList<string> Fields,
    [property: JsonConverter(typeof(StrictStringListConverter))] IReadOnlyList<string> Checkers);

/// <summary>
/// Each list property is deserialized by its own named converter.
/// </summary>
public sealed record Codes(
    [property: JsonConverter(typeof(RefusalListConverter))] IReadOnlyList<RefusalCode> Refusals,
    [property: JsonConverter(typeof(ViolationListConverter))] IReadOnlyList<ViolationCode> Violations);
