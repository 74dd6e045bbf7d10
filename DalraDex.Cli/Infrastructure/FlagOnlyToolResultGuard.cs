using DalraDex.Agent.Diagnostics;
using DalraDex.Security;
using DalraDex.Wire;
using FluxGuard;
using IronHive.Agent.Mode;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// FluxGuard over each tool result, flag-only: a flagged result raises the turn's guard flag, a guard
/// error or timeout is reported as a defensive event, and the result always reaches the model.
/// </summary>
public sealed class FlagOnlyToolResultGuard(IFluxGuard guard, TurnGuardState state, IDefensiveEventReporter? reporter, Action<string> log)
    : IToolResultGuard
{
    public async ValueTask<ToolResultVerdict> InspectAsync(ToolResultInspection inspection, CancellationToken cancellationToken)
    {
        var verdict = await FluxGuardProbe.RunToolResultAsync(guard, inspection.ToolName, inspection.Result, log, cancellationToken);
        switch (verdict.Kind)
        {
            case AgentHostWire.GuardVerdicts.Flagged or AgentHostWire.GuardVerdicts.WouldBlock:
                // Falls back to the verdict kind so the raised flag always carries some text.
                state.Raise(verdict.Detail ?? verdict.Kind);
                break;
            // The when-clause covers both kinds, so without a reporter an error or timeout is
            // dropped silently.
            case AgentHostWire.GuardVerdicts.Error or AgentHostWire.GuardVerdicts.Timeout when reporter is not null:
                await reporter.ReportAsync(FluxGuardProbe.DefensiveCategory(AgentHostWire.GuardStages.ToolResult), verdict.Detail ?? verdict.Kind, cancellationToken);
                break;
        }
        // Flag-only: every verdict, including a flagged one, lets the result through to the model.
        return ToolResultVerdict.Allow();
    }
}
