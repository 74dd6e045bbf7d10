using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using static DalraDex.Mcp.WorkingAgent.AgentSettingsCascade;

namespace DalraDex.Mcp.WorkingAgent.AgentTree;

/// <summary>
/// The resolved settings for a working folder plus the settings files that
/// contributed, in outermost-first order (empty when no folder on the walk has
/// one).
/// </summary>
public sealed record ResolvedAgentSettings(
    AgentSettingsDto Settings,
    IReadOnlyList<string> Sources);

/// <summary>
/// Resolves the effective working-agent settings relevant to a working folder
/// by walking up from that folder. Every file body goes through
/// <see cref="DotFilerManager.ReadSharedAsync"/>. When no
/// <c>.filer/settings.json</c> is found on the walk, returns the default
/// <see cref="AgentSettingsDto"/> and an empty source list.
/// </summary>
/// <remarks>
/// <c>.filer/settings.json</c> is applied as a key-wise JSON merge patch across
/// the walk — outermost file is the base, each closer file patches over it
/// leaf-wise. Present-null removes the accumulated value.
/// </remarks>
public sealed partial class WorkingAgentSettingsLoader
{
    private static readonly JsonSerializerOptions JsonOptions = AgentSettingsJson.Compact;

    private readonly ILogger<WorkingAgentSettingsLoader>? _logger;
    private readonly ClampLog? _clampLog;

    public WorkingAgentSettingsLoader(ILogger<WorkingAgentSettingsLoader>? logger = null)
    {
        _logger = logger;
        _clampLog = logger == null ? null : new ClampLog(logger);
    }

    /// <summary>
    /// Resolves the effective <see cref="AgentSettingsDto"/> starting from
    /// <paramref name="folderPath"/> and walking up via
    /// <see cref="Directory.GetParent(string)"/>. Every file body is read
    /// through <see cref="DotFilerManager.ReadSharedAsync"/>. Bodies that exist but
    /// cannot be read fail with <see cref="AgentSettingsUnreadableException"/>:
    /// an unreadable settings body must not silently downgrade to defaults
    /// (a missing body is unconfigured, not an error).
    /// </summary>
    public async Task<ResolvedAgentSettings> LoadResolvedAsync(
        string folderPath,
        bool enforceCeiling = true,
        string? walkBoundary = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        var start = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        var boundary = string.IsNullOrWhiteSpace(walkBoundary)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(walkBoundary));

        // Collect settings files outermost-first. The walk stops at
        // the filesystem root or, when configured, at the walk boundary folder;
        // outside the boundary the loader does not look at all.
        var filesOutermostFirst = new List<string>();
        string? cur = boundary == null || IsWithin(start, boundary) ? start : null;
        while (!string.IsNullOrEmpty(cur))
        {
            ct.ThrowIfCancellationRequested();
            var candidate = Path.Combine(cur, ".filer", "settings.json");
            if (File.Exists(candidate)) filesOutermostFirst.Add(cur);

            if (boundary != null && string.Equals(cur, boundary, StringComparison.OrdinalIgnoreCase))
                break;

            var parent = Directory.GetParent(cur);
            if (parent == null) break;
            cur = parent.FullName;
        }
        filesOutermostFirst.Reverse();

        var sources = new List<string>();
        JsonObject? accumulated = null;
        foreach (var folder in filesOutermostFirst)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(folder, ".filer", "settings.json");
            string json;
            try
            {
                json = await DotFilerManager.ReadSharedAsync(path, ct);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                continue; // vanished between existence check and read: unconfigured
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (_logger != null) LogReadFailed(_logger, ex, path);
                throw new AgentSettingsUnreadableException(path, AgentSettingsUnreadableKind.Read, ex);
            }

            JsonNode? root;
            try
            {
                root = JsonNode.Parse(json);
            }
            catch (JsonException ex)
            {
                if (_logger != null) LogParseFailed(_logger, ex, path);
                throw new AgentSettingsUnreadableException(path, AgentSettingsUnreadableKind.Parse, ex);
            }
            if (root is not JsonObject fileRoot)
            {
                var ex = new JsonException("the root of a settings file must be a JSON object");
                if (_logger != null) LogParseFailed(_logger, ex, path);
                throw new AgentSettingsUnreadableException(path, AgentSettingsUnreadableKind.Parse, ex);
            }

            // Validate the file's shape eagerly so an invalid file fails the
            // load instead of surfacing only at final deserialization.
            AgentSettingsDto? fileSettings;
            try
            {
                fileSettings = fileRoot.Deserialize<AgentSettingsDto>(JsonOptions);
            }
            catch (JsonException ex)
            {
                if (_logger != null) LogShapeFailed(_logger, ex, path);
                throw new AgentSettingsUnreadableException(path, AgentSettingsUnreadableKind.Shape, ex);
            }

            // The ancestor values already on the accumulated walk are the
            // ceiling a closer settings.json may not elevate. Callers that
            // apply their own clamp opt out via enforceCeiling = false.
            if (enforceCeiling && accumulated != null)
            {
                foreach (var (_, rule) in Rules)
                    rule.Clamp?.Invoke(accumulated, fileRoot, folder, _clampLog);
            }

