namespace DalraDex.Wire;

/// <summary>One problem skill discovery found with a skill folder, carried beside the skills it did list.</summary>
public sealed record SkillListDiagnostic
{
    /// <summary>
    /// The defaults keep Code, Severity and Message non-null when omitted; only Path may be null.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public string? Path { get; init; }
    public string Message { get; init; } = string.Empty;
}
