// A small replacement of the DataLens package, which no registry here serves.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace DataLens;

public sealed class AnalysisOptions
{
    public string? TargetColumn { get; set; }
    public bool IncludeProfiling { get; set; }
    public bool IncludeDescriptive { get; set; }
    public bool IncludeCorrelation { get; set; }
    public bool IncludeRegression { get; set; }
    public bool IncludeClustering { get; set; }
    public bool IncludeOutliers { get; set; }
    public bool IncludeDistribution { get; set; }
    public bool IncludeFeatures { get; set; }
    public bool IncludePca { get; set; }
    public bool IncludeChangepoints { get; set; }
}

/// <summary>The analysis of one table, as JSON sections.</summary>
public sealed class AnalysisResult(JsonObject root)
{
    public string ToJson() => root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
}

/// <summary>Reads a table (csv, tsv, json array of objects, xlsx first sheet) and computes the asked sections:
/// profile, descriptive statistics, Pearson correlation, simple regression on the target column, z-score outliers
/// and histograms. Sections it does not compute are listed as not available.</summary>
public static class DataLensEngine
{
    public static Task<AnalysisResult> Analyze(string path, AnalysisOptions options, CancellationToken cancellationToken = default)
    {
        var (columns, rows) = Load(path);
        var numeric = columns.Select((c, i) => (c, i)).Where(x => rows.Count > 0 && rows.All(r => r[x.i].Length == 0 || Number(r[x.i]) is not null))
            .ToDictionary(x => x.c, x => rows.Select(r => Number(r[x.i])).OfType<double>().ToArray());
        var root = new JsonObject { ["file"] = Path.GetFileName(path), ["rows"] = rows.Count, ["columns"] = columns.Count };
        var unavailable = new JsonArray();

        if (options.IncludeProfiling)
            root["profile"] = new JsonArray(columns.Select((c, i) => (JsonNode)new JsonObject
            {
                ["name"] = c,
                ["type"] = numeric.ContainsKey(c) ? "numeric" : "text",
                ["missing"] = rows.Count(r => r[i].Length == 0),
                ["distinct"] = rows.Select(r => r[i]).Distinct().Count(),
            }).ToArray());
        if (options.IncludeDescriptive)
            root["descriptive"] = new JsonObject(numeric.Where(n => n.Value.Length > 0).Select(n => KeyValuePair.Create(n.Key, (JsonNode?)new JsonObject
            {
                ["count"] = n.Value.Length, ["mean"] = Round(n.Value.Average()), ["std"] = Round(Std(n.Value)),
                ["min"] = n.Value.Min(), ["median"] = Round(Median(n.Value)), ["max"] = n.Value.Max(),
            })));
        if (options.IncludeCorrelation)
        {
            var pairs = new JsonArray();
            var keys = numeric.Keys.ToList();
            for (var a = 0; a < keys.Count; a++)
                for (var b = a + 1; b < keys.Count; b++)
                    if (Pearson(numeric[keys[a]], numeric[keys[b]]) is { } r)
                        pairs.Add(new JsonObject { ["a"] = keys[a], ["b"] = keys[b], ["r"] = Round(r) });
            root["correlation"] = pairs;
        }
        if (options.IncludeRegression)
        {
            if (options.TargetColumn is { } target && numeric.TryGetValue(target, out var y))
                root["regression"] = new JsonArray(numeric.Where(n => n.Key != target && n.Value.Length == y.Length).Select(n =>
                {
                    var (slope, intercept) = Fit(n.Value, y);
                    return (JsonNode)new JsonObject { ["feature"] = n.Key, ["slope"] = Round(slope), ["intercept"] = Round(intercept), ["r2"] = Round(Math.Pow(Pearson(n.Value, y) ?? 0, 2)) };
                }).ToArray());
            else
                unavailable.Add("regression (needs a numeric target column)");
        }
        if (options.IncludeOutliers)
            root["outliers"] = new JsonObject(numeric.Select(n =>
            {
                var mean = n.Value.DefaultIfEmpty().Average();
                var std = Std(n.Value);
                return KeyValuePair.Create(n.Key, (JsonNode?)(std == 0 ? 0 : n.Value.Count(v => Math.Abs(v - mean) / std > 3)));
            }));
        if (options.IncludeDistribution)
            root["distribution"] = new JsonObject(numeric.Where(n => n.Value.Length > 0).Select(n => KeyValuePair.Create(n.Key, (JsonNode?)Histogram(n.Value))));
        foreach (var (asked, name) in new[] { (options.IncludeClustering, "clusters"), (options.IncludeFeatures, "features"), (options.IncludePca, "pca"), (options.IncludeChangepoints, "changepoints") })
            if (asked)
                unavailable.Add(name);
        if (unavailable.Count > 0)
            root["notAvailable"] = unavailable;
        return Task.FromResult(new AnalysisResult(root));
    }

