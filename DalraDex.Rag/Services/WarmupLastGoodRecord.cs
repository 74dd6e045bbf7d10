using System.Text.Json.Serialization;

namespace DalraDex.Rag.Services;

/// <summary>
/// The last warm-up that completed on a more trustworthy path than the live one — the
/// local runtime, or an OpenAI fallback the operator asked for. On disk, machine-local,
/// never inside a backup.
/// </summary>
public sealed record WarmupLastGoodRecord(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("elapsedMs")] long ElapsedMs,
    [property: JsonPropertyName("completedAtUtc")] DateTimeOffset CompletedAtUtc);
