namespace Filer.Launcher.Models;

/// <summary>
/// The outcome of the launcher's probe for the installed desktop host. This type lives in a
/// Windows-neutral assembly so its tests run on every platform: the probe that produces
/// the value is Windows-specific, the value itself is not.
/// </summary>
public enum RuntimeLookup
{
    /// <summary>No runtime candidate existed at any known location.</summary>
    None,

    /// <summary>A usable runtime candidate was found.</summary>
    Found,

    /// <summary>
    /// Runtime candidates existed but none was usable. Carries no resolved runtime path and
    /// must not be conflated with <see cref="None"/> — no installed runtime and a broken
    /// one are different facts.
    /// </summary>
    Unusable,
}
