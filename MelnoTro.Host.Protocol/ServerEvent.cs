using System.Collections.Generic;
using System.Text.Json;

namespace MelnoTro.Host.Protocol;

/// <summary>
/// 某个会话的分页历史：响应返回条目 + 下一个游标。
/// </summary>
public record SessionPageEvent(
    string Id,
    string SessionId,
    IReadOnlyList<SessionEntryItem> Entries,
    string? NextCursor
) : ServerEvent;

/// <summary>
/// 会话页面里的单条条目：kind 区分条目类型（文字、工具调用、工具结果）。
/// </summary>
public record SessionEntryItem(
    string Kind,
    string? Text = null,
    string? Tool = null,
    JsonElement? Input = null,
    string? CallId = null,
    bool? IsError = null
);
