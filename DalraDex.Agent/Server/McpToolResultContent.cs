using System.Text.Json;
using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Server;

/// <summary>
/// MCP 도구 결과의 내용 블록 번역.
/// image 블록이 있는 결과는 모델이 이미지로 볼 수 있게 AIContent 목록으로 바꾸고,
/// Describe는 그 목록을 한 줄씩의 텍스트 표시로 옮긴다.
/// </summary>
public static class McpToolResultContent
{
    /// <summary>
    /// Web defaults write property names in camelCase, so a serialized result object in EndsTurn
    /// exposes the "isError", "structuredContent" and "content" names looked up below.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// image 블록이 있는 결과를 TextContent·DataContent 목록으로 바꾼다. 그 밖의 결과는 그대로 돌려준다.
    /// </summary>
    public static object? Unwrap(object result)
    {
        // Error results and results without an image block come back unchanged, so Describe
        // returns null for them.
        if (!TryGetContentBlocks(result, out var blocks) || !HasImageBlock(blocks))
            return result;

        var mixed = new List<AIContent>();
        foreach (var block in blocks.EnumerateArray())
        {
            switch (GetString(block, "type"))
            {
                case "text":
                    // A text block with no string text becomes empty text rather than vanishing,
                    // so block order is kept.
                    mixed.Add(new TextContent(GetString(block, "text") ?? string.Empty));
                    break;
                case "image":
                    mixed.Add(ToImageContent(block));
                    break;
                default:
                    // 기대 밖의 형태도 조용히 버리지 않고 모델이 볼 수 있게 남긴다
                    mixed.Add(new TextContent(block.GetRawText()));
                    break;
            }
        }

        return mixed;
    }

    /// <summary>
    /// 변환된 결과를 텍스트로 표시한다: 텍스트는 그대로, 이미지는 <c>[image &lt;mimeType&gt;, &lt;크기&gt;]</c> 한 줄,
    /// 둘 다 아닌 조각은 <c>[&lt;타입 이름&gt;]</c>. AIContent 목록이 아니면 null.
    /// </summary>
    public static string? Describe(object? result)
    {
        if (result is not IEnumerable<AIContent> content)
            return null;

        var lines = new List<string>();
        foreach (var aiContent in content)
        {
            switch (aiContent)
            {
                case TextContent text:
                    lines.Add(text.Text);
                    break;
                case DataContent binary:
                    lines.Add($"[image {binary.MediaType}, {FormatSize(binary.Data.Length)}]");
                    break;
                default:
                    lines.Add($"[{aiContent.GetType().Name}]");
                    break;
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// 도구 결과가 턴을 끝내라는 신호(<c>endsTurn: true</c>)를 담고 있는지. 신호가 있으면
    /// 함께 온 <c>message</c>를 돌려준다. 오류 결과는 신호로 보지 않는다.
    /// </summary>
    public static bool EndsTurn(object? result, out string? message)
    {
        message = null;
        JsonElement json;
        switch (result)
        {
            case null:
                return false;
            case JsonElement element:
                json = element;
                break;
            case string s:
                return EndsTurnText(s, out message);
            case TextContent textContent:
                return EndsTurnText(textContent.Text, out message);
            case IEnumerable<AIContent> mixed:
                foreach (var item in mixed)
                {
                    if (item is TextContent itemText && EndsTurnText(itemText.Text, out message))
                        return true;
                }

                return false;
            default:
                try
                {
                    // Other objects are serialized so they can be inspected; a type the serializer
                    // cannot handle counts as no signal.
                    json = JsonSerializer.SerializeToElement(result, WebJson);
                }
                catch (NotSupportedException)
                {
                    return false;
                }

                break;
        }

        if (json.ValueKind != JsonValueKind.Object)
            return false;

        // This runs before the flag checks, so an error result never ends the turn even when
        // endsTurn is set.
        if (json.TryGetProperty("isError", out var isError) && isError.ValueKind == JsonValueKind.True)
            return false;

        // A flag in structuredContent wins over any text, and the message is read from
        // structuredContent itself.
        if (json.TryGetProperty("structuredContent", out var structured) && FlagSet(structured))
        {
            message = GetString(structured, "message");
            return true;
        }

        // A top-level text string decides on its own; the content array is then never examined.
        var textProperty = GetString(json, "text");
        if (textProperty is not null)
            return EndsTurnText(textProperty, out message);

        if (!json.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return false;

        // The first block carrying the flag wins, and later blocks are ignored.
        foreach (var block in content.EnumerateArray())
        {
            var blockText = GetString(block, "text");
            if (blockText is not null && EndsTurnText(blockText, out message))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 문자열 하나 — 첫 글자가 JSON 객체가 아니면 종료 신호가 아니다.
    /// </summary>
    private static bool EndsTurnText(string text, out string? message)
    {
        message = null;
        var trimmed = text.TrimStart();
        // Plain prose never reaches the parser or its exception path. The untrimmed text is
        // parsed, since JSON allows leading whitespace.
        if (trimmed.Length == 0 || trimmed[0] != '{')
            return false;

        try
        {
            using var doc = JsonDocument.Parse(text);
            // Only a literal JSON true counts; the string "true" or the number 1 does not.
            if (!doc.RootElement.TryGetProperty("endsTurn", out var endsTurn) || endsTurn.ValueKind != JsonValueKind.True)
                return false;

            message = GetString(doc.RootElement, "message");
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool FlagSet(JsonElement obj) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty("endsTurn", out var endsTurn) && endsTurn.ValueKind == JsonValueKind.True;

    /// <summary>
    /// 오류가 아닌 결과 객체에서 <c>content</c> 배열을 꺼낸다.
    /// </summary>
    private static bool TryGetContentBlocks(object result, out JsonElement blocks)
    {
        blocks = default;
        if (result is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            return false;

        if (json.TryGetProperty("isError", out var isError) && isError.ValueKind == JsonValueKind.True)
            return false; // 오류 결과는 그대로 둔다

        return json.TryGetProperty("content", out blocks) && blocks.ValueKind == JsonValueKind.Array;
    }

    private static bool HasImageBlock(JsonElement blocks)
    {
        foreach (var block in blocks.EnumerateArray())
            if (GetString(block, "type") == "image")
                return true;

        return false;
    }

    /// <summary>image 블록 하나를 DataContent로 옮긴다. 데이터가 없거나 깨졌으면 그 사실을 알리는 텍스트로.</summary>
    private static AIContent ToImageContent(JsonElement block)
    {
        var mimeType = GetString(block, "mimeType");
        var base64 = GetString(block, "data");
        if (string.IsNullOrWhiteSpace(mimeType) || string.IsNullOrEmpty(base64))
            return new TextContent("[image block without data or mimeType — dropped]");

        try
        {
            // Invalid base64 throws FormatException. The block then stays as text, so the model
            // still learns that an image was lost.
            return new DataContent(Convert.FromBase64String(base64), mimeType);
        }
        catch (FormatException)
        {
            return new TextContent($"[image {mimeType} — base64 payload could not be decoded]");
        }
    }

    private static string? GetString(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 2048 gives "2 KB".
    /// </summary>
    private static string FormatSize(int bytes) =>
        bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0.#} KB";
}
