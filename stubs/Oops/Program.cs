// A small replacement of the `oops` file-version tool, which no registry here serves.
// The commands and JSON answers filer-host's FileVersionService reads (`--json --store <dir>` on every call):
//   save <path> [label] [--auto] --actor <a> [--meta k=v]...   → {"version":V,"saved":bool}
//   history <path> [--where k=v]...                             → {"versions":[V...]} newest first
//   files                                                       → {"files":[{"path","versions","latest"}]}
//   changes <path> <from> [to]                                  → {"binary","diff","from","to"}
//   back <path> <n>                                             → {"restored":n,"savedBefore":V}
//   tag <path> --meta k=v...                                    → {"version":V}
//   find --where k=v                                            → {"matches":[{"path","version"}]}
//   rewind --where k=v                                          → {"items":[{"path","version","restored"}]}
//   prune --max-age <30d> --max-size <500MB>                    → {"freedBytes","totalBytes"}
// A failure exits 1 with {"error":{"code","message"}}; a path with no versions is "not_tracked".
// The store is a folder: manifest.json (every file's versions) and blobs/<sha256> (their contents).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

return Oops.Tool.Run(args);

namespace Oops
{
    internal sealed class OopsException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    internal static class Tool
    {
        private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

        public static int Run(string[] args)
        {
            try
            {
                var a = new Args(args);
                var store = a.Option("--store") ?? throw new OopsException("usage", "--store <dir> is required.");
                Directory.CreateDirectory(Path.Combine(store, "blobs"));
                using var _ = Lock(store);
                var manifest = Load(store);
                var reply = a.Positional(0) switch
                {
                    "save" => Save(store, manifest, a),
                    "history" => new JsonObject { ["versions"] = new JsonArray([.. Where(Versions(manifest, Full(a.Positional(1)), true), a).Reverse().Select(v => v.DeepClone())]) },
                    "files" => Files(manifest),
                    "changes" => Changes(store, manifest, a),
                    "back" => Back(store, manifest, Full(a.Positional(1)), Int(a.Positional(2))),
                    "tag" => Tag(manifest, a),
                    "find" => Find(manifest, a),
                    "rewind" => Rewind(store, manifest, a),
                    "prune" => Prune(store, manifest, a),
                    var other => throw new OopsException("usage", $"Unknown command '{other}'."),
                };
                File.WriteAllText(Path.Combine(store, "manifest.json"), manifest.ToJsonString(Indented));
                Console.Out.Write(reply.ToJsonString());
                return 0;
            }
            catch (Exception ex) when (ex is OopsException or IOException or UnauthorizedAccessException)
            {
                var code = ex is OopsException o ? o.Code : "io";
                Console.Out.Write(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = ex.Message } }.ToJsonString());
                return 1;
            }
        }

        private static JsonObject Save(string store, JsonObject manifest, Args a)
        {
            var path = Full(a.Positional(1));
            if (!File.Exists(path)) throw new OopsException("not_found", $"No file at {path}.");
            var meta = new JsonObject();
            foreach (var (k, v) in a.Pairs("--meta")) meta[k] = v;
            var (version, saved) = Keep(store, manifest, path, a.Positional(2), a.Has("--auto") ? "auto" : "manual", a.Option("--actor"), meta);
            return new JsonObject { ["version"] = version.DeepClone(), ["saved"] = saved };
        }

        // Records the file's current content; an unchanged file answers its latest version, not saved again.
        private static (JsonObject Version, bool Saved) Keep(string store, JsonObject manifest, string path, string? label,
            string kind, string? actor, JsonObject meta)
        {
            var bytes = File.ReadAllBytes(path);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var versions = Versions(manifest, path, false);
            if (versions.LastOrDefault() is JsonObject latest && (string?)latest["hash"] == hash && meta.Count == 0 && label is null)
                return (latest, false);
            var blob = Path.Combine(store, "blobs", hash);
            if (!File.Exists(blob)) File.WriteAllBytes(blob, bytes);
            var version = new JsonObject
            {
                ["n"] = versions.Count == 0 ? 1 : (int)versions[^1]!["n"]! + 1,
                ["hash"] = hash,
                ["size"] = bytes.LongLength,
                ["time"] = DateTimeOffset.UtcNow,
                ["kind"] = kind,
                ["actor"] = actor,
                ["label"] = label,
                ["meta"] = meta,
            };
            versions.Add(version);
            return (version, true);
        }

        private static JsonObject Files(JsonObject manifest) => new()
        {
            ["files"] = new JsonArray([.. manifest.Select(f => new JsonObject
            {
                ["path"] = f.Key,
                ["versions"] = ((JsonArray)f.Value!).Count,
                ["latest"] = ((JsonArray)f.Value!).LastOrDefault()?.DeepClone(),
            })]),
        };

        private static JsonObject Changes(string store, JsonObject manifest, Args a)
        {
            var path = Full(a.Positional(1));
            var from = Int(a.Positional(2));
            var to = a.Positional(3) is { } t ? Int(t) : (int?)null;
            var old = Read(store, At(manifest, path, from));
            var now = to is { } n ? Read(store, At(manifest, path, n)) : File.ReadAllBytes(path);
            var binary = old.Contains((byte)0) || now.Contains((byte)0);
            return new JsonObject
            {
                ["binary"] = binary,
                ["diff"] = binary ? "" : Diff(Encoding.UTF8.GetString(old), Encoding.UTF8.GetString(now)),
                ["from"] = from,
                ["to"] = to,
            };
        }

        // Keeps what is there now, then puts version n back.
        private static JsonObject Back(string store, JsonObject manifest, string path, int n)
        {
            var version = At(manifest, path, n);
            JsonObject before = File.Exists(path)
                ? Keep(store, manifest, path, null, "auto", "oops", new JsonObject { ["before"] = $"back {n}" }).Version
                : (JsonObject)version;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, Read(store, version));
            return new JsonObject { ["restored"] = n, ["savedBefore"] = before.DeepClone() };
        }

        private static JsonObject Tag(JsonObject manifest, Args a)
        {
            var path = Full(a.Positional(1));
            var latest = (JsonObject)(Versions(manifest, path, true).LastOrDefault() ?? throw NotTracked(path));
            var meta = latest["meta"] as JsonObject ?? new JsonObject();
            latest["meta"] = meta;
            foreach (var (k, v) in a.Pairs("--meta")) meta[k] = v;
            return new JsonObject { ["version"] = latest.DeepClone() };
        }

        private static JsonObject Find(JsonObject manifest, Args a) => new()
        {
            ["matches"] = new JsonArray([.. manifest.SelectMany(f => Where((JsonArray)f.Value!, a)
                .Select(v => (JsonNode)new JsonObject { ["path"] = f.Key, ["version"] = v.DeepClone() }))]),
        };

        private static JsonObject Rewind(string store, JsonObject manifest, Args a)
        {
            var items = new JsonArray();
            foreach (var (path, versions) in manifest.ToList())
            {
                if (Where((JsonArray)versions!, a).LastOrDefault() is not JsonObject match) continue;
                var n = (int)match["n"]!;
                Back(store, manifest, path, n);
                items.Add(new JsonObject { ["path"] = path, ["version"] = n, ["restored"] = true });
            }
            return new JsonObject { ["items"] = items };
        }

        // Drops versions older than --max-age, then the oldest until the blobs fit --max-size; a file's latest stays.
        private static JsonObject Prune(string store, JsonObject manifest, Args a)
        {
            var maxAge = Age(a.Option("--max-age") ?? "30d");
            var maxSize = Size(a.Option("--max-size") ?? "500MB");
            var cutoff = DateTimeOffset.UtcNow - maxAge;
            foreach (var (_, node) in manifest)
            {
                var versions = (JsonArray)node!;
                for (var i = versions.Count - 2; i >= 0; i--)
                    if (versions[i]!["time"]!.GetValue<DateTimeOffset>() < cutoff) versions.RemoveAt(i);
            }
            while (Live(manifest).Sum(h => BlobSize(store, h)) > maxSize)
            {
                var oldest = manifest.Select(f => (JsonArray)f.Value!).Where(v => v.Count > 1)
                    .MinBy(v => v[0]!["time"]!.GetValue<DateTimeOffset>());
                if (oldest is null) break;
                oldest.RemoveAt(0);
            }
            var live = Live(manifest);
            long freed = 0;
            foreach (var blob in Directory.GetFiles(Path.Combine(store, "blobs")))
            {
                if (live.Contains(Path.GetFileName(blob))) continue;
                freed += new FileInfo(blob).Length;
                File.Delete(blob);
            }
            return new JsonObject { ["freedBytes"] = freed, ["totalBytes"] = live.Sum(h => BlobSize(store, h)) };
        }

        private static HashSet<string> Live(JsonObject manifest) =>
            [.. manifest.SelectMany(f => ((JsonArray)f.Value!).Select(v => (string)v!["hash"]!))];

        private static long BlobSize(string store, string hash)
        {
            var blob = new FileInfo(Path.Combine(store, "blobs", hash));
            return blob.Exists ? blob.Length : 0;
        }

        // A line diff from the longest common subsequence: "-" lines left out, "+" lines added, " " kept.
        internal static string Diff(string oldText, string newText)
        {
            var a = oldText.ReplaceLineEndings("\n").Split('\n');
            var b = newText.ReplaceLineEndings("\n").Split('\n');
            var lcs = new int[a.Length + 1, b.Length + 1];
            for (var i = a.Length - 1; i >= 0; i--)
                for (var j = b.Length - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var sb = new StringBuilder();
            int x = 0, y = 0;
            while (x < a.Length || y < b.Length)
            {
                if (x < a.Length && y < b.Length && a[x] == b[y]) { sb.Append(' ').Append(a[x++]).Append('\n'); y++; }
                else if (x < a.Length && (y == b.Length || lcs[x + 1, y] >= lcs[x, y + 1])) sb.Append('-').Append(a[x++]).Append('\n');
                else sb.Append('+').Append(b[y++]).Append('\n');
            }
            return sb.ToString();
        }

        private static IEnumerable<JsonNode> Where(JsonArray versions, Args a)
        {
            var where = a.Pairs("--where").ToList();
            return versions.Where(v => where.All(w =>
            {
                var value = (string?)(v!["meta"] as JsonObject)?[w.Key] ?? (w.Key == "label" ? (string?)v["label"] : null);
                return w.Value.Length == 0 ? value is null : value == w.Value;
            }))!;
        }

        private static JsonArray Versions(JsonObject manifest, string path, bool mustExist)
        {
            if (manifest[path] is JsonArray versions) return versions;
            if (mustExist) throw NotTracked(path);
            manifest[path] = versions = [];
            return versions;
        }

        private static JsonNode At(JsonObject manifest, string path, int n) =>
            Versions(manifest, path, true).FirstOrDefault(v => (int)v!["n"]! == n)
            ?? throw new OopsException("no_such_version", $"{path} has no version {n}.");

        private static byte[] Read(string store, JsonNode version) =>
            File.ReadAllBytes(Path.Combine(store, "blobs", (string)version["hash"]!));

        private static OopsException NotTracked(string path) => new("not_tracked", $"{path} has no versions.");

        private static JsonObject Load(string store)
        {
            var path = Path.Combine(store, "manifest.json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
        }

        // One oops at a time per store: a second waits for the first.
        private static FileStream Lock(string store)
        {
            for (var attempt = 0; ; attempt++)
            {
                try { return new FileStream(Path.Combine(store, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 200) { Thread.Sleep(50); }
            }
        }

        private static string Full(string? path) =>
            Path.GetFullPath(path ?? throw new OopsException("usage", "A file path is required."));

        private static int Int(string? text) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n
                : throw new OopsException("usage", $"'{text}' is not a version number.");

        private static TimeSpan Age(string text) => text[^1] switch
        {
            'd' => TimeSpan.FromDays(Int(text[..^1])),
            'h' => TimeSpan.FromHours(Int(text[..^1])),
            _ => throw new OopsException("usage", $"'{text}' is not an age (e.g. 30d)."),
        };

        private static long Size(string text)
        {
            var units = new[] { ("GB", 1L << 30), ("MB", 1L << 20), ("KB", 1L << 10), ("B", 1L) };
            foreach (var (unit, factor) in units)
                if (text.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) return Int(text[..^unit.Length]) * factor;
            return Int(text);
        }
    }

    internal sealed class Args(string[] args)
    {
        private static readonly HashSet<string> Valued = ["--store", "--actor", "--meta", "--where", "--max-age", "--max-size"];

        public string? Positional(int index)
        {
            var seen = 0;
            for (var i = 0; i < args.Length; i++)
            {
                if (Valued.Contains(args[i])) { i++; continue; }
                if (args[i].StartsWith("--", StringComparison.Ordinal)) continue;
                if (seen++ == index) return args[i];
            }
            return null;
        }

        public bool Has(string flag) => args.Contains(flag);

        public string? Option(string name)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public IEnumerable<KeyValuePair<string, string>> Pairs(string name)
        {
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != name) continue;
                var pair = args[i + 1];
                var eq = pair.IndexOf('=');
                if (eq > 0) yield return new(pair[..eq], pair[(eq + 1)..]);
            }
        }
    }
}
