/*
 * Immutable records carry the discovered endpoints, a token response and a stored session whose
 * claims stay as raw JSON values.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Talromex.Native;

internal sealed record DiscoveryDocument(
    string Issuer,
    string AuthorizationEndpoint,
    string TokenEndpoint,
    string? RevocationEndpoint);

internal sealed record TokenResponse(
    string AccessToken,
    long? ExpiresIn,
    string? RefreshToken,
    string? IdToken);

/// <summary>
/// Holds an ExpiresAt value where TokenResponse has ExpiresIn.
/// </summary>
internal sealed record StoredSession(
    string AccessToken,
    long? ExpiresAt,
    string? RefreshToken,
    Dictionary<string, JsonElement> Claims);
