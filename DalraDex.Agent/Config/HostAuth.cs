using System.Net.Http.Headers;

namespace DalraDex.Agent.Config;

/// <summary>
/// The host's bearer token, captured once at startup and presented on every host-bound request.
///
/// The host mints a token per launch and refuses anything without it, so whoever knows only the
/// port still gets nothing. The agent learns it the same way it learns the port — in its
/// environment. Rather than thread the token through every constructor, the entry point
/// snapshots it here and these static members present it.
/// </summary>
public static class HostAuth
{
    /// <summary>
    /// Stays null until TakeFromEnvironment finds a non-empty value. Token then reads the
    /// environment directly, so it works before capture.
    /// </summary>
    private static string? _captured;

    /// <summary>
    /// Takes the token from the environment once, then removes it — so no process this agent spawns
    /// inherits the credential it was handed.
    /// </summary>
    /// <remarks>
    /// Reading and erasing happen together because either alone leaves a window: erase-then-read and
    /// everything downstream sees no token at all; read-then-erase leaves a live one in the environment
    /// for the rest of the process's life, where <see cref="System.Diagnostics.ProcessStartInfo"/>
    /// copies it into the environment block of any child process.
    /// </remarks>
    public static void TakeFromEnvironment()
    {
        // An empty variable counts as no token, the same as an absent one.
        if (Environment.GetEnvironmentVariable("FILER_HOST_TOKEN") is { Length: > 0 } token)
            _captured = token;

        // Runs even when nothing was captured, so an empty variable is still removed.
        Environment.SetEnvironmentVariable("FILER_HOST_TOKEN", null);
    }

    /// <summary>The token, or null for hosts that do not require one.</summary>
    public static string? Token => _captured ?? (Environment.GetEnvironmentVariable("FILER_HOST_TOKEN") is { Length: > 0 } v ? v : null);

    /// <summary>
    /// A ready <c>Authorization</c> header value, or null when there is no token to present.
    /// </summary>
    public static AuthenticationHeaderValue? Header =>
        Token is { } token ? new AuthenticationHeaderValue("Bearer", token) : null;

    /// <summary>
    /// Copies a header set, adding the credential when one is available.
    /// </summary>
    /// <remarks>
    /// This is what the host's request bodies carry in their <c>headers</c> field.
    /// </remarks>
    public static Dictionary<string, string> WithCredential(IDictionary<string, string>? headers = null)
    {
        // Always a new dictionary, so the caller's set is never changed. A null set starts empty.
        var h = headers is null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
        // Overwrites any "Authorization" entry the caller supplied.
        if (Token is { } token)
            h["Authorization"] = $"Bearer {token}";
        return h;
    }

    /// <summary>
    /// A <see cref="HttpMessageHandler"/> that adds the credential to requests addressed to the host and
    /// to nothing else.
    /// </summary>
    /// <remarks>
    /// For surfaces that own their <c>HttpClient</c> and leave no seam for per-request headers.
    /// When <c>inner</c> is null a new <see cref="SocketsHttpHandler"/> is used.
    /// </remarks>
    public static HttpMessageHandler Handler(string hostUrl, HttpMessageHandler? inner = null)
        => new HostCredentialHandler(new Uri(hostUrl), inner ?? new SocketsHttpHandler());

    private sealed class HostCredentialHandler : DelegatingHandler
    {
        private readonly Uri _host;

        /// <summary>
        /// The inner handler becomes InnerHandler, and this handler disposes it along with itself.
        /// </summary>
        public HostCredentialHandler(Uri host, HttpMessageHandler inner) : base(inner) => _host = host;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the host. The same client also carries requests to arbitrary plugin and model endpoints,
            // and the token must never follow those.
            var uri = request.RequestUri;
            // A header the caller already set is left alone. A request with no RequestUri is sent
            // unchanged. Header reads Token on each call.
            if (uri is not null && IsHost(uri) && request.Headers.Authorization is null)
                request.Headers.Authorization = Header;

            return base.SendAsync(request, cancellationToken);
        }

        // Port alone is not enough: another local service on the same port must not be handed the
        // host's bearer token.
        private bool IsHost(Uri uri) =>
            uri.Port == _host.Port
            && string.Equals(uri.Scheme, _host.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, _host.Host, StringComparison.OrdinalIgnoreCase);
    }
}
