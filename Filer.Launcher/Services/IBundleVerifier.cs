namespace Filer.Launcher.Services;

/// <summary>
/// Checks the signature of the bundle the updater stages, so a tampered or corrupted
/// staged bundle is caught before the launcher swaps it in and launches it.
/// </summary>
public interface IBundleVerifier
{
    /// <summary>
    /// Verifies the signature of the bundle in the given directory.
    /// </summary>
    /// <param name="bundlePath">
    /// Directory that is expected to contain the staged host binary.
    /// </param>
    /// <returns>Null when the bundle is trusted; otherwise why it was refused.</returns>
    string? Verify(string bundlePath);
}
