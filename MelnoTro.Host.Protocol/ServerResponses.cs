/*
 * SessionListEvent is a server event carrying a list of session summaries and an optional
 * NextCursor string. Each summary gives a session's timestamps, status, model, message count and
 * preview text.
 */
using System.Text.Json.Serialization;

namespace MelnoTro.Host.Protocol;

public record SessionListEvent(
    string? Id, IReadOnlyList<SessionSummaryItem> Sessions, string? NextCursor) : ServerEvent;

public record SessionSummaryItem(
    string Id, DateTimeOffset StartedAt, DateTimeOffset LastActiveAt, string Status, string Model,
    int MessageCount, string Preview);
