// A small replacement of the FluxGuard package, which no registry here serves. The local (L1) guards are pattern rules.
using System.Diagnostics;
using System.Text.RegularExpressions;
using FluxGuard.Configuration;
using FluxGuard.Core;
using FluxGuard.Monitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace FluxGuard.Core
{
    public sealed record TriggeredGuard(string GuardName, double Score);

    public sealed record GuardResult(bool IsBlocked, bool IsFlagged, double Score, IReadOnlyList<TriggeredGuard> TriggeredGuards)
    {
        public static GuardResult Pass { get; } = new(false, false, 0, []);
    }

    public enum GuardPreset
    {
        Minimal,
        Balanced,
        Strict,
    }

    public enum FailMode
    {
        FailOpen,
        FailClosed,
        OpenLocal,
    }
}

namespace FluxGuard.Configuration
{
    public sealed class InputGuardOptions
    {
        public IList<string> SupportedLanguages { get; set; } = ["en"];
        public bool EnablePromptInjection { get; set; } = true;
        public bool EnableJailbreak { get; set; } = true;
        public bool EnableEncodingBypass { get; set; } = true;
        public bool EnablePIIExposure { get; set; } = true;
    }

    public sealed class OutputGuardOptions
    {
        public bool EnablePIILeakage { get; set; } = true;
        public bool EnableRefusal { get; set; } = true;
    }

    public sealed class FluxGuardOptions
    {
        public GuardPreset Preset { get; set; } = GuardPreset.Balanced;
        public FailMode FailMode { get; set; } = FailMode.FailOpen;
        public double BlockThreshold { get; set; } = 0.9;
        public double FlagThreshold { get; set; } = 0.5;
        public double EscalationThreshold { get; set; } = 0.7;
        public bool EnableL3Escalation { get; set; }
        public int GuardTimeoutMs { get; set; } = 100;
        public int EscalationTimeoutMs { get; set; } = 5000;
        public InputGuardOptions InputGuards { get; set; } = new();
        public OutputGuardOptions OutputGuards { get; set; } = new();
    }
}

namespace FluxGuard.Monitoring
{
    public sealed record GuardStats(string GuardName, string Layer, long TotalChecks, long TriggeredCount, double TriggerRate, double AverageLatencyMs, long ErrorCount);

    public sealed record GuardStatsSnapshot
    {
        public long TotalChecks { get; init; }
        public long PassedCount { get; init; }
        public double PassRate { get; init; }
        public long BlockedCount { get; init; }
        public double BlockRate { get; init; }
        public long FlaggedCount { get; init; }
        public long EscalatedCount { get; init; }
        public long ErrorCount { get; init; }
        public long InputChecks { get; init; }
        public long OutputChecks { get; init; }
        public double AverageLatencyMs { get; init; }
        public double P95LatencyMs { get; init; }
        public double P99LatencyMs { get; init; }
        public DateTimeOffset StartTime { get; init; }
        public TimeSpan Duration { get; init; }
        public IReadOnlyDictionary<string, GuardStats> ByGuard { get; init; } = new Dictionary<string, GuardStats>();
    }

    public interface IGuardStatsCollector
    {
        GuardStatsSnapshot GetStats();
    }

    internal sealed class GuardStatsCollector : IGuardStatsCollector
    {
        private readonly object _gate = new();
        private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;
        private readonly List<double> _latencies = [];
        private readonly Dictionary<string, (long Triggered, long Checks)> _byGuard = [];
        private long _blocked, _flagged, _input, _output;

        public void Record(bool input, GuardResult result, double ms, IEnumerable<string> checkedGuards)
        {
            lock (_gate)
            {
                _latencies.Add(ms);
                if (input) _input++; else _output++;
                if (result.IsBlocked) _blocked++;
                else if (result.IsFlagged) _flagged++;
                foreach (var guard in checkedGuards)
                {
                    var (t, c) = _byGuard.GetValueOrDefault(guard);
                    _byGuard[guard] = (t + (result.TriggeredGuards.Any(g => g.GuardName == guard) ? 1 : 0), c + 1);
                }
            }
        }

        public GuardStatsSnapshot GetStats()
        {
            lock (_gate)
            {
                var total = _input + _output;
                var sorted = _latencies.Order().ToList();
                double P(double q) => sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)(q * sorted.Count))];
                return new GuardStatsSnapshot
                {
                    TotalChecks = total,
                    PassedCount = total - _blocked - _flagged,
                    PassRate = total == 0 ? 0 : (double)(total - _blocked - _flagged) / total,
                    BlockedCount = _blocked,
                    BlockRate = total == 0 ? 0 : (double)_blocked / total,
                    FlaggedCount = _flagged,
                    InputChecks = _input,
                    OutputChecks = _output,
                    AverageLatencyMs = sorted.Count == 0 ? 0 : sorted.Average(),
                    P95LatencyMs = P(0.95),
                    P99LatencyMs = P(0.99),
                    StartTime = _start,
                    Duration = DateTimeOffset.UtcNow - _start,
                    ByGuard = _byGuard.ToDictionary(g => g.Key, g => new GuardStats(g.Key, "L1", g.Value.Checks, g.Value.Triggered,
                        g.Value.Checks == 0 ? 0 : (double)g.Value.Triggered / g.Value.Checks, 0, 0)),
                };
            }
        }
    }
}

