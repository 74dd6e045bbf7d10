using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>What a swap or a rollback of the app bundle came to.</summary>
public sealed record BundleSwapOutcome(BundleSwapResult Result, string? Detail = null)
{
    public bool Succeeded => Result == BundleSwapResult.Swapped;
}

/// <summary>
/// Swaps whole app bundles on disk with directory moves: the running bundle goes aside as the
/// previous one, the staged bundle takes its place. Between the two moves the bundle is absent;
/// <see cref="RecoverIfInterrupted"/> puts the previous one back after a stop there.
/// </summary>
public sealed class BundleSwap(ILogger? logger)
{
    /// <summary>True when the bundle was missing and the previous one was moved back.</summary>
    public bool RecoverIfInterrupted(string appRoot, string previous)
    {
        if (Directory.Exists(appRoot) || !Directory.Exists(previous))
            return false;
        Directory.Move(previous, appRoot);
        logger?.LogWarning("Recovered {App} from {Previous} after an interrupted swap", appRoot, previous);
        return true;
    }

    /// <summary>Verifies the staged bundle, keeps the running one as the previous and moves the staged one in.</summary>
    public BundleSwapOutcome Apply(string appRoot, string staged, string previous, Func<string, string?> verify)
    {
        if (verify(staged) is { } refusal)
            return new BundleSwapOutcome(BundleSwapResult.VerificationFailed, refusal);
        Discard(previous);
        return Exchange(appRoot, staged, previous);
    }

    /// <summary>Puts the previous bundle back in place of the running one, which is discarded.</summary>
    public BundleSwapOutcome Rollback(string appRoot, string previous)
    {
        if (!Directory.Exists(previous))
            return new BundleSwapOutcome(BundleSwapResult.NoPreviousBundle, "no previous bundle is kept");
        var failed = previous + ".failed";
        Discard(failed);
        var outcome = Exchange(appRoot, previous, failed);
        if (outcome.Succeeded) Discard(failed);
        return outcome;
    }

    /// <summary>Removes a kept bundle; best-effort.</summary>
    public static void Discard(string previous)
    {
        try
        {
            if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>appRoot → aside, incoming → appRoot; on a failure the one set aside is moved back.</summary>
    private BundleSwapOutcome Exchange(string appRoot, string incoming, string aside)
    {
        try
        {
            Directory.Move(appRoot, aside);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new BundleSwapOutcome(BundleSwapResult.FailedRestored, ex.Message);
        }
        try
        {
            Directory.Move(incoming, appRoot);
            logger?.LogInformation("Bundle {Incoming} moved in at {App}", incoming, appRoot);
            return new BundleSwapOutcome(BundleSwapResult.Swapped);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                Directory.Move(aside, appRoot);
                return new BundleSwapOutcome(BundleSwapResult.FailedRestored, ex.Message);
            }
            catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
            {
                return new BundleSwapOutcome(BundleSwapResult.FailedNotRestored, ex.Message + "; " + restore.Message);
            }
        }
    }
}
