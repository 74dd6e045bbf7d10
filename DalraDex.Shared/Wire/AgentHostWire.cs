namespace DalraDex.Wire;

/// <summary>
/// The channel vocabulary an agent run reports through to DalraDex.Host: the
/// <c>/api/agent</c> routes, the outcome labels, and the snapshot label.
///
/// The agent process depends on no DalraDex.Host project, so these live in
/// DalraDex.Rag — the one library the two sides share — each once here.
/// </summary>
public static class AgentHostWire
{
    /// <summary>Base route for server-initiated agent events. The activity and
    /// state channels are per-session: append the session id plus the segment.</summary>
    public const string AgentRoutePrefix = "/api/agent";

    /// <summary>Segment for the terminal outcome channel.</summary>
    public const string OutcomeSegment = "outcome";

    /// <summary>Segment for the agent's own file-version snapshot.</summary>
    public const string SnapshotSegment = "versions/snapshot";

    /// <summary>An agent's session-scoped file-version snapshot channel.</summary>
    public static string SnapshotUrl(string hostUrl, string sessionId) =>
        $"{hostUrl.TrimEnd('/')}{AgentRoutePrefix}/{sessionId}/{SnapshotSegment}";

    /// <summary>An agent's session-scoped terminal outcome channel.</summary>
    public static string OutcomeUrl(string hostUrl, string sessionId) =>
        $"{hostUrl.TrimEnd('/')}{AgentRoutePrefix}/{sessionId}/{OutcomeSegment}";

    /// <summary>The guard stages a verdict carries.</summary>
    public static class GuardStages
    {
        /// <summary>A prepared prompt or caller-supplied system prompt.</summary>
        public const string Input = "input";

        /// <summary>Retrieved knowledge, file content, or tool output.</summary>
        public const string ToolResult = "tool_result";

        /// <summary>A generated model answer.</summary>
        public const string Output = "output";

        /// <summary>The stages a guarded run carries.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            Input, ToolResult, Output
        ];
    }

    /// <summary>The guard verdict values a run reports.</summary>
    public static class GuardVerdicts
    {
        /// <summary>
        /// These strings are wire values the host reads, so renaming one changes what the host
        /// receives. Rank and All must list the same set; a value added here but missing from Rank
        /// ranks as Pass.
        /// </summary>
        public const string Pass = "pass";
        public const string Flagged = "flagged";
        public const string WouldBlock = "would_block";
        public const string Timeout = "timeout";
        public const string Error = "error";

        /// <summary>
        /// The worse of two verdicts, ranked
        /// <see cref="WouldBlock"/> &gt; <see cref="Flagged"/> &gt;
        /// <see cref="Error"/> &gt; <see cref="Timeout"/> &gt;
        /// <see cref="Pass"/>. A verdict outside the known values counts as
        /// <see cref="Pass"/>. The agent lets whichever side's verdict ranks
        /// higher stand, never a raw comparison.
        /// </summary>
        public static string Worse(string a, string b) =>
            Rank(a) >= Rank(b) ? a : b;

        /// <summary>
        /// The switch compares strings exactly and case-sensitively, so "Flagged" or "WOULD_BLOCK"
        /// rank 0 like Pass. Worse keeps its first argument on a tie: Worse("error", "error")
        /// returns the first value, and Worse("unknown", "pass") returns "unknown" because both
        /// rank 0. Worked example: Worse("timeout", "error") is "error" (2 beats 1), and
        /// Worse("flagged", "would_block") is "would_block" (4 beats 3). Merging any verdict with
        /// "pass" therefore keeps the other verdict unless it is unrecognised, in which case the
        /// first argument stands.
        /// </summary>
        private static int Rank(string verdict) => verdict switch
        {
            WouldBlock => 4,
            Flagged => 3,
            Error => 2,
            Timeout => 1,
            _ => 0
        };

        /// <summary>The verdicts a run carries.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            Pass, Flagged, WouldBlock, Timeout, Error
        ];
    }

    /// <summary>Flat field names the host reads off the outcome and snapshot bodies.</summary>
    public static class Field
    {
        /// <summary>Outcome body field: the terminal outcome label.</summary>
        public const string Outcome = "outcome";

        /// <summary>Outcome body field: the detail reason text.</summary>
        public const string Reason = "reason";

        /// <summary>Outcome body field: the comma-separated tool names.</summary>
        public const string ToolNames = "toolNames";

        /// <summary>Guard body field: the finding category.</summary>
        public const string Category = "category";

        /// <summary>Guard body field: the finding detail, a query or URL.</summary>
        public const string Detail = "detail";

        /// <summary>Guard body field: the guard stage.</summary>
        public const string Stage = "stage";

        /// <summary>Outcome body field: the actual provider id, on a reroute.</summary>
        public const string Provider = "provider";

        /// <summary>Outcome body field: the actual model id, on a reroute.</summary>
        public const string Model = "model";
    }

    /// <summary>The terminal outcome labels an agent run reports on its outcome channel.</summary>
    public static class Outcome
    {
        /// <summary>The run produced no answer.</summary>
        public const string Unfulfilled = "unfulfilled";

        /// <summary>A model failure escaped the in-process ladder.</summary>
        public const string AnswerFailed = "answer_failed";

        /// <summary>The model was offered tools but called none.</summary>
        public const string OfferedTools = "offered_tools";

        /// <summary>A tool left a model-facing defensive reason string.</summary>
        public const string DefensiveEvent = "defensive_event";

        /// <summary>The guard flagged or would-have-blocked the run.</summary>
        public const string Guard = "guard";

        /// <summary>The model generated on a peer: the pool contracted its
        /// pool-local binding to a peer-relative one and never landed a call
        /// local, after every local slot was unroutable. Lets the host
        /// annotate the card with the peer's own identity instead of flagging
        /// the peer's gating as a local one — the run worked.</summary>
        public const string Rerouted = "rerouted";
    }

    /// <summary>Snapshot request field names.</summary>
    public static class Snapshot
    {
        /// <summary>The item whose prior content was captured.</summary>
        public const string Path = "path";

        /// <summary>The acting tool.</summary>
        public const string Tool = "tool";

        /// <summary>Whether a version was written.</summary>
        public const string Saved = "saved";

        /// <summary>The version name, when one was written.</summary>
        public const string Version = "version";

        /// <summary>The reason a version was declined.</summary>
        public const string Reason = "reason";
    }
}