    private static (List<string> Columns, List<string[]> Rows) Load(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        List<string[]> table = ext switch
        {
            ".csv" => File.ReadLines(path).Where(l => l.Length > 0).Select(l => SplitCsv(l, ',')).ToList(),
            ".tsv" => File.ReadLines(path).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList(),
            ".json" => FromJson(path),
            ".xlsx" => FromXlsx(path),
            _ => throw new NotSupportedException($"'{ext}' files are not supported: use csv, tsv, json or xlsx."),
        };
        if (table.Count == 0)
            return ([], []);
        var columns = table[0].Select(c => c.Trim()).ToList();
        var rows = table.Skip(1).Select(r => columns.Select((_, i) => i < r.Length ? r[i].Trim() : "").ToArray()).ToList();
        return (columns, rows);
    }

    private static string[] SplitCsv(string line, char separator)
    {
        var fields = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == separator && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    private static List<string[]> FromJson(string path)
    {
        var items = JsonNode.Parse(File.ReadAllText(path))?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var columns = items.SelectMany(o => o.Select(p => p.Key)).Distinct().ToArray();
        return [columns, .. items.Select(o => columns.Select(c => o[c] is JsonValue v ? v.ToString() : o[c]?.ToJsonString() ?? "").ToArray())];
    }

    private static List<string[]> FromXlsx(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var book = doc.WorkbookPart!;
        var shared = book.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList() ?? [];
        var sheet = book.Workbook?.Sheets?.Elements<S.Sheet>().FirstOrDefault();
        if (sheet is null)
            return [];
        var part = (WorksheetPart)book.GetPartById(sheet.Id!);
        return (part.Worksheet?.Descendants<S.Row>() ?? []).Select(row => row.Elements<S.Cell>().Select(c =>
            c.DataType?.Value == S.CellValues.SharedString && int.TryParse(c.CellValue?.Text, out var i) && i < shared.Count
                ? shared[i] : c.CellValue?.Text ?? "").ToArray()).ToList();
    }

    private static double? Number(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static double Round(double v) => Math.Round(v, 4);

    private static double Std(double[] v) => v.Length < 2 ? 0 : Math.Sqrt(v.Sum(x => Math.Pow(x - v.Average(), 2)) / (v.Length - 1));

    private static double Median(double[] v)
    {
        var s = v.Order().ToArray();
        return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2;
    }

    private static double? Pearson(double[] a, double[] b)
    {
        if (a.Length != b.Length || a.Length < 2)
            return null;
        double ma = a.Average(), mb = b.Average();
        double cov = 0, va = 0, vb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            cov += (a[i] - ma) * (b[i] - mb);
            va += Math.Pow(a[i] - ma, 2);
            vb += Math.Pow(b[i] - mb, 2);
        }
        return va == 0 || vb == 0 ? null : cov / Math.Sqrt(va * vb);
    }

    private static (double Slope, double Intercept) Fit(double[] x, double[] y)
    {
        double mx = x.Average(), my = y.Average();
        var den = x.Sum(v => Math.Pow(v - mx, 2));
        var slope = den == 0 ? 0 : x.Select((v, i) => (v - mx) * (y[i] - my)).Sum() / den;
        return (slope, my - slope * mx);
    }

    private static JsonArray Histogram(double[] v, int bins = 10)
    {
        double min = v.Min(), max = v.Max();
        var width = max > min ? (max - min) / bins : 1;
        var counts = new int[bins];
        foreach (var x in v)
            counts[Math.Min(bins - 1, (int)((x - min) / width))]++;
        return new JsonArray(counts.Select((c, i) => (JsonNode)new JsonObject { ["from"] = Round(min + i * width), ["count"] = c }).ToArray());
    }
}
