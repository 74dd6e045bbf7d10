namespace Filer.Launcher.Services;

/// <summary>
/// The outcome of swapping a staged bundle in place of the current one.
/// </summary>
public enum BundleSwapResult
{
    /// <summary>The staged bundle was swapped in.</summary>
    Swapped,

    /// <summary>The staged bundle failed verification and was not swapped in.</summary>
    VerificationFailed,

    /// <summary>The swap failed and the previous bundle was restored.</summary>
    FailedRestored,

    /// <summary>The swap failed and the previous bundle could not be restored.</summary>
    FailedNotRestored,

    /// <summary>There was no previous bundle to fall back to.</summary>
    NoPreviousBundle,
}
