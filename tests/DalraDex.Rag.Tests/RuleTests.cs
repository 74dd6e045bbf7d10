using System.Globalization;
using DalraDex.Rag.Media;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using LMSupply.Generator;
using LMSupply.Lifecycle;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraDex.Rag.Tests;

/// <summary>The rules the jobs rest on: chat routing from the settings file, OCR language, model fallback, wire names.</summary>
public sealed class RuleTests
{
    [Fact]
    public void The_chat_route_follows_the_settings_file_with_the_key_bound_to_the_profile_address()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ui-config-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, """
            {
              "providers": [
                { "provider": "openai", "name": "lmstudio", "endpoint": "http://127.0.0.1:1234/v1", "model": "qwen" },
                { "provider": "local", "name": "local" }
              ],
              "chatOverride": { "providerName": "lmstudio", "model": "qwen-14b" },
              "roles": { "planner": { "providerName": "local", "model": "gguf:qwen3-fast" } }
            }
            """);
        try
        {
            var resolver = new LiveChatRouteResolver(
                path,
                (section, key, origin) => (section, key, origin) switch
                {
                    ("chat", "lmstudio", "http://127.0.0.1:1234") => "sk-local",
                    ("chat-headers", "lmstudio", "http://127.0.0.1:1234") => """{"X-Team":"filer"}""",
                    _ => null,
                },
                new FilerChatOptions());

            var chat = resolver.Resolve();
            var planner = resolver.Resolve(ModelRole.Planner);

            Assert.Equal((false, "http://127.0.0.1:1234/v1", "sk-local", "qwen-14b", "lmstudio", true),
                (chat.IsLocal, chat.Endpoint, chat.ApiKey, chat.Model, chat.ProviderName, chat.SpeaksHostWire));
            Assert.Equal("filer", chat.Headers!["X-Team"]);
            Assert.Equal((true, "gguf:qwen3-fast"), (planner.IsLocal, planner.Model));

            // With the settings file gone, the route falls back to the boot configuration.
            File.Delete(path);
            Assert.True(resolver.Resolve().IsLocal);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void A_native_vendor_route_does_not_speak_the_host_wire()
        => Assert.False(new ResolvedChatRoute(false, null, null, "claude", ProviderName: "anthropic").SpeaksHostWire);

    [Theory]
    [InlineData("ko-KR", "en-US", "ko", MediaRuntimeOptions.OcrLanguageSource.User)]
    [InlineData("auto", "ko-KR", "ko", MediaRuntimeOptions.OcrLanguageSource.Locale)]
    [InlineData(null, "fr-FR", "en", MediaRuntimeOptions.OcrLanguageSource.Fallback)]
    [InlineData("klingon", "ko-KR", "en", MediaRuntimeOptions.OcrLanguageSource.Fallback)]
    public void The_OCR_language_is_the_chosen_one_else_the_system_one_else_english(
        string? configured, string culture, string expected, MediaRuntimeOptions.OcrLanguageSource source)
        => Assert.Equal((expected, source),
            MediaRuntimeOptions.ResolveOcrLanguage(configured, CultureInfo.GetCultureInfo(culture), ["en", "ko", "ja"]));

    [Fact]
    public async Task A_model_that_does_not_load_falls_back_down_the_chain_and_a_chain_that_fails_is_reported()
    {
        var cache = Path.Combine(Path.GetTempPath(), $"models-{Guid.NewGuid():N}");
        var options = new LocalModelLoadOptions(new FilerRagOptions());
        await using var manager = new LocalModelManager(
            options, new ModelLifecycle([new GeneratorArtifacts(new GeneratorOptions { CacheDirectory = cache })]), NullLogger<LocalModelManager>.Instance);

        var fellBack = await manager.SwitchWithFallbackChainAsync(["gguf:no-such-model", "gguf:qwen3-fast"], null);
        var failed = await manager.SwitchWithFallbackChainAsync(["gguf:no-such-model"], null, allowTierFallback: false);

        Assert.Null(fellBack);
        Assert.Equal(("gguf:qwen3-fast", true), (manager.CurrentModelId, manager.IsTierDowngrade));
        Assert.NotNull(failed);
        Assert.Equal(["gguf:no-such-model"], manager.LastLoadErrorFailedCandidates!);
        Assert.Equal("gguf:qwen3-fast", manager.CurrentModelId);
    }

    [Fact]
    public void A_timed_out_retrieval_is_reported_as_timeout_and_an_answerable_one_as_ok()
        => Assert.Equal(("timeout", "ok"),
            (RetrievalStatusWire.For(RetrievalStatus.TimedOut), RetrievalStatusWire.For(RetrievalStatus.Answerable)));

    [Fact]
    public async Task A_remote_stream_passes_over_chunks_that_carry_no_choice()
    {
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/v1/";
        port.Stop();
        using var server = new System.Net.HttpListener { Prefixes = { url } };
        server.Start();
        var served = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            ctx.Response.ContentType = "text/event-stream";
            await using var body = new StreamWriter(ctx.Response.OutputStream);
            await body.WriteAsync("""
                data: {"choices":[],"prompt_filter_results":[]}

                data: {"choices":[{"index":0,"delta":{"content":"Hello "}}]}

                data: {"choices":[{"index":0,"delta":{"content":"there"}}]}

                data: {"choices":[],"usage":{"total_tokens":3}}

                data: [DONE]


                """);
        });
        using var service = new OpenAICompatibleCompletionService(url, "key", "remote-model", NullLogger.Instance);

        var text = string.Concat(await service.CompleteStreamingAsync("hi").ToListAsync());

        await served;
        Assert.Equal("Hello there", text);
    }
}
