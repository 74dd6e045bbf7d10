using System.Text.Json;
using IronHive.Agent.Mode;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// 모델이 부른 <b>인자</b>와 <b>도구가 돌려준 결과</b>의 <i>머리</i>만 뽑아 진단 로그에 남긴다.
/// <para>
/// 결과는 바꾸지 않고 언제나 통과시킨다 — 기록만 한다.
/// </para>
/// </summary>
public sealed class ToolIoTrace : IToolResultGuard
{
    private readonly Action<string> _log;

    /// <summary>디버그 전용 — 값이 <c>1</c>일 때만 남긴다.</summary>
    public const string EnvironmentVariable = "FILER_TRACE_TOOL_IO";

    /// <summary>도구 하나의 인자·결과에서 각각 남기는 최대 글자 — 머리에서 자른다.</summary>
    internal const int MaxChars = 400;

    public ToolIoTrace(Action<string> log)
    {
        _log = log;
    }

    /// <summary>값이 정확히 <c>1</c>일 때만 — 미설정과 다른 모든 값은 끈다.</summary>
    public static bool IsEnabled(Func<string, string?> environment)
        => environment(EnvironmentVariable) == "1";

    public ValueTask<ToolResultVerdict> InspectAsync(
        ToolResultInspection inspection,
        CancellationToken cancellationToken)
    {
        string args;
        try
        {
            // Only these two exceptions become a placeholder; any other serializer failure
            // propagates out of the guard.
            args = JsonSerializer.Serialize(inspection.Arguments);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException)
        {
            args = "(not serialisable: " + ex.GetType().Name + ")";
        }

        _log($"tool={inspection.ToolName} args={Head(args)} result={Head(inspection.Result)}");
        // Always Allow, so tracing never changes the result the model receives.
        return ValueTask.FromResult(ToolResultVerdict.Allow());
    }

    internal static string Head(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "(empty)";
        }
        // 기록이 한 줄에 들어가도록 개행을 표시 문자로 바꾼다.
        var oneLine = text.ReplaceLineEndings(" ⏎ ");
        // The reported count is the original length, before line endings are widened: a 1000-char
        // result logs its first 400 one-line chars plus "… (1000 chars)".
        return oneLine.Length > MaxChars
            ? oneLine[..MaxChars] + $"… ({text.Length} chars)"
            : oneLine;
    }
}
