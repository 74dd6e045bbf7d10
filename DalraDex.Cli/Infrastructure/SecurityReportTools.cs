/*
 * Builds a Markdown report of the FluxGuard settings and, when a stats collector was injected, of
 * runtime guard statistics, and returns it as one string. The constructor keeps the options value
 * and the optional collector, and GetSecurityReport reads both on every call. Sections are
 * appended in a fixed order: configuration, input guards, output guards, the custom rule summary
 * from FilerCustomGuardRules, then either live statistics or a placeholder block. All numbers go
 * through the invariant culture, so the text does not change with the host locale.
 */
using System.ComponentModel;
using System.Text;
using DalraDex.Security;
using FluxGuard.Configuration;
using FluxGuard.Core;
using FluxGuard.Monitoring;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using static Microsoft.Extensions.Logging.LoggerMessageAttribute;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// FluxGuard のランタイム状態をエージェントから参照するための読み取り専用ツール群。
/// セキュリティ要件定義書のサブ機能「ガードレールレポート（改善案 9.1）」を実装する。
///
/// このアプリはガードを <c>AddFluxGuardGuards()</c> で直接パイプラインに束ねるため、
/// pack が公開する <c>IFluxGuardStatus</c> / <c>FluxGuardStatus</c> は登録されないことがある。
/// そのため <see cref="IGuardStatsCollector"/> を必須依存にせず nullable で受ける。
/// 未登録なら設定だけを読み取り専用で報告し、
/// ランタイム統計は「未配線」と明示する（報告テーブルを壊さない）。
/// </summary>
public sealed partial class SecurityReportTools
{
    private readonly FluxGuardOptions _guardOptions;
    private readonly IGuardStatsCollector? _statsCollector;
    private readonly ILogger<SecurityReportTools> _logger;

    public SecurityReportTools(
        IOptions<FluxGuardOptions> guardOptions,
        ILogger<SecurityReportTools> logger,
        IGuardStatsCollector? statsCollector = null)
    {
        // The options value is read once here, and every later report prints these same settings.
        _guardOptions = guardOptions.Value;
        _logger = logger;
        // Stays null when the container has no IGuardStatsCollector; that choice decides which
        // runtime section GetSecurityReport writes.
        _statsCollector = statsCollector;
    }

