using System.Globalization;
using System.Text;

namespace DalraDex.Mcp.WorkingAgent.Templates;

/// <summary>
/// Default single-pass token runtime for the outputTemplate language. Walks a template
/// string once, replaces each <c>{token}</c> it recognises, and passes anything else through
/// verbatim. A token's value is a pure function of the <see cref="TemplateContext"/> — the
/// expander itself holds no state and reads no clock or environment.
/// </summary>
/// <remarks>
/// Recognised tokens (v1 MVP):
/// | token | value |
/// | --- | --- |
/// | <c>{name}</c> | <see cref="TemplateContext.TriggerFilePath"/> stem (file name minus extension); empty for a triggerless fire |
/// | <c>{item}</c> | <see cref="TemplateContext.Item"/> if set; else the <see cref="TemplateContext.TriggerFilePath"/> stem; empty for a triggerless fire |
/// | <c>{ext}</c> | the <see cref="TemplateContext.TriggerFilePath"/> extension, without the leading dot; empty for a triggerless fire |
/// | <c>{1}</c>..<c>{n}</c> | the trigger regex's n-th capture group; empty when that group is not present |
/// | <c>{date}</c> | <c>yyyy-MM-dd</c>, a pure function of <see cref="TemplateContext.FiredAt"/> in <c>UTC</c> |
/// | <c>{time}</c> | <c>HH-mm-ss</c>, a pure function of <see cref="TemplateContext.FiredAt"/> in <c>UTC</c> |
/// | <c>{isoweek}</c> | ISO-8601 <c>GGGG-Www</c> (e.g. <c>2026-W22</c>), a pure function of <see cref="TemplateContext.FiredAt"/> in <c>UTC</c> |
/// </remarks>
public sealed class DefaultOutputTemplateExpander : IOutputTemplateExpander
{
    /// <inheritdoc />
    public string Expand(string outputTemplate, TemplateContext context)
    {
        if (string.IsNullOrWhiteSpace(outputTemplate))
        {
            // Null or whitespace-only input returns before context is checked: null becomes empty,
            // and whitespace comes back unchanged.
            return outputTemplate ?? string.Empty;
        }
        ArgumentNullException.ThrowIfNull(context);

        var sb = new StringBuilder(outputTemplate.Length);
        var i = 0;
        while (i < outputTemplate.Length)
        {
            var c = outputTemplate[i];
            if (c != '{')
            {
                // Literal text and separators pass through untouched.
                sb.Append(c);
                i++;
                continue;
            }

            // The nearest '}' closes the token and there is no nesting: "{a{b}" yields the token
            // "a{b", which is unknown and is emitted verbatim.
            var close = outputTemplate.IndexOf('}', i + 1);
            if (close < 0)
            {
                // Unterminated brace — pass the remainder through verbatim.
                sb.Append(c);
                // Only this '{' is copied. Scanning resumes at the next character, so the rest of
                // the template is copied as literal text.
                i++;
                continue;
            }

            // "{}" gives an empty token, which is unknown and stays "{}".
            var token = outputTemplate[(i + 1)..close];
            var resolved = ResolveToken(token, context);
            if (resolved is null)
            {
                // Unknown token — emit it verbatim, braces included.
                sb.Append('{').Append(token).Append('}');
            }
            else
            {
                sb.Append(resolved);
            }

            i = close + 1;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Resolves one token to its value, or <see langword="null"/> when the token is unknown
    /// (the caller then emits it verbatim so a malformed template stays visible in the output
    /// rather than silently vanishing).
    /// </summary>
    private static string? ResolveToken(string token, TemplateContext ctx)
    {
        if (token.Length > 0 && IsAllDigits(token))
        {
            // int parsing accepts only ASCII digits and fails past int.MaxValue. Either failure
            // emits the token verbatim.
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                return null;
            }

            // 1-based capture group; an index past the rule's groups yields empty
            // (a missing group is not an error).
            if (index <= 0)
            {
                // "{0}" and "{00}" pass the digit test but name no group, so they resolve to
                // empty.
                return string.Empty;
            }

            if (ctx.CaptureGroups is null || index > ctx.CaptureGroups.Count)
            {
                return string.Empty;
            }

            // Groups are 1-based: {1} reads CaptureGroups[0].
            return ctx.CaptureGroups[index - 1];
        }

        // The offset is dropped before formatting. For 2026-01-01T01:00+02:00, {date} is
        // "2025-12-31" and {time} is "23-00-00".
        var utc = ctx.FiredAt.UtcDateTime;
        return token switch
        {
            "date" => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "time" => utc.ToString("HH-mm-ss", CultureInfo.InvariantCulture),
            "isoweek" => FormatIsoWeek(utc),
            "name" => string.IsNullOrEmpty(ctx.TriggerFilePath)
                ? string.Empty
                : Path.GetFileNameWithoutExtension(ctx.TriggerFilePath),
            "item" => !string.IsNullOrEmpty(ctx.Item)
                ? ctx.Item
                : string.IsNullOrEmpty(ctx.TriggerFilePath)
                    ? string.Empty
                    : Path.GetFileNameWithoutExtension(ctx.TriggerFilePath),
            "ext" => string.IsNullOrEmpty(ctx.TriggerFilePath)
                ? string.Empty
                : TrimLeadingDot(Path.GetExtension(ctx.TriggerFilePath)),
            _ => null,
        };
    }

    /// <summary>ISO-8601 week date <c>GGGG-Www</c>, e.g. <c>2026-W22</c> — a pure function of the UTC instant.</summary>
    private static string FormatIsoWeek(DateTime utc)
    {
        var week = ISOWeek.GetWeekOfYear(utc);
        // The ISO week-year can differ from the calendar year: 2024-12-30 gives "2025-W01".
        var year = ISOWeek.GetYear(utc);
        return string.Create(CultureInfo.InvariantCulture, $"{year:D4}-W{week:D2}");
    }

    /// <summary>Drops a single leading dot from an extension.</summary>
    private static string TrimLeadingDot(string ext) =>
        string.IsNullOrEmpty(ext) || ext[0] != '.' ? ext : ext[1..];

    /// <summary>Digit test: every code unit classifies as a decimal digit.</summary>
    private static bool IsAllDigits(string s)
    {
        foreach (var c in s)
        {
            // This is the same char.IsDigit test OutputTemplateTokens.IsKnown applies, so the
            // editor and the expander agree on which tokens are numeric.
            if (!char.IsDigit(c))
            {
                return false;
            }
        }
        return true;
    }
}
