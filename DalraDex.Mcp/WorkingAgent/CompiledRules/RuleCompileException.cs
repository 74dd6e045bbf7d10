namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Thrown when a folder's rules fail to compile; carries every error that was found.
/// </summary>
public sealed class RuleCompileException : Exception
{
    public IReadOnlyList<string> Errors { get; }

    public RuleCompileException(IReadOnlyList<string> errors)
        : base("Rule compilation failed: " + string.Join("; ", errors))
    {
        Errors = errors;
    }
}
