using System.Text;

namespace Talromex.Native;

/// <summary>The little HTTP the loopback redirect needs: one answer for the browser, and the query it came with.</summary>
internal static class Http
{
    static readonly byte[] Ok = Build();

    /// <summary>The whole HTTP answer the browser gets on the redirect address.</summary>
    public static ReadOnlyMemory<byte> OkResponse() => Ok;

    /// <summary>
    /// The query parameters of a request target, decoded; <see langword="null"/> when it has no query, as a
    /// browser's own request for an icon has, so that such a request is passed over.
    /// </summary>
    public static Dictionary<string, string>? QueryParameters(string requestTarget)
    {
        var start = requestTarget.IndexOf('?', StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in requestTarget[(start + 1)..].Split('#')[0].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=', StringComparison.Ordinal);
            var key = Decode(equals < 0 ? pair : pair[..equals]);
            parameters.TryAdd(key, equals < 0 ? "" : Decode(pair[(equals + 1)..]));
        }

        return parameters;
    }

    static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    static byte[] Build()
    {
        var body = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Signed in</title></head>"
            + "<body><p>The sign-in is finished. You can close this window and return to the app.</p></body></html>";
        var length = Encoding.UTF8.GetByteCount(body);
        return Encoding.UTF8.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n"
            + $"Content-Length: {length}\r\n\r\n{body}");
    }
}
