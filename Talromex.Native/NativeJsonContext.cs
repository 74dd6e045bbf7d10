using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talromex.Native;

// All library-owned types plus the primitives they reference. Using the source
// generator (rather than reflection at runtime) is what keeps this NativeAOT-safe:
// the app passes opaque strings, so there are no dynamically-inferred types.
[JsonSerializable(typeof(DiscoveryDocument))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(StoredSession))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
[JsonSourceGenerationOptions(
   PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
   DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class NativeJsonContext : JsonSerializerContext
{
}
