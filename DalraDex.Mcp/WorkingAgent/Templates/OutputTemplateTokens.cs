namespace DalraDex.Mcp.WorkingAgent.Templates;

/// <summary>
/// The canonical set of <c>outputTemplate</c> token names and the vetting helpers the
/// test endpoint and editor save paths share — the single source of the accepted token
/// list.
/// </summary>
public static class OutputTemplateTokens
{
    /// <summary>
    /// The recognised non-numeric token names, in their canonical order. The digit
    /// family (<c>{1}</c>..<c>{n}</c>) is open-ended by capture-group count and recognised
    /// separately by <see cref="IsKnown"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> Known =
    [
        "name",
        "item",
        "ext",
        "date",
        "time",
        "isoweek",
    ];

    /// <summary><c>{name}</c>/<c>{ext}</c> synonyms the UI's outputTemplate hint prompts with — all OrdinalIgnoreCase.</summary>
    private static readonly Dictionary<string, string> NameSynonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["basename"] = "name",
        ["base_name"] = "name",
        ["base-name"] = "name",
        ["stem"] = "name",
        ["filestem"] = "name",
        ["file_stem"] = "name",
        // Filename alias set — canonicalized to {name}.
        ["filename"] = "name",
        ["file_name"] = "name",
        ["file-name"] = "name",
        ["file"] = "name",
        ["extension"] = "ext",
    };

    /// <summary>
    /// Enumerates every <c>{token}</c> occurrence in <paramref name="template"/> (braces
    /// stripped, in order of appearance; duplicates kept). An unterminated <c>{</c>
    /// terminates enumeration — matching the expander's unterminated-brace pass-through.
    /// Null/empty ⇒ empty list.
    /// </summary>
    public static IReadOnlyList<string> Tokens(string? template)
    {
        if (string.IsNullOrEmpty(template))
        {
            return [];
        }
        List<string>? tokens = null;
        var i = 0;
        while (i < template.Length)
        {
            if (template[i] != '{')
            {
                i++;
                continue;
            }
            // This uses the expander's nearest-brace scan, so the listed tokens are the ones the
            // expander would see.
            var close = template.IndexOf('}', i + 1);
            if (close < 0)
            {
                // Unterminated brace — the expander passes the remainder through verbatim.
                break;
            }
            (tokens ??= []).Add(template[(i + 1)..close]);
            // Scanning resumes after the '}', so "{a}{b}" gives ["a", "b"].
            i = close + 1;
        }
        return tokens ?? [];
    }

    /// <summary>
    /// Whether a single token value is recognised: one of the known non-numeric names
    /// (Ordinal, no trim — a surrounding-whitespace token is unrecognised) or the open-ended
    /// digit family (every code unit passes <c>char.IsDigit</c>).
    /// </summary>
    public static bool IsKnown(string token)
    {
        if (token.Length == 0)
        {
            return false;
        }
        // Any run of digits counts as known, including {0}, which expands to empty.
        var isDigits = true;
        foreach (var c in token)
        {
            if (!char.IsDigit(c))
            {
                isDigits = false;
                break;
            }
        }
        if (isDigits)
        {
            return true;
        }
        foreach (var known in Known)
        {
            // Ordinal: "Name" is unknown here even though the synonym lookup ignores case.
            if (string.Equals(known, token, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Every token in <paramref name="template"/> that is not recognised — the tokens the UI flags as an error tooltip. Null/empty ⇒ empty.</summary>
    public static IReadOnlyList<string> Unresolved(string? template)
    {
        List<string>? unresolved = null;
        foreach (var token in Tokens(template))
        {
            if (!IsKnown(token))
            {
                (unresolved ??= []).Add(token);
            }
        }
        return unresolved ?? [];
    }

    /// <summary>
    /// Request-time normalizer for outputTemplate: an unrecognised
    /// token in the known synonym family
    /// (<c>{basename}</c>/<c>{base_name}</c>/<c>{base-name}</c>/<c>{stem}</c>/<c>{filestem}</c>/
    /// <c>{file_stem}</c>/<c>{filename}</c>/<c>{file_name}</c>/<c>{file-name}</c>/<c>{file}</c> →
    /// <c>{name}</c>, <c>{extension}</c> → <c>{ext}</c>) has its name REWRITTEN in place, so the
    /// template that lowers carries the canonical tokens. Every token the expander already
    /// recognises — including a genuine <c>{name}</c>/<c>{ext}</c> in user content — is left
    /// untouched; only unrecognised tokens are ever rewritten. Null throws; empty ⇒ input returned as-is.
    /// </summary>
    /// <returns>
    /// The rewritten template plus one (original, canonical) pair per rewritten token occurrence,
    /// in order of appearance. An empty <paramref name="rewrites"/> list means nothing was
    /// rewritten (the returned string is the input, unchanged).
    /// </returns>
    public static string NormalizeSynonyms(
        string template,
        out IReadOnlyList<(string Original, string Canonical)> rewrites)
    {
        ArgumentNullException.ThrowIfNull(template);
        List<(string Original, string Canonical)>? applied = null;
        var normalized = template;
        foreach (var token in Tokens(template))
        {
            // Known tokens are skipped, so a genuine {name} or {ext} is never rewritten.
            if (IsKnown(token))
            {
                continue;
            }
            // The synonym lookup ignores case: {FileName} becomes {name}.
            if (NameSynonyms.TryGetValue(token, out var canonical))
            {
                // Replace rewrites every occurrence of this exact token at once. A later duplicate
                // finds nothing left to replace but still adds its pair. So "{stem}-{stem}"
                // becomes "{name}-{name}" with two pairs. Canonical names are never synonyms, so
                // rewrites cannot chain.
                normalized = normalized.Replace("{" + token + "}", "{" + canonical + "}", StringComparison.Ordinal);
                (applied ??= []).Add((token, canonical));
            }
        }
        rewrites = applied ?? [];
        // When nothing was rewritten, the input instance itself is returned.
        return applied is null ? template : normalized;
    }
}
