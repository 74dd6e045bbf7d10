/*
 * Installs a pinned ffmpeg build once, on request, and reports progress and outcome to callers
 * polling from other threads. InstallAsync holds a single-slot lock, streams the archive to a temp
 * file via DownloadAsync, checks its SHA-256 against the configured value, then ExtractAndInstall
 * unpacks only the executable and renames a sibling temp directory into the version directory. The
 * steps run strictly in that order, and any failure leaves nothing at FfmpegExePath. State,
 * LastError and the byte counters are written by the install path and read concurrently by the
 * properties.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Media;

/// <summary>
/// Provisions the ffmpeg binary into a per-version directory under the
/// runtimes base path: fetched on demand, checksum-verified, and published
/// with a directory rename.
/// </summary>
public sealed partial class FfmpegProvisioner : IDisposable
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly MediaRuntimeOptions _options;
    private readonly ILogger<FfmpegProvisioner> _logger;
    /// <summary>
    /// Single-slot lock that serializes installs; Dispose releases it, so InstallAsync must not run
    /// after disposal.
    /// </summary>
    private readonly SemaphoreSlim _installLock = new(1, 1);

    /// <summary>
    /// Volatile so readers on other threads see the latest state without taking the install lock.
    /// </summary>
    private volatile MediaRuntimeState _state;
    /// <summary>
    /// Both counters are touched only through Interlocked, because the download loop writes them
    /// while DownloadProgressPercent reads them from another thread.
    /// </summary>
    private long _bytesDownloaded;
    private long _totalBytes;

    public FfmpegProvisioner(
        IHttpClientFactory httpClientFactory,
        IOptions<MediaRuntimeOptions> options,
        ILogger<FfmpegProvisioner> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>Absolute path of the binary. Only meaningful once installed.</summary>
    public string FfmpegExePath => Path.Combine(
        _options.ResolveRuntimesBasePath(),
        "ffmpeg",
        _options.FfmpegVersion,
        MediaRuntimeOptions.FfmpegExecutableName);

    public bool IsInstalled => File.Exists(FfmpegExePath);

    /// <summary>
    /// A binary already on disk reports Installed even before any InstallAsync call, but only while
    /// the stored state is still NotInstalled; Downloading or Failed are returned as stored.
    /// </summary>
    public MediaRuntimeState State => _state is not MediaRuntimeState.NotInstalled || !IsInstalled
        ? _state
        : MediaRuntimeState.Installed;

    /// <summary>User-visible reason of the last failure, when there is one.</summary>
    public string? LastError { get; private set; }

    /// <summary>Download progress while one is running; null otherwise.</summary>
    public double? DownloadProgressPercent
    {
        get
        {
            var total = Interlocked.Read(ref _totalBytes);
            var downloaded = Interlocked.Read(ref _bytesDownloaded);
            // Null when no download runs or the server sent no Content-Length (total 0); for
            // example 250 of 1000 bytes gives 25.
            return _state is MediaRuntimeState.Downloading && total > 0
                ? (double)downloaded / total * 100
                : null;
        }
    }

    /// <summary>
    /// Installs the pinned build when it is not already present. Concurrent
    /// calls install once: the second returns after the first finishes.
    /// </summary>
    public async Task<bool> InstallAsync(CancellationToken cancellationToken)
    {
        await _installLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the lock, so a caller that waited on a finished install returns true
            // without downloading again.
            if (IsInstalled)
            {
                _state = MediaRuntimeState.Installed;
                return true;
            }

            // The default URL ships a Windows binary only. Say so plainly
            // instead of downloading a file nothing can run.
            if (!OperatingSystem.IsWindows()
                && string.Equals(
                    _options.FfmpegDownloadUrl,
                    "https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-8.1.2-essentials_build.zip",
                    StringComparison.OrdinalIgnoreCase))
            {
                _state = MediaRuntimeState.Failed;
                LastError = "ffmpeg is not available for this computer yet.";
                return false;
            }

            // LastError is cleared only when a new attempt actually starts, so a platform refusal
            // above keeps its message.
            _state = MediaRuntimeState.Downloading;
            LastError = null;
            // A fresh GUID per attempt keeps overlapping processes from sharing a temp file.
            var tempZip = Path.Combine(Path.GetTempPath(), $"filer-ffmpeg-{Guid.NewGuid():N}.zip");
            try
            {
                await DownloadAsync(tempZip, cancellationToken).ConfigureAwait(false);
                VerifyChecksum(tempZip);
                ExtractAndInstall(tempZip);
                _state = MediaRuntimeState.Installed;
                LogInstalled(_logger, FfmpegExePath);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ordinary failures are turned into a false result with a readable LastError
                // instead of propagating.
                _state = MediaRuntimeState.Failed;
                LastError = ex.Message;
                LogInstallFailed(_logger, ex);
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not a failure: state returns to NotInstalled so a later call can
                // retry, and the exception still reaches the caller.
                _state = MediaRuntimeState.NotInstalled;
                throw;
            }
            finally
            {
                try
                {
                    // Runs on success, failure and cancellation alike; the archive is never kept.
                    File.Delete(tempZip);
                }
                catch (IOException)
                {
                    // Stray temp file; the OS reclaims it.
                }
            }
        }
        finally
        {
            _installLock.Release();
        }
    }

    private async Task DownloadAsync(string destination, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient("FfmpegProvisioner");
        // ResponseHeadersRead returns once headers arrive, so the body streams to disk in chunks
        // instead of being buffered in memory.
        using var response = await client
            .GetAsync(_options.FfmpegDownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Counters are set from the headers before any byte is read, so progress starts at zero
        // for each attempt.
        Interlocked.Exchange(ref _totalBytes, response.Content.Headers.ContentLength ?? 0);
        Interlocked.Exchange(ref _bytesDownloaded, 0);

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var file = File.Create(destination);
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            Interlocked.Add(ref _bytesDownloaded, read);
        }
    }

    private void VerifyChecksum(string zipPath)
    {
        using var file = File.OpenRead(zipPath);
        var actual = Convert.ToHexStringLower(SHA256.HashData(file));
        // Hex from HashData is lowercase, and the case-insensitive compare lets the configured
        // hash be written in either case.
        if (!string.Equals(actual, _options.FfmpegSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"ffmpeg download checksum mismatch: expected {_options.FfmpegSha256}, got {actual}");
        }
    }

    /// <summary>
    /// Extracts the binary into a sibling temp directory and renames it into
    /// place, so the version directory never holds a half-written file.
    /// </summary>
    private void ExtractAndInstall(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Only the executable; the release also ships LICENSE notes the
        // application has no use for.
        var exeName = MediaRuntimeOptions.FfmpegExecutableName;
        // On Windows the entry must also sit in a bin folder, so a same-named file elsewhere in
        // the archive is not picked; other platforms match on file name alone.
        var entry = archive.Entries.FirstOrDefault(e =>
            string.Equals(e.Name, exeName, StringComparison.OrdinalIgnoreCase)
            && (!OperatingSystem.IsWindows()
                || e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase)));
        if (entry is null)
        {
            throw new InvalidOperationException($"{exeName} not found inside the downloaded archive");
        }

        var versionDir = Path.GetDirectoryName(FfmpegExePath)!;
        // A sibling of the version directory with the same parent, so the later Move is a rename.
        var tempDir = versionDir + $".tmp-{Guid.NewGuid():N}";
        Directory.CreateDirectory(tempDir);
        try
        {
            var tempExe = Path.Combine(tempDir, exeName);
            entry.ExtractToFile(tempExe, overwrite: true);
            if (!OperatingSystem.IsWindows())
            {
                // Extracted files carry no execute bit here; this gives the owner read, write and
                // execute and everyone else read and execute.
                File.SetUnixFileMode(
                    tempExe,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }

            var parent = Path.GetDirectoryName(versionDir)!;
            Directory.CreateDirectory(parent);
            // Directory.Move throws if the version directory already exists, which lands in the
            // catch below and surfaces as a failed install.
            Directory.Move(tempDir, versionDir);
        }
        catch
        {
            try
            {
                // Only IOException is swallowed, so the original extraction or move error is what
                // gets rethrown.
                Directory.Delete(tempDir, recursive: true);
            }
            catch (IOException)
            {
                // Leftover temp directory; harmless.
            }

            throw;
        }
    }

    public void Dispose() => _installLock.Dispose();

    /// <summary>
    /// Source-generated logging methods avoid formatting work when the level is disabled.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "ffmpeg installed at {Path}")]
    private static partial void LogInstalled(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Error, Message = "ffmpeg install failed")]
    private static partial void LogInstallFailed(ILogger logger, Exception ex);
}
