/*
 * Records reporting progress of a plan identified by PlanId: one step starting, one step finishing
 * with success and summary, and the whole plan finishing.
 */
namespace MelnoTro.Host.Protocol;

public record PlanStepStartedServerEvent(string PlanId, int StepIndex, string Description) : ServerEvent;
public record PlanStepCompletedServerEvent(string PlanId, int StepIndex, bool Success, string Summary) : ServerEvent;
public record PlanCompletedServerEvent(string PlanId, bool Success, string Summary) : ServerEvent;
