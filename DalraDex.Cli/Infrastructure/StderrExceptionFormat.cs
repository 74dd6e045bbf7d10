namespace DalraDex.Cli.Infrastructure;

/// <summary>フックの stderr に出す例外詳細の整形。</summary>
/// <remarks>
/// 改行を含む文字列をそのまま渡すと、フック stderr を書き出すログの
/// <c>[hook] ... : ...</c> 行の途中に改行が入り、後段の解析が行単位で
/// 抽出と分類を行えなくなる。改行を区切り記号へ置き換えて 1 行として渡す。
/// </remarks>
internal static class StderrExceptionFormat
{
    internal const string Separator = " | ";

    public static string OneLine(Exception ex)
    {
        // Splitting on both CR and LF with empty entries removed turns CRLF into a single break,
        // and trimming removes stack-frame indentation.
        var lines = ex.ToString()
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The type name is the fallback so the output is never empty.
        return lines.Length == 0
            ? ex.GetType().FullName ?? "Exception"
            : string.Join(Separator, lines);
    }
}
