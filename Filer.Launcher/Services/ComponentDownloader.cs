using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Filer.Launcher.Services;

/// <summary>
/// Fetches the update manifest and downloads component artifacts over plain HTTP(S), with
/// progress, resumable partial files and the SHA-256 check the manifest asks for.
/// </summary>
public sealed class ComponentDownloader
{
    /// <summary>The suffix of a download in progress; it is renamed to its real name only once complete.</summary>
    internal const string PartialSuffix = ".partial";

    private readonly HttpClient _http;
    private readonly ILogger<ComponentDownloader> _logger;

    public ComponentDownloader(HttpClient? http = null, ILogger<ComponentDownloader>? logger = null)
    {
        _http = http ?? new HttpClient();
        _logger = logger ?? NullLogger<ComponentDownloader>.Instance;
    }

    /// <summary>
    /// Compares two dotted versions numerically, part by part (a missing part counts as 0);
    /// a leading <c>v</c> is ignored and a pre-release (<c>1.2.0-beta</c>) sorts below its release.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var (aCore, aPre) = Split(a);
        var (bCore, bPre) = Split(b);
        for (var i = 0; i < Math.Max(aCore.Length, bCore.Length); i++)
        {
            var x = i < aCore.Length ? aCore[i] : "0";
            var y = i < bCore.Length ? bCore[i] : "0";
            var cmp = ComparePart(x, y);
            if (cmp != 0) return cmp;
        }
        if (aPre is null || bPre is null)
            return aPre is null ? (bPre is null ? 0 : 1) : -1;
        return string.CompareOrdinal(aPre, bPre);

        static (string[] Core, string? Pre) Split(string version)
        {
            var v = (version ?? "").Trim().TrimStart('v', 'V');
            var plus = v.IndexOf('+');
            if (plus >= 0) v = v[..plus];
            var dash = v.IndexOf('-');
            return dash >= 0 ? (v[..dash].Split('.'), v[(dash + 1)..]) : (v.Split('.'), null);
        }

        static int ComparePart(string x, string y) =>
            long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var nx)
            && long.TryParse(y, NumberStyles.None, CultureInfo.InvariantCulture, out var ny)
                ? nx.CompareTo(ny)
                : string.CompareOrdinal(x, y);
    }

    /// <summary>True when the file's SHA-256 is <paramref name="expectedHex"/> (hex, any case).</summary>
    public static bool VerifySha256(string path, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || !File.Exists(path))
            return false;
        using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actual, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Downloads and parses the update manifest.</summary>
    public async Task<UpdateManifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync(body, ManifestJsonContext.Default.UpdateManifest, ct)
            ?? throw new InvalidOperationException("The update manifest at " + url + " is empty");
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="destPath"/>. When
    /// <paramref name="resumeFrom"/> is above 0 and the file already holds that many bytes, only the
    /// rest is asked for; a server that ignores the range gets the file written from the start.
    /// Progress is reported as (bytes received, bytes in all) when the size is known.
    /// </summary>
    public async Task DownloadFileAsync(string url, string destPath, long resumeFrom,
        Action<long, long>? progress, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (resumeFrom > 0 && (!File.Exists(destPath) || new FileInfo(destPath).Length != resumeFrom))
            resumeFrom = 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (resumeFrom > 0)
            request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var resumed = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        var received = resumed ? resumeFrom : 0;
        var total = response.Content.Headers.ContentLength is { } length ? received + length : -1;
        if (resumed)
            _logger.LogInformation("Resuming {Url} at {Offset} bytes", url, resumeFrom);

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(destPath, resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            received += n;
            if (total > 0) progress?.Invoke(received, total);
        }
        if (total <= 0) progress?.Invoke(received, received);
    }

    /// <summary>
    /// Downloads into <paramref name="destDir"/>/<paramref name="fileName"/> and checks its SHA-256.
    /// Returns the file's path, or null when the hash does not match (the file is then deleted).
    /// With a <paramref name="version"/>, an interrupted download of that same version is resumed
    /// on the next call instead of starting over.
    /// </summary>
    public async Task<string?> DownloadAndVerifyAsync(string url, string sha256, string destDir, string fileName,
        string? version = null, Action<long, long>? onProgress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destDir);
        var path = Path.Combine(destDir, fileName);
        var partial = path + PartialSuffix;
        var partialVersion = partial + ".version";

        long resumeFrom = 0;
        if (version is not null && File.Exists(partial) && File.Exists(partialVersion)
            && (await File.ReadAllTextAsync(partialVersion, ct)).Trim() == version)
        {
            resumeFrom = new FileInfo(partial).Length;
        }
        else
        {
            File.Delete(partial);
            if (version is not null) await File.WriteAllTextAsync(partialVersion, version, ct);
            else File.Delete(partialVersion);
        }

        _logger.LogInformation("Downloading {Url} to {Path}", url, path);
        await DownloadFileAsync(url, partial, resumeFrom, onProgress, ct);

        if (!VerifySha256(partial, sha256))
        {
            _logger.LogError("SHA-256 mismatch for {Url} — the download is discarded", url);
            File.Delete(partial);
            File.Delete(partialVersion);
            return null;
        }

        File.Move(partial, path, overwrite: true);
        File.Delete(partialVersion);
        return path;
    }
}
