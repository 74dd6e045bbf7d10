using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>Pieces of the update telemetry that have a testable contract.</summary>
public static class PromotionTelemetry
{
    /// <summary>The age bucket of a staged version by the time it waited: lt1h, 1to6h, 6to24h, 1to3d, gt3d.</summary>
    public static string StagedAgeBucket(TimeSpan waited) => waited.TotalHours switch
    {
        < 1 => "lt1h",
        < 6 => "1to6h",
        < 24 => "6to24h",
        < 72 => "1to3d",
        _ => "gt3d",
    };

    /// <summary>
    /// Records one promotion pass: a crash for a component whose update could not be put in place, and the
    /// <see cref="LauncherTelemetryEvents.UpdatePromoted"/> event for a set of moved components. The event carries no
    /// versions.
    /// </summary>
    public static void Record(LauncherEventSink sink, PromotionResult result, string trigger)
    {
        // A result can hold both a failure and promoted components, so one pass may send both the
        // crash and the event. Neither call depends on the other.
        if (result.Failure is { } failure)
        {
            sink.TrackCrash("update-promotion-failed", $"Could not put {failure.Component} {failure.Version} in place ({failure.ExceptionType}).",
                properties: new Dictionary<string, string>
                {
                    ["component"] = failure.Component,
                    ["version"] = failure.Version,
                    ["exceptionType"] = failure.ExceptionType,
                    ["trigger"] = trigger,
                });
        }

        if (result.Applied)
        {
            // Components are joined in promotion order, so a pass that moved host and then ui
            // reports "host,ui".
            var properties = new Dictionary<string, string>
            {
                ["components"] = string.Join(",", result.Promoted.Select(p => p.Component)),
                ["trigger"] = trigger,
            };
            // The bucket is added only when a staged .version file was found. For example, 30
            // hours of waiting gives "1to3d".
            if (result.StagedFor is { } waited)
                properties["stagedAgeBucket"] = StagedAgeBucket(waited);

            sink.TrackEvent(LauncherTelemetryEvents.UpdatePromoted, properties);
        }
    }
}
