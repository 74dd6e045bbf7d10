using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DalraDex.Media;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The verify-and-report's last check: does what the run wrote match the photo it read?
/// Date and place are compared with the photo's own metadata. It is deterministic, runs
/// once per item, and flags on disagreement with the photo — no model call.
/// </summary>
internal static partial class PhotoFactCheck
{
    /// <summary>
    /// Absolute tolerance in degrees. For a latitude of 51.5074, a written 51.508 matches (0.0006
    /// away) but 51.509 does not (0.0016 away).
    /// </summary>
    internal const double PlaceTolerance = 0.001;
    /// <summary>
    /// 1,048,576 bytes. A larger sidecar is skipped without a log entry.
    /// </summary>
    internal const int MaxFileBytes = 1024 * 1024;

    /// <summary>
    /// Findings for the run's metadata sidecars, or null when there is nothing to say. Only a
    /// scope with exactly one photo is checked, so a finding can't be attributed to the wrong
    /// photo.
    /// </summary>
    internal static List<FactMismatch>? ForRun(
        string folder, IReadOnlyList<string>? itemFiles, IReadOnlyList<string> landedPaths,
        ILogger logger)
    {
        // With no item list or nothing landed, there is nothing to attribute, so there are no
        // findings.
        if (itemFiles is null || landedPaths.Count == 0) return null;

        // Only a photo that still exists has readable facts.
        var photos = itemFiles.Where(f => PhotoProperties.IsPhoto(f) && File.Exists(f)).ToList();
        // Zero photos or several photos both mean no check.
        if (photos.Count != 1) return null;
        var photo = photos[0];

        PhotoProperties.Facts facts;
        try
        {
            facts = PhotoProperties.Read(photo);
        }
        catch (Exception ex) when (
            ex is MetadataExtractor.ImageProcessingException
            or IOException
            or UnauthorizedAccessException)
        {
            LogNotChecked(logger, photo, ex);
            return null;
        }
        // Only latitude is tested here. Longitude is required alongside it further down.
        if (!facts.Taken.HasValue && facts.Latitude is null) return null;

        var findings = new List<FactMismatch>();
        foreach (var landed in landedPaths)
        {
            var path = Path.GetFullPath(landed);
            // Only JSON sidecars are read. Other landed files are skipped silently.
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(path)) continue;

            JsonNode? json;
            try
            {
                // A bounded file, so a runaway one can't exhaust the agent's memory.
                if (new FileInfo(path).Length > MaxFileBytes) continue;
                json = JsonNode.Parse(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                LogNotChecked(logger, path, ex);
                continue;
            }

            // The path is made relative with forward slashes so a finding reads the same on every
            // OS.
            findings.AddRange(Compare(
                Path.GetRelativePath(folder, path).Replace('\\', '/'), facts, json));
        }

        if (findings.Count == 0) return null;
        // This logs the full count, before the list is cut to 20.
        LogMismatches(logger, photo, findings.Count);

        // Bounded like every other finding list.
        return findings.Take(20).ToList();
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Verify-and-report: {File} not checked against its photo")]
    private static partial void LogNotChecked(ILogger logger, string file, Exception ex);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Verify-and-report: what the run on {Photo} wrote misses {Count} of the photo's recorded facts")]
    private static partial void LogMismatches(ILogger logger, string photo, int count);

    internal static IReadOnlyList<FactMismatch> Compare(
        string file, PhotoProperties.Facts facts, JsonNode json)
    {
        // Every string in the document is a place the written date could appear — a
        // caption, a filename — so match against the walk rather than one known field.
        var strings = new List<string>();
        var numbers = new List<double>();
        var emptyValues = 0;
        Collect(json, strings, numbers, ref emptyValues);
        var findings = new List<FactMismatch>();

        if (facts.Taken is { } taken)
        {
            // A written date and time that names the photo's instant is a match. One that
            // only repeats its clock reading without naming that instant is flagged.
            if (facts.TakenText is { } takenText)
            {
                var offset = ParseOffset(facts.Offset);
                // Date-only strings are dropped. They can neither match the photo nor be flagged.
                var whenParts = strings.Select(ParseDate).OfType<WrittenDate>()
                    .Where(d => d.HasTime).ToList();
                // One matching string anywhere clears the date, even if other strings disagree.
                if (!whenParts.Any(d => d.Matches(taken, offset)))
                {
                    // This flags only a written time that shares the photo's clock reading but
                    // names a different instant through its offset. Photo 14:30 at +02:00 against
                    // a written "…T14:30:00Z" is flagged. An unrelated date never is.
                    var missed = whenParts.FirstOrDefault(d => d.SameClockReading(taken));
                    if (missed is not null)
                        findings.Add(new FactMismatch(file, "date_taken", takenText, missed.Text));
                }
            }
        }

        if (facts.Latitude is { } latitude && facts.Longitude is { } longitude)
        {
            if (facts.LocationText is { } locationText)
            {
                // Coordinates written inside text (a caption, an address line) count as
                // numbers too.
                foreach (var text in strings)
                    foreach (Match match in DecimalInText().Matches(text))
                        if (double.TryParse(match.Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                            numbers.Add(parsed);

                var latitudeFound = Near(numbers, latitude);
                var longitudeFound = Near(numbers, longitude);
                if (latitudeFound is null && longitudeFound is null)
                {
                    // Neither coordinate written: only a field left empty counts as a miss.
                    if (emptyValues > 0)
                        findings.Add(new FactMismatch(file, "location", locationText, null));
                }
                else if (latitudeFound is null || longitudeFound is null)
                {
                    // This is the written number that matched the one coordinate found, formatted
                    // with at most six decimals: 51.50740 becomes "51.5074".
                    var expected = (latitudeFound ?? longitudeFound)!.Value
                        .ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
                    findings.Add(new FactMismatch(file, "location", locationText, expected));
                }
            }
        }
        return findings;
    }

    private static void Collect(JsonNode? node, List<string> strings, List<double> numbers, ref int emptyValues)
    {
        // A present field with no value (`"latitude": null`) is counted so the check can
        // report it rather than treat it as a faithful record.
        switch (node)
        {
            case JsonObject obj:
            {
                foreach (var (_, child) in obj)
                {
                    // A JSON null literal arrives as a null child. An empty string is not counted
                    // here; it goes to strings.
                    if (child is null) emptyValues++;
                    else Collect(child, strings, numbers, ref emptyValues);
                }
                break;
            }
            case JsonArray arr:
            {
                foreach (var child in arr)
                {
                    if (child is null) emptyValues++;
                    else Collect(child, strings, numbers, ref emptyValues);
                }
                break;
            }
            case JsonValue value:
            {
                // Booleans fall through both branches and are ignored.
                if (value.TryGetValue<string>(out var text)) strings.Add(text);
                else if (value.TryGetValue<double>(out var number)) numbers.Add(number);
                break;
            }
        }
    }

    /// <summary>
    /// Parsed down to components rather than kept as the written text, so the same instant
    /// written with an offset can be compared with the photo's.
    /// </summary>
    private sealed record WrittenDate(
        string Text, DateTime Local, TimeSpan? Offset, bool HasTime, bool HasSeconds)
    {
        /// <summary>
        /// The clock reading alone, without offsets — agreement within a second when the
        /// seconds were written out, agreement to the minute when they weren't.
        /// </summary>
        public bool SameClockReading(DateTime taken) => HasSeconds
            ? Math.Abs((Local - taken).TotalSeconds) < 1
            : Local.Date == taken.Date && Local.Hour == taken.Hour && Local.Minute == taken.Minute;

        /// <summary>
        /// Compared through offsets, "…T12:30Z" matches a photo taken at 14:30 with offset +02:00,
        /// since both are 12:30 UTC.
        /// </summary>
        public bool Matches(DateTime taken, TimeSpan? takenOffset)
        {
            // Without a time only the date has to agree; time of day is compared through the
            // offset when both are known, otherwise the clock components are compared —
            // sub-minute only where the written form had seconds.
            if (!HasTime) return Local.Date == taken.Date;
            (DateTime ours, DateTime theirs) = Offset is { } written && takenOffset is { } of
                ? (Local - written, taken - of)
                : (Local, taken);
            // Fractional seconds were dropped by the pattern, so this allows anything under one
            // second.
            return HasSeconds
                ? Math.Abs((ours - theirs).TotalSeconds) < 1
                : ours.Date == theirs.Date && ours.Hour == theirs.Hour && ours.Minute == theirs.Minute;
        }
    }

    /// <summary>
    /// The ISO-shaped parts this check reads, or null when the text isn't one
    /// (`2024-07-03T…`, `2024:07:03 …`).
    /// </summary>
    private static WrittenDate? ParseDate(string text)
    {
        var one = DateString().Match(text);
        // This local function is only called after the Success check, so a failed match never
        // reaches int.Parse.
        int Part(string name) => int.Parse(one.Groups[name].Value,
            System.Globalization.CultureInfo.InvariantCulture);
        if (!one.Success) return null;

        var hasTime = one.Groups["h"].Success;
        var hasSeconds = one.Groups["s"].Success;
        var (year, month, day) = (Part("y"), Part("mo"), Part("d"));
        var (hour, minute, second) = (hasTime ? Part("h") : 0, hasTime ? Part("mi") : 0, hasSeconds ? Part("s") : 0);
        // Digits that name no real date or time are no date at all.
        if (year < 1 || month is < 1 or > 12
            || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 59) return null;
        var local = new DateTime(year, month, day, hour, minute, second);
        return new WrittenDate(text, local,
            ParseOffset(one.Groups["z"].Success ? one.Groups["z"].Value : null),
            hasTime, hasSeconds);
    }

    /// <summary>A numeric offset (`-0500`, `-05:00`), or 'Z' for zero.</summary>
    private static TimeSpan? ParseOffset(string? text)
    {
        // A missing offset means the comparison falls back to clock components.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text == "Z" || text == "z") return TimeSpan.Zero;
        var one = OffsetString().Match(text.Trim());
        if (!one.Success) return null;

        var offset = new TimeSpan(
            int.Parse(one.Groups["h"].Value, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(one.Groups["m"].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
        // The sign applies to the whole span, so "-05:30" means minus five and a half hours.
        return one.Groups["sign"].Value == "-" ? -offset : offset;
    }

    /// <summary>The first written number within tolerance of the coordinate, or null.</summary>
    private static double? Near(List<double> numbers, double target) =>
        numbers.Where(n => Math.Abs(n - target) <= PlaceTolerance).Cast<double?>().FirstOrDefault();

    /// <summary>
    /// Year, month and day, with an optional time and offset; the numbers are range-checked
    /// after the match.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<y>\d{4})[-:/.](?<mo>\d{2})[-:/.](?<d>\d{2})"
        + @"(?:[T ](?<h>\d{2}):(?<mi>\d{2})(?::(?<s>\d{2})(?:\.\d+)?)?)?"
        + @"\s*(?<z>Z|[+-]\d{2}:?\d{2})?\s*$")]
    private static partial Regex DateString();

    [GeneratedRegex(@"^(?<sign>[+-])(?<h>\d{2}):?(?<m>\d{2})$")]
    private static partial Regex OffsetString();

    /// <summary>
    /// One to three integer digits covers the full range of ±180.
    /// </summary>
    [GeneratedRegex(@"-?\d{1,3}\.\d+")]
    private static partial Regex DecimalInText();
}
