// A small replacement of the MelnoTro.Providers SDK, which no registry here serves.
namespace MelnoTro.Providers;

/// <summary>The HTTP client each wire sends through: extra headers on every request, and the connect and
/// overall timeouts.</summary>
internal static class ProviderHttp
{
    public static HttpClient Create(IReadOnlyDictionary<string, string>? headers, TimeSpan connectTimeout, TimeSpan timeout)
    {
        var sockets = new SocketsHttpHandler { ConnectTimeout = connectTimeout };
        return new HttpClient(new HeaderHandler(headers, sockets)) { Timeout = timeout };
    }

    private sealed class HeaderHandler(IReadOnlyDictionary<string, string>? headers, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (headers is not null)
            {
                foreach (var (name, value) in headers)
                {
                    request.Headers.Remove(name);
                    request.Headers.TryAddWithoutValidation(name, value);
                }
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
