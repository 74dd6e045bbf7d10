namespace DesktopHost.Files;

// The reasons a TrashException carries, by the name callers match on.
public static class TrashReason
{
    /// <summary>
    /// Aliases of TrashException's own constants, so values always compare equal.
    /// </summary>
    public const string NotRecyclable = TrashException.NotRecyclable;
    public const string Refused = TrashException.Refused;
}
