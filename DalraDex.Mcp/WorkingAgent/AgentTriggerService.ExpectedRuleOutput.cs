using System.Text.Json;
using DalraDex.Mcp;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Agent trigger service that matches trigger events against compiled rules and dispatches agent runs.
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// One output a rule matched on disk must have — the expected side of the post-run output-watch
    /// comparison, with <c>{date}</c> already resolved against the trigger instant.
    /// </summary>
    internal readonly record struct ExpectedRuleOutput(
        string RuleId,
        string ResolvedPath,
        string? AlternativeGroup = null,
        bool Optional = false);
}
