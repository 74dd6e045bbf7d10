namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// FallbackProviderClient가 폴백·재시도 이벤트를 방출할 때, CLI 인프라 계층에서
/// 실제 처리자(스트림에 전달하거나 인메모리에 쌓거나 아무 것도 안 함)로 전환해 주는 라우터입니다.
/// <para>
/// 기본 처리자는 null(조용히 무시)이며, <see cref="SetSink"/>로 교체합니다.
/// </para>
/// </summary>
public sealed class FallbackEventDispatcher : IProgress<FallbackEvent>
{
    private Action<FallbackEvent>? _sink;

    /// <summary>처리자를 교체합니다. null이면 이벤트를 조용히 무시합니다.</summary>
    public void SetSink(Action<FallbackEvent>? sink) => _sink = sink;

    /// <summary>
    /// The field is read once, so a concurrent SetSink(null) cannot throw here; without a sink,
    /// events are dropped.
    /// </summary>
    public void Report(FallbackEvent value) => _sink?.Invoke(value);
}
