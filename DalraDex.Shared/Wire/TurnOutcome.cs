namespace DalraDex.Wire;

/// <summary>
/// The closed set of verified-outcome reason codes the classifier produces.
///
/// Named here because a bare string compiles equally well wrong: a misspelled code still fills
/// <c>outcome.reason</c> and nothing errors.
/// </summary>
public static class TurnOutcomeReasons
{
    /// <summary>
    /// Each code's value is what outcome.reason carries. All is written out by hand, so a new
    /// constant counts as a listed code only once it is added to All as well.
    /// </summary>
    public static class Unfulfilled
    {
        public const string WriteRetryExhausted = "write_retry_exhausted";
        public const string UnansweredRetryExhausted = "unanswered_retry_exhausted";
        public const string TriggerStalledRetryExhausted = "trigger_stalled_retry_exhausted";
        public const string ThinkingOnly = "thinking_only";
        public const string ToolOnly = "tool_only";
        public const string PluginToolsUnavailable = "plugin_tools_unavailable";
        public const string InputBlocked = "input_blocked";
        public const string LocalModelUnavailable = "local_model_unavailable";
        public const string ContextOverflow = "context_overflow";
        public const string StepLimitReached = "step_limit_reached";
        public const string RuleOutputMissing = "rule_output_missing";
        public const string OutwardNotDelivered = "outward_not_delivered";
        /// <summary>A routing plugin's capability called for delivery but the plugin could not be installed.</summary>
        public const string PluginNotInstalled = "plugin_not_installed";
        /// <summary>The turn owed a human answer and ended without posting one.</summary>
        public const string ReplyNotSent = "reply_not_sent";
        /// <summary>
        /// The tool loop ran its budget while still calling tools — the work did not stop, it was stopped.
        /// Distinct from <see cref="UnansweredRetryExhausted"/>, which is about the user being left unanswered:
        /// a rule can post a legitimate reply while its own operation is left unfinished.
        /// </summary>
        public const string ToolLoopStopped = "tool_loop_stopped";

        /// <summary>Every code an <c>outcome:unfulfilled</c> event may carry, in declaration order.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            WriteRetryExhausted,
            UnansweredRetryExhausted,
            TriggerStalledRetryExhausted,
            ThinkingOnly,
            ToolOnly,
            PluginToolsUnavailable,
            InputBlocked,
            LocalModelUnavailable,
            ContextOverflow,
            StepLimitReached,
            RuleOutputMissing,
            OutwardNotDelivered,
            PluginNotInstalled,
            ReplyNotSent,
            ToolLoopStopped,
        ];
    }

    /// <summary>
    /// Kept apart from Unfulfilled, so its code never appears in Unfulfilled.All.
    /// </summary>
    public static class AnswerFailed
    {
        public const string LeakedToolCallMarkup = "leaked_tool_call_markup";
    }
}
