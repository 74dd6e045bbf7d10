namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// A difference between a recorded fact about a file and the value that was written for it.
/// </summary>
public sealed record FactMismatch(string File, string Fact, string Recorded, string Written)
{
    /// <summary>
    /// Names of the facts that are recorded.
    /// </summary>
    public const string DateTaken = "date_taken";

    /// <summary>
    /// The second recorded fact name; the summary on DateTaken covers both constants.
    /// </summary>
    public const string Location = "location";

    /// <summary>
    /// The most mismatches allowed in one run.
    /// </summary>
    public const int MaxPerRun = 20;
}
