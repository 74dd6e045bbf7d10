namespace DalraDex.Wire;

/// <summary>
/// Keys carried on tool results.
/// </summary>
public static class ToolResultWire
{
    /// <summary>
    /// These strings are carried as keys, so changing a value changes the wire.
    /// </summary>
    public const string EndsTurnKey = "endsTurn";
    public const string SavedFilesMetaKey = "filer.savedFiles";
}
