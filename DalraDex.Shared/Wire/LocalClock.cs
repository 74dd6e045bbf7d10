using System.Globalization;

namespace DalraDex.Wire;

/// <summary>
/// The person's wall clock as the agent and the host write it into a prompt, and a zone's IANA id
/// for a schedule.
/// </summary>
public static class LocalClock
{
    /// <summary>
    /// <paramref name="utc"/> in <paramref name="zone"/>, e.g.
    /// <c>2026-05-12 14:03 (Tue) Asia/Seoul, UTC+09:00</c>.
    /// </summary>
    public static string Describe(DateTimeOffset utc, TimeZoneInfo zone)
    {
        // The offset is read from the converted value, so it is the one in force at that instant,
        // daylight saving included, not the zone's base offset.
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        var offset = local.Offset;
        // The "hh" format drops a negative sign, so the sign is added by hand, e.g. "UTC-05:00".
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return local.ToString("yyyy-MM-dd HH:mm (ddd)", CultureInfo.InvariantCulture)
               + $" {IanaId(zone)}, UTC{sign}{offset:hh\\:mm}";
    }

    /// <summary>The IANA id of <paramref name="zone"/> (a Windows id converted), else its own id.</summary>
    public static string IanaId(TimeZoneInfo zone)
    {
        if (zone.HasIanaId)
            return zone.Id;
        // With no IANA mapping the Windows id is returned unchanged.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }
}
