// UInsight's example caller: prints the native library's version, then the codes of the codes document it is given.
using System.Text.Json;
using UInsight;

// The version is printed before the argument check, so it appears even with the usage message.
Console.WriteLine($"version {UInsightInfo.Version}");
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: UInsight.Example <codes.json>");
    // Exit codes: 2 for bad usage, 1 for a refused document, 0 for success.
    return 2;
}

// The same reading rules as the library's own InsightJson context.
JsonSerializerOptions options = new()
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true
};

Codes codes;
try
{
    // The JSON text null deserializes to null. It is turned into a JsonException so it exits with
    // 1 like any other refusal.
    codes = JsonSerializer.Deserialize<Codes>(File.ReadAllText(args[0]), options)
        ?? throw new JsonException("The document is null.");
}
catch (JsonException ex)
{
    Console.Error.WriteLine($"refused: {ex.Message}");
    return 1;
}

foreach (RefusalCode refusal in codes.Refusals)
{
    Console.WriteLine($"refusal {refusal.Code}: fields {string.Join(", ", refusal.Fields)}");
}

foreach (ViolationCode violation in codes.Violations)
{
    Console.WriteLine($"violation {violation.Code}: fields {string.Join(", ", violation.Fields)}; checkers {string.Join(", ", violation.Checkers)}");
}

return 0;
