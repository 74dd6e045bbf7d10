/*
 * Describes a fixed catalog of UI widget types and offers four text-returning operations over it:
 * listing types by category, fetching a type's example spec, inferring a widget from sample JSON
 * data, and checking a spec's shape. Every operation reads the same catalog, built once per
 * instance and never changed afterward, so no call order is required. Results are plain strings
 * wrapped in already-completed tasks. JSON parse failures and unknown types come back as text
 * starting with "Error:". SuggestWidget runs the data through a chain of key-name rules in
 * InferWidgetType and then embeds the caller's data into a minimal spec.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Widget spec schema — single source of truth for the agent.
/// Agent calls these methods to discover what widgets exist and how to construct specs.
/// </summary>
public sealed class WidgetTools
{
    /// <summary>
    /// One catalog row: Template is a complete example spec returned verbatim by GetWidgetTemplate
    /// and by SuggestWidget's fallback, and DataShape is one of "array", "object" or "none", which
    /// ValidateWidgetSpec compares against the kind of the spec's "data" value.
    /// </summary>
    private sealed record WidgetEntry(
        string Type,
        string Category,
        string Description,
        string Template,
        string DataShape);

    /// <summary>
    /// Keys are matched ignoring case (see BuildCatalog), so "Chart.Bar" and "chart.bar" find the
    /// same entry in every lookup.
    /// </summary>
    private readonly IReadOnlyDictionary<string, WidgetEntry> _catalog = BuildCatalog();

    /// <summary>
    /// Method and parameter Description attributes hold the instructions a caller of this tool
    /// reads, including the five valid category names.
    /// </summary>
    [Description("List available widget types for data visualization. Call this to discover what widgets are available before generating specs.")]
    public Task<string> ListWidgets([Description("Optional category to filter: chart, display, input, content, composition")] string? category = null)
    {
        // A null or empty category returns every entry, but whitespace is not treated as empty, so
        // "  " matches nothing and gets the error text. Category names are compared ignoring case.
        var entries = string.IsNullOrEmpty(category)
            ? _catalog.Values
            : _catalog.Values.Where(e => e.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

        var list = entries.ToList();
        // Any category outside the five used in the catalog reaches this message, which restates
        // the valid names.
        if (list.Count == 0)
        {
            return Task.FromResult($"No widgets found for category '{category}'. Valid categories: chart, display, input, content, composition.");
        }

        var sb = new StringBuilder();
        // Output is one markdown "### category" heading per group with a bullet per type, e.g. "-
        // `gauge`: Arc gauge for a value within a range"; groups follow the order in which each
        // category is first met.
        foreach (var group in list.GroupBy(e => e.Category))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"### {group.Key}");
            foreach (var entry in group)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"- `{entry.Type}`: {entry.Description}");
            }
            sb.AppendLine();
        }

        // TrimEnd drops the blank line appended after the last group.
        return Task.FromResult(sb.ToString().TrimEnd());
    }

    [Description("Get a minimal widget spec template for a given widget type. Use as a starting point when generating widget specs.")]
    public Task<string> GetWidgetTemplate([Description("Widget type (e.g. 'chart.bar', 'table', 'metric', 'list', 'form')")] string widgetType)
    {
        // Exact type lookup, ignoring case; on a miss the reply is still a normal string, not an
        // exception.
        if (!_catalog.TryGetValue(widgetType, out var entry))
        {
            // Suggestions are catalog keys that contain the input as a substring, ignoring case,
            // capped at three; e.g. "bar" yields "chart.bar", while "chart" yields the first three
            // chart keys found.
            var similar = _catalog.Keys
                .Where(k => k.Contains(widgetType, StringComparison.OrdinalIgnoreCase))
                .Take(3);
            var suggestion = similar.Any()
                ? $" Similar types: {string.Join(", ", similar)}."
                : " Use ListWidgets to see all available types.";
            return Task.FromResult($"Error: Unknown widget type '{widgetType}'.{suggestion}");
        }

        return Task.FromResult(entry.Template);
    }

    [Description("Suggest the best widget type for given data and return a ready-to-use spec. Pass any JSON data (array or object) to get an automatic widget recommendation with a complete spec you can embed directly in your response.")]
    public Task<string> SuggestWidget([Description("Data to visualize, as a JSON string (array or object)")] string dataJson)
    {
        JsonElement root;
        try
        {
            // Only parse errors are caught here; the parsed root is just inspected by
            // InferWidgetType, and the raw text is reused below.
            root = JsonDocument.Parse(dataJson).RootElement;
        }
        catch (JsonException ex)
        {
            return Task.FromResult($"Error: Invalid JSON — {ex.Message}");
        }

        var (widgetType, reason) = InferWidgetType(root);

        // Every type InferWidgetType returns also has a catalog row; this branch would reply with
        // only the name and reason if one did not.
        if (!_catalog.TryGetValue(widgetType, out var entry))
        {
            return Task.FromResult($"Suggested: `{widgetType}`. Reason: {reason}");
        }

        // Build the minimal spec with provided data
        try
        {
            // The $$ raw string makes {{...}} the interpolation holes, so the caller's JSON text
            // is spliced in unchanged as the "data" value. Because dataJson already parsed above,
            // the combined text is normally valid JSON, and re-serializing the element writes it
            // compactly without the caller's whitespace.
            using var doc = JsonDocument.Parse($$"""{"widget":"{{widgetType}}","data":{{dataJson}}}""");
            var specElement = doc.RootElement;
            var specJsonFinal = JsonSerializer.Serialize(specElement);

            return Task.FromResult(
                $"Suggested widget: `{widgetType}` ({entry.Category})\n" +
                $"Reason: {reason}\n\n" +
                $"Spec:\n```json\n{specJsonFinal}\n```");
        }
        catch (Exception ex)
        {
            // provided data didn't parse as part of spec; fall back to template
            Console.Error.WriteLine($"[dalradex:WARN] widget data could not be merged into the {widgetType} spec, using the template: {ex.Message}");
            // Any failure while building the merged spec still yields a suggestion, but it shows
            // the catalog example in place of the caller's data.
            return Task.FromResult(
                $"Suggested widget: `{widgetType}` ({entry.Category})\n" +
                $"Reason: {reason}\n\n" +
                $"Spec:\n```json\n{entry.Template}\n```");
        }
    }

    /// <summary>
    /// Picks a widget from the data's shape and key names, testing rules in a fixed order so the
    /// first match wins. For arrays only the first element's keys are inspected, lowercased, so
    /// "Label" and "label" are treated alike. Objects and arrays have separate rule chains, and any
    /// other root kind (string, number, bool, null) falls through to markdown.
    /// </summary>
    private static (string WidgetType, string Reason) InferWidgetType(JsonElement data)
    {
        // Array input
        if (data.ValueKind == JsonValueKind.Array)
        {
            // The whole array is materialized because IsDescending may need up to five items.
            var items = data.EnumerateArray().ToList();
            // An empty array carries no keys to inspect, so list is the default.
            if (items.Count == 0) return ("list", "Empty array — use list as default");

            var first = items[0];
            // Only the first element decides; an array that starts with a primitive counts as
            // primitives even if objects follow.
            if (first.ValueKind != JsonValueKind.Object)
                return ("list", "Array of primitives — list display");

            // Lowercasing before building the set means later Contains checks are effectively
            // case-insensitive on key names.
            var keys = first.EnumerateObject()
                .Select(p => p.Name.ToLowerInvariant())
                .ToHashSet();

            // Time series / category → line or bar
            if (keys.Contains("x") && keys.Contains("y") && !keys.Contains("value"))
            {
                // Detect temporal x-axis: x values are ISO dates or common month/day/quarter names
                if (first.TryGetProperty("x", out var xProp) && xProp.ValueKind == JsonValueKind.String)
                    return (IsTemporalLabel(xProp.GetString() ?? "") ? "chart.line" : "chart.bar", "Array with x/y pairs → trend or category chart");
                // Reached when x/y is present without value and x is not a string, e.g.
                // [{"x":10,"y":20}], which is treated as two numeric dimensions.
                return ("chart.scatter", "Array with numeric x/y → scatter plot");
            }

            // Heatmap
            if (keys.Contains("x") && keys.Contains("y") && keys.Contains("value"))
                return ("chart.heatmap", "Array with x/y/value → heatmap");

            // Proportions
            if (keys.Contains("label") && keys.Contains("value"))
                return (IsDescending(items) ? "chart.funnel" : "chart.pie", "Array with label/value proportions → pie/funnel chart");

            // Hierarchical
            if (keys.Contains("name") && keys.Contains("value"))
                return ("chart.treemap", "Array with name/value → treemap");

            // Radar / multi-axis
            if (keys.Contains("axis") && keys.Contains("value"))
                return ("chart.radar", "Array with axis/value → radar chart");

            // Step progress
            if (keys.Contains("label") && keys.Contains("status"))
                return ("steps", "Array with label/status → step progress");

            // Status indicators
            if (keys.Contains("label") && keys.Contains("level"))
                return ("status", "Array with label/level → status indicators");

            // Citations
            if (keys.Contains("title") && keys.Contains("url"))
                return ("citation", "Array with title/url → citation cards");

            // Gallery
            if (keys.Contains("src") && keys.Contains("caption"))
                return ("gallery", "Array with src/caption → image gallery");

            // List with primary/secondary (generic object array)
            if (keys.Contains("primary"))
            {
                // Only the first element needs a "primary" key for the list choice; its other keys
                // are not checked.
                return ("list", "Array with primary field → structured list");
            }

            // Default: table for any array of objects with many fields
            if (keys.Count >= 3)
                return ("table", $"Array of objects with {keys.Count} fields → data table");

            // Reached by objects with one or two keys that matched no rule above, e.g.
            // [{"id":1,"note":"a"}].
            return ("list", "Array of objects → list display");
        }

        // Single object input
        if (data.ValueKind == JsonValueKind.Object)
        {
            // Same lowercasing as the array branch, so "Value" and "MAX" match the checks below.
            var keys = data.EnumerateObject()
                .Select(p => p.Name.ToLowerInvariant())
                .ToHashSet();

            // Single metric
            if (keys.Contains("value") && (keys.Contains("unit") || keys.Contains("trend") || keys.Contains("change")))
                return ("metric", "Object with value/unit/trend → KPI metric");

            // Gauge: has value + bounds
            if (keys.Contains("value") && keys.Contains("min") && keys.Contains("max"))
                return ("gauge", "Object with value/min/max → gauge");

            // Progress: has value + max
            if (keys.Contains("value") && keys.Contains("max"))
                return ("progress", "Object with value/max → progress bar");

            // KV: all primitives
            var allPrimitives = data.EnumerateObject().All(p =>
                p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null);
            // Needs at least two keys; a single-key or nested object takes the general kv reason
            // instead.
            if (allPrimitives && keys.Count >= 2)
                return ("kv", "Flat key-value object → kv display");

            return ("kv", "Object → key-value display");
        }

        // Reached for strings, numbers, booleans and null at the root.
        return ("markdown", "Unrecognized structure — text display");
    }

    // Months, weekdays, quarters — English-only by nature: they are data tokens an LLM receives in English.
    private static bool IsTemporalLabel(string label)
    {
        // True for an English month or weekday name (short or full), any text containing q1 to q4,
        // or text whose first four characters parse as a year from 1900 to 2100. Examples: "Jan"
        // and "2024-01-15" are temporal and give a line chart, while "Group A" gives a bar chart.
        // "may" appears once because the short and full month names are the same.
        var lower = label.ToLowerInvariant();
        return lower is
            // Months
            "jan" or "feb" or "mar" or "apr" or "may" or "jun"
            or "jul" or "aug" or "sep" or "oct" or "nov" or "dec"
            or "january" or "february" or "march" or "april"
            or "june" or "july" or "august" or "september"
            or "october" or "november" or "december"
            // Weekdays
            or "mon" or "tue" or "wed" or "thu" or "fri" or "sat" or "sun"
            or "monday" or "tuesday" or "wednesday" or "thursday"
            or "friday" or "saturday" or "sunday"
            // Quarters
            || lower.Contains("q1") || lower.Contains("q2") || lower.Contains("q3") || lower.Contains("q4")
            ||
            // ISO year/date patterns: "2024", "2024-01", "2024-01-15"
            (lower.Length >= 4 && int.TryParse(lower[..4], out var year) && year >= 1900 && year <= 2100);
    }

    /// <summary>
    /// Decides funnel versus pie by checking that the first five "value" fields never rise. Equal
    /// neighbours are allowed, so 1000, 400, 400, 100 counts as descending.
    /// </summary>
    private static bool IsDescending(List<JsonElement> items)
    {
        // A single item is never a funnel, so a one-element label/value array becomes a pie.
        if (items.Count < 2) return false;
        double? prev = null;
        // Only the first five items are compared; a rise at the sixth item still gives a funnel.
        foreach (var item in items.Take(5))
        {
            // The property name is matched here with its exact case, and a missing or non-numeric
            // value makes the data a pie, not a funnel.
            if (!item.TryGetProperty("value", out var val)) return false;
            if (val.ValueKind != JsonValueKind.Number) return false;
            var d = val.GetDouble();
            // Worked example: 1000, 400, 100 never rises and gives a funnel, while 30, 50, 20
            // rises at 50 and gives a pie.
            if (prev.HasValue && d > prev.Value) return false;
            prev = d;
        }
        return true;
    }

    [Description("Validate a widget spec JSON string. Checks that it is valid JSON with a recognized widget type and correct data shape.")]
    public Task<string> ValidateWidgetSpec([Description("Widget spec as a JSON string")] string specJson)
    {
        JsonElement root;
        try
        {
            // Only JsonException is caught; the parsed root is checked only for its top-level
            // structure below.
            root = JsonDocument.Parse(specJson).RootElement;
        }
        catch (JsonException ex)
        {
            return Task.FromResult($"Error: Invalid JSON — {ex.Message}");
        }

        // The spec must be a JSON object whose "widget" property, matched with exact case, is a
        // string; an array root or a numeric widget value both get this error.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("widget", out var widgetProp) || widgetProp.ValueKind != JsonValueKind.String)
        {
            return Task.FromResult("Error: Missing required field 'widget' (must be a string).");
        }

        // The non-null assertion holds because the check above already confirmed the value kind is
        // String.
        var widgetType = widgetProp.GetString()!;
        // Lookup ignores case, so "GAUGE" is accepted and the reply echoes the text as the caller
        // wrote it.
        if (!_catalog.TryGetValue(widgetType, out var entry))
        {
            return Task.FromResult($"Error: Unknown widget type '{widgetType}'. Use ListWidgets to see valid types.");
        }

        var warnings = new List<string>();

        // Only the top-level kind of "data" is compared; its keys and element contents are not
        // inspected.
        if (root.TryGetProperty("data", out var dataProp))
        {
            // For "none" entries neither branch applies, so a present "data" field is never warned
            // about; divider, whose template has a data object, passes either way.
            if (entry.DataShape == "object" && dataProp.ValueKind != JsonValueKind.Object)
            {
                warnings.Add($"'data' should be an object for '{widgetType}'");
            }
            else if (entry.DataShape == "array" && dataProp.ValueKind != JsonValueKind.Array)
            {
                warnings.Add($"'data' should be an array for '{widgetType}'");
            }
        }
        else if (entry.DataShape != "none")
        {
            // An absent data field is fine only for "none" shapes such as form, confirm, divider
            // and compose.
            warnings.Add($"missing 'data' field (expected shape: {entry.DataShape})");
        }

        // A spec reaches this point only with a known widget type; shape problems never make it
        // invalid and are only listed as warnings.
        if (warnings.Count == 0)
        {
            return Task.FromResult($"Valid: widget spec for '{widgetType}' ({entry.Category}).");
        }

        // Warnings are joined with "; " after the word "Warnings:", e.g. "Warnings: 'data' should
        // be an array for 'table'."
        return Task.FromResult($"Valid with warnings: widget='{widgetType}' ({entry.Category}). " +
            $"Warnings: {string.Join("; ", warnings)}.");
    }

    // ==================== Widget Catalog ====================

    private static Dictionary<string, WidgetEntry> BuildCatalog()
    {
        // Each entry's Template must stay valid JSON whose "widget" value equals its Type, and its
        // "data" kind should agree with DataShape, because templates are handed out as
        // ready-to-use specs.
        var entries = new[]
        {
            // ---- Charts ----
            new WidgetEntry("chart.bar", "chart", "Bar chart for category × value comparison",
                "{\"widget\":\"chart.bar\",\"data\":[{\"x\":\"A\",\"y\":30},{\"x\":\"B\",\"y\":70},{\"x\":\"C\",\"y\":45}]}",
                "array"),

            new WidgetEntry("chart.line", "chart", "Line chart for trends over a category axis",
                "{\"widget\":\"chart.line\",\"data\":[{\"x\":\"Jan\",\"y\":100},{\"x\":\"Feb\",\"y\":120},{\"x\":\"Mar\",\"y\":90}]}",
                "array"),

            new WidgetEntry("chart.area", "chart", "Area chart (filled line chart)",
                "{\"widget\":\"chart.area\",\"data\":[{\"x\":\"Mon\",\"y\":40},{\"x\":\"Tue\",\"y\":60},{\"x\":\"Wed\",\"y\":50}]}",
                "array"),

            new WidgetEntry("chart.pie", "chart", "Pie or donut chart for proportions",
                "{\"widget\":\"chart.pie\",\"data\":[{\"label\":\"A\",\"value\":30},{\"label\":\"B\",\"value\":50},{\"label\":\"C\",\"value\":20}]}",
                "array"),

            new WidgetEntry("chart.scatter", "chart", "Scatter plot for two numeric dimensions",
                "{\"widget\":\"chart.scatter\",\"data\":[{\"x\":10,\"y\":20},{\"x\":30,\"y\":40},{\"x\":20,\"y\":60}]}",
                "array"),

            new WidgetEntry("chart.radar", "chart", "Radar chart for multi-axis comparison",
                "{\"widget\":\"chart.radar\",\"data\":[{\"axis\":\"Speed\",\"value\":80},{\"axis\":\"Power\",\"value\":60},{\"axis\":\"Range\",\"value\":70}]}",
                "array"),

            new WidgetEntry("chart.heatmap", "chart", "Heatmap for matrix data visualization",
                "{\"widget\":\"chart.heatmap\",\"data\":[{\"x\":\"Mon\",\"y\":\"AM\",\"value\":10},{\"x\":\"Mon\",\"y\":\"PM\",\"value\":20},{\"x\":\"Tue\",\"y\":\"AM\",\"value\":15}]}",
                "array"),

            new WidgetEntry("chart.box", "chart", "Box plot for statistical distribution",
                "{\"widget\":\"chart.box\",\"data\":[{\"x\":\"Group A\",\"y\":50},{\"x\":\"Group A\",\"y\":30},{\"x\":\"Group B\",\"y\":70},{\"x\":\"Group B\",\"y\":85}]}",
                "array"),

            new WidgetEntry("chart.funnel", "chart", "Funnel chart for sequential stages",
                "{\"widget\":\"chart.funnel\",\"data\":[{\"label\":\"Visits\",\"value\":1000},{\"label\":\"Leads\",\"value\":400},{\"label\":\"Sales\",\"value\":100}]}",
                "array"),

            new WidgetEntry("chart.waterfall", "chart", "Waterfall chart for cumulative values",
                "{\"widget\":\"chart.waterfall\",\"data\":[{\"x\":\"Start\",\"y\":100},{\"x\":\"Revenue\",\"y\":50},{\"x\":\"Cost\",\"y\":-30},{\"x\":\"Net\",\"y\":120}]}",
                "array"),

            new WidgetEntry("chart.treemap", "chart", "Treemap for hierarchical/proportional data",
                "{\"widget\":\"chart.treemap\",\"data\":[{\"name\":\"A\",\"value\":40},{\"name\":\"B\",\"value\":60},{\"name\":\"C\",\"value\":30}]}",
                "array"),

            // ---- Display ----
            new WidgetEntry("metric", "display", "Single KPI value with optional trend and unit",
                "{\"widget\":\"metric\",\"data\":{\"value\":1284,\"unit\":\"users\",\"change\":12.5,\"trend\":\"up\"}}",
                "object"),

            new WidgetEntry("stat-group", "display", "Multiple KPI values in a row",
                "{\"widget\":\"stat-group\",\"data\":[{\"label\":\"Revenue\",\"value\":8500,\"unit\":\"$\"},{\"label\":\"Users\",\"value\":1284}]}",
                "array"),

            new WidgetEntry("gauge", "display", "Arc gauge for a value within a range",
                "{\"widget\":\"gauge\",\"data\":{\"value\":73,\"min\":0,\"max\":100}}",
                "object"),

            new WidgetEntry("progress", "display", "Progress bar for a value within a range",
                "{\"widget\":\"progress\",\"data\":{\"value\":65,\"max\":100,\"label\":\"Completion\"}}",
                "object"),

            new WidgetEntry("table", "display", "Sortable data table with auto-inferred columns",
                "{\"widget\":\"table\",\"data\":[{\"name\":\"Alice\",\"role\":\"Engineer\",\"age\":30},{\"name\":\"Bob\",\"role\":\"Designer\",\"age\":25}]}",
                "array"),

            new WidgetEntry("list", "display", "Structured list with optional avatars and trailing values",
                "{\"widget\":\"list\",\"data\":[{\"primary\":\"Alice\",\"secondary\":\"Senior Engineer\"},{\"primary\":\"Bob\",\"secondary\":\"Lead Designer\"}]}",
                "array"),

            // ---- Input ----
            new WidgetEntry("form", "input", "Data entry form with typed fields and submit actions",
                "{\"widget\":\"form\",\"fields\":[{\"field\":\"name\",\"type\":\"text\",\"label\":\"Name\",\"required\":true},{\"field\":\"email\",\"type\":\"email\",\"label\":\"Email\"}],\"actions\":[{\"label\":\"Submit\",\"action\":\"submit\"}]}",
                "none"),

            new WidgetEntry("confirm", "input", "Yes/no confirmation dialog",
                "{\"widget\":\"confirm\",\"title\":\"Confirm Action\",\"message\":\"Are you sure you want to proceed?\",\"actions\":[{\"label\":\"Yes\",\"action\":\"confirm\"},{\"label\":\"No\",\"action\":\"cancel\"}]}",
                "none"),

            // ---- Content ----
            new WidgetEntry("markdown", "content", "Render markdown text (headers, bold, code, tables, lists)",
                "{\"widget\":\"markdown\",\"data\":{\"text\":\"# Title\\n\\nSome **bold** text with a [link](https://example.com).\"}}",
                "object"),

            new WidgetEntry("image", "content", "Display an image with optional caption",
                "{\"widget\":\"image\",\"data\":{\"src\":\"https://example.com/image.jpg\",\"alt\":\"Image description\",\"caption\":\"Caption text\"}}",
                "object"),

            new WidgetEntry("callout", "content", "Callout/alert banner (info, warning, error, success)",
                "{\"widget\":\"callout\",\"data\":{\"type\":\"info\",\"title\":\"Note\",\"message\":\"This is an important note.\"}}",
                "object"),

            new WidgetEntry("code", "content", "Syntax-highlighted code block with copy button",
                "{\"widget\":\"code\",\"data\":{\"code\":\"const x = 42;\\nconsole.log(x);\",\"language\":\"javascript\",\"filename\":\"example.js\"}}",
                "object"),

            new WidgetEntry("citation", "content", "Source/reference cards with title, URL, and snippet",
                "{\"widget\":\"citation\",\"data\":[{\"title\":\"Source Title\",\"url\":\"https://example.com\",\"snippet\":\"Relevant excerpt from the source.\"}]}",
                "array"),

            new WidgetEntry("status", "content", "Status indicators with label, value, and level-based coloring",
                "{\"widget\":\"status\",\"data\":[{\"label\":\"API\",\"value\":\"Online\",\"level\":\"ok\"},{\"label\":\"Database\",\"value\":\"Slow\",\"level\":\"warning\"}]}",
                "array"),

            new WidgetEntry("steps", "content", "Multi-step progress indicator (done, active, pending, error)",
                "{\"widget\":\"steps\",\"data\":[{\"label\":\"Plan\",\"status\":\"done\"},{\"label\":\"Build\",\"status\":\"active\"},{\"label\":\"Deploy\",\"status\":\"pending\"}]}",
                "array"),

            new WidgetEntry("rating", "content", "Star/heart/thumb rating display",
                "{\"widget\":\"rating\",\"data\":{\"value\":4,\"max\":5,\"label\":\"Quality\"}}",
                "object"),

            new WidgetEntry("video", "content", "Video player with controls and optional poster",
                "{\"widget\":\"video\",\"data\":{\"src\":\"https://example.com/video.mp4\",\"poster\":\"https://example.com/thumb.jpg\",\"caption\":\"Video title\"}}",
                "object"),

            new WidgetEntry("gallery", "content", "Image gallery grid with captions",
                "{\"widget\":\"gallery\",\"data\":[{\"src\":\"https://example.com/1.jpg\",\"caption\":\"Photo 1\"},{\"src\":\"https://example.com/2.jpg\",\"caption\":\"Photo 2\"}]}",
                "array"),

            new WidgetEntry("kv", "content", "Key-value pairs display",
                "{\"widget\":\"kv\",\"data\":{\"Name\":\"Alice\",\"Role\":\"Engineer\",\"Department\":\"Platform\"}}",
                "object"),

            new WidgetEntry("actions", "content", "Standalone action buttons or quick replies",
                "{\"widget\":\"actions\",\"data\":[{\"label\":\"Yes\",\"action\":\"confirm\"},{\"label\":\"No\",\"action\":\"cancel\"},{\"label\":\"Later\",\"action\":\"defer\"}]}",
                "array"),

            new WidgetEntry("divider", "content", "Visual separator with optional label",
                "{\"widget\":\"divider\",\"data\":{\"label\":\"Section Break\"}}",
                "none"),

            new WidgetEntry("header", "content", "Section heading (h1–h3)",
                "{\"widget\":\"header\",\"data\":{\"text\":\"Section Title\",\"level\":2}}",
                "object"),

            // ---- Composition ----
            new WidgetEntry("compose", "composition", "Combine multiple widgets with layout hints (grid, flex, stack)",
                "{\"widget\":\"compose\",\"layout\":\"grid\",\"children\":[{\"widget\":\"metric\",\"data\":{\"value\":42,\"unit\":\"items\"}},{\"widget\":\"gauge\",\"data\":{\"value\":73,\"max\":100}}]}",
                "none"),
        };

        // ToDictionary throws on duplicate keys, so each Type must stay unique even when compared
        // ignoring case; the comparer passed here is what makes every catalog lookup
        // case-insensitive.
        return entries.ToDictionary(e => e.Type, StringComparer.OrdinalIgnoreCase);
    }
}