    [Description("Get FluxGuard security configuration and runtime statistics report.")]
    public string GetSecurityReport()
    {
        // Goes through the source-generated LoggerMessage method below, so it is written only when
        // Debug logging is enabled.
        LogReportRequested(_logger);

        // Without the invariant culture a German locale would print a threshold of 0.75 as "0,75".
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        sb.AppendLine(culture, $"# FluxGuard Security Report");
        sb.AppendLine();

        // --- Configuration ---
        sb.AppendLine(culture, $"## Configuration");
        sb.AppendLine(culture, $"- Preset: {_guardOptions.Preset}");
        sb.AppendLine(culture, $"- Fail Mode: {_guardOptions.FailMode}");
        // F2 pads or rounds to two decimals, so 0.8 prints as "0.80" and 0.805 prints as about
        // "0.81".
        sb.AppendLine(culture, $"- Block Threshold: {_guardOptions.BlockThreshold:F2}");
        sb.AppendLine(culture, $"- Flag Threshold: {_guardOptions.FlagThreshold:F2}");
        sb.AppendLine(culture, $"- Escalation Threshold: {_guardOptions.EscalationThreshold:F2}");
        // This line is fixed text and is not taken from _guardOptions.
        sb.AppendLine(culture, $"- L2 ML Guards: not registered");
        sb.AppendLine(culture, $"- L3 Escalation: {(_guardOptions.EnableL3Escalation ? "Enabled" : "Disabled")}");
        sb.AppendLine(culture, $"- Guard Timeout: {_guardOptions.GuardTimeoutMs}ms");
        sb.AppendLine(culture, $"- Escalation Timeout: {_guardOptions.EscalationTimeoutMs}ms");

        sb.AppendLine();

        // --- Input Guards ---
        sb.AppendLine(culture, $"## Input Guards");
        var inputGuards = _guardOptions.InputGuards;
        // For the languages ["en", "ja"] this prints "en, ja"; an empty list leaves the line
        // ending after the colon.
        sb.AppendLine(culture, $"- Languages: {string.Join(", ", inputGuards.SupportedLanguages)}");

        sb.AppendLine();

        // --- Output Guards ---
        sb.AppendLine(culture, $"## Output Guards");
        // Output guards are not listed one by one; only the preset that configures them is named.
        sb.AppendLine(culture, $"- (configured via preset: {_guardOptions.Preset})");

        sb.AppendLine();

        // --- Custom Business Rules ---
        sb.Append(FilerCustomGuardRules.GetSummary());

        // --- Runtime Statistics ---
        if (_statsCollector is not null)
        {
            // GetStats is called once, and every line in this block reads from the object it
            // returns.
            var stats = _statsCollector.GetStats();
            sb.AppendLine();
            sb.AppendLine(culture, $"## Runtime Statistics");
            sb.AppendLine(culture, $"- Total Checks: {stats.TotalChecks}");
            // P1 multiplies by 100 and keeps one decimal, so a pass rate of 0.9234 prints as 92.3
            // with a percent sign.
            sb.AppendLine(culture, $"- Passed: {stats.PassedCount} ({stats.PassRate:P1})");
            sb.AppendLine(culture, $"- Blocked: {stats.BlockedCount} ({stats.BlockRate:P1})");
            sb.AppendLine(culture, $"- Flagged: {stats.FlaggedCount}");
            sb.AppendLine(culture, $"- Escalated: {stats.EscalatedCount}");
            sb.AppendLine(culture, $"- Errors: {stats.ErrorCount}");
            sb.AppendLine(culture, $"- Input Checks: {stats.InputChecks}");
            sb.AppendLine(culture, $"- Output Checks: {stats.OutputChecks}");

            sb.AppendLine();
            sb.AppendLine(culture, $"### Latency");
            sb.AppendLine(culture, $"- Average: {stats.AverageLatencyMs:F1}ms");
            sb.AppendLine(culture, $"- P95: {stats.P95LatencyMs:F1}ms");
            sb.AppendLine(culture, $"- P99: {stats.P99LatencyMs:F1}ms");
            // The "u" format writes the universal sortable pattern: year-month-day, a space, the
            // 24-hour time, and a trailing Z.
            sb.AppendLine(culture, $"- Monitoring Since: {stats.StartTime:u}");
            // The backslashes make the colons literal in this custom format string, which prints
            // hours, minutes and seconds.
            sb.AppendLine(culture, $"- Duration: {stats.Duration:hh\\:mm\\:ss}");

            // When no per-guard data exists, the subsection heading is left out as well.
            if (stats.ByGuard.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(culture, $"### Per-Guard Breakdown");
                // The dictionary key is discarded, and each guard's name comes from GuardName;
                // lines appear in the dictionary's enumeration order.
                foreach (var (_, guardStats) in stats.ByGuard)
                {
                    sb.AppendLine(culture,
                        $"- **{guardStats.GuardName}** [{guardStats.Layer}]: " +
                        $"{guardStats.TotalChecks} checks, " +
                        $"{guardStats.TriggeredCount} triggered ({guardStats.TriggerRate:P1}), " +
                        $"avg {guardStats.AverageLatencyMs:F1}ms, " +
                        $"{guardStats.ErrorCount} errors");
                }
            }
        }
        else
        {
            // The same "Runtime Statistics" heading is written here, so the report keeps one shape
            // whether or not the collector is wired.
            sb.AppendLine();
            sb.AppendLine(culture, $"## Runtime Statistics");
            sb.AppendLine(culture, $"- Stats collector not available (FluxGuard stats not wired in DI)");
        }

        return sb.ToString();
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Security report requested")]
    private static partial void LogReportRequested(ILogger logger);
}
