/*
 * Chooses a mode from the command-line flags and runs it. Skill listing and probe are answered
 * before any configuration is read. The other modes first build configuration and a service
 * container, then either answer one completion or run a host session until cancelled. The exit
 * code is 1 when setup fails and 2 when no known flag is given; otherwise it is whatever the
 * chosen mode returns.
 */
using DalraDex.Agent.Config;
using DalraDex.Agent.Extensions;
using DalraDex.Agent.Options;
using DalraDex.Cli.Infrastructure;
using DalraDex.Wire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DalraDex.Cli;

/// <summary>
/// The agent program. <c>--http --session-id &lt;id&gt;</c> runs a host session; <c>--complete</c>,
/// <c>--list-skills</c> and <c>--probe</c> answer one JSON request on stdin with one JSON line on stdout.
/// Stdout carries only data; every diagnostic goes to stderr with a <c>[dalradex:*]</c> tag.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // This call runs before any mode is chosen, so every mode, including the two that skip
        // configuration, runs after it.
        HostAuth.TakeFromEnvironment();

        // These two flags are checked before configuration is built, so a broken appsettings.json
        // or a failing service registration cannot stop them. Flags are tested in this order, so
        // when several are given the first match wins.
        if (args.Contains(SkillListMode.Flag))
            return await SkillListMode.RunAsync(Console.In, Console.Out, Console.Error);
        if (args.Contains(ProbeWire.Flag))
            return await ProbeMode.RunAsync(Console.In, Console.Out, Console.Error);

        var hostUrl = Environment.GetEnvironmentVariable("FILER_HOST_URL");
        IServiceProvider sp;
        FilerProviderDefaults defaults;
        try
        {
            // Environment variables are added after the JSON file, so a variable with the same key
            // overrides the file. A missing appsettings.json is allowed.
            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
            var services = new ServiceCollection();
            // With the standard-error threshold at Trace, every log line goes to stderr and stdout
            // stays data-only. Anything below Warning is dropped.
            services.AddLogging(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning));
            services.AddFilerAgent(config);
            // PostConfigure runs after every Configure callback, so this resolution sees the URL
            // that AddFilerAgent bound from configuration and has the last word.
            services.PostConfigure<FilerAgentOptions>(o => o.FilerHostUrl = FilerAgentOptions.ResolveHostUrl(hostUrl, null, o.FilerHostUrl));
            services.AddFilerProviders(config);
            sp = services.BuildServiceProvider();
            // The defaults are resolved inside the try, so a failure to construct them is reported
            // as an init failure with exit code 1.
            defaults = sp.GetRequiredService<FilerProviderDefaults>();
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"{AgentStderr.InitFatalMarker} {AgentStderr.InitFatalLoopCreationFailed} {StderrExceptionFormat.OneLine(ex)}");
            return 1;
        }

        if (args.Contains(CompletionMode.Flag))
        {
            FilerChatProviderRegistry registry;
            try
            {
                // Only InvalidOperationException, which GetRequiredService throws for an
                // unregistered service, is turned into an init failure here; any other exception
                // propagates.
                registry = sp.GetRequiredService<FilerChatProviderRegistry>();
            }
            catch (InvalidOperationException ex)
            {
                await Console.Error.WriteLineAsync($"{AgentStderr.InitFatalMarker} {AgentStderr.InitFatalLoopCreationFailed} {StderrExceptionFormat.OneLine(ex)}");
                return 1;
            }
            return await CompletionMode.RunAsync(registry, defaults.Provider, defaults.Model ?? "", Console.In, Console.Out, Console.Error);
        }

        if (args.Contains(HttpSessionMode.Flag))
        {
            // The session id is the argument after --session-id. For args ["--http",
            // "--session-id"], at is 1 and at + 1 is not below 2, so FILER_SESSION_ID is used
            // instead.
            var at = Array.IndexOf(args, HttpSessionMode.SessionIdFlag);
            var sessionId = at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable("FILER_SESSION_ID");
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(hostUrl))
            {
                await Console.Error.WriteLineAsync($"{AgentStderr.InitFatalMarker} {AgentStderr.InitFatalLoopCreationFailed} --http needs --session-id <id> (or FILER_SESSION_ID) and FILER_HOST_URL");
                return 1;
            }
            using var stop = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from killing the process. The token is cancelled
            // instead, so the session can wind down and return its own exit code.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            return await HttpSessionMode.RunAsync(sp, hostUrl, sessionId, defaults.Provider, defaults.Model, stop.Token);
        }

        // Exit code 2 keeps a usage error distinct from the setup failures, which return 1.
        await Console.Error.WriteLineAsync($"usage: dalradex --http --session-id <id> | {CompletionMode.Flag} | {SkillListMode.Flag} | {ProbeWire.Flag}");
        return 2;
    }
}
