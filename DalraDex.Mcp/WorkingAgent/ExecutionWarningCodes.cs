/*
 * Five snake_case string constants used as execution warning codes; changing a value changes the
 * code text wherever the constant is referenced.
 */
namespace DalraDex.Mcp.WorkingAgent;

public static class ExecutionWarningCodes
{
    public const string AnswerFailed = "answer_failed";
    public const string ExternalUnanswered = "external_unanswered";
    public const string FactMismatch = "fact_mismatch";
    public const string StepLimitAfterOutputs = "step_limit_after_outputs";
    public const string LoopStopAfterOutputs = "loop_stop_after_outputs";
}
