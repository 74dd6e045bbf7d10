using System.Text.Json;
using System.Threading.Channels;

namespace DalraDex.Agent.Server;

/// <summary>
/// DI 안의 단일 SSE 참가자. 상한 없는 채널 위에 리더 하나, 쓰기 측은 여럿이다.
/// </summary>
public sealed class ToolInvocationStream : IToolInvocationStream
{
    /// <summary>
    /// Writers never wait and nothing is dropped, so events pile up in memory while the SSE reader
    /// is stalled or absent.
    /// </summary>
    private readonly Channel<ToolInvocationEvent> _channel = Channel.CreateUnbounded<ToolInvocationEvent>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });

    /// <summary>SSE 리더 — 이벤트는 발행 순서 그대로 나간다.</summary>
    public ChannelReader<ToolInvocationEvent> Reader => _channel.Reader;

    /// <summary>발행 측이 도구 호출 이벤트를 넣는 쓰기 쪽.</summary>
    public ChannelWriter<ToolInvocationEvent> Writer => _channel.Writer;
}
