/*
 * Checks the host's telemetry consent rules. Each test builds a HostTelemetry over a fresh folder
 * used as the Filer home, which may hold a ui-config.json with the consent flags, and then reads
 * what was written to an ndjson sink file. A sink that was never created reads as nothing sent.
 */
using DalraDex.Mcp.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;

namespace FilerHost.Tests;

public class TelemetryTests
{
    /// <summary>
    /// ui-config.json is written only when uiConfig is given, so null means the file is absent. The
    /// identity is fixed, so the cases differ only in consent and DO_NOT_TRACK.
    /// </summary>
    private static (HostTelemetry Telemetry, string Sink, string Home) Telemetry(bool doNotTrack, string? uiConfig)
    {
        var home = Programs.NewFolder();
        if (uiConfig is not null) File.WriteAllText(Path.Combine(home, "ui-config.json"), uiConfig);
        var sink = Path.Combine(home, "sink.ndjson");
        var telemetry = new HostTelemetry(new HostTelemetryOptions
        {
            SinkPath = sink,
            DoNotTrack = doNotTrack,
            FilerHome = home,
            Identity = new TelemetryIdentity("install", "1.0.0", "1.0.0", ""),
        }, TelemetryRegistry.Embedded, NullLogger<HostTelemetry>.Instance);
        return (telemetry, sink, home);
    }

    private static string[] Sent(string sink) => File.Exists(sink) ? File.ReadAllLines(sink) : [];

    [Fact]
    public void Usage_events_go_out_only_with_consent_and_never_under_do_not_track()
    {
        // The wait is 1000 ms, which the consenting case below shows lands in the "lt5s" bucket.
        var answered = new ApprovalAnswered("modify", ApprovalAnswers.Approved, ApprovalLoadBuckets.Wait(1000));

        var (none, noneSink, _) = Telemetry(false, null);
        new ApprovalLoadMeter(none, true).Answered("chat", answered);
        Assert.Empty(Sent(noneSink));

        var (agreed, agreedSink, _) = Telemetry(false, """{"sendUsageData": true}""");
        new ApprovalLoadMeter(agreed, true).Answered("chat", answered);
        var line = Assert.Single(Sent(agreedSink));
        Assert.Contains("approval_answered", line);
        Assert.Contains("\"wait\":\"lt5s\"", line);

        // DO_NOT_TRACK wins over a file that consents to both usage data and error diagnostics.
        // This holds for events and for exceptions alike, and Mode names it as the reason.
        var (dnt, dntSink, _) = Telemetry(true, """{"sendUsageData": true, "sendErrorDiagnostics": true}""");
        new ApprovalLoadMeter(dnt, true).Answered("chat", answered);
        dnt.TrackException(new InvalidOperationException("x"));
        Assert.Empty(Sent(dntSink));
        Assert.Equal("off (DO_NOT_TRACK)", dnt.Mode);
    }

    [Fact]
    public void A_value_outside_its_registered_kind_is_dropped_and_consent_follows_the_file()
    {
        var (telemetry, sink, home) = Telemetry(false, """{"sendUsageData": true}""");
        // The "wait" key takes a bucket label, so a path given as its value must not reach the
        // sink in any form.
        telemetry.TrackEvent(TelemetryOrigin.Host, "approval_answered", new Dictionary<string, string> { ["wait"] = "C:\\secret" });
        Assert.DoesNotContain(Sent(sink), l => l.Contains("secret"));

        File.WriteAllText(Path.Combine(home, "ui-config.json"), """{"sendUsageData": false}""");
        // The write time is moved ahead so that the rewritten file's timestamp differs from the
        // first write's. The same HostTelemetry instance must then report usage as off.
        File.SetLastWriteTimeUtc(Path.Combine(home, "ui-config.json"), DateTime.UtcNow.AddSeconds(5));
        Assert.False(telemetry.Diagnostics().UsageEnabled);
    }

    /// <summary>
    /// Null, "0" and "false" leave it off; "1" and "yes" both turn it on.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("0", false)]
    [InlineData("false", false)]
    [InlineData("1", true)]
    [InlineData("yes", true)]
    public void Do_not_track_is_any_value_but_off(string? value, bool set) => Assert.Equal(set, DoNotTrack.IsSet(value));
}
