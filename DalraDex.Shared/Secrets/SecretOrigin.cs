namespace DalraDex.Secrets;

/// <summary>
/// The origin a stored secret is bound to (SECRET-PROVENANCE.md): a key saved for one address is
/// never presented to another.
/// </summary>
public static class SecretOrigin
{
    /// <summary>
    /// The origin of <paramref name="endpoint"/> (<c>https://host:port</c>, lower-case). With no
    /// endpoint the provider's own built-in address is meant, named by <paramref name="scope"/>.
    /// <c>null</c> when the endpoint is not an http or https address.
    /// </summary>
    public static string? Of(string? endpoint, string scope)
    {
        // A blank endpoint means the built-in address, e.g. scope " Foo " gives "default:foo". It
        // can never equal an http origin.
        if (string.IsNullOrWhiteSpace(endpoint))
            return "default:" + scope.Trim().ToLowerInvariant();

        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
            return null;

        return $"{uri.Scheme}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}";
    }
}
