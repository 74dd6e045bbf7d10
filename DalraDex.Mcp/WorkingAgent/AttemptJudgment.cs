namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// What one correction attempt produced, judged against that attempt's own claims:
/// the outputs that landed, the expected outputs still missing, and the attempt's settled
/// <see cref="AgentExecutionStatus"/> in <c>Outcome</c>. The members are not mutually
/// exclusive — <c>UnfulfilledReason</c> and <c>AnswerWarning</c> can both be non-null.
/// </summary>
internal sealed record AttemptJudgment(
    IReadOnlyList<string> Landed,
    IReadOnlyList<string> MissingOutputs,
    string? UnfulfilledReason,
    string? StoppedAfterOutputs,
    string? AnswerWarning,
    AgentExecutionStatus Outcome)
{
    /// <summary>
    /// Judges one attempt. <paramref name="carriedWrites"/> = outputs carried from earlier
    /// attempts (empty on the first attempt); <paramref name="turnWrites"/> = this attempt's
    /// write effects. Landed is the union of both; missing is computed over that union.
    /// </summary>
    public static AttemptJudgment Of(
        IReadOnlyList<string> carriedWrites,
        IEnumerable<DalraDex.Mcp.WorkingAgent.Pipeline.FsWriteEffect> turnWrites,
        DateTime attemptStartedUtc,
        IReadOnlyList<AgentTriggerService.ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string> replyTools,
        IReadOnlyCollection<string> toolsCalled,
        IReadOnlyList<string> succeededTools,
        bool hadLlmError,
        string? reportedUnfulfilledReason,
        string? answerFailedReason,
        bool retryLeft)
    {
        // Earlier attempts' outputs are unioned in, so an output written by an earlier attempt
        // still counts as landed on a retry that did not rewrite it.
        var landed = AgentTriggerService.UnionPaths(
            carriedWrites, AgentTriggerService.LandedWritePaths(turnWrites, attemptStartedUtc));
        // Missing is checked against the union, not this turn's writes alone, so an output that
        // landed earlier is not reported missing again.
        var missing = AgentTriggerService.MissingRuleOutputs(expectedOutputs, landed, attemptStartedUtc);
        var replyMissing = AgentTriggerService.ReplyMissing(replyTools, toolsCalled);
        // The reason and the stopped-after text below take the same five inputs, so both describe
        // the same facts about this attempt.
        var unfulfilled = AgentTriggerService.UnfulfilledReasonFor(
            reportedUnfulfilledReason, hadLlmError, missing, replyMissing, expectedOutputs.Count);
        var stoppedAfter = AgentTriggerService.StoppedAfterDeclaredWork(
            reportedUnfulfilledReason, hadLlmError, missing, replyMissing, expectedOutputs.Count);
        // An answer-stage warning exists only after an LLM error. Otherwise it stays null even
        // when answerFailedReason is set.
        var answerWarning = hadLlmError
            ? AgentTriggerService.AnswerStageWarning(
                answerFailedReason, landed.Count, succeededTools, retryLeft)
            : null;
        // Outcome is computed last, from the already settled error flag, warning and unfulfilled
        // reason, so it cannot disagree with the members it is stored beside.
        return new AttemptJudgment(landed, missing, unfulfilled, stoppedAfter, answerWarning,
            AgentTriggerService.AttemptOutcome(hadLlmError, answerWarning, unfulfilled));
    }

    /// <summary>
    /// The user-facing failure text for an <c>Unfulfilled</c> or <c>Failed</c> outcome;
    /// null for any other outcome.
    /// </summary>
    public static string? FailureMessage(
        AgentExecutionStatus outcome,
        string? relayFailure,
        string? unfulfilledReason,
        IReadOnlyList<string> missingOutputs,
        bool fileTriggered,
        TrustSettings trust,
        bool writeUnanswered,
        string? answerFailedReason,
        string? turnErrorMessage) =>
        outcome switch
        {
            AgentExecutionStatus.Unfulfilled => relayFailure is not null
                ? RunOutcomeMessages.ReplyNotDelivered(relayFailure)
                : unfulfilledReason == "rule_output_missing"
                    ? AgentTriggerService.OutputMissingWarning(
                        missingOutputs,
                        fileTriggered,
                        AgentTriggerService.OutputBlockFor(trust, writeUnanswered))
                    : RunOutcomeMessages.Unfulfilled(unfulfilledReason),
            AgentExecutionStatus.Failed => AgentTriggerService.FailureMessageFor(answerFailedReason, turnErrorMessage),
            _ => null,
        };
}
