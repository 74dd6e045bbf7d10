// A small replacement of the Node plugin runtime (plugin-sidecar.js), which no registry here serves.
// filer-host starts it through FILER_PLUGIN_RUNTIME_CMD and speaks newline-delimited JSON-RPC 2.0 over stdio.
// Plugins are folders with a plugin.json (and a README.md):
//   {"name","displayName","description","version","capabilities":[],"hooks":[],"permissions":[],
//    "tools":[{"id","title","description","inputSchema","writes","reachesOutside","command":["exe","arg",...]}],
//    "commands":[{"id","title","contexts":[],"fileExtensions":[],"command":[...]}],
//    "actions":[{"id","title","description","fileExtensions":[],"command":[...] or "prompt":"... {{paths}} {{<param>}}"}],
//    "settings":[{"key","title","type","command":[...] for a button}], "views":[{"id","title",...}]}
// installed under $FILER_HOME/plugins/installed/<name>/ from a source: a local folder of plugin folders
// (manager/sources/add {url: <folder>}), or from one plugin folder (manager/installFromUrl {url: <folder>}).
// A tool, command, action or setting button runs its command in the plugin's folder with the request's
// arguments as JSON on stdin; its stdout is the answer's text (its stderr when it exits non-zero).
// On start it announces runtime/ready with the installed, enabled plugins.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads JSON-RPC requests line by line, hands each to HandleAsync by method name and writes one
// reply per request through Send, whose lock keeps written lines whole; lines lacking a method or
// an id get no reply. An RpcError keeps its own code in the reply, while I/O, JSON and access
// errors become code -32000. No plugin state is held in memory: handlers reread, as they need
// them, the plugin.json files under the installed folder, the runtime-sources.json map of source
// names to folders, and the .disabled marker that hides a plugin from the enabled lists.
// Installing replaces any earlier copy of the plugin folder and writes its source into the copied
// manifest, and any version string that differs from the installed one counts as an update. The
// loop ends after replying to runtime/shutdown.
var home = Environment.GetEnvironmentVariable("FILER_HOME")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer");
var runtime = new PluginRuntime.Runtime(Path.Combine(home, "plugins"));
await runtime.RunAsync(Console.In, Console.Out);

namespace PluginRuntime
{
    internal sealed class RpcError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    internal sealed class Runtime(string pluginsDir)
    {
        private string Installed => Path.Combine(pluginsDir, "installed");
        private string SourcesFile => Path.Combine(pluginsDir, "runtime-sources.json");
        private TextWriter _out = TextWriter.Null;
        private readonly Lock _write = new();

