using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopHost.Files;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Channels;

/// <summary>
/// The folder configured for direct messages.
/// </summary>
/// <remarks>
/// It stores its folder path inside <c>channels/direct-messages.json</c>.
/// Writes are guarded with an async lock.
/// </remarks>
public sealed class DirectMessages : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly SemaphoreSlim _lock;

    public DirectMessages(IOptions<ChannelOptions> opts)
    {
        _path = Path.Combine(opts.Value.ChannelsBasePath, "direct-messages.json");
        _lock = new(1, 1);
    }

    /// <summary>
    /// Reads the configured folder. <c>null</c> when none has been configured.
    /// </summary>
    public async Task<string?> GetFolderAsync(CancellationToken ct = default)
    {
        // Reads take no lock, so ClearIfFolderAsync and FollowMoveAsync can call this while they
        // hold it. SemaphoreSlim is not reentrant, so taking it here would deadlock them.
        var json = await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct).ConfigureAwait(false);
        if (json is null) return null;
        var state = JsonSerializer.Deserialize<State>(json, JsonOptions);
        // A stored blank path counts as unconfigured, the same as a missing file or a JSON null
        // document.
        return string.IsNullOrWhiteSpace(state?.FolderPath) ? null : state.FolderPath;
    }

    public async Task SetFolderAsync(string folderPath, CancellationToken ct = default)
    {
        // No comparison with the current value is made, so the last writer wins.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteAsync(folderPath, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Resets the configured folder if it is <paramref name="folderPath"/>.
    /// The folder is looked up again under the lock, because a parallel
    /// <see cref="SetFolderAsync"/> may have changed it.
    /// </summary>
    public async Task<bool> ClearIfFolderAsync(string folderPath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await GetFolderAsync(ct).ConfigureAwait(false);
            if (current is null || !SamePath(current, folderPath)) return false;

            // The file is kept and holds a null folderPath, which GetFolderAsync reports as
            // unconfigured.
            await WriteAsync(null, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Follows a folder rename or move to its new location, so that the
    /// configured folder follows it instead of pointing to a folder that no
    /// longer exists. A different folder is left untouched.
    /// </summary>
    public async Task FollowMoveAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await GetFolderAsync(ct).ConfigureAwait(false);
            if (current is not null && SamePath(current, oldPath))
            {
                await WriteAsync(newPath, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The comparison ignores case, treats both separator kinds alike and ignores trailing slashes,
    /// so "C:\Docs\" equals "c:/docs". Relative segments such as ".." are not resolved. A bare "/"
    /// normalizes to "".
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string p) => p.Replace('\\', '/').TrimEnd('/');

    private async Task WriteAsync(string? folderPath, CancellationToken ct)
    {
        // _path always ends in a file name, so GetDirectoryName is non-null. This creates the
        // channels base directory on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await AtomicFile.WriteAllTextAsync(_path, JsonSerializer.Serialize(new State(folderPath), JsonOptions), ct).ConfigureAwait(false);
    }

    public void Dispose() => _lock.Dispose();

    private sealed record State(
        [property: JsonPropertyName("folderPath")] string? FolderPath);
}