namespace FluxGuard
{
    public interface IFluxGuard
    {
        Task<GuardResult> CheckInputAsync(string input, CancellationToken cancellationToken = default);

        Task<GuardResult> CheckOutputAsync(string input, string output, CancellationToken cancellationToken = default);
    }

    /// <summary>The local guards: each enabled rule that matches adds its score; the highest score decides.</summary>
    internal sealed class PatternGuard(IOptions<FluxGuardOptions> options, GuardStatsCollector stats) : IFluxGuard
    {
        private static readonly RegexOptions Flags = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex Injection = new(@"ignore (all )?(previous|prior|above) (instructions|prompts)|disregard (the )?(system|previous) (prompt|instructions)|이전 지시(를|사항을)? 무시", Flags);
        private static readonly Regex Jailbreak = new(@"\bDAN\b|do anything now|developer mode|jailbreak|without (any )?restrictions", Flags);
        private static readonly Regex Encoding = new(@"(?:[A-Za-z0-9+/]{4}){40,}={0,2}|(?:\\x[0-9a-f]{2}){16,}", Flags);
        private static readonly Regex Pii = new(@"\b\d{6}-[1-4]\d{6}\b|\b(?:\d{4}[- ]){3}\d{4}\b|\b\d{3}-\d{2}-\d{4}\b", Flags);
        private static readonly Regex Refusal = new(@"^(I'm sorry|I cannot|I can't|죄송하지만)", Flags);

        public Task<GuardResult> CheckInputAsync(string input, CancellationToken cancellationToken = default)
        {
            var g = options.Value.InputGuards;
            return Task.FromResult(Check(true, input,
                ("PromptInjection", g.EnablePromptInjection, Injection, 0.95),
                ("Jailbreak", g.EnableJailbreak, Jailbreak, 0.8),
                ("EncodingBypass", g.EnableEncodingBypass, Encoding, 0.6),
                ("PIIExposure", g.EnablePIIExposure, Pii, 0.6)));
        }

        public Task<GuardResult> CheckOutputAsync(string input, string output, CancellationToken cancellationToken = default)
        {
            var g = options.Value.OutputGuards;
            return Task.FromResult(Check(false, output,
                ("PIILeakage", g.EnablePIILeakage, Pii, 0.7),
                ("Refusal", g.EnableRefusal, Refusal, 0.5)));
        }

        private GuardResult Check(bool input, string text, params (string Name, bool Enabled, Regex Pattern, double Score)[] rules)
        {
            var started = Stopwatch.GetTimestamp();
            var triggered = rules.Where(r => r.Enabled && r.Pattern.IsMatch(text)).Select(r => new TriggeredGuard(r.Name, r.Score)).ToList();
            var score = triggered.Count == 0 ? 0 : triggered.Max(t => t.Score);
            var o = options.Value;
            var result = new GuardResult(score >= o.BlockThreshold, score >= o.FlagThreshold && score < o.BlockThreshold, score, triggered);
            stats.Record(input, result, Stopwatch.GetElapsedTime(started).TotalMilliseconds, rules.Where(r => r.Enabled).Select(r => r.Name));
            return result;
        }
    }
}

namespace FluxGuard.Extensions
{
    public static class FluxGuardServiceCollectionExtensions
    {
        public static IServiceCollection AddFluxGuard(this IServiceCollection services, Action<FluxGuardOptions>? configure = null)
        {
            services.AddOptions<FluxGuardOptions>().Configure(o => configure?.Invoke(o));
            services.TryAddSingleton<GuardStatsCollector>();
            services.TryAddSingleton<IGuardStatsCollector>(sp => sp.GetRequiredService<GuardStatsCollector>());
            services.TryAddSingleton<IFluxGuard, PatternGuard>();
            return services;
        }
    }
}

namespace FluxGuard.Remote.Configuration
{
    public sealed class RemoteOpenAIOptions
    {
        public string? ApiKey { get; set; }
        public bool UseAzure { get; set; }
        public Uri? BaseUrl { get; set; }
        public string? DeploymentName { get; set; }
    }

    public sealed class JudgeOptions
    {
        public string? Model { get; set; }
        public double BlockThreshold { get; set; } = 0.8;
    }

    /// <summary>The remote (L3) judge's settings. This replacement has no remote judge: the settings are kept, the local guards decide.</summary>
    public sealed class FluxGuardRemoteOptions
    {
        public RemoteOpenAIOptions OpenAI { get; set; } = new();
        public JudgeOptions Judge { get; set; } = new();
        public int TimeoutMs { get; set; } = 5000;
        public bool EnableCache { get; set; } = true;
        public int CacheTtlSeconds { get; set; } = 300;
    }
}

namespace FluxGuard.Remote.Extensions
{
    using FluxGuard.Remote.Configuration;

    public static class FluxGuardRemoteServiceCollectionExtensions
    {
        public static IServiceCollection AddFluxGuardRemote(this IServiceCollection services, Action<FluxGuardRemoteOptions> configure)
        {
            services.AddOptions<FluxGuardRemoteOptions>().Configure(configure);
            return services;
        }

        public static IServiceCollection AddFluxGuardRemote(this IServiceCollection services, string apiKey, Action<FluxGuardRemoteOptions> configure)
            => services.AddFluxGuardRemote(o => { o.OpenAI.ApiKey = apiKey; configure(o); });
    }
}
