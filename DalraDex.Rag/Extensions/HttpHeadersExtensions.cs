using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DalraDex.Rag.Extensions;

/// <summary>
/// Header-merging helper for HTTP request/response pipelines.
/// </summary>
public static class HttpHeadersExtensions
{
    /// <summary>
    /// Replaces any existing value on <paramref name="target"/> with each
    /// (name, value) pair from <paramref name="headers"/>. Empty values pass
    /// through unchanged so callers can clear a header by sending the empty
    /// string. A null dictionary is a no-op. Blank keys and null values are
    /// skipped, and values are added without header validation.
    /// </summary>
    public static void ApplyTo(this IReadOnlyDictionary<string, string>? headers, HttpHeaders target)
    {
        if (headers == null)
        {
            return;
        }

        foreach (var (key, value) in headers)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            if (value == null)
            {
                continue;
            }
            // Remove first: TryAddWithoutValidation appends to an existing header instead of
            // replacing it, so without this a repeated name would carry both the old and new
            // values.
            target.Remove(key);
            target.TryAddWithoutValidation(key, value);
        }
    }
}
