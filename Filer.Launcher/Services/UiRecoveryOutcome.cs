namespace Filer.Launcher.Services;

/// <summary>
/// The result of the UI-recovery pass the launcher runs: check for a discoverable
/// WebView2 runtime, and reinstall it when it is missing.
/// </summary>
public enum UiRecoveryOutcome
{
    /// <summary>The runtime was already discoverable — no recovery needed.</summary>
    NotNeeded,

    /// <summary>The runtime was missing but was reinstalled successfully.</summary>
    Recovered,

    /// <summary>The runtime was missing and recovery did not restore it.</summary>
    RecoveryFailed,
}
