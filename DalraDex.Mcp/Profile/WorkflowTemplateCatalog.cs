using System.Text.Json.Nodes;

using DalraDex.Rag;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraDex.Mcp.Profile;

/// <summary>
/// The workflow templates a user and the harness dispatch by name: the user's
/// <c>templates</c> folder and the built-in catalog compiled into the host.
/// A user template whose id is a built-in's replaces it, so the two sets never
/// disagree about which prompt a name stands for. No file on either side is edited.
/// </summary>
public sealed partial class WorkflowTemplateCatalog
{
    public const string UserDirectoryName = "templates";
    private const string BuiltInResource = "DalraDex.Mcp.Profile.built-in-templates.json";
    private static readonly string[] RequiredTexts = ["id", "title", "description", "category", "prompt"];
    /// <summary>
    /// Loaded once per process on first use. Lazy caches a thrown exception in its default mode, so
    /// a broken built-in catalog fails every later ListAsync the same way.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<JsonObject>> BuiltIn = new(LoadBuiltIn);

    private readonly string _userDirectory;
    private readonly ILogger _logger;

    public WorkflowTemplateCatalog(ILogger<WorkflowTemplateCatalog>? logger = null) : this(FilerPaths.In(UserDirectoryName), logger) { }

    public WorkflowTemplateCatalog(string userDirectory, ILogger<WorkflowTemplateCatalog>? logger = null)
    {
        _userDirectory = userDirectory;
        _logger = logger ?? NullLogger<WorkflowTemplateCatalog>.Instance;
    }

    /// <summary>
    /// Every template the MCP surface and the harness may use, in catalog order: the built-ins
    /// first, each replaced in place by a user template with the same id, then the user templates
    /// with new ids in file-name order. A malformed file — invalid JSON, or an entry that is not a
    /// template — is skipped in the log, so the rest of the catalog still answers.
    /// </summary>
    public async Task<(IReadOnlyList<JsonObject> Templates, int Dropped)> ListAsync(CancellationToken ct = default)
    {
        var (user, fileDropped) = await ReadUserTemplatesAsync(ct).ConfigureAwait(false);
        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var order = new List<string>();
        // Built-ins come first and so hold the first slots. A later template with the same id
        // replaces the stored object but keeps its slot, so between two user files with one id,
        // the later file name wins.
        foreach (var template in BuiltIn.Value.Concat(user))
        {
            // The cast holds because both sources passed IsTemplate, which requires a non-empty
            // text id.
            var id = (string)template["id"]!;
            if (!byId.ContainsKey(id))
            {
                order.Add(id);
            }
            byId[id] = template;
        }
        // Cloned so callers cannot alter the cached built-ins. A JsonNode can have only one
        // parent, so the clones can also be placed into another document.
        IReadOnlyList<JsonObject> templates = [.. order.Select(id => (JsonObject)byId[id].DeepClone()!)];
        return (templates, fileDropped);
    }

    private async Task<(List<JsonObject> Templates, int Dropped)> ReadUserTemplatesAsync(CancellationToken ct)
    {
        var templates = new List<JsonObject>();
        var dropped = 0;
        string[] files;
        try
        {
            files = Directory.GetFiles(_userDirectory, "*.json");
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder just means no user templates; it is not counted as dropped.
            return (templates, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder drops the catalog to its built-ins (logged) rather than
            // failing the request, so the MCP surface still answers.
            LogFolderUnreadable(_logger, ex);
            return (templates, 0);
        }
        // Ordinal, so the catalog reads the same under every culture.
        Array.Sort(files, StringComparer.Ordinal);
        foreach (var file in files)
        {
            JsonNode? parsed;
            try
            {
                var text = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                // Empty text throws JsonException here. The text "null" parses to null, becomes
                // one entry and is dropped by IsTemplate.
                parsed = JsonNode.Parse(text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                LogFileDropped(_logger, Path.GetFileName(file), ex);
                dropped++;
                continue;
            }
            // One file may hold one template or a list of them.
            var entries = parsed is JsonArray list ? list.ToList() : [parsed];
            foreach (var entry in entries)
            {
                if (IsTemplate(entry))
                {
                    templates.Add(entry!.AsObject());
                }
                else
                {
                    LogEntryDropped(_logger, Path.GetFileName(file));
                    // Each bad entry counts once and the good entries in the same file are kept. A
                    // file of three entries with one bad gives two templates and Dropped 1.
                    dropped++;
                }
            }
        }
        return (templates, dropped);
    }

    /// <summary>
    /// A workflow template: an object whose id, title, description, category and prompt are
    /// non-empty texts, whose icon — when given — is text, whose <c>requiresSelection</c> flag —
    /// when given — is a boolean, and whose optional <c>fileExtensions</c> are texts.
    /// </summary>
    internal static bool IsTemplate(JsonNode? node)
    {
        if (node is not JsonObject o)
        {
            return false;
        }
        foreach (var key in RequiredTexts)
        {
            // Numbers fail TryGetValue<string>, so "id": 5 is rejected. An empty text is rejected;
            // whitespace alone is not.
            if (o[key] is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length == 0)
            {
                return false;
            }
        }
        // A JSON null reads as a missing key here, so an explicit null icon, flag or extension
        // list counts as absent.
        var icon = o["icon"];
        if (icon != null && (icon is not JsonValue iv || !iv.TryGetValue<string>(out _)))
        {
            return false;
        }
        var requires = o["requiresSelection"];
        // The text "true" has kind String and is rejected.
        if (requires != null && requires.GetValueKind() is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
        {
            return false;
        }
        var extensions = o["fileExtensions"];
        // An empty list passes; a null element fails.
        return extensions == null || extensions is JsonArray arr && arr.All(e => e is JsonValue v && v.TryGetValue<string>(out _));
    }

    private static IReadOnlyList<JsonObject> LoadBuiltIn()
    {
        using var stream = typeof(WorkflowTemplateCatalog).Assembly.GetManifestResourceStream(BuiltInResource)
            ?? throw new InvalidOperationException("The built-in template catalog (" + BuiltInResource + ") is missing from the host.");
        var parsed = JsonNode.Parse(stream) as JsonArray ?? throw new InvalidOperationException("The built-in template catalog is not a list.");
        foreach (var entry in parsed)
        {
            // Unlike user files, one bad built-in entry fails the whole catalog instead of being
            // skipped.
            if (!IsTemplate(entry))
            {
                throw new InvalidOperationException("The built-in template catalog has an entry that is not a template: " + entry?.ToJsonString());
            }
        }
        return [.. parsed.Select(e => e!.AsObject())];
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The templates folder could not be read; listing the built-in templates only")]
    private static partial void LogFolderUnreadable(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Template file {File} could not be read and was skipped")]
    private static partial void LogFileDropped(ILogger logger, string file, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "An entry in template file {File} is not a template and was skipped")]
    private static partial void LogEntryDropped(ILogger logger, string file);
}
