/*
 * Checks the rolling file logger against a fake clock: files are named by prefix and day, a file
 * past the size limit rolls over to a numbered part, and files beyond the retention count are
 * removed, while files with another prefix are left alone.
 */
using DesktopHost.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;

namespace DesktopHost.Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("filer-logs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Rolls_over_by_size_and_by_day_and_keeps_its_retention()
    {
        // A fake time provider lets the test step whole days without waiting.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero));
        // A stale file with the logger's prefix and one with another prefix; building the logger
        // removes the first at once and keeps the second.
        var stale = Path.Combine(_dir, "host-2026-02-01.log");
        File.WriteAllText(stale, "old");
        File.SetLastWriteTimeUtc(stale, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        var foreign = Path.Combine(_dir, "other-2026-02-01.log");
        File.WriteAllText(foreign, "not ours");
        File.SetLastWriteTimeUtc(foreign, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));

        using var factory = LoggerFactory.Create(builder => builder.AddRollingFile(_dir, "host", options =>
        {
            options.FileSizeLimitBytes = 100;
            options.RetainedFileCountLimit = 3;
            options.TimeProvider = clock;
        }));
        var logger = factory.CreateLogger("DalraDex.Mcp.Sample");

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(foreign));

        // The first messages push the first part past 100 bytes, so the third lands in the part
        // numbered 2 for the same day.
        logger.LogInformation("first message that is long enough to fill most of one part");
        logger.LogWarning("second message, which goes past the size limit of the part");
        logger.LogError("third");
        // A line starts with the UTC timestamp to milliseconds, the level in brackets and the last
        // segment of the category name.
        Assert.StartsWith("2026-03-01T10:00:00.000Z [INFO] [Sample] first message",
            File.ReadAllText(Path.Combine(_dir, "host-2026-03-01.log")));
        Assert.Contains("[ERROR] [Sample] third", File.ReadAllText(Path.Combine(_dir, "host-2026-03-01.2.log")));

        // Each of three further days opens a new day file; with a limit of three only the newest
        // three remain, and both parts of the first day are gone.
        for (var day = 0; day < 3; day++)
        {
            clock.Advance(TimeSpan.FromDays(1));
            logger.LogInformation("next day");
        }

        var kept = Directory.GetFiles(_dir, "host-*.log").Select(f => Path.GetFileName(f)!).Order().ToArray();
        Assert.Equal(["host-2026-03-02.log", "host-2026-03-03.log", "host-2026-03-04.log"], kept);
    }
}
