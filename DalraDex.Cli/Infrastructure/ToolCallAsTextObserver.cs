using System.Linq;
using System.Text;
using DalraDex.Agent.Tools;
using DalraDex.Agent.Diagnostics;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// 본문으로 새어나온 도구 호출 — 그 과정을 <b>본다</b>.
/// <para>
/// 응답 본문에 도구 호출이 글로 적혀 나오면 stderr에 한 줄을 남기고, 보고기가 있으면
/// <see cref="ReportCategory"/> 범주로 사건을 보고한다. 응답은 바꾸지 않는다.
/// </para>
/// </summary>
/// <remarks>
/// 안쪽 클라이언트의 예외를 <b>잡지 않는다</b> — 관측만 한다.
/// </remarks>
internal sealed class ToolCallAsTextObserver : DelegatingChatClient
{
    internal const string ReportCategory = "tool_call_as_text";

    private readonly IDefensiveEventReporter? _reporter;
    private readonly Action<string> _write;

    public ToolCallAsTextObserver(
        IChatClient inner,
        IDefensiveEventReporter? reporter = null,
        Action<string>? write = null)
        : base(inner)
    {
        _reporter = reporter;
        // Defaults to stderr, so diagnostics never mix with data on stdout.
        _write = write ?? (line => Console.Error.WriteLine(line));
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        // Checks the text of every message; the response itself is returned unchanged.
        if (LeakedToolCallRetryClient.IsLeak(response.Messages.SelectMany(static m => m.Contents)))
        {
            // The finish reason is passed on as its string value, or null when the response has
            // none.
            await ReportAsync(options, response.FinishReason?.Value, cancellationToken).ConfigureAwait(false);
        }
        return response;
    }

    /// <remarks>
    /// 스트림은 <b>가로채지 않고 흘린다</b>. 조각마다 본문을 모으고 조각 개수를 세며,
    /// 스트림이 끝난 뒤 본문에 새어나온 호출이 있으면 보고한다.
    /// </remarks>
    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var text = new StringBuilder();
        var pieces = 0;
        string? finishReason = null;
        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken)
                           .ConfigureAwait(false))
        {
            // Only the last finish reason seen is kept.
            if (update.FinishReason is { } reason)
            {
                // 끝난 이유는 <b>한 번만</b> 내보내므로 마지막 것이 곧 끝이다.
                finishReason = reason.Value;
            }
            // Count is also handed the builder, which collects the text; pieces sums the calls it
            // counts. A report needs zero calls and a leaked template in that text.
            pieces += LeakedToolCallRetryClient.Count(update.Contents, text).Calls;
            yield return update;
        }
        // Checked only after the last update was yielded, so the caller already has the whole
        // stream when a report is made.
        if (pieces == 0 && LeakedToolCall.ContainsLeakedTemplate(text.ToString()))
        {
            await ReportAsync(options, finishReason, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// 보고의 <b>두 마디</b>. ① stderr 줄. ② 보고기가 있으면 사건 — 도구가 제공되었는지와 끝난 이유를 담는다.
    /// </remarks>
    private async Task ReportAsync(ChatOptions? options, string? finishReason, CancellationToken ct)
    {
        // True only when options.Tools holds at least one AIFunctionDeclaration; null options or
        // null Tools give false.
        var toolsOffered = options?.Tools?.Any(static t => t is AIFunctionDeclaration) == true;

        // Example payload: "tools_offered=true finish=stop"; "n/a" when no finish reason came.
        var payload = $"tools_offered={(toolsOffered ? "true" : "false")} finish={finishReason ?? "n/a"}";

        // A closed or failing stderr must not end the turn.
        try
        {
            _write($"[dalradex:INFO] the model wrote a tool call as text ({payload})");
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }

        if (_reporter is null)
        {
            return;
        }
        try
        {
            // Cancellation still propagates; any other reporter failure becomes one WARN line.
            await _reporter.ReportAsync(ReportCategory, payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 보고 실패가 턴을 깨트려서는 안 된다.
            try { _write($"[dalradex:WARN] tool_call_as_text report failed: {ex.GetType().Name}"); } catch (IOException) { } catch (ObjectDisposedException) { }
        }
    }
}
