/*
 * Lets an agent read, trigger and clear a shared EmergencyStop, answering every call with a
 * readable sentence rather than an exception. Each of the two changing methods first reads
 * IsTriggered and returns early when the state already matches the request, so Trigger and Reset
 * are called only on a real change of state.
 */
using System.ComponentModel;

using SystemHarness;

namespace DalraDex.Agent.Tools;

/// <summary>Agent-facing safety tools for emergency stop control.</summary>
public sealed class SafetyTools(EmergencyStop emergencyStop)
{
    /// <summary>
    /// The class keeps no flag of its own, so GetSafetyStatus reports whatever state this injected
    /// instance holds, including triggers and resets made through the same object elsewhere.
    /// </summary>
    private readonly EmergencyStop _emergencyStop = emergencyStop;

    /// <summary>Reports current safety/emergency-stop state.</summary>
    [Description(
        "Get the current safety status of the agent session. " +
        "Reports whether an emergency stop is active or whether operations can proceed normally.")]
    public string GetSafetyStatus()
    {
        if (_emergencyStop.IsTriggered)
        {
            return "Safety status: STOPPED — Emergency stop is active. Call ResumeOperations to re-enable operations.";
        }

        return "Safety status: NORMAL — No emergency stop active. Operations can proceed.";
    }

    /// <summary>Triggers an emergency stop.</summary>
    [Description(
        "Trigger an emergency stop to cancel all ongoing agent operations. " +
        "Use this when an operation must be halted immediately (e.g., accidental destructive command). " +
        "After triggering, call ResumeOperations to restore normal operation.")]
    public string TriggerEmergencyStop()
    {
        if (_emergencyStop.IsTriggered)
        {
            return "Emergency stop is already active.";
        }

        // The stop is attributed to EmergencyStopSource.Agent, marking it as raised through this
        // tool.
        _emergencyStop.Trigger(EmergencyStopSource.Agent);
        return "Emergency stop triggered. All ongoing operations have been signalled to cancel. " +
               "Call ResumeOperations when ready to proceed.";
    }

    /// <summary>Resets the emergency-stop state.</summary>
    [Description(
        "Resume normal operations after an emergency stop. " +
        "This resets the cancellation token so new operations can proceed. " +
        "Previously cancelled operations are not automatically retried.")]
    public string ResumeOperations()
    {
        if (!_emergencyStop.IsTriggered)
        {
            return "No emergency stop is active. Operations are already running normally.";
        }

        // Reached only while a stop is active, so a second ResumeOperations call returns the no-op
        // message instead.
        _emergencyStop.Reset();
        return "Emergency stop cleared. Operations can now proceed normally.";
    }
}
