/*
 * Internal metadata key strings for tool hints, grouped under retrieval and invocation prefixes.
 */
namespace DalraDex.Mcp.Tools;

internal static class ToolHintMeta
{
    public const string AliasesKey = "ironhive.retrieval.aliases";
    public const string CompanionsKey = "ironhive.retrieval.companions";
    public const string TargetArgumentsKey = "ironhive.invocation.target";
}
