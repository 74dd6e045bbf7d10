using System.Text.RegularExpressions;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Pins each rule that lacks a source span to the markdown line it came from,
/// or leaves it pinned to nothing.
///
/// Every line of the file is scored by the rule's own terms, each weighted by how rare it is in
/// the file; only a single line that clears <see cref="MinimumScore"/> and beats every other line
/// is taken.
/// </summary>
internal static partial class SourceSpanMatcher
{
    // Weights, not presence. A folder name, extension or file-name literal is specific to one
    // folder's convention, so it weighs more than a word of prose. Each term's weight is divided
    // by the number of lines it appears on, so a word shared by many lines cannot lift one of
    // them past a line stating a rare term.
    private const double StrongWeight = 2.0;
    /// <summary>
    /// Example: a strong term found on one line adds 2.0 to it; a prose word found on four lines
    /// adds 0.25 to each.
    /// </summary>
    private const double WordWeight = 1.0;

    // A line must reach this score to pin; below it the rule stays unpinned.
    private const double MinimumScore = 1.0;

    private static readonly IReadOnlySet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Too generic to distinguish one line from another. Real AGENTS.md files are full of
        // "a new file is moved into the folder", and leaving `file`/`folder` in would pin a rule
        // to whichever line happens to repeat the word.
        "the", "and", "for", "with", "into", "from", "that", "this", "each", "every", "file",
        "files", "folder", "folders", "new", "when", "then", "write", "save", "make", "create",
        "one", "its", "their", "there", "here", "are", "was", "not", "any", "all", "out", "per",
        "use", "using", "name", "named", "same", "into", "onto", "will", "should", "must",
        "파일", "폴더", "새로", "새", "만든다", "만들기", "쓴다", "저장", "저장한다", "그리고", "각각",
        "모든", "이름", "같은",
    };

    /// <summary>
    /// <paramref name="rules"/> with every rule that has no source span pinned to its best line in
    /// <paramref name="agentsMarkdown"/> (<see cref="BestLine"/>), counted within the folder's own
    /// fragment. Rules with no best line keep no span. The same list comes back when nothing was
    /// pinned.
    /// </summary>
    internal static IReadOnlyList<CompiledRule> Fill(IReadOnlyList<CompiledRule> rules, string agentsMarkdown)
    {
        var lines = CandidateLines(agentsMarkdown);
        // The same list instance comes back untouched when the file has nothing to match against.
        if (lines.Count == 0)
            return rules;

        // Lines are counted from the top of the file, but a span is counted within the folder's
        // own fragment; a best line above that fragment belongs to text the folder did not write,
        // so the rule is left unpinned.
        int ownFileFirstLine = OwnFileFirstLine(agentsMarkdown);

        // The copy is made only on the first pin, so a call that pins nothing returns the caller's
        // own list.
        List<CompiledRule>? filled = null;
        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            if (rule.SourceSpan != null)
                continue;

            var line = BestLine(rule, lines);
            if (line is not { } best || best < ownFileFirstLine)
                continue;

            var ownLine = best - ownFileFirstLine + 1;
            filled ??= rules.ToList();
            filled[i] = rule with { SourceSpan = new CompiledSourceSpan(ownLine, ownLine) };
        }

        return filled ?? rules;
    }

    /// <summary>
    /// The text authored on <paramref name="ownLine"/> — 1-based, counted within the folder's own
    /// fragment the way the folder sees it (line 1 is the first line after its <c># Current folder:</c>
    /// heading and the blank line below it) — or <see langword="null"/> when that line is not
    /// in the <c>AGENTS.md</c>.
    /// </summary>
    internal static string? OwnFileLine(string agentsMarkdown, int ownLine)
    {
        var fileLines = agentsMarkdown.Split('\n');
        var fileIndex = OwnFileFirstLine(agentsMarkdown) - 1 + ownLine - 1;
        return ownLine < 1 || fileIndex >= fileLines.Length
            ? null
            : fileLines[fileIndex].TrimEnd('\r');
    }

    /// <summary>
    /// The 1-based line, counted from the top of <paramref name="agentsMarkdown"/>, the folder's own
    /// block begins at: two lines below the last <c># Current folder:</c> heading.
    /// <c>1</c> when there is no such heading.
    /// </summary>
    internal static int OwnFileFirstLine(string agentsMarkdown)
    {
        var fileLines = agentsMarkdown.Split('\n');
        // The search runs from the bottom, so the last heading wins. A heading at index i is line
        // i + 1, so two lines below it is i + 3.
        for (var i = fileLines.Length - 1; i >= 0; i--)
        {
            if (fileLines[i].StartsWith("# Current folder: ", StringComparison.Ordinal))
                return i + 3;
        }

        return 1;
    }

    /// <summary>
    /// The single line of <paramref name="lines"/> that best states <paramref name="rule"/>'s terms
    /// (1-based, counted from the top of the file), or <see langword="null"/> when no line clears
    /// <see cref="MinimumScore"/> or the leading score is shared by more than one line.
    /// </summary>
    internal static int? BestLine(
        CompiledRule rule,
        IReadOnlyList<(int Index, string Text)> lines)
    {
        // Weight, and how many of *this file's* lines a term is on — counted once, here. A term
        // recurring down the page is discounted by that count, so the one phrase that decides the
        // rule outweighs a label repeated on every row.
        var terms = Terms(rule);
        if (terms.Count == 0)
            return null;

        // A term that sits on no candidate line gets frequency 0 and adds nothing to any line.
        var frequency = terms.ToDictionary(t => t.Term, t => lines.Count(l => Contains(l.Text, t.Term)), StringComparer.OrdinalIgnoreCase);

        int? best = null;
        var bestScore = 0.0;
        var tied = false;
        foreach (var (index, text) in lines)
        {
            var score = 0.0;
            foreach (var (term, weight) in terms)
            {
                // A term found on this line is counted on at least this line; the guard is belt-and-braces.
                if (frequency[term] > 0 && Contains(text, term))
                    score += weight / frequency[term];
            }

            // A new leader must beat the old score by more than the tolerance, and it clears any
            // tie recorded against the old leader.
            if (score > bestScore + 1e-9)
            {
                bestScore = score;
                best = index;
                tied = false;
            }
            // Only a tie at the leading score counts as ambiguous. The scores are
            // frequency-discounted divisions, so equal sums can differ by a float error; the
            // tolerance keeps such a line a tie rather than letting it slip past the leader.
            else if (score > 0 && Math.Abs(score - bestScore) <= 1e-9)
            {
                tied = true;
            }
        }

        // Example: a single prose word found on exactly one line scores 1.0 and pins. A strong
        // term shared by two lines gives each 1.0, which is a tie, so nothing pins.
        return bestScore >= MinimumScore && !tied
            ? best
            : null;
    }

    /// <summary>
    /// Every line worth matching against, with its 1-based line number: front matter, fenced code,
    /// headings, blank lines and lines without a letter or digit are left out.
    /// </summary>
    internal static IReadOnlyList<(int Index, string Text)> CandidateLines(string agentsMarkdown)
    {
        var all = agentsMarkdown.Split('\n');
        var result = new List<(int Index, string Text)>();
        var fence = (string?)null;
        // Front matter is recognised only when the very first line is "---". If it is never
        // closed, every line is skipped.
        var frontmatter = all.Length > 0 && all[0].Trim() == "---";
        for (var i = 0; i < all.Length; i++)
        {
            var line = all[i].TrimEnd('\r').Trim();
            if (frontmatter)
            {
                if (i > 0 && line == "---")
                    frontmatter = false;
                continue;
            }
            // A fence line is excluded too: credit a rule's terms for sitting there and the
            // language tag wins — `python` beats anything the rule actually cited.
            if (line.StartsWith("```", StringComparison.Ordinal) || line.StartsWith("~~~", StringComparison.Ordinal))
            {
                // An open fence is closed by the next line starting with either marker.
                fence = fence is null ? line[..3] : null;
                continue;
            }
            if (fence is not null || line.Length == 0 || line.StartsWith('#') || !LetterOrDigit().IsMatch(line))
                continue;
            // The index is the 1-based file line; the stored text is trimmed on both sides.
            result.Add((i + 1, line));
        }
        return result;
    }

    /// <summary>
    /// Terms worth crediting, each with the weight it is credited by: the output template's folder
    /// segments and file-name literals, the target folder's name, the trigger's extensions and
    /// channel hint (all strong), and the words of the rule's prose, action and id.
    /// </summary>
    internal static IReadOnlyList<(string Term, double Weight)> Terms(CompiledRule rule)
    {
        var terms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        void Add(string? term, double weight)
        {
            if (string.IsNullOrWhiteSpace(term))
                return;
            // Backticks, quotes and surrounding punctuation are stripped, so "`reports`," and
            // "reports" are one term.
            term = term.Trim().Trim('`', '"', '\'', '.', ',', ':', ';', '(', ')', '[', ']');
            if (term.Length < 2 || StopWords.Contains(term))
                return;
            // Hangul counts every syllable: a two-syllable word is already a whole name.
            if (!IsHangul(term) && term.Length < 3)
                return;
            // A term reached by several routes keeps its highest weight, never the sum.
            if (!terms.TryGetValue(term, out var existing) || existing < weight)
                terms[term] = weight;
        }

        if (!string.IsNullOrWhiteSpace(rule.OutputTemplate))
        {
            var template = rule.OutputTemplate.Replace('\\', '/');

            // The template's folder segments name where the rule writes; a template with a
            // dot-folder among them contributes none.
            var segments = template.Split('/')[..^1];
            if (!segments.Any(s => s.StartsWith('.')))
            {
                foreach (var segment in segments)
                {
                    // Segments that are placeholders, in braces or angle brackets, name no fixed
                    // folder and are skipped.
                    if (segment.Length > 0 && !segment.Contains('{') && !segment.Contains('<'))
                        Add(segment, StrongWeight);
                }
            }

            // The file name's literal parts, with its placeholders taken out.
            template = template[(template.LastIndexOf('/') + 1)..];
            // Placeholders are replaced by a space, so the literal text on either side splits into
            // separate terms.
            var literals = Placeholder().Replace(template, " ").Trim();
            foreach (var literal in literals.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                Add(literal, StrongWeight);
        }

        if (!string.IsNullOrWhiteSpace(rule.TargetFolder))
        {
            var folder = rule.TargetFolder.Replace('\\', '/').TrimEnd('/');
            // Only the last segment of the target folder is credited; a trailing slash is removed
            // first so that segment is not empty.
            Add(folder[(folder.LastIndexOf('/') + 1)..], StrongWeight);
        }

        var trigger = rule.Trigger;
        if (trigger?.Pattern is { } pattern)
        {
            // Each dotted suffix of one to eight letters or digits in the pattern is offered as a
            // term.
            foreach (Match match in Extension().Matches(pattern))
                Add(match.Value, StrongWeight);
        }

        if (trigger?.ChannelHint is { } hint)
            Add(hint, StrongWeight);

        foreach (var prose in new[] { rule.Task, rule.When, rule.Notes })
        {
            if (string.IsNullOrWhiteSpace(prose))
                continue;

            foreach (Match match in Word().Matches(prose))
                Add(match.Value, WordWeight);
        }

        foreach (var label in new[] { rule.Action, rule.Id })
        {
            if (label is null)
                continue;

            // Ids and actions are split on hyphens, underscores and spaces, so each part is scored
            // as a word.
            foreach (var part in label.Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries))
                Add(part, WordWeight);
        }

        return terms.Select(t => (t.Key, t.Value)).ToList();
    }

    /// <summary>
    /// Whether <paramref name="line"/> states <paramref name="term"/>.
    ///
    /// <para>
    /// Hangul matches as a substring: particles attach without a space (`폴더에`, `폴더로`), so a
    /// whole-word test would drop precisely the Korean folder names. A term with a dot in it
    /// matches as a substring too. Anything else matches only on a Unicode letter/digit boundary,
    /// so `cat` cannot ride inside `catch`.
    /// </para>
    /// </summary>
    private static bool Contains(string line, string term)
    {
        // Hangul terms match case-sensitively as substrings, since Hangul has no case.
        if (IsHangul(term))
            return line.Contains(term, StringComparison.Ordinal);

        return term.Contains('.')
            ? line.Contains(term, StringComparison.OrdinalIgnoreCase)
            : Regex.IsMatch(line, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(term)}(?![\p{{L}}\p{{N}}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Whether <paramref name="term"/> holds a Hangul syllable (가-힣). Jamo (ㄱ ㅏ) are
    /// <c>OtherLetter</c> too but are not syllables, so they do not count.
    /// </summary>
    private static bool IsHangul(string term)
        => term.Any(c => char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.OtherLetter && c is >= '\uAC00' and <= '\uD7A3');

    [GeneratedRegex(@"\{[^}]*\}|<[^>]*>")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"\.[A-Za-z0-9]{1,8}\b")]
    private static partial Regex Extension();

    /// <summary>
    /// Every word of the rule's own prose; stop words are dropped later, when terms are added.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}\-]*")]
    private static partial Regex Word();

    [GeneratedRegex(@"[\p{L}\p{N}]")]
    private static partial Regex LetterOrDigit();
}
