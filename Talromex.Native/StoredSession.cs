using System.Text.Json;

namespace Talromex.Native;

/// <summary>What the token store holds between runs.</summary>
/// <param name="AccessToken">Held only while there is no refresh token to get a new one with.</param>
/// <param name="ExpiresAt">Unix seconds at which <paramref name="AccessToken"/> runs out.</param>
/// <param name="RefreshToken">Rotating refresh token.</param>
/// <param name="Claims">Claims of the last checked identity token.</param>
internal sealed record StoredSession(
    string? AccessToken,
    long? ExpiresAt,
    string? RefreshToken,
    Dictionary<string, JsonElement> Claims);
