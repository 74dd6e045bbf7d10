/*
 * Exposes two agent tool methods over a plugin store, a dependency checker and a runner, all
 * injected through the constructor. Listing formats one line per stored plugin. Running looks the
 * plugin up, checks its manifest's dependencies, and only then hands at most one argument to the
 * runner. A missing plugin or missing dependency yields a message string instead of an exception.
 */
using System.ComponentModel;
using DalraDex.Agent.LocalPlugins;
using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Agent-exposed tools for using installed local plugins. They list the installed plugins and
/// run one. A run checks its declared runtime/binary dependencies first. When any are missing,
/// it refuses and reports them rather than attempting to install.
/// </summary>
public sealed partial class LocalPluginTools
{
    private readonly LocalPluginStore _store;
    private readonly DependencyChecker _checker;
    private readonly LocalPluginRunner _runner;
    private readonly ILogger<LocalPluginTools> _logger;

    public LocalPluginTools(
        LocalPluginStore store,
        DependencyChecker checker,
        LocalPluginRunner runner,
        ILogger<LocalPluginTools> logger)
    {
        _store = store;
        _checker = checker;
        _runner = runner;
        _logger = logger;
    }

    [Description("List the user's installed local plugins (reusable file-task tools, manually registered or previously generated). Returns each plugin's name and what it does.")]
    public Task<string> ListLocalPlugins()
    {
        var plugins = _store.List();
        // An empty store gets a fixed sentence, so the model never receives an empty reply.
        if (plugins.Count == 0)
            return Task.FromResult("No local plugins are installed yet.");

        var lines = plugins.Select(p => $"- {p.Manifest.Name}: {p.Manifest.Description}");
        return Task.FromResult(string.Join('\n', lines));
    }

    [Description("Run an installed local plugin by name. Checks required runtime/binaries first; if any are missing it does not run and reports them.")]
    public async Task<string> RunLocalPlugin(
        [Description("The local plugin name (as shown by ListLocalPlugins)")] string name,
        [Description("Optional argument string passed to the plugin (e.g. an input file path)")] string? argument = null)
    {
        // A null plugin is refused even when the lookup reports success.
        if (!_store.TryGet(name, out var plugin) || plugin is null)
            return $"Local plugin '{name}' not found.";

        var check = _checker.Check(plugin.Manifest);
        if (!check.Satisfied)
        {
            LogPreflightFailed(_logger, name, string.Join(", ", check.Missing));
            return $"Cannot run '{name}'. Missing dependencies: {string.Join(", ", check.Missing)}.";
        }

        // A null or whitespace argument means no arguments; otherwise the whole string is one
        // argument and is not split, so "a b.txt" arrives as a single element.
        var args = string.IsNullOrWhiteSpace(argument) ? Array.Empty<string>() : new[] { argument };
        var result = await _runner.RunAsync(plugin.Manifest, plugin.Directory, args);
        // A nonzero exit appends the code on a new line, e.g. output "oops" with exit 2 gives
        // "oops\n[exit code: 2]".
        return result.ExitCode == 0 ? result.Output : $"{result.Output}\n[exit code: {result.ExitCode}]";
    }

    /// <summary>
    /// The logging source generator supplies this partial method's body, which is why the class is
    /// partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Local plugin {Name} preflight failed; missing: {Missing}")]
    private static partial void LogPreflightFailed(ILogger logger, string name, string missing);
}
