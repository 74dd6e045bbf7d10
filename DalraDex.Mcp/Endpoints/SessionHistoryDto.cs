namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// セッション履歴返却用の read-only DTO 群。
/// </summary>
/// <param name="Role">メッセージの role (<c>"user"</c> / <c>"assistant"</c> / <c>"system"</c>)。</param>
/// <param name="Content">本文。</param>
/// <param name="Model">使用モデル (存在する場合)。</param>
/// <remarks>
/// 内部記録用フィールド (<c>Id</c> / <c>IsMaintenance</c> / <c>ToolCalls</c> /
/// <c>ThoughtTexts</c> 等) は Host wire に未到達のため含めない。
/// </remarks>
public record HistoryMessageDto(
    string Role,
    string Content,
    HistoryModelDto? Model = null);

/// <summary>
/// メッセージに紐付いた LLM モデル情報。
/// </summary>
/// <param name="Provider">プロバイダ名。</param>
/// <param name="ModelId">モデル ID。</param>
public record HistoryModelDto(
    string Provider,
    string ModelId);
