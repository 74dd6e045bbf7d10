namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Persists image/file attachments that arrived over the bridge into a chat conversation
/// onto the working agent's assigned folder (next to its .md context files), so document
/// tools (DocxOps/XlsxOps/PdfOps) can reference them by path.
/// </summary>
/// <remarks>
/// <para>
/// Why this lives at the bridge: an LLM client that is not MCP-aware may decline to surface
/// image input blocks as tool output, so a tool-response attachment never reaches it; the
/// bridge can always prepend plain text to the user's message. The bytes ride in the
/// invocation request and <i>this</i> is where they land, on the folder the executor already
/// reads and writes.
/// </para>
/// <para>
/// A bad or oversized file is skipped and reported back rather than written.
/// </para>
/// </remarks>
public static class InboundAttachmentPersister
{
    // Executable content is never worth landing where an agent might later be pointed at.
    private static readonly string[] BlockedExtensions = [".exe", ".bat", ".cmd", ".ps1", ".vbs", ".js"];

    /// <summary>Writes the decodable, allow-listed attachments into <paramref name="folderPath"/>.</summary>
    public static Result Persist(
        IReadOnlyList<Endpoints.InboundAttachmentDto> attachments,
        string folderPath,
        int maxFileSizeMb)
    {
        var saved = new List<string>();
        var rejected = new List<string>();

        // The long literals keep the product from overflowing int: 4096 MB is 4,294,967,296 bytes.
        // A limit of zero still lets an empty file through.
        var sizeLimit = maxFileSizeMb * 1024L * 1024L;

        foreach (var incoming in attachments)
        {
            // Only the leaf name is honoured: the bridge supplies it from a client-controlled
            // part, so path segments must not steer the write outside the folder.
            var fileName = Path.GetFileName(incoming.Filename ?? string.Empty);
            // A null name becomes empty here, and so does a name ending in a separator; both are
            // rejected.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                rejected.Add($"{incoming.Filename} (invalid filename)");
                continue;
            }

            var extension = Path.GetExtension(fileName);
            // Case is ignored, so ".EXE" is blocked like ".exe".
            if (BlockedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                rejected.Add($"{fileName} (blocked file type)");
                continue;
            }

            byte[] content;
            try
            {
                // Missing content decodes to zero bytes, so the result is an empty file, not a
                // rejection.
                content = Convert.FromBase64String(incoming.ContentBase64 ?? string.Empty);
            }
            catch (FormatException)
            {
                rejected.Add($"{fileName} (invalid content)");
                continue;
            }

            // The size is checked only after the whole payload has been decoded.
            if (content.Length > sizeLimit)
            {
                rejected.Add($"{fileName} (exceeds {maxFileSizeMb}MB limit)");
                continue;
            }

            // Saved lists the name actually written, which may carry a suffix, e.g. "photo
            // (1).png".
            var target = UniquePath(Path.Combine(folderPath, fileName));
            // An IO failure propagates and ends the loop. Files already written stay, and no
            // Result is returned.
            File.WriteAllBytes(target, content);
            saved.Add(Path.GetFileName(target));
        }

        return new Result(saved, rejected);
    }

    /// <summary>Adds " (1)", " (2)", ... before the extension rather than overwriting: a user's own
    /// file in the working folder with the same name would otherwise be silently replaced.</summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);

        // Counts up from 1 on every call and returns the first free name, so it ends once a gap
        // exists.
        for (var suffix = 1; ; suffix++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({suffix}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// The line appended to the user's message (receiver side), so the agent sees in text
    /// where its attachments landed and can reference them by name.
    /// </summary>
    public static string FormatMention(Result result)
    {
        if (result.Saved.Count == 0 && result.Rejected.Count == 0)
        {
            // An empty string means nothing is appended when the request carried no attachments.
            return string.Empty;
        }

        var parts = new List<string>();
        if (result.Saved.Count > 0)
        {
            parts.Add($"{result.Saved.Count} attachment(s) saved: {string.Join(", ", result.Saved)}");
        }

        if (result.Rejected.Count > 0)
        {
            parts.Add($"{result.Rejected.Count} attachment(s) not saved: {string.Join(", ", result.Rejected)}");
        }

        // The leading blank line sets the note apart from the user's text, e.g. "\n\n[1
        // attachment(s) saved: a.png; 1 attachment(s) not saved: b.exe (blocked file type)]".
        return "\n\n[" + string.Join("; ", parts) + "]";
    }

    /// <summary>What landed where.</summary>
    public sealed record Result(IReadOnlyList<string> Saved, IReadOnlyList<string> Rejected);
}
