using System;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Resume 一覧用のサマリ DTO。Host 2026-04-26 spec の
/// <c>GET /api/v1/sessions?order=last_modified</c> レスポンスと同一の
/// camelCase ワイヤ形式を生成する。
/// </summary>
/// <param name="Id">セッションキー (<c>chat/sessions/{Id}.json</c>)。</param>
/// <param name="Title">セッションタイトル。</param>
/// <param name="CreatedAt">セッション作成時刻 (UTC)。</param>
/// <param name="MessageCount">ユーザー発話回数 (Host <c>MessageCount</c> と意味を揃える)。</param>
/// <param name="WorkingPath">工作ディレクトリ絶対パス (空文字なら無し)。</param>
/// <param name="ChannelId">チャネル ID。</param>
public record SessionSummaryDto(
    string Id,
    string Title,
    DateTimeOffset CreatedAt,
    int MessageCount,
    string WorkingPath,
    string ChannelId);
