// A small replacement of the IronHive package, which no registry here serves.
namespace IronHive.Abstractions.Http;

/// <summary>Where an API key goes on a request: a header, and the scheme before the key.</summary>
public sealed class CredentialPlacement
{
    public CredentialPlacement(string header, string? scheme)
    {
        if (string.IsNullOrWhiteSpace(header) || header.Any(c => c <= ' ' || c == ':'))
            throw new ArgumentException($"'{header}' is not a header name.", nameof(header));
        if (scheme is not null && (scheme.Length == 0 || scheme.Any(char.IsWhiteSpace)))
            throw new ArgumentException($"'{scheme}' is not an authentication scheme.", nameof(scheme));
        Header = header.Trim();
        Scheme = scheme;
    }

    public static CredentialPlacement Bearer { get; } = new("Authorization", "Bearer");

    public static CredentialPlacement Authorization(string? scheme) => new("Authorization", scheme);

    public string Header { get; }

    public string? Scheme { get; }

    public bool UsesAuthorizationHeader => string.Equals(Header, "Authorization", StringComparison.OrdinalIgnoreCase);

    public string FormatValue(string key) => Scheme is null ? key : $"{Scheme} {key}";

    public override string ToString() => Scheme is null ? $"{Header}: <key>" : $"{Header}: {Scheme} <key>";
}
