using System.Text.Json;
using DalraDex.Agent.Tools;
using Microsoft.Extensions.AI;
using IronHive.Agent.Invocation;

namespace DalraDex.Agent.Server;

/// <summary>
/// Substitutes the working folder where a path argument is <i>empty</i> and the
/// parameter defaults to it, and anchors a <i>relative</i> path argument to the
/// working folder where the tool's schema allows it.
/// </summary>
/// <remarks>
/// The working folder is the canvas's working path, or the agent folder when no
/// working path is set. Without either, arguments pass through untouched.
/// </remarks>
public sealed class WorkingPathInjector : IToolInvocationMiddleware
{
    /// <summary>Argument names that the tool family treats as "the path the call should target".</summary>
    private static readonly HashSet<string> PathArgNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "path",
        "source",
        "destination",
        "directoryPath",
        "workingDirectory",
        "filePath",
        "fullPath",
        "folderPath",
        "sourcePath",
        "outputPath",
    };

    /// <summary>
    /// Names whose parameter means "leave this empty to default to the working folder".
    /// </summary>
    private static readonly HashSet<string> FillWhenEmpty = new(StringComparer.OrdinalIgnoreCase)
    {
        "path",
        "source",
    };

    private WorkingPathContext _workingPathContext;
    private string _agentFolder;
    private Action<string> _log;

    public WorkingPathInjector(WorkingPathContext workingPathContext, string agentFolder = null, Action<string> log = null)
    {
        _workingPathContext = workingPathContext;
        _agentFolder = agentFolder;
        _log = log;
    }

    public ValueTask<object> InvokeAsync(
        FunctionInvocationContext context,
        ToolInvocationNext next,
        CancellationToken cancellationToken)
    {
        // The working path is read on every call, so a change applies to the next call. The agent
        // folder is used only when no working path is set.
        var workingPath = _workingPathContext.WorkingPath ?? _agentFolder;
        if (workingPath is not null && context.Arguments is not null)
        {
            // The loop runs over the fixed name set, not over the arguments, so replacing values
            // inside the loop is allowed. Several path arguments in one call are each handled.
            foreach (var name in PathArgNames)
            {
                if (!context.Arguments.TryGetValue(name, out var value))
                    continue;
                var raw = StringOf(value);
                // Non-string values, such as numbers, objects or JSON null, are left untouched.
                if (raw is null)
                    continue;

                // A whitespace-only value counts as empty. Names outside FillWhenEmpty keep their
                // empty value.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    // An empty value is substituted only where the parameter
                    // says empty defaults to the working folder.
                    if (FillWhenEmpty.Contains(name))
                        context.Arguments[name] = workingPath;
                    continue;
                }

                // A value that already carries a location, or whose schema
                // leaves resolution to the tool, is the tool's to resolve.
                if (!AnchorsToFolder(raw) || !SchemaAllowsAnchoring(context.Function, name))
                    continue;

                // The value is trimmed and GetFullPath collapses "." and ".." segments. For
                // example, working folder "/w" with " docs/../r.txt " gives "/w/r.txt".
                var anchored = Path.GetFullPath(Path.Combine(workingPath, raw.Trim()));
                context.Arguments[name] = anchored;
                // The log shows the value as written alongside its anchored form.
                _log?.Invoke($"{context.Function?.Name}.{name}: '{raw}' -> '{anchored}'");
            }
        }

        return next(context, cancellationToken);
    }

    /// <summary>
    /// Whether an argument must be treated as a path relative to the working
    /// folder (anchored) rather than as something the tool should receive as
    /// written.
    /// </summary>
    /// <remarks>
    /// Anchored for path-like targets — <c>folder/report.txt</c>.
    /// Left alone: anything that already carries a location or a scheme (a rooted
    /// path, a URL, an environment anchor, a home anchor), and a value beginning
    /// with <c>[WorkingPath:</c>.
    /// </remarks>
    internal static bool AnchorsToFolder(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
            return false;
        if (Path.IsPathRooted(trimmed))
            return false;
        if (trimmed.Contains("://", StringComparison.Ordinal))
            return false;
        // Values starting with '%' or '~' name their own base, so they are left for the tool to
        // resolve.
        if (trimmed[0] is '%' or '~')
            return false;
        return !trimmed.StartsWith("[WorkingPath:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the tool's own schema lets an argument be anchored to the working
    /// folder: a <c>format</c> marker allows it only when it is <c>file-path</c>;
    /// without one, a description saying the value may be "relative to" a folder
    /// leaves resolution to the tool.
    /// </summary>
    internal static bool SchemaAllowsAnchoring(AIFunction function, string argName)
    {
        // Without a function, or without a usable schema or parameter entry below, anchoring is
        // allowed.
        if (function is null)
            return true;

        // AIFunction.JsonSchema is the whole schema, so the object's own
        // "properties" are the call's parameters.
        var schema = function.JsonSchema;
        if (schema.ValueKind != JsonValueKind.Object
            || !schema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object)
            return true;

        var parameter = default(JsonElement);
        var found = false;
        foreach (var property in properties.EnumerateObject())
        {
            // Names match case-insensitively, and the first match wins.
            if (!string.Equals(property.Name, argName, StringComparison.OrdinalIgnoreCase))
                continue;
            parameter = property.Value;
            found = true;
            break;
        }

        if (!found || parameter.ValueKind != JsonValueKind.Object)
            return true;

        // format="file-path" is the server declaring itself file-path-aware.
        if (parameter.TryGetProperty("format", out var format)
            && format.ValueKind == JsonValueKind.String)
            return string.Equals(format.GetString(), "file-path", StringComparison.OrdinalIgnoreCase);

        // No format marker: a description that speaks of relative paths leaves
        // their resolution to the tool.
        return !parameter.TryGetProperty("description", out var description)
            || description.ValueKind != JsonValueKind.String
            || !description.GetString()!.Contains("relative to", StringComparison.OrdinalIgnoreCase);
    }

    private static string StringOf(object value)
        => value switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            _ => null,
        };
}
