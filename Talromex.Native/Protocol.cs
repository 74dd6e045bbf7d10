using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talromex.Native;

/// <summary>The OAuth and OpenID Connect pieces of a sign-in: PKCE, random values and the identity token.</summary>
internal static class Protocol
{
    /// <summary>Compares two values in time that does not depend on where they differ; a missing value equals nothing.</summary>
    public static bool ConstantTimeEquals(string? left, string? right) =>
        left is not null && right is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>256 random bits, base64url: a PKCE verifier, a state or a nonce.</summary>
    public static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The S256 code challenge of a PKCE verifier (RFC 7636).</summary>
    public static string ChallengeFor(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// The claims of an identity token received straight from the token endpoint, once issuer, audience,
    /// expiry and nonce are what this sign-in expects. The token came over the client's own connection to the
    /// token endpoint, so that connection, not a signature, vouches for who issued it (OpenID Connect Core 3.1.3.7).
    /// </summary>
    /// <param name="nonce">The nonce this sign-in sent; <see langword="null"/> on a refresh, which carries none to check.</param>
    /// <exception cref="NativeSignInException">The token is unreadable or is not for this sign-in.</exception>
    public static Dictionary<string, JsonElement> IdTokenClaims(string idToken, string issuer, string clientId, string? nonce, long nowUnix)
    {
        var parts = idToken.Split('.');
        Dictionary<string, JsonElement>? claims = null;
        try
        {
            if (parts.Length == 3)
            {
                claims = JsonSerializer.Deserialize(Base64Url.DecodeFromChars(parts[1]), NativeJsonContext.Default.DictionaryStringJsonElement);
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new NativeSignInException(NativeSignInFailure.IdToken, "the ID token cannot be read: " + exception.Message, exception);
        }

        if (claims is null)
        {
            throw new NativeSignInException(NativeSignInFailure.IdToken, "the ID token is not a JSON web token", null);
        }

        if (StringClaim(claims, "iss") != issuer)
        {
            throw new NativeSignInException(NativeSignInFailure.Issuer, $"the ID token was issued by {StringClaim(claims, "iss")} instead of {issuer}", null);
        }

        var audience = claims.GetValueOrDefault("aud");
        var forUs = audience.ValueKind switch
        {
            JsonValueKind.String => audience.GetString() == clientId,
            JsonValueKind.Array => audience.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.String && a.GetString() == clientId),
            _ => false,
        };
        if (!forUs)
        {
            throw new NativeSignInException(NativeSignInFailure.Audience, "the ID token is not meant for client " + clientId, null);
        }

        if (!claims.TryGetValue("exp", out var expiry) || !expiry.TryGetInt64(out var expiresAt) || expiresAt <= nowUnix)
        {
            throw new NativeSignInException(NativeSignInFailure.Expired, "the ID token has expired", null);
        }

        if (nonce is not null && !ConstantTimeEquals(StringClaim(claims, "nonce"), nonce))
        {
            throw new NativeSignInException(NativeSignInFailure.Nonce, "the ID token belongs to another sign-in", null);
        }

        return claims;
    }

    /// <summary>A claim's value when it is a string.</summary>
    public static string? StringClaim(IReadOnlyDictionary<string, JsonElement> claims, string name) =>
        claims.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
