namespace Filer.Launcher.UI;

/// <summary>
/// The splash the launcher shows while it swaps, fetches or recovers.
/// </summary>
/// <remarks>
/// Progress is a <b>phase label + optional percent</b>, set via the <i>thread-safe</i>
/// <see cref="UpdateStatus"/>: the implementation marshals its own work to the splash's
/// UI thread, so callers never Invoke.
/// </remarks>
internal interface ISplash
{
    /// <summary>
    /// Updates the displayed phase label and optional percent. Thread-safe: implementations
    /// marshal their own work to the splash's UI thread, so callers never Invoke.
    /// </summary>
    /// <param name="phase">The phase label.</param>
    /// <param name="percent">Optional 0–100 progress; null for an indeterminate/phase-only display.</param>
    /// <param name="detail">Optional sub-line shown under the phase label.</param>
    void UpdateStatus(string phase, int? percent, string? detail = null);

    /// <summary>
    /// Closes the splash.
    /// </summary>
    void Close();
}
