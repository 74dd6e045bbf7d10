/*
 * Wraps a message-processing delegate so that each message starts with fresh per-turn state. Wrap
 * resolves the services once, so every message reuses the same instances, and any unregistered
 * service becomes null and its step is skipped. Scoped then resets the turn state, opens a
 * narration span, passes the inner events through unchanged and closes the span in a finally
 * block.
 */
using System.Runtime.CompilerServices;
using DalraDex.Agent.Narration;
using DalraDex.Agent.Permissions;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// メッセージ 1 件の処理スコープを確立する dispatch wrapper。
/// process を走らせる前に各ターン状態（ターンガード状態、ターン経路状態、ターン保存ファイル、
/// ターン受渡しファイル、ターン write 確認）を Reset し、narration 検出器のメッセージ区間を開始する。
/// 列挙が終わると（中断・例外を含む）narration の区間を閉じる。
/// 各依存は DI から解決し、登録されていないものは飛ばす。
/// </summary>
public static class MessageScope
{
    public static Func<UserMessageRequest, ContextUpdateRequest, CancellationToken,
        IAsyncEnumerable<ServerEvent>> Wrap(
        IServiceProvider services,
        Func<UserMessageRequest, ContextUpdateRequest, CancellationToken,
            IAsyncEnumerable<ServerEvent>> process)
    {
        var narration = services.GetService<NarrationCheckObserver>();
        var guards = services.GetService<TurnGuardState>();
        var routes = services.GetService<TurnRouteState>();
        var saved = services.GetService<RunSavedFiles>();
        var handed = services.GetService<RunHandedFiles>();
        var consent = services.GetService<RequestWriteConsent>();
        // Scoped is an async iterator, so calling the returned delegate does nothing by itself:
        // the resets and BeginMessage run only when the caller starts enumerating.
        return (msg, context, ct) => Scoped(narration, guards, routes, saved, handed, consent,
            process, msg, context, ct);
    }

    private static async IAsyncEnumerable<ServerEvent> Scoped(
        NarrationCheckObserver? narration,
        TurnGuardState? guards,
        TurnRouteState? routes,
        RunSavedFiles? saved,
        RunHandedFiles? handed,
        RequestWriteConsent? consent,
        Func<UserMessageRequest, ContextUpdateRequest, CancellationToken,
            IAsyncEnumerable<ServerEvent>> process,
        UserMessageRequest msg, ContextUpdateRequest context,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Everything is reset before process is called, so the inner pipeline never sees guards,
        // routes, files or consent left over from the previous message.
        guards?.Reset();
        routes?.Reset();
        saved?.Reset();
        handed?.Reset();
        consent?.Reset();
        narration?.BeginMessage();
        try
        {
            await foreach (var e in process(msg, context, ct).WithCancellation(ct))
                yield return e;
        }
        finally
        {
            // This runs on normal completion, on an exception, and when the consumer disposes the
            // enumerator early, so each BeginMessage that ran gets a matching EndMessage.
            narration?.EndMessage();
        }
    }
}
