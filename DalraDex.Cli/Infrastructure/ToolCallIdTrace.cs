using System.Linq;
using IronHive.Agent.Invocation;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// 모델이 <b>자기 도구를 부르는 방식</b>을 남긴다.
/// <see cref="ToolIoTrace"/>가 <i>무엇을 불렀나·무엇이 돌아왔나</i>를 남긴다면, 이 층은
/// <b>호출들 사이 관계</b>를 남긴다: 맥락에 앞선 호출이 몇 개인가, 같은 호출 id가 앞서 나왔는가,
/// 그리고 맥락에 결과가 몇 개 있는가다.
/// <para>
/// 이 층은 <b>기록만 하고 손대지 않는다</b> — 호출은 그대로 다음 단계로 넘긴다.
/// </para>
/// </summary>
public sealed class ToolCallIdTrace : IToolInvocationMiddleware
{
    private readonly Action<string> _log;

    public ToolCallIdTrace(Action<string> log)
    {
        _log = log;
    }

    public ValueTask<object?> InvokeAsync(
        Microsoft.Extensions.AI.FunctionInvocationContext context,
        ToolInvocationNext next,
        CancellationToken cancellationToken)
    {
        var callId = context.CallContent?.CallId;

        // 맥락에는 지금 이 호출도 실려 있으므로, 앞선 것을 셀 때는 하나를 뺀다.
        var earlierCalls = context.Messages
            .SelectMany(m => m.Contents)
            .OfType<Microsoft.Extensions.AI.FunctionCallContent>()
            .ToList();
        // The minus one assumes the current call is among those counted; if it is not, this reads
        // -1. A null callId matches every earlier call whose id is also null.
        var sameIdEarlier = earlierCalls.Count(c => c.CallId == callId) - 1;

        var resultsInContext = context.Messages
            .SelectMany(m => m.Contents)
            .OfType<Microsoft.Extensions.AI.FunctionResultContent>()
            .Count();

        _log($"call tool={context.Function.Name} callId={callId ?? "(none)"} "
            + $"earlierCalls={earlierCalls.Count - 1} sameIdEarlier={sameIdEarlier} results={resultsInContext}");

        // Logging runs before next, so the line is written even if the tool later throws.
        return next(context, cancellationToken);
    }
}
