namespace DalraDex.Mcp.WorkingAgent.Pipeline;

using System.Collections.Generic;

/// <summary>
/// Record equality compares RuleLineage through the list's own Equals, so two origins holding equal
/// rule sequences in separate list instances may still compare unequal.
/// </summary>
public sealed record PipelineEventOrigin(
    PipelineEventOriginKind Kind,
    string? ParentEventId = null,
    string? SessionId = null,
    int Depth = 0,
    string? ChannelId = null,
    string? SourcePlugin = null,
    string? MessageId = null,
    // The cascade's originating agent, when known; null otherwise.
    string? RootAgentId = null,
    // Arrival time of the event that started the chain this cascade extends;
    // null when there is none.
    System.DateTimeOffset? ChainStartedAtUtc = null,
    // The upstream rule sequence behind this cascade edge, outermost first;
    // null when the caller does not carry it.
    IReadOnlyList<string>? RuleLineage = null,
    // The file that elicited this event; null where no file is involved.
    string? Item = null)
{
    /// <summary>
    /// Shared instances with only Kind set, Depth 0 and every other member null; init-only members
    /// keep them from being altered, so derive variants with a with-expression.
    /// </summary>
    public static PipelineEventOrigin Unknown { get; } = new(PipelineEventOriginKind.Unknown);
    public static PipelineEventOrigin User { get; } = new(PipelineEventOriginKind.User);

    /// <summary>
    /// Factory for a <see cref="PipelineEventOriginKind.Cascade"/> origin.
    /// <para><paramref name="rootAgentId"/>, <paramref name="chainStartedAtUtc"/>,
    /// <paramref name="ruleLineage"/> and <paramref name="item"/> are optional and
    /// carried onto the origin unchanged.</para>
    /// </summary>
    public static PipelineEventOrigin Cascade(
        string parentEventId,
        string sessionId,
        int depth,
        string? rootAgentId = null,
        DateTimeOffset? chainStartedAtUtc = null,
        IReadOnlyList<string>? ruleLineage = null,
        string? item = null) =>
        new(
            Kind: PipelineEventOriginKind.Cascade,
            ParentEventId: parentEventId,
            SessionId: sessionId,
            Depth: depth,
            RootAgentId: rootAgentId,
            ChainStartedAtUtc: chainStartedAtUtc,
            RuleLineage: ruleLineage,
            Item: item);

    /// <summary>
    /// Leaves ParentEventId, SessionId and the cascade-only members null; depth starts at 0 unless
    /// the caller passes one.
    /// </summary>
    public static PipelineEventOrigin Inbound(
        string channelId,
        string sourcePlugin,
        string messageId,
        int depth = 0) =>
        new(
            Kind: PipelineEventOriginKind.Inbound,
            ChannelId: channelId,
            SourcePlugin: sourcePlugin,
            MessageId: messageId,
            Depth: depth);
}
