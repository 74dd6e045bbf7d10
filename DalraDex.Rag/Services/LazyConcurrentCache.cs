/*
 * Caches one value per ordinal string key, loading each lazily and only once even under concurrent
 * calls; a load that throws is evicted so later calls retry.
 */
using System.Collections.Concurrent;

namespace DalraDex.Rag.Services;

internal sealed class LazyConcurrentCache<T>
{
    private readonly ConcurrentDictionary<string, Lazy<T>> _entries =
        new(StringComparer.Ordinal);

    public T GetOrLoad(string key, Func<string, T> loader)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(loader);

        // Racing calls may create spare Lazy wrappers, but only the stored one ever runs its
        // loader.
        var lazy = _entries.GetOrAdd(
            key,
            k => new Lazy<T>(() => loader(k), LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return lazy.Value;
        }
        catch
        {
            // Removing by key and instance leaves a newer entry intact.
            _entries.TryRemove(new KeyValuePair<string, Lazy<T>>(key, lazy));
            throw;
        }
    }

    public IEnumerable<T> MaterializedValues
    {
        get
        {
            foreach (var lazy in _entries.Values)
            {
                if (lazy.IsValueCreated)
                    yield return lazy.Value;
            }
        }
    }

    public void Clear() => _entries.Clear();
}
