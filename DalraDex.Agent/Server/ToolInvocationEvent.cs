using IronHive.Agent.Mode;

namespace DalraDex.Agent.Server;

/// <summary>
/// Agent Mode가 도구 호출마다 발행하는 이벤트. Inspector 스트림으로 나간다.
/// 닫힌 계층 — 이벤트 종류가 늘 때마다 Inspector의 분기도 함께 바뀐다.
/// </summary>
public abstract record ToolInvocationEvent(string CallId, string Tool);

/// <summary>도구 호출이 디스패치된 시점. 인자는 시작 시점에만 아는 값이라 여기에 실린다.</summary>
public sealed record ToolInvocationStarted(string CallId, string Tool, string InputJson) : ToolInvocationEvent(CallId, Tool)
{
    /// <summary>도구 인자의 원문 JSON. 잘리기 전 — 자르는 것은 Inspector가 한다.</summary>
    public string InputJson { get; init; } = InputJson;
}

/// <summary>
/// 도구 호출이 끝난 시점. 성공이든 실패든 한 번.
/// 결과가 없는 채로 시작만 있는 행이 오래 떠 있다면 그것이 곧 멎음을 뜻한다.
/// </summary>
public sealed record ToolInvocationCompleted(
    string CallId,
    string Tool,
    string Output,
    bool IsError,
    long DurationMs,
    string? EndsTurnMessage = null,
    bool StoppedLoop = false,
    ToolCallRefusalKind? Refusal = null,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Stats = null) : ToolInvocationEvent(CallId, Tool)
{
    /// <summary>도구 결과를 문자열로.</summary>
    public string Output { get; init; } = Output;
    /// <summary>
    /// Redeclaring a positional parameter as a property replaces the generated one. This
    /// initializer is what copies the constructor argument, so without it the value stays false.
    /// </summary>
    public bool IsError { get; init; } = IsError;

    /// <summary>도구 호출에 걸린 시간(밀리초).</summary>
    public long DurationMs { get; init; } = DurationMs;

    /// <summary>도구가 턴을 끝내라고 알린 경우의 메시지.</summary>
    public string? EndsTurnMessage { get; init; } = EndsTurnMessage;

    /// <summary>이 호출에서 도구 호출 루프가 멈췄는지.</summary>
    public bool StoppedLoop { get; init; } = StoppedLoop;

    /// <summary>호출이 거부된 경우 그 종류.</summary>
    public ToolCallRefusalKind? Refusal { get; init; } = Refusal;

    /// <summary>도구가 보고한 <c>stats</c> 값.</summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Stats { get; init; } = Stats;
}
