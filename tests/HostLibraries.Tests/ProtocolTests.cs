using System.Text.Json;
using MelnoTro.Host.Protocol;

namespace HostLibraries.Tests;

public sealed class ProtocolTests
{
    // The options both ends use: AgentEndpoints reads events and writes requests with them.
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    public static TheoryData<ServerEvent, string> Events => new()
    {
        { new SessionStartedEvent("s1"), "session_started" },
        { new TextDeltaEvent("Hello"), "text_delta" },
        { new ThinkingDeltaEvent("let me see"), "thinking_delta" },
        { new AddendumEvent("2 files were skipped"), "addendum" },
        { new ToolStartEvent("WriteFile", Json("""{"path":"a.txt"}"""), "call-1"), "tool_start" },
        { new ToolEndEvent("WriteFile", false, "refused", "call-1") { Refusal = "denied", Stats = new Dictionary<string, JsonElement> { ["bytes"] = Json("12") } }, "tool_end" },
        { new HitlRequestEvent("h1", "modify", "/work/a.txt", "Write a.txt"), "hitl_request" },
        { new TurnEndEvent(1234) { StopReason = "cancelled" }, "turn_end" },
        { new ErrorEvent("The AI provider took too long") { Code = "timeout" }, "error" },
        { new FallbackServerEvent("fallback", 0, 2, "rate_limited", "429", 1, 3), "fallback" },
    };

    public static TheoryData<ServerRequest, string> Requests => new()
    {
        { new UserMessageRequest("hi", "local:auto", new TurnOptions(["ReadFile"], "only", "be brief")), "user_message" },
        { new CancelRequest(), "cancel" },
        { new HitlResponseRequest(true, "approved by user", "h1"), "hitl_response" },
        { new ContextUpdateRequest("/work", ["a.txt"]), "context_update" },
        { new ShutdownRequest(), "shutdown" },
    };

    [Theory]
    [MemberData(nameof(Events))]
    public void Each_event_the_agent_posts_reads_back_on_the_host_as_the_same_kind_with_the_same_fields(ServerEvent sent, string kind)
    {
        var json = JsonSerializer.Serialize(sent, Wire);
        Assert.StartsWith($$"""{"type":"{{kind}}",""", json);

        var read = JsonSerializer.Deserialize<ServerEvent>(json, Wire);

        Assert.IsType(sent.GetType(), read);
        Assert.Equal(json, JsonSerializer.Serialize(read, Wire));
        if (read is ToolStartEvent start)
            Assert.Equal("call-1", start.CallId);
    }

    [Theory]
    [MemberData(nameof(Requests))]
    public void Each_request_the_host_sends_reads_back_on_the_agent_as_the_same_kind(ServerRequest sent, string kind)
    {
        var json = JsonSerializer.Serialize(sent, Wire);
        Assert.StartsWith($$"""{"type":"{{kind}}""", json);

        var read = JsonSerializer.Deserialize<ServerRequest>(json, Wire);

        Assert.IsType(sent.GetType(), read);
        Assert.Equal(json, JsonSerializer.Serialize(read, Wire));
    }

    [Fact]
    public void An_event_of_an_unknown_kind_is_refused_as_bad_json()
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ServerEvent>("""{"type":"telepathy","content":"x"}""", Wire));
    }
}