        public async Task RunAsync(TextReader input, TextWriter output)
        {
            _out = output;
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "runtime/ready", ["params"] = new JsonObject
            {
                ["plugins"] = new JsonArray([.. Plugins().Select(p => (JsonNode)(string)p["name"]!)]),
            } });
            while (await input.ReadLineAsync() is { } line)
            {
                if (JsonNode.Parse(line) is not JsonObject msg || msg["method"] is null || msg["id"] is not { } id)
                    continue; // notifications (settings/snapshot) and replies need no answer
                var method = (string)msg["method"]!;
                var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
                try
                {
                    reply["result"] = await HandleAsync(method, msg["params"] as JsonObject);
                }
                catch (Exception ex) when (ex is RpcError or IOException or JsonException or UnauthorizedAccessException)
                {
                    reply["error"] = new JsonObject { ["code"] = ex is RpcError e ? e.Code : -32000, ["message"] = ex.Message };
                }
                Send(reply);
                if (method == "runtime/shutdown")
                    return;
            }
        }

        private void Send(JsonObject message)
        {
            lock (_write)
            {
                _out.WriteLine(message.ToJsonString());
                _out.Flush();
            }
        }

        private async Task<JsonNode?> HandleAsync(string method, JsonObject? p) => method switch
        {
            "runtime/shutdown" or "manager/startup" => new JsonObject(),
            "plugins/list" => new JsonObject { ["plugins"] = new JsonArray([.. Plugins().Select(m => (JsonNode)new JsonObject
            {
                ["name"] = m["name"]?.DeepClone(),
                ["capabilities"] = m["capabilities"]?.DeepClone() ?? new JsonArray(),
                ["toolIds"] = new JsonArray([.. Tools(m).Select(t => (JsonNode)(string)t["id"]!)]),
                ["hooks"] = m["hooks"]?.DeepClone() ?? new JsonArray(),
            })]) },
            "tools/list" => new JsonObject { ["tools"] = new JsonArray([.. Plugins().SelectMany(m => Tools(m).Select(t => (JsonNode)new JsonObject
            {
                ["name"] = $"{m["name"]}.{t["id"]}",
                ["id"] = t["id"]?.DeepClone(),
                ["plugin"] = m["name"]?.DeepClone(),
                ["description"] = t["description"]?.DeepClone(),
                ["inputSchema"] = t["inputSchema"]?.DeepClone() ?? new JsonObject { ["type"] = "object" },
            }))]) },
            "tools/call" => await CallAsync((string?)p?["tool_name"] ?? "", p?["arguments"]),
            "events/emit" => new JsonObject { ["handled"] = new JsonArray() },
            "viewData/list" => new JsonObject { ["views"] = new JsonArray() },
            "catalog/list" or "manager/available" => new JsonObject { ["plugins"] = new JsonArray([.. Available().Select(a => (JsonNode)a.Entry)]) },
            "manager/installed" => new JsonObject { ["plugins"] = new JsonArray([.. Plugins(includeDisabled: true).Select(m => (JsonNode)new JsonObject
            {
                ["name"] = m["name"]?.DeepClone(),
                ["source"] = m["source"]?.DeepClone(),
                ["version"] = m["version"]?.DeepClone(),
                ["enabled"] = !File.Exists(Path.Combine(Installed, (string)m["name"]!, ".disabled")),
            })]) },
            "manager/sources" or "manager/registrySources" => new JsonObject { ["sources"] = new JsonArray([.. Sources().Select(s => (JsonNode)new JsonObject { ["name"] = s.Key, ["url"] = s.Value })]) },
            "manager/sources/add" => AddSource((string?)p?["url"]),
            "manager/sources/remove" => RemoveSource((string?)p?["name"]),
            "manager/install" => Install((string?)p?["source"], (string?)p?["name"]),
            "manager/uninstall" => Uninstall((string?)p?["name"]),
            "manager/setEnabled" => SetEnabled((string?)p?["name"], p?["enabled"]?.GetValue<bool>() ?? true),
            "manager/updates/check" => new JsonObject { ["updates"] = new JsonArray([.. Updates((string?)p?["source"]).Select(u => (JsonNode)u.Entry.DeepClone())]) },
            "manager/updates/apply" => UpdateAll((string?)p?["source"]),
            "manager/installFromUrl" => InstallFromFolder((string?)p?["url"]),
            "manager/permissions" => new JsonObject { ["permissions"] = Manifest(Folder((string?)p?["source"], (string?)p?["name"]))!["permissions"]?.DeepClone() ?? new JsonArray() },
            "manager/readme" => new JsonObject { ["readme"] = ReadmeOf(Folder((string?)p?["source"], (string?)p?["name"])) },
            "manager/settingsSchemas" => new JsonObject { ["schemas"] = new JsonArray([.. Plugins().Where(m => m["settings"] is JsonArray).Select(m => (JsonNode)new JsonObject
            {
                ["plugin"] = m["name"]?.DeepClone(),
                ["settings"] = m["settings"]!.DeepClone(),
            })]) },
            "manager/views" => new JsonObject { ["views"] = new JsonArray([.. Declared("views").Select(d => Listed(d.Plugin, d.Item))]) },
            "manager/viewDefinition" => Find("views", (string?)p?["plugin"], (string?)p?["viewId"]).Item.DeepClone(),
            "manager/commandsForContext" => new JsonObject { ["commands"] = new JsonArray([.. Declared("commands")
                .Where(d => d.Item["contexts"] is not JsonArray contexts || contexts.Any(c => (string?)c == (string?)p?["context"]))
                .Where(d => Fits(d.Item, (p?["fileExtensions"] as JsonArray ?? []).Select(e => (string?)e)))
                .Select(d => Listed(d.Plugin, d.Item))]) },
            "manager/actionsForContext" => new JsonObject { ["actions"] = new JsonArray([.. Declared("actions")
                .Where(d => Fits(d.Item, (p?["files"] as JsonArray ?? []).Select(f => Path.GetExtension((string?)f))))
                .Select(d => Listed(d.Plugin, d.Item))]) },
            "manager/renderPrompt" => new JsonObject { ["prompt"] = Render(Find("actions", (string?)p?["plugin"], (string?)p?["actionId"]).Item, p) },
            "manager/invokeToolAction" => Envelope(await RunAsync(Find("actions", (string?)p?["plugin"], (string?)p?["actionId"]),
                new JsonObject { ["paths"] = p?["paths"]?.DeepClone(), ["params"] = p?["params"]?.DeepClone() })),
            "commands/execute" => Markdown(await RunAsync(Find("commands", (string?)p?["plugin"], (string?)p?["commandId"]), p?["args"])),
            "settings/action" => Markdown(await RunAsync(Find("settings", (string?)p?["plugin"], (string?)p?["settingKey"], "key"), p)),
            _ => throw new RpcError(-32601, $"Unknown method: {method}"),
        };

        private async Task<JsonNode?> CallAsync(string toolName, JsonNode? arguments)
        {
            var dot = toolName.IndexOf('.');
            var plugin = dot > 0 ? Plugins().FirstOrDefault(m => (string?)m["name"] == toolName[..dot]) : null;
            var tool = plugin is null ? null : Tools(plugin).FirstOrDefault(t => (string?)t["id"] == toolName[(dot + 1)..]);
            if (tool is null)
                throw new RpcError(-32602, $"No tool {toolName}.");
            return Envelope(await RunAsync((plugin!, tool), arguments));
        }

        // The tool-call answer the host reads: {type:"result",data:<text>} or {type:"error",message:<text>}.
        private static JsonObject Envelope((bool Ok, string Text) run) => run.Ok
            ? new JsonObject { ["type"] = "result", ["data"] = run.Text }
            : new JsonObject { ["type"] = "error", ["message"] = run.Text };

        // A command's or setting button's answer: its text, or the request fails with it.
        private static JsonObject Markdown((bool Ok, string Text) run) =>
            run.Ok ? new JsonObject { ["markdown"] = run.Text } : throw new RpcError(-32000, run.Text);

        // Runs a declared item's command in its plugin's folder, the input as JSON on stdin.
        private async Task<(bool Ok, string Text)> RunAsync((JsonObject Plugin, JsonObject Item) declared, JsonNode? input)
        {
            if (declared.Item["command"] is not JsonArray { Count: > 0 } command)
                throw new RpcError(-32602, $"{declared.Item["id"] ?? declared.Item["key"]} declares no command.");
            var psi = new ProcessStartInfo((string)command[0]!)
            {
                WorkingDirectory = Path.Combine(Installed, (string)declared.Plugin["name"]!),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in command.Skip(1)) psi.ArgumentList.Add((string)arg!);
            using var process = Process.Start(psi) ?? throw new RpcError(-32000, $"{command[0]} could not be started.");
            try
            {
                await process.StandardInput.WriteAsync((input ?? new JsonObject()).ToJsonString());
                process.StandardInput.Close();
            }
            catch (IOException) { } // a command that reads no input may have exited already
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? (true, await stdout) : (false, await stderr);
        }

        // The items an enabled plugin declares under a key (commands, actions, views, settings), with their plugin.
        private IEnumerable<(JsonObject Plugin, JsonObject Item)> Declared(string kind) =>
            Plugins().SelectMany(m => (m[kind] as JsonArray ?? []).OfType<JsonObject>().Select(i => (m, i)));

        private (JsonObject Plugin, JsonObject Item) Find(string kind, string? plugin, string? id, string idKey = "id")
        {
            var found = Declared(kind).FirstOrDefault(d => (string?)d.Plugin["name"] == plugin && (string?)d.Item[idKey] == id);
            return found.Item is null ? throw new RpcError(-32602, $"{plugin} declares no {kind} {id}.") : found;
        }

        private static JsonNode Listed(JsonObject plugin, JsonObject item) => new JsonObject
        {
            ["plugin"] = plugin["name"]?.DeepClone(),
            ["id"] = item["id"]?.DeepClone(),
            ["title"] = (item["title"] ?? item["id"])?.DeepClone(),
            ["description"] = item["description"]?.DeepClone(),
        };

        // An item without fileExtensions fits every context; one with them fits when one of the given extensions is listed.
        private static bool Fits(JsonObject item, IEnumerable<string?> extensions) =>
            item["fileExtensions"] is not JsonArray listed
            || extensions.Any(e => listed.Any(l => string.Equals((string?)l, e, StringComparison.OrdinalIgnoreCase)));

        private static string Render(JsonObject action, JsonObject? p)
        {
            var prompt = (string?)action["prompt"] ?? throw new RpcError(-32602, $"{action["id"]} declares no prompt.");
            prompt = prompt.Replace("{{paths}}", string.Join("\n", (p?["paths"] as JsonArray ?? []).Select(x => (string?)x)));
            foreach (var (key, value) in p?["params"] as JsonObject ?? [])
                prompt = prompt.Replace("{{" + key + "}}", value is JsonValue v && v.TryGetValue<string>(out var text) ? text : value?.ToJsonString());
            return prompt;
        }

        // An installed plugin's folder, else the folder its source holds.
        private string Folder(string? source, string? name) =>
            Plugins(includeDisabled: true).Any(m => (string?)m["name"] == name && (string?)m["source"] == source)
                ? Path.Combine(Installed, name!)
                : Available().FirstOrDefault(a => (string?)a.Entry["source"] == source && (string?)a.Entry["name"] == name).Dir
                  ?? throw new RpcError(-32602, $"No plugin {name} in source {source}.");

        private static string ReadmeOf(string dir) =>
            File.Exists(Path.Combine(dir, "README.md")) ? File.ReadAllText(Path.Combine(dir, "README.md")) : "";

        private IEnumerable<JsonObject> Plugins(bool includeDisabled = false) =>
            !Directory.Exists(Installed) ? [] :
            Directory.GetDirectories(Installed).Order(StringComparer.Ordinal)
                .Where(d => includeDisabled || !File.Exists(Path.Combine(d, ".disabled")))
                .Select(d => Manifest(d)).OfType<JsonObject>();

        private static IEnumerable<JsonObject> Tools(JsonObject manifest) =>
            (manifest["tools"] as JsonArray ?? []).OfType<JsonObject>().Where(t => t["id"] is not null);

        private static JsonObject? Manifest(string dir)
        {
            var path = Path.Combine(dir, "plugin.json");
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject m && m["name"] is not null ? m : null;
        }

        private IEnumerable<(string Dir, JsonObject Entry)> Available() =>
            Sources().SelectMany(s => !Directory.Exists(s.Value) ? [] : Directory.GetDirectories(s.Value).Order(StringComparer.Ordinal)
                .Select(d => (Dir: d, Manifest: Manifest(d))).Where(x => x.Manifest is not null)
                .Select(x => (x.Dir, new JsonObject
                {
                    ["name"] = x.Manifest!["name"]?.DeepClone(),
                    ["source"] = s.Key,
                    ["displayName"] = (x.Manifest["displayName"] ?? x.Manifest["name"])?.DeepClone(),
                    ["description"] = x.Manifest["description"]?.DeepClone(),
                    ["version"] = x.Manifest["version"]?.DeepClone(),
                    ["capabilities"] = x.Manifest["capabilities"]?.DeepClone() ?? new JsonArray(),
                    ["tools"] = new JsonArray([.. Tools(x.Manifest).Select(t => (JsonNode)new JsonObject
                    {
                        ["id"] = t["id"]?.DeepClone(),
                        ["title"] = t["title"]?.DeepClone(),
                        ["description"] = t["description"]?.DeepClone(),
                        ["reachesOutside"] = t["reachesOutside"]?.GetValue<bool>() ?? false,
                        ["writes"] = t["writes"]?.GetValue<bool>() ?? false,
                    })]),
                    ["permissions"] = x.Manifest["permissions"]?.DeepClone() ?? new JsonArray(),
                })));

        private Dictionary<string, string> Sources() =>
            File.Exists(SourcesFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SourcesFile)) ?? []
                : [];

        private JsonObject AddSource(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                throw new RpcError(-32602, "A source is a local folder of plugins.");
            var sources = Sources();
            sources[Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))] = Path.GetFullPath(folder);
            Directory.CreateDirectory(pluginsDir);
            File.WriteAllText(SourcesFile, JsonSerializer.Serialize(sources));
            return new JsonObject { ["changed"] = false };
        }

        private JsonObject RemoveSource(string? name)
        {
            var sources = Sources();
            var removed = name is not null && sources.Remove(name);
            File.WriteAllText(SourcesFile, JsonSerializer.Serialize(sources));
            return new JsonObject { ["changed"] = false, ["removed"] = removed };
        }

        private JsonObject Install(string? source, string? name)
        {
            var (dir, _) = Available().FirstOrDefault(a => (string?)a.Entry["source"] == source && (string?)a.Entry["name"] == name);
            if (dir is null)
                throw new RpcError(-32602, $"No plugin {name} in source {source}.");
            return InstallFolder(dir, source!);
        }

        // A plugin folder given by its path (or file: URL) is installed with that as its source.
        private JsonObject InstallFromFolder(string? url)
        {
            var dir = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url;
            if (dir is null || Manifest(dir) is null)
                throw new RpcError(-32602, "A plugin URL is a local folder with a plugin.json.");
            return InstallFolder(dir, url!);
        }

        private JsonObject InstallFolder(string dir, string source)
        {
            var name = (string)Manifest(dir)!["name"]!;
            var target = Path.Combine(Installed, name);
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Copy(dir, target);
            var manifest = Manifest(target)!;
            manifest["source"] = source;
            File.WriteAllText(Path.Combine(target, "plugin.json"), manifest.ToJsonString());
            return new JsonObject { ["changed"] = true, ["installed"] = name };
        }

        // Installed plugins whose source now holds another version.
        private IEnumerable<(string Dir, JsonObject Entry)> Updates(string? source) =>
            Plugins(includeDisabled: true).Where(m => source is null || (string?)m["source"] == source)
                .SelectMany(m => Available().Where(a => (string?)a.Entry["source"] == (string?)m["source"]
                    && (string?)a.Entry["name"] == (string?)m["name"] && (string?)a.Entry["version"] != (string?)m["version"]));

        private JsonObject UpdateAll(string? source)
        {
            var updated = Updates(source).ToList();
            foreach (var (dir, entry) in updated) InstallFolder(dir, (string)entry["source"]!);
            return new JsonObject { ["changed"] = updated.Count > 0, ["updated"] = new JsonArray([.. updated.Select(u => u.Entry["name"]!.DeepClone())]) };
        }

        private JsonObject Uninstall(string? name)
        {
            var target = name is null ? null : Path.Combine(Installed, name);
            var changed = target is not null && Directory.Exists(target);
            if (changed) Directory.Delete(target!, recursive: true);
            return new JsonObject { ["changed"] = changed };
        }

        private JsonObject SetEnabled(string? name, bool enabled)
        {
            var dir = name is null ? null : Path.Combine(Installed, name);
            if (dir is null || !Directory.Exists(dir))
                throw new RpcError(-32602, $"No installed plugin {name}.");
            var marker = Path.Combine(dir, ".disabled");
            var changed = enabled == File.Exists(marker);
            if (enabled) File.Delete(marker); else File.WriteAllText(marker, "");
            return new JsonObject { ["changed"] = changed };
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
