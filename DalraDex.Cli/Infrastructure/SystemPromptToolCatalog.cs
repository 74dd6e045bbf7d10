/*
 * Removes tool bullets that were not offered from "## … Tools" sections of a prompt and leaves
 * every other line as it was. Lines are grouped into sections that begin at each "## " heading and
 * are buffered until the next heading or the end of the text, when FlushSection decides whether to
 * write them. Text before the first heading forms a section that is not a tool section, so it is
 * always written.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// システムプロンプト内のツール一覧節を、実際に今ターンで提示したツール集合へ
/// 刈り込む。
///
/// 本文は全機能分のツール節を常に含んでおり、提示されていないツールが
/// 「できる」ツールとしてモデルに見えていた。対応根拠のないツールをモデルに見せない。
///
/// 入力が SKILL.md 由来かコード組み込み既定かを問わず、節の見出し構造
/// （`## … Tools`）と箇条書き（<c>- **ToolName**（…）</c>）を解釈して刈る。
/// 入力の形式を知らないため、節外の本文は一切触れない。反例を作らないために、
/// 箇条書きを 1 つも認識できない Tools 節は入力のまま残す（保守側へ倒す）。
/// </summary>
internal static partial class SystemPromptToolCatalog
{
    /// <summary>箇条書きからツール名を取り出す。</summary>
    [GeneratedRegex(@"^\s*- \*\*([A-Za-z_][A-Za-z0-9_]*)\*\*")]
    private static partial Regex ToolBullet();

    /// <summary>
    /// <paramref name="prompt"/> のうち、Tools 節の箇条書きは <paramref name="offeredToolNames"/> に
    /// 一致するものだけを残す。見出し・序文の行は残すが、全箇条書きが刈られた Tools 節は
    /// 見出しごと落とす。
    /// </summary>
    public static string KeepOffered(string prompt, IReadOnlyCollection<string> offeredToolNames)
    {
        // A set passed in is reused with its own comparer; any other collection is copied into a
        // case-sensitive ordinal set.
        var offered = offeredToolNames as IReadOnlySet<string>
                      ?? new HashSet<string>(offeredToolNames, StringComparer.Ordinal);
        // When any CRLF is present, the text is split on CRLF and rebuilt with it; otherwise LF is
        // used.
        var newline = prompt.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = prompt.Split(newline);
        var output = new StringBuilder(prompt.Length);

        // 節の見出しで単位（section）を切り、Tools 節だけ箇条書きを刈る。
        var section = new List<string>();
        var inToolSection = false;
        var keptBullets = 0;
        var seenBullets = 0;

        void FlushSection()
        {
            // 全箇条書きが刈られた節に見出ししか残らないのはモデルを誤導する。
            // 見出しごと出さない。箇条書きが 1 つも載らない Tools 節
            // （将来の形式変更）は、刈りようのないものとして入力のまま残す。
            if (!inToolSection || keptBullets > 0 || seenBullets == 0)
                foreach (var line in section)
                    output.Append(line).Append(newline);
            section.Clear();
        }

        foreach (var line in lines)
        {
            // "### " does not match "## ", so deeper headings stay inside the current section and
            // do not reset the counters.
            if (line.TrimStart().StartsWith("## ", StringComparison.Ordinal))
            {
                FlushSection();
                // "## File Tools" starts a tool section, while "## Notes" does not.
                inToolSection = line.Contains(" Tools", StringComparison.Ordinal);
                keptBullets = 0;
                seenBullets = 0;
                section.Add(line);
                continue;
            }

            if (inToolSection)
            {
                var match = ToolBullet().Match(line);
                if (match.Success)
                {
                    seenBullets++;
                    // Only matching bullet lines can be dropped; preamble lines and other lines in
                    // a tool section fall through and are kept.
                    if (!offered.Contains(match.Groups[1].Value)) continue;
                    keptBullets++;
                }
            }

            section.Add(line);
        }

        FlushSection();

        var result = output.ToString();
        // Each kept line had a newline appended, so when the input did not end with one, the last
        // newline is trimmed; an empty result is returned as it is.
        return prompt.EndsWith(newline, StringComparison.Ordinal) || result.Length < newline.Length
            ? result
            : result[..^newline.Length];
    }
}
