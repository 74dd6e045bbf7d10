using LMSupply.Generator.Gguf;
using LMSupply.Lifecycle;
using Microsoft.Extensions.Logging;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp;

/// <summary>
/// Helpers: ask LMSupply whether each load-chain entry is already on
/// disk, and describe a missing one so the desktop can ask the user.
///
/// The probe and the describer take the LMSupply facts as plain primitives (a
/// bool, the resolved registry entry) so the precedents are unit-testable without
/// a model cache on disk. The real calls are one <c>GetStatusAsync</c> /
/// <c>Resolve</c> each; they live in the single-arg overloads below.
/// </summary>
public static partial class LocalModelDownloadGate
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Model cache probe failed for {Alias} — treating it as not downloaded (consent required)")]
    private static partial void LogCacheProbeFailed(ILogger logger, string alias, Exception ex);

    /// <summary>
    /// Keeps only the chain entries whose weights are already on disk, preserving
    /// chain order with the preferred model still first. A probe that throws is
    /// treated as "not downloaded" — erring toward asking the user is the safe
    /// side of consent.
    /// </summary>
    public static async Task<IReadOnlyList<string>> FilterToCachedAsync(
        IReadOnlyList<string> chain,
        Func<string, Task<bool>> isAvailableOffline)
    {
        // The capacity is the chain length, since at most every entry survives.
        var runnable = new List<string>(chain.Count);
        foreach (var alias in chain)
        {
            // Probes run one after another in chain order. This loop catches nothing, so any
            // exception the probe lets out reaches the caller.
            if (await isAvailableOffline(alias).ConfigureAwait(false))
            {
                runnable.Add(alias);
            }
        }
        return runnable;
    }

    /// <summary>
    /// An offline availability probe backed by LMSupply's resident
    /// <paramref name="lifecycle"/> — resolves <paramref name="alias"/> from the GGUF
    /// registry and asks LMSupply whether its weights are complete in
    /// <c>~/.lmsupply/models</c>, without downloading anything.
    /// </summary>
    /// <remarks>
    /// Goes through <c>ModelLifecycle.GetStatusAsync</c> rather than the standalone
    /// <c>LMSupply.Download.ModelManager.IsAvailableOfflineAsync</c>: the latter asks
    /// the same cache directly but runs on a
    /// <c>DownloadConfig { CacheDirectory = null }</c> that LMSupply has not yet
    /// defaulted to the profile-based <c>~/.lmsupply</c>, so it reads a different
    /// (empty) directory and reports nothing cached — which wedges the consent modal
    /// permanently. The lifecycle abstraction resolves the default
    /// cache itself, and its <c>Available</c> state is exactly "complete on disk": the
    /// source tries the ONNX sidecar first then falls back to the GGUF cache at the
    /// same directory, and <c>Downloaded</c> additionally requires a
    /// <c>model_manifest.json</c> that GGUF models delete on
    /// completion, so keying off it reads every cached model as missing and
    /// re-triggers the consent modal on every subsequent load — the v0.23.0 regression:
    /// v0.22.x keyed off the standalone manager's presence-only availability check and
    /// never saw it.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="lifecycle"/> is null.</exception>
    public static Func<string, Task<bool>> OfflineProbe(ModelLifecycle lifecycle, ILogger? logger = null)
    {
        // A null lifecycle is rejected when the probe is built, not on its first call.
        ArgumentNullException.ThrowIfNull(lifecycle);
        return async alias =>
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are turned into false below.
                // Any other exception propagates out of the probe.
                var status = await lifecycle.GetStatusAsync("generator", alias).ConfigureAwait(false);
                return status.State == ModelState.Available;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (logger is not null)
                    LogCacheProbeFailed(logger, alias, ex);
                // Without a logger this failure is silent, but the alias still reads as not
                // downloaded.
                return false;
            }
        };
    }

    /// <summary>
    /// Describes a chain entry for the consent payload. The GGUF registry carries
    /// the friendly name and the on-disk size; an ONNX chat variant the registry
    /// does not know still gets consent, just with the raw alias and no size a
    /// human can act on.
    /// </summary>
    public static PendingModelDownload Describe(string alias)
    {
        // An alias the registry cannot resolve gives a payload with a null name and a null size.
        var info = GgufModelRegistry.Resolve(alias);
        return new PendingModelDownload(alias, info?.DisplayName, info?.EstimatedSizeBytes);
    }
}
