/*
 * Probes a provider endpoint on behalf of the host. It reads one JSON request, validates the
 * endpoint, and sends one GET to the models list with the key set as an Authorization header.
 * Every outcome, including network, auth and parse failures, is written back as one JSON reply
 * line. Only an unreadable or empty request changes the exit code.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DalraDex.Wire;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// <c>dalradex --probe</c>: one <see cref="ProbeRequest"/> JSON on stdin, one <see cref="ProbeReply"/> JSON line on
/// stdout — is the provider's endpoint reachable with its key, and which models does it serve
/// (<c>GET {endpoint}/models</c>, the OpenAI-compatible list). A failed probe is a reply with an error class
/// (<see cref="ProbeWire.ErrorClass"/>), not a failed process: exit 0 = replied, 2 = bad request.
/// </summary>
internal static class ProbeMode
{
    public const int ExitReplied = 0;
    public const int ExitBadRequest = 2;

    /// <summary>
    /// This is the whole HTTP budget, connection and body together, because the send carries no
    /// other token.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(15);

    public static async Task<int> RunAsync(TextReader stdin, TextWriter stdout, TextWriter stderr, HttpMessageHandler? handler = null)
    {
        ProbeRequest? request;
        try
        {
            // Literal JSON null deserializes to a null request, which is handled below as empty.
            request = JsonSerializer.Deserialize<ProbeRequest>(await stdin.ReadToEndAsync(), CompletionWire.Json);
        }
        catch (JsonException e)
        {
            await stderr.WriteLineAsync("[dalradex:probe] FATAL request is not valid JSON: " + StderrExceptionFormat.OneLine(e));
            await WriteAsync(stdout, ProbeReply.Failed(ProbeWire.ErrorClass.Invalid, "The probe request was not valid JSON."));
            return ExitBadRequest;
        }
        if (request is null)
        {
            await WriteAsync(stdout, ProbeReply.Failed(ProbeWire.ErrorClass.Invalid, "The probe request was empty."));
            return ExitBadRequest;
        }

        // When no handler is given, a fresh SocketsHttpHandler is used. Tests can pass their own.
        var reply = await ProbeAsync(request, handler ?? new SocketsHttpHandler());
        await stderr.WriteLineAsync($"[dalradex:probe] provider={request.Provider} outcome={(reply.Ok ? $"ok models={reply.ModelIds.Count}" : reply.ErrorClass)}");
        await WriteAsync(stdout, reply);
        return ExitReplied;
    }

    internal static async Task<ProbeReply> ProbeAsync(ProbeRequest request, HttpMessageHandler handler)
    {
        // Only absolute http or https URLs pass. Surrounding whitespace is trimmed first.
        if (!Uri.TryCreate(request.Endpoint?.Trim(), UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("http" or "https"))
            return ProbeReply.Failed(ProbeWire.ErrorClass.Invalid, "The endpoint URL is not a valid http(s) address.");

        // The list is fetched from the endpoint after StripApiSuffix, with "/v1/models" appended.
        var baseUrl = FilerServiceSetup.StripApiSuffix(endpoint.ToString()) + "/v1";
        using var http = new HttpClient(handler) { Timeout = Budget };
        using var message = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/models");
        // With a key k, a plain key is sent as "Bearer k". A configured header with the scheme
        // "Token" is sent as "Token k". A configured header with no scheme is sent as "k".
        var (key, keyHeader, keyScheme, headers) = FilerServiceSetup.AuthorizationRowOf(request.ApiKey, request.Headers);
        // A configured Authorization header keeps its own scheme (none when it had none); a plain key is a bearer token.
        if (!string.IsNullOrEmpty(key))
            message.Headers.TryAddWithoutValidation("Authorization",
                keyHeader is null ? "Bearer " + key : string.IsNullOrEmpty(keyScheme) ? key : keyScheme + " " + key);
        foreach (var (name, value) in headers ?? [])
            message.Headers.TryAddWithoutValidation(name, value);

        try
        {
            // With no cancellation token, a TaskCanceledException below can only come from the
            // budget timeout.
            using var response = await http.SendAsync(message);
            var status = (int)response.StatusCode;
            // A 401 or 403 is reported as an auth failure and kept apart from other HTTP errors.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return ProbeReply.Failed(ProbeWire.ErrorClass.Unauthorized, $"The endpoint refused the key (HTTP {status}).", status);
            if (!response.IsSuccessStatusCode)
                return ProbeReply.Failed(ProbeWire.ErrorClass.HttpError, $"The endpoint answered HTTP {status}.", status);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing or non-array "data" gives an empty list and still counts as success.
            // Entries without an id are skipped.
            var ids = doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray().Select(m => m.TryGetProperty("id", out var id) ? id.GetString() : null).OfType<string>().ToList()
                : [];
            return new ProbeReply { Ok = true, ModelIds = ids, StatusCode = status };
        }
        catch (TaskCanceledException)
        {
            return ProbeReply.Failed(ProbeWire.ErrorClass.Timeout, $"The endpoint did not answer within {Budget.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException e)
        {
            return ProbeReply.Failed(ClassOf(e), e.Message);
        }
        catch (JsonException e)
        {
            return ProbeReply.Failed(ProbeWire.ErrorClass.Error, "The endpoint's model list could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// The socket error under the HTTP failure picks the class. Anything else, including no socket
    /// error, counts as a general network failure.
    /// </summary>
    private static string ClassOf(HttpRequestException e) => (e.InnerException as SocketException)?.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => ProbeWire.ErrorClass.Refused,
        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => ProbeWire.ErrorClass.Dns,
        SocketError.NetworkUnreachable or SocketError.HostUnreachable => ProbeWire.ErrorClass.Unreachable,
        SocketError.TimedOut => ProbeWire.ErrorClass.Timeout,
        _ => ProbeWire.ErrorClass.Network,
    };

    /// <summary>
    /// The output is flushed so the reading process sees the complete line at once.
    /// </summary>
    private static async Task WriteAsync(TextWriter stdout, ProbeReply reply)
    {
        await stdout.WriteLineAsync(JsonSerializer.Serialize(reply, CompletionWire.Json));
        await stdout.FlushAsync();
    }
}
