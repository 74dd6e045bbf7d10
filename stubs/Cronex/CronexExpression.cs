// A small replacement of the Cronex package, which no registry here serves: only the members Filer calls, on Cronos.
using System.Globalization;
using System.Text.RegularExpressions;
using Cronos;

namespace Cronex;

/// <summary>
/// A cron schedule: 5 fields (6 with seconds), a Cronos macro such as <c>@daily</c>, or
/// <c>@every 1h30m</c>, optionally preceded by <c>TZ=&lt;IANA id&gt;</c>. Without a zone it runs in UTC.
/// </summary>
public sealed partial class CronexExpression
{
    private readonly CronExpression? _cron;
    private readonly TimeSpan? _every;
    private readonly TimeZoneInfo _zone;

    private CronexExpression(CronExpression? cron, TimeSpan? every, string? timezone, TimeZoneInfo? timeZoneInfo, TimeZoneInfo zone, bool macro)
    {
        _cron = cron;
        _every = every;
        _zone = zone;
        Timezone = timezone;
        TimeZoneInfo = timeZoneInfo;
        CronSchedule = macro ? null : cron;
    }

    /// <summary>The IANA id named by a leading <c>TZ=</c>, or null.</summary>
    public string? Timezone { get; }

    /// <summary>The zone named by a leading <c>TZ=</c>, or null.</summary>
    public TimeZoneInfo? TimeZoneInfo { get; }

    /// <summary>The cron fields, or null for a macro (<c>@daily</c>, <c>@every 30m</c>).</summary>
    public CronExpression? CronSchedule { get; }

    public static CronexExpression Parse(string expression) =>
        TryParse(expression, out var result, out var error, null) ? result! : throw new FormatException(error);

    public static bool TryParse(string expression, out CronexExpression? result, out string? error, TimeZoneInfo? defaultZone = null)
    {
        result = null;
        var text = expression?.Trim() ?? "";
        string? timezone = null;
        TimeZoneInfo? zone = null;
        if (text.StartsWith("TZ=", StringComparison.OrdinalIgnoreCase))
        {
            var space = text.IndexOf(' ');
            timezone = space < 0 ? text[3..] : text[3..space];
            text = space < 0 ? "" : text[(space + 1)..].Trim();
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out zone))
            {
                error = $"Unknown time zone '{timezone}'.";
                return false;
            }
        }

        if (text.Length == 0)
        {
            error = "The cron expression is empty.";
            return false;
        }

        var effectiveZone = zone ?? defaultZone ?? TimeZoneInfo.Utc;
        if (text.StartsWith("@every", StringComparison.OrdinalIgnoreCase))
        {
            var every = ParseInterval(text[6..].Trim());
            if (every is null)
            {
                error = $"'{text}' needs a positive interval such as '@every 30m' or '@every 1h30m'.";
                return false;
            }

            result = new CronexExpression(null, every, timezone, zone, effectiveZone, macro: true);
            error = null;
            return true;
        }

        try
        {
            var format = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 6
                ? CronFormat.IncludeSeconds
                : CronFormat.Standard;
            var cron = CronExpression.Parse(text, format);
            result = new CronexExpression(cron, null, timezone, zone, effectiveZone, macro: text[0] == '@');
            error = null;
            return true;
        }
        catch (CronFormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>The first occurrence after <paramref name="from"/>, or null when there is none.</summary>
    public DateTimeOffset? GetNextOccurrence(DateTimeOffset from) =>
        _every is { } every ? from + every : _cron!.GetNextOccurrence(from, _zone);

    /// <summary>Up to <paramref name="max"/> successive occurrences after <paramref name="from"/>.</summary>
    public IEnumerable<DateTimeOffset> Enumerate(DateTimeOffset from, int max)
    {
        var at = from;
        for (var i = 0; i < max && GetNextOccurrence(at) is { } next; i++)
        {
            yield return next;
            at = next;
        }
    }

    private static TimeSpan? ParseInterval(string text)
    {
        var parts = IntervalPart().Matches(text);
        if (parts.Count == 0 || string.Concat(parts.Select(p => p.Value)) != text.Replace(" ", ""))
        {
            return null;
        }

        var total = TimeSpan.Zero;
        foreach (Match part in parts)
        {
            var amount = double.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
            total += char.ToLowerInvariant(part.Groups[2].Value[0]) switch
            {
                'd' => TimeSpan.FromDays(amount),
                'h' => TimeSpan.FromHours(amount),
                'm' => TimeSpan.FromMinutes(amount),
                _ => TimeSpan.FromSeconds(amount),
            };
        }

        return total > TimeSpan.Zero ? total : null;
    }

    [GeneratedRegex(@"(\d+(?:\.\d+)?)([dhms])", RegexOptions.IgnoreCase)]
    private static partial Regex IntervalPart();
}