            sources.Add(folder);
            if (accumulated == null)
            {
                accumulated = CloneJsonObject(fileRoot);
            }
            else
            {
                MergePatch(accumulated, fileRoot);
            }
        }

        AgentSettingsDto result;
        if (accumulated == null)
        {
            result = new AgentSettingsDto();
        }
        else
        {
            try
            {
                result = accumulated.Deserialize<AgentSettingsDto>(JsonOptions) ?? new AgentSettingsDto();
            }
            catch (JsonException ex)
            {
                if (_logger != null) LogDeserializeFailed(_logger, ex, folderPath);
                // Accumulated-level failure: no single body named the bad
                // value, so attribute the failure to the closest contributing
                // settings.json.
                var lastSource = sources[^1];
                var offending = Path.Combine(lastSource, ".filer", "settings.json");
                throw new AgentSettingsUnreadableException(
                    offending, AgentSettingsUnreadableKind.Shape, ex);
            }
        }
        // The trust tier bundle applies at resolution time, after merging.
        result.Trust.ApplyTier();
        // Watch ranges apply after the trust tier.
        result.Watch.ApplyRanges();
        return new ResolvedAgentSettings(result, sources);
    }

    // JSON patch (RFC 7396) key-wise merge: an object patches over the
    // accumulated object key by key; any non-object value (scalar, array, or
    // type change) replaces wholesale. A present null removes the accumulated
    // value so a narrower file can clear an inherited setting.
    private static void MergePatch(JsonObject target, JsonObject patch)
    {
        foreach (var kv in patch)
        {
            var key = kv.Key;
            var value = kv.Value;
            if (IsExplicitNull(value))
            {
                target.Remove(key);
                continue;
            }
            if (value is JsonObject childPatch &&
                target.TryGetPropertyValue(key, out var existing) &&
                existing is JsonObject childTarget)
            {
                MergePatch(childTarget, childPatch);
            }
            else
            {
                target[key] = CloneNode(value);
            }
        }
    }

    private static bool IsWithin(string path, string root)
    {
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) return true;
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExplicitNull(JsonNode? node) =>
        node is null || (node is JsonValue jv && IsJsonNull(jv));

    // True when the parent trust level is an elevation over the default
    // trust level.
    private static bool WouldElevateByRemoval(string? parentLevel) =>
        TrustLevelRanker.IsElevation(parentLevel, new TrustSettings().Level);

    private static bool IsJsonNull(JsonValue value) =>
        value.GetValueKind() == JsonValueKind.Null;

    private static JsonNode? CloneNode(JsonNode? node) =>
        node == null ? null : JsonNode.Parse(node.ToJsonString(JsonOptions));

    private static JsonObject CloneJsonObject(JsonObject obj) =>
        (JsonObject)JsonNode.Parse(obj.ToJsonString(JsonOptions))!;

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "WorkingAgentSettingsLoader: failed to read {Path}")]
    private static partial void LogReadFailed(
        ILogger logger, Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "WorkingAgentSettingsLoader: failed to parse JSON at {Path}")]
    private static partial void LogParseFailed(
        ILogger logger, Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "WorkingAgentSettingsLoader: a value in {Path} has the wrong shape for the settings contract")]
    private static partial void LogShapeFailed(
        ILogger logger, Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "WorkingAgentSettingsLoader: failed to deserialize merged settings for {Folder}")]
    private static partial void LogDeserializeFailed(
        ILogger logger, Exception ex, string folder);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "HD-4 trust ceiling clamped: folder {Folder} declared trust.level={Child} but ancestor ceiling={Parent}; dropped")]
    private static partial void LogTrustClamped(
        ILogger logger, string folder, string child, string parent);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Guard rules ceiling clamped: folder {Folder} tried to disable rules not disabled by parent: {RuleIds}")]
    private static partial void LogGuardRulesClamped(
        ILogger logger, string folder, string ruleIds);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Allow-list ceiling clamped: folder {Folder} tried to allow in {Key} names its ancestors do not: {Names}")]
    private static partial void LogAllowListClamped(
        ILogger logger, string key, string folder, string names);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Trigger tool-scope ceiling clamped: folder {Folder} declared trigger_tool_scope={Child} but ancestor narrows to {Parent}; dropped")]
    private static partial void LogTriggerToolScopeClamped(
        ILogger logger, string folder, string child, string parent);

    private sealed class ClampLog : ICascadeClampLog
    {
        private readonly ILogger _logger;

        public ClampLog(ILogger logger) => _logger = logger;

        public void TrustClamped(string folder, string childLevel, string parentLevel) =>
            LogTrustClamped(_logger, folder, childLevel, parentLevel);

        public void GuardRulesClamped(string folder, string removedRuleIds) =>
            LogGuardRulesClamped(_logger, folder, removedRuleIds);

        public void AllowListClamped(string key, string folder, string removedNames) =>
            LogAllowListClamped(_logger, key, folder, removedNames);

        public void TriggerToolScopeClamped(string folder, string childScope, string parentScope) =>
            LogTriggerToolScopeClamped(_logger, folder, childScope, parentScope);
    }
}
