// A small replacement of the FluxCurator package, which no registry here serves: only the members Filer uses, refining with regexes.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using FluxCurator.Core.Domain;

namespace FluxCurator.Core
{
    /// <summary>Cleans up extracted document text for display and indexing.</summary>
    public interface ITextRefiner
    {
        string Refine(string text, TextRefineOptions options);
    }
}

namespace FluxCurator.Core.Domain
{
    /// <summary>What a refinement pass does; the presets are the configurations Filer names.</summary>
    public sealed record TextRefineOptions
    {
        public bool RemoveControlCharacters { get; init; } = true;
        public bool TrimLineEnds { get; init; } = true;
        public bool CollapseSpaces { get; init; }
        public bool StripHtml { get; init; }
        public bool JoinHyphenatedLineBreaks { get; init; }
        public bool RemovePageNumberLines { get; init; }
        public bool RemoveDecorationLines { get; init; }
        public bool CollapseRepeatedPunctuation { get; init; }
        public bool RemoveUrls { get; init; }
        public bool SingleLine { get; init; }

        /// <summary>Most blank lines kept in a row.</summary>
        public int MaxBlankLines { get; init; } = 2;

        public NormalizationForm? Normalization { get; init; } = NormalizationForm.FormC;

        public static TextRefineOptions Light { get; } = new();

        public static TextRefineOptions Standard { get; } = new() { CollapseSpaces = true, MaxBlankLines = 1 };

        public static TextRefineOptions ForWebContent { get; } = Standard with { StripHtml = true, RemoveDecorationLines = true };

        public static TextRefineOptions ForKorean { get; } = Standard with { Normalization = NormalizationForm.FormC, CollapseRepeatedPunctuation = true };

        public static TextRefineOptions ForPdfContent { get; } = Standard with { JoinHyphenatedLineBreaks = true, RemovePageNumberLines = true };

        public static TextRefineOptions ForTokenOptimization { get; } = Standard with
        {
            RemoveDecorationLines = true,
            CollapseRepeatedPunctuation = true,
            MaxBlankLines = 0,
            Normalization = NormalizationForm.FormKC,
        };

        public static TextRefineOptions ForAggressiveTokenOptimization { get; } = ForTokenOptimization with
        {
            StripHtml = true,
            RemoveUrls = true,
            SingleLine = true,
        };
    }
}

namespace FluxCurator.Core.Infrastructure.Refining
{
    /// <summary>The regex refiner; stateless, so one instance serves everyone.</summary>
    public sealed partial class TextRefiner : ITextRefiner
    {
        public static TextRefiner Instance { get; } = new();

        private TextRefiner()
        {
        }

        public string Refine(string text, TextRefineOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            var s = text.Replace("\r\n", "\n").Replace('\r', '\n');
            if (options.Normalization is { } form)
            {
                s = s.Normalize(form);
            }
            if (options.RemoveControlCharacters)
            {
                s = ControlChars().Replace(s, string.Empty);
            }
            if (options.StripHtml)
            {
                s = ScriptOrStyle().Replace(s, " ");
                s = BlockTag().Replace(s, "\n");
                s = AnyTag().Replace(s, string.Empty);
                s = WebUtility.HtmlDecode(s);
            }
            if (options.RemoveUrls)
            {
                s = Url().Replace(s, string.Empty);
            }
            if (options.JoinHyphenatedLineBreaks)
            {
                s = HyphenBreak().Replace(s, "$1$2");
            }
            if (options.CollapseSpaces)
            {
                s = SpaceRun().Replace(s, " ");
            }
            if (options.CollapseRepeatedPunctuation)
            {
                s = RepeatedPunctuation().Replace(s, "$1$1$1");
            }

            var lines = new List<string>();
            var blanks = 0;
            foreach (var raw in s.Split('\n'))
            {
                var line = options.TrimLineEnds ? raw.Trim() : raw;
                if ((options.RemovePageNumberLines && PageNumberLine().IsMatch(line))
                    || (options.RemoveDecorationLines && DecorationLine().IsMatch(line)))
                {
                    continue;
                }
                if (line.Trim().Length == 0)
                {
                    if (++blanks > options.MaxBlankLines || lines.Count == 0)
                    {
                        continue;
                    }
                    lines.Add(string.Empty);
                    continue;
                }
                blanks = 0;
                lines.Add(line);
            }
            while (lines.Count > 0 && lines[^1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return options.SingleLine
                ? SpaceRun().Replace(string.Join(' ', lines), " ").Trim()
                : string.Join('\n', lines);
        }

        [GeneratedRegex(@"[\u0000-\u0008\u000B\u000C\u000E-\u001F\u007F\u200B\uFEFF]")]
        private static partial Regex ControlChars();

        [GeneratedRegex(@"<(script|style|noscript)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex ScriptOrStyle();

        [GeneratedRegex(@"<\s*(br|/p|/div|/li|/h[1-6]|/tr|p|div|li|h[1-6]|tr)\b[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex BlockTag();

        [GeneratedRegex(@"<[^>]+>")]
        private static partial Regex AnyTag();

        [GeneratedRegex(@"\bhttps?://\S+", RegexOptions.IgnoreCase)]
        private static partial Regex Url();

        [GeneratedRegex(@"(\p{L})-\n[ \t]*(\p{Ll})")]
        private static partial Regex HyphenBreak();

        [GeneratedRegex(@"[ \t\u00A0]{2,}")]
        private static partial Regex SpaceRun();

        [GeneratedRegex(@"([!?.,~·…])\1{3,}")]
        private static partial Regex RepeatedPunctuation();

        [GeneratedRegex(@"^\s*(?:[-–—]\s*)?(?:page\s+)?\d{1,4}(?:\s*(?:/|of)\s*\d{1,4})?(?:\s*[-–—])?\s*$", RegexOptions.IgnoreCase)]
        private static partial Regex PageNumberLine();

        [GeneratedRegex(@"^\s*([-=_*~#·•])\1{2,}\s*$")]
        private static partial Regex DecorationLine();
    }
}
