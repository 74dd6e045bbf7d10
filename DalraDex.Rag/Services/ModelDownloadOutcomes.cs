namespace DalraDex.Rag.Services;

/// <summary>
/// The <c>outcome</c> and <c>failure_class</c> strings of the <c>local_model.download_completed</c>
/// ending row in DIAGNOSTICS.md ("Local model inventory and downloads"). `failure_class` is the
/// bounded taxonomy: no raw exception strings (filesystem paths,
/// usernames) ever, and <c>other</c> keeps future causes representable — adding a cause later
/// widens the vocabulary, never the row shape.
/// </summary>
public static class ModelDownloadOutcomes
{
    /// <summary>Every asset's post-advance re-check passed.</summary>
    public const string Completed = "completed";

    /// <summary>A file failed to download, copy, or the post-advance re-check came out unready.</summary>
    public const string Failed = "failed";

    /// <summary>The download was cancelled before it reached a terminal event.</summary>
    public const string Cancelled = "cancelled";

    /// <summary><c>failure_class</c> when the outcome is not <c>failed</c>.</summary>
    public const string NoFailure = "none";

    /// <summary><c>failure_class</c> values — the bounded vocabulary DIAGNOSTICS.md names.</summary>
    public const string Network = "network";
    public const string DiskFull = "disk_full";
    public const string Access = "access";
    public const string Other = "other";

    /// <summary>
    /// Walks the exception chain and maps the first typed cause to its class: transport problems
    /// are <c>network</c> (HResults, never message text); a storage-exhausted <see cref="IOException"/>
    /// is <c>disk_full</c>; an access/permission denial is <c>access</c>; anything else — including
    /// the post-advance re-check's unready failure — is <c>other</c>.
    /// </summary>
    public static string Classify(Exception ex)
    {
        // The first link that matches decides. A link that matches no case, such as an IOException
        // that is not disk-full, does not stop the walk.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            switch (current)
            {
                case UnauthorizedAccessException:
                    return Access;
                // HttpIOException is an IOException, so these network cases must stay above the
                // disk-full case.
                case HttpRequestException:
                case System.Net.Sockets.SocketException:
                case HttpIOException:
                case TimeoutException:
                    return Network;
                case IOException io when IsDiskFull(io):
                    return DiskFull;
            }
        }
        return Other;
    }

    /// <summary>
    /// Storage exhaustion by HResult: 0x80070027 (ERROR_HANDLE_DISK_FULL) / 0x80070070
    /// (ERROR_DISK_FULL) carry a Win32 (<c>0x8007xxxx</c>) encoding on Windows, and ENOSPC (28)
    /// is the raw HResult elsewhere.
    /// </summary>
    private static bool IsDiskFull(IOException io)
    {
        // For 0x8007xxxx HResults the low 16 bits hold the Win32 code. For example, 0x80070070 &
        // 0xFFFF = 0x70 = 112, and 0x80070027 gives 0x27 = 39.
        var win32 = io.HResult & 0xFFFF;
        if (win32 is 39 or 112)
        {
            return true;
        }
        // A raw HResult of 28 counts only off Windows, while the Win32 check above runs on every
        // platform.
        return !OperatingSystem.IsWindows() && io.HResult == 28;
    }
}
