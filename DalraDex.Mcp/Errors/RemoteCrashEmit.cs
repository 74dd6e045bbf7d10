namespace DalraDex.Mcp.Errors;

/// <summary>Crash events a host subsystem sends through <see cref="IRemoteCrashSink"/>.</summary>
public static class RemoteCrashEmit
{
    /// <summary>A working-agent run that ended on an exception rather than a judged outcome.</summary>
    public static void EmitAgentExecutionFailed(
        IRemoteCrashSink? sink, string agentId, string executionId, string triggerType, Exception ex) =>
        sink?.Emit(new RemoteCrashEvent(
            Subsystem: "filer-host",
            Kind: "agent-execution-failed",
            Message: ex.GetType().Name + ": " + ex.Message,
            Context: new Dictionary<string, string>
            {
                ["agentId"] = agentId,
                ["executionId"] = executionId,
                ["triggerType"] = triggerType,
            }));
}
