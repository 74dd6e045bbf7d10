/*
 * A minimal HTTP/1.1 server on an OS-chosen loopback port serves byte arrays held in memory, keyed
 * by path. The constructor starts the listener and an accept loop, and each connection gets its
 * own task. That task reads the request line and headers, records the path with any resume offset,
 * and writes a single response before closing the connection. Put, Zip and Manifest fill the
 * concurrent file table while connection tasks read from it. DisposeAsync cancels the loop and
 * stops the listener.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Filer.Launcher.Tests;

/// <summary>
/// Files served over HTTP on 127.0.0.1 for the launcher's downloader: GET of a path, with
/// <c>Range: bytes=N-</c> answered 206. Requests are recorded.
/// </summary>
internal sealed class Served : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Url reads it back from LocalEndpoint once the
    /// constructor has called Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<string, byte[]> _files = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public Served()
    {
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{path}";

    public ConcurrentQueue<string> Requests { get; } = new();

    public void Put(string path, byte[] body) => _files[path] = body;

    /// <summary>Serves a zip of the given entries and returns its manifest artifact.</summary>
    public Artifact Zip(string path, params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable after the archive is disposed, and disposing the archive
        // writes its central directory, so ToArray has to come after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        var bytes = buffer.ToArray();
        Put(path, bytes);
        // The hash is upper-case hex of exactly the bytes served, and the size is their length.
        return new Artifact(Url(path), Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
    }

    /// <summary>Serves a manifest (anonymous object, written with the wire names) and returns its URL.</summary>
    public string Manifest(object manifest)
    {
        // The name is fixed, so each call replaces the manifest served before it.
        Put("latest-v2.json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        return Url("latest-v2.json");
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or Stop makes the accept throw, and returning ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            // The answer is not awaited, so a slow connection does not hold up the next accept.
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        await using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = await reader.ReadLineAsync() ?? "";
            long from = 0;
            // Headers end at the first empty line, and no request body is read.
            while (await reader.ReadLineAsync() is { Length: > 0 } header)
                if (header.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
                    from = long.Parse(header["Range: bytes=".Length..].TrimEnd('-'));
            // "GET /ai.zip HTTP/1.1" gives "ai.zip".
            var path = requestLine.Split(' ')[1].TrimStart('/');
            Requests.Enqueue(path + (from > 0 ? $" from {from}" : ""));

            // For a 5000-byte body requested from 100, this gives "Content-Range: bytes
            // 100-4999/5000".
            var head = _files.TryGetValue(path, out var body)
                ? from > 0
                    ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\n"
                    : "HTTP/1.1 200 OK\r\n"
                : "HTTP/1.1 404 Not Found\r\n";
            // A missing file gets an empty payload, so the 404 carries Content-Length 0.
            var payload = body is null ? [] : body[(int)from..];
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head + $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(payload);
        }
    }

    /// <summary>A manifest artifact, with the manifest's property names.</summary>
    public sealed record Artifact(string url, string sha256, long size);

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        // Exceptions from the ending loop are ignored so disposal completes.
        try { await _loop; } catch (Exception) { }
    }
}
