/*
 * Six rule compile outcomes; Compiled is zero, the default for an unset value.
 */
namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

public enum RuleCompileOutcome
{
    Compiled,
    Refused,
    Failed,
    TimedOut,
    Unavailable,
    TableUnreadable,
}
