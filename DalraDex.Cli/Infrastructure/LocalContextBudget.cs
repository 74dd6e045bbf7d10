using System.Text.Json;
using IronHive.Abstractions.Http;
using IronProw.Core;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// The context windows the providers' models turned out to have, learned from their context-overflow failures and
/// kept in <c>context-windows.json</c> (model id → tokens), so a later call too long for a model goes elsewhere first.
/// </summary>
public sealed class LocalContextBudget
{
    private readonly string _path;
    private readonly Func<string, string?> _modelOf;
    private readonly Action<string> _log;
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until the first Load, then cached for the life of this instance. Later edits to the
    /// file by others are not seen.
    /// </summary>
    private Dictionary<string, int>? _windows;

    /// <param name="path">The file the windows are kept in.</param>
    /// <param name="modelOf">The model a provider id runs.</param>
    /// <param name="log">Diagnostics sink; stderr when null.</param>
    public LocalContextBudget(string path, Func<string, string?> modelOf, Action<string>? log)
    {
        _path = path;
        _modelOf = modelOf;
        _log = log ?? Console.Error.WriteLine;
    }

    /// <summary>The window known for the provider's model, or null.</summary>
    public int? WindowOf(string providerId)
    {
        var model = _modelOf(providerId);
        if (string.IsNullOrEmpty(model))
            return null;
        // Load may fill the cache and RecordFrom changes it, so both go under the same lock.
        lock (_gate)
            return Load().TryGetValue(model, out var window) ? window : null;
    }

    /// <summary>Learns the window from a gateway transition caused by a context overflow that names it.</summary>
    public void RecordFrom(ProwTransition transition)
    {
        // Learns only from context overflows that name a window, for a provider whose model is
        // known and non-empty.
        if (transition.Category != ErrorClassification.ContextOverflow
            || ContextOverflowFailure.Find(transition.Error) is not { ContextWindow: { } window }
            || _modelOf(transition.ProviderId) is not { Length: > 0 } model)
            return;

        lock (_gate)
        {
            var windows = Load();
            // An unchanged window skips the file write.
            if (windows.TryGetValue(model, out var known) && known == window)
                return;
            // The in-memory map keeps the new window even if saving fails, so this process still
            // routes by it.
            windows[model] = window;
            try
            {
                // GetFullPath gives a bare file name a directory, so GetDirectoryName does not
                // return empty.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                // The whole map is rewritten each time, not appended.
                File.WriteAllText(_path, JsonSerializer.Serialize(windows));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"[dalradex:WARN] context window of {model} not saved: {ex.Message}");
            }
        }
        _log($"[dalradex:prow] learned context window {window} for model={model}");
    }

    private Dictionary<string, int> Load()
    {
        if (_windows is not null)
            return _windows;
        try
        {
            // A missing, unreadable or malformed file starts an empty map. The next learned window
            // then overwrites the file with only what has been learned since.
            _windows = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _windows = [];
        }
        return _windows;
    }
}
