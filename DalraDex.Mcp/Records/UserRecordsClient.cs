using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DalraDex.Mcp.Records;

/// <summary>
/// Whether one record write landed. Carries the status code beside the verdict
/// so a failed write says which status came back.
/// </summary>
public sealed record UserRecordWrite(bool Ok, string Status)
{
    public static readonly UserRecordWrite Network = new(false, "network");
    /// <summary>
    /// Covers a server that accepts the POST and never answers, so the caller
    /// moves on rather than hanging on the write.
    /// </summary>
    public static readonly UserRecordWrite Timeout = new(false, "timeout");

    /// <summary>
    /// Only 2xx counts as landed. For example, 204 gives (true, "204") and 404 gives (false,
    /// "404").
    /// </summary>
    public static UserRecordWrite Answered(int status) =>
        new(status is >= 200 and < 300, status.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// The record write path. Non-success statuses are non-ok, not
/// thrown — a record that did not land is never a pass-killer.
/// </summary>
public sealed class UserRecordsClient
{
    /// <summary>
    /// A per-write deadline, applied on top of whatever token the caller passes.
    /// </summary>
    public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The tenant-public records endpoint and the contract's tenant and key.</summary>
    public const string BaseAddress = "https://api.evlato.com";
    public const string TenantId = "filer";
    public const string PublicKey = "<YOUR_PUBLIC_KEY>";

    /// <summary>
    /// Byte cap for one record; the local clip is a hygiene net.
    /// </summary>
    public const int RecordMaxBytes = 15360;

    private const string ClipMark = "…[truncated]";

    private readonly HttpClient _http;

    public UserRecordsClient(HttpClient http) => _http = http;

    /// <summary>
    /// Posts one record to the given table and reports whether it landed.
    /// </summary>
    public async Task<UserRecordWrite> WriteAsync(
        string table,
        IReadOnlyDictionary<string, string> record,
        CancellationToken ct)
    {
        // Linked so that either the caller's token or the deadline cancels the send.
        using var due = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A server that accepts the POST and never answers would otherwise hold
        // the write for the full HttpClient.Timeout.
        due.CancelAfter(WriteTimeout);

        using var request = new HttpRequestMessage(
            HttpMethod.Post, new Uri(new Uri(BaseAddress), $"/api/t/{TenantId}/{table}"));
        request.Content = new StringContent(
            JsonSerializer.Serialize(record), Encoding.UTF8, "application/json");
        request.Headers.Add("X-Api-Key", PublicKey);

        try
        {
            using var response = await _http.SendAsync(request, due.Token);
            return UserRecordWrite.Answered((int)response.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the deadline fired. A cancellation of the caller's own token is
            // not caught and propagates.
            return UserRecordWrite.Timeout;
        }
        catch (HttpRequestException)
        {
            // Transport failure — a dead or unreachable endpoint — useless, not fatal.
            return UserRecordWrite.Network;
        }
    }

    /// <summary>
    /// Clips record string fields to the byte cap, response first. Returns the
    /// names of the fields that were clipped.
    /// </summary>
    public static IReadOnlyList<string> ClipToBytes(Dictionary<string, string> record, int maxBytes)
    {
        // Measures the serialized JSON in UTF-8, the same form WriteAsync sends, so escapes and
        // multi-byte characters count.
        static int Bytes(Dictionary<string, string> b) =>
            Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(b));

        var clipped = new List<string>();
        if (Bytes(record) <= maxBytes)
        {
            return clipped;
        }

        // The marker is added before measuring so its own bytes count against the cap. It is
        // rewritten below to list only the fields actually clipped.
        record["clipped"] = "response,prompt";
        // Order matters: prompt is cut only if clipping response was not enough.
        foreach (var name in new[] { "response", "prompt" })
        {
            if (Bytes(record) <= maxBytes)
            {
                break;
            }

            // A missing or empty field is skipped and not listed as clipped.
            if (!record.TryGetValue(name, out var value) || value.Length == 0)
            {
                continue;
            }

            var cut = value.Length;
            while (Bytes(record) > maxBytes && cut > 0)
            {
                // Shrinks by the byte overshoot, and each char removed frees at least one byte.
                // For example, 40 bytes over cuts 40 chars. The appended mark then adds 14 bytes,
                // so the loop runs again until the record fits or cut reaches 0.
                cut = Math.Max(0, cut - (Bytes(record) - maxBytes));
                record[name] = value[..cut] + ClipMark;
            }
            clipped.Add(name);
        }

        record["clipped"] = string.Join(',', clipped);
        return clipped;
    }
}
