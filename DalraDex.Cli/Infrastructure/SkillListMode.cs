/*
 * Serves the skill-listing mode: it reads all of the input as one JSON request, discovers skills
 * under the requested roots, writes a one-line JSON reply and logs a summary line. RunAsync deals
 * with bad or empty input and the exit code, and List turns the discovery result into wire types.
 * Both reading and writing use the CompletionWire.Json serializer options.
 */
using System.Linq;
using System.Text.Json;
using IronHive.Agent.Skills;
using DalraDex.Wire;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// <c>--list-skills</c> モード：stdin に一覧要求 JSON を 1 行読み、SKILL.md から抽出した
/// マニフェストだけ（本文はモデルへ送らない）を stdout に 1 行返し、stderr の診断を添えて終了する。
///
/// ユーザー設定スキルの <b>検出</b>（ファイル走査・YAML 解釈。本文は読まない）だけを行う。
/// ルートは <c>IronHive.Agent.Skills.SkillDiscovery.Discover</c> を直接使う。
///
/// 設計上の決定（Filer.Wire.SkillList.cs に要約）：
/// <list type="bullet">
/// <item>読み取り専用。本文注入・ルート変更・再検出はしない（コマンド相談は
///       別スライス「同梱スキルとユーザー設定スキルの統合」で扱う）。</item>
/// <item>見えないスキルを黙って隠さず、<c>MissingHeader</c> / <c>MalformedHeader</c> /
///       <c>DuplicateName</c> の診断をそのまま返す。</item>
/// </list>
/// </summary>
internal static class SkillListMode
{
    /// <summary>スキル一覧モードを選ぶオプション。</summary>
    public const string Flag = "--list-skills";

    /// <summary>
    /// A reply was written, even if it carries diagnostics.
    /// </summary>
    public const int ExitReplied = 0;
    /// <summary>
    /// Returned without writing any output when the input cannot be used.
    /// </summary>
    public const int ExitBadRequest = 2;

    internal static async Task<int> RunAsync(TextReader input, TextWriter output, TextWriter log)
    {
        SkillListRequest? request;
        try
        {
            // Reads to end of stream, so the whole input, not only its first line, must be one
            // JSON document.
            var raw = await input.ReadToEndAsync();
            // Empty or malformed text throws JsonException; the literal null deserializes to null
            // and is caught by the check below.
            request = JsonSerializer.Deserialize<SkillListRequest>(raw, CompletionWire.Json);
        }
        catch (JsonException ex)
        {
            await log.WriteLineAsync($"[dalradex:list-skills] unreadable request: {ex.Message}");
            return ExitBadRequest;
        }

        if (request is null)
        {
            await log.WriteLineAsync("[dalradex:list-skills] empty request");
            return ExitBadRequest;
        }

        // Discovery problems arrive as diagnostics in the reply, not as exceptions, so this path
        // always returns ExitReplied.
        var reply = List(request);
        await output.WriteLineAsync(JsonSerializer.Serialize(reply, CompletionWire.Json));
        await log.WriteLineAsync(
            $"[dalradex:list-skills] roots={request.Roots.Count} skills={reply.Skills.Count} diagnostics={reply.Diagnostics.Count}");
        return ExitReplied;
    }

    internal static SkillListReply List(SkillListRequest request)
    {
        // The requested roots go to discovery unchanged, and no extra roots are added.
        var result = SkillDiscovery.Discover(new SkillsConfig
        {
            Roots = request.Roots,
            // Tolerant。読めない項目は黙って捨てず診断に上げる。
            UnknownFields = UnknownFieldPolicy.Tolerant
        });

        // Code and Severity are converted with ToString, so the JSON holds enum member names
        // rather than numbers.
        return new SkillListReply
        {
            Skills = result.Skills.Select(s => new SkillListItem
            {
                Name = s.Name,
                Description = s.Description,
                Root = s.Root,
                Directory = s.Directory,
                License = s.License,
                Compatibility = s.Compatibility,
            }).ToList(),
            Diagnostics = result.Diagnostics.Select(d => new SkillListDiagnostic
            {
                Code = d.Code.ToString(),
                Severity = d.Severity.ToString(),
                Path = d.Path,
                Message = d.Message,
            }).ToList(),
        };
    }
}
