namespace DalraDex.Wire;

/// <summary>
/// Metadata-key contract for tool results.
/// </summary>
public static class ToolResultWire
{
    /// <summary>Metadata flag that ends the current agent loop turn.</summary>
    public const string EndsTurnKey = "endsTurn";

    /// <summary>Metadata key for the list of file names saved by a tool.</summary>
    public const string SavedFilesMetaKey = "filer.savedFiles";
}
