// A small replacement of the MelnoTro.Host package, which no registry here serves.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using MelnoTro.Host.Protocol;

namespace MelnoTro.Host.Server;

/// <summary>The agent's side of its host session: the inbox (an SSE stream of requests) and the posts back.</summary>
public sealed class HostSessionClient(HttpClient http, string sessionId, JsonSerializerOptions json)
{
    private string Base => $"api/agent/{Uri.EscapeDataString(sessionId)}";

    public Task ReadyAsync(CancellationToken ct) => PostAsync("ready", new { session_id = sessionId }, ct);

    public Task PostEventAsync(ServerEvent e, CancellationToken ct) => PostAsync("events", e, ct);

    private async Task PostAsync<T>(string path, T body, CancellationToken ct)
    {
        using var response = await http.PostAsync($"{Base}/{path}", JsonContent.Create(body, options: json), ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The requests of the inbox, in order, until the host ends the stream.</summary>
    public async IAsyncEnumerable<ServerRequest> ReadInboxAsync([EnumeratorCancellation] CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{Base}/inbox");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct), Encoding.UTF8);
        string? name = null;
        var data = new StringBuilder();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
            {
                if (data.Length > 0 && Parse(name, data.ToString()) is { } parsed)
                    yield return parsed;
                name = null;
                data.Clear();
            }
            else if (line.StartsWith("event:", StringComparison.Ordinal))
                name = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
                data.Append(data.Length > 0 ? "\n" : "").Append(line[5..].TrimStart());
        }
    }

    // The event name is the request's kind; the data carries its fields.
    private ServerRequest? Parse(string? name, string data)
    {
        using var doc = JsonDocument.Parse(data);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        if (doc.RootElement.TryGetProperty("type", out _) || name is null)
            return JsonSerializer.Deserialize<ServerRequest>(data, json);
        var withType = new Dictionary<string, JsonElement> { ["type"] = JsonSerializer.SerializeToElement(name) };
        foreach (var p in doc.RootElement.EnumerateObject())
            withType[p.Name] = p.Value.Clone();
        return JsonSerializer.Deserialize<ServerRequest>(JsonSerializer.Serialize(withType), json);
    }
}
