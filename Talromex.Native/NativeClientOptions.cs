namespace Talromex.Native;

/// <summary>Which sign-in server and client a <see cref="NativeClient"/> signs in with.</summary>
/// <param name="Issuer">Base address of the sign-in server; discovery is read below it.</param>
/// <param name="ClientId">The client_id registered for this app.</param>
public sealed record NativeClientOptions(string Issuer, string ClientId)
{
    /// <summary>Base address of the sign-in server, without a trailing slash.</summary>
    public string Issuer { get; init; } = Issuer.TrimEnd('/');

    /// <summary>Audiences the access token is asked for; none by default.</summary>
    public IReadOnlyList<string> Audience { get; init; } = [];

    /// <summary>Scopes asked for; <c>openid</c> brings the identity token the session is made from.</summary>
    public IEnumerable<string> Scopes { get; init; } = ["openid", "profile", "email", "offline_access"];

    /// <summary>Path of the redirect address on the loopback port.</summary>
    public string RedirectPath { get; init; } = "/callback";

    /// <summary>How long a sign-in waits for the browser to come back.</summary>
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How long before it runs out an access token is renewed.</summary>
    public TimeSpan RefreshAhead { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Key the session is held under in the <see cref="ITokenStore"/>.</summary>
    public string StoreKey { get; init; } = "session";
}
