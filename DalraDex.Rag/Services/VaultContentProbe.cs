using DalraDex.Rag.Options;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace DalraDex.Rag.Services;

public sealed partial class VaultContentProbe : IIndexedContentProbe
{
    private readonly Microsoft.Extensions.Options.IOptions<FilerRagOptions> _ragOptions;
    private readonly ILogger<VaultContentProbe> _logger;

    public VaultContentProbe(
        Microsoft.Extensions.Options.IOptions<FilerRagOptions> ragOptions,
        ILogger<VaultContentProbe> logger)
    {
        _ragOptions = ragOptions;
        _logger = logger;
    }

    /// <summary>
    /// Returns false only when the path is neither a directory nor a file (including a null path),
    /// or when the directory has no subdirectories.
    /// </summary>
    public bool HasIndexedContent()
    {
        var vaultPath = _ragOptions.Value.VaultPath;
        try
        {
            // Vault layout: <VaultPath>/<sourceId>/<entryId>/... — one or more subdirectories at the
            // first level mean imports have run and the vault is non-empty.
            if (!Directory.Exists(vaultPath))
                return File.Exists(vaultPath); // legacy single-file mode

            // Any stops at the first subdirectory. Loose files at the top level do not count as
            // content.
            return Directory.EnumerateDirectories(vaultPath).Any();
        }
        catch (Exception ex)
        {
            // Filesystem error is rare (permission/race) but must not silently suppress warmup.
            // Log it so the silent-skip mode is visible in ops telemetry, then fall back to
            // "assume content exists" — warmup proceeds as if a real chunk was present.
            LogProbeFailedOpen(_logger, vaultPath, ex);
            return true;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Vault content probe failed for {VaultPath}; assuming content exists (warmup proceeds).")]
    private static partial void LogProbeFailedOpen(ILogger logger, string vaultPath, Exception ex);
}
