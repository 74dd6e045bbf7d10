using System.Globalization;

namespace DalraDex.Agent.Routing;

/// <summary>
/// One memorize_file call made on a file the user selected: whether it
/// recorded the file and why it could not.
/// </summary>
/// <param name="Path">The selected file's path, exactly as the call named it.</param>
/// <param name="Status">How the call resolved.</param>
/// <param name="Error">The model-safe message, when the call did not record the file.</param>
public readonly record struct MemorizeOutcome(
    string Path,
    MemorizeStatus Status,
    string Error = null);

/// <summary>
/// Decides when an explicit request to memorize the selected files went without
/// a successful memorize_file call, and reports the outcome of such calls.
/// </summary>
public static class MemorizeRouting
{
    private const string MemorizeToolName = "memorize_file";

    /// <summary>
    /// Whether the turn asked to memorize, has selected items, and made no
    /// successful memorize_file call.
    /// </summary>
    public static bool ShouldCorrect(
        string userMessage,
        IReadOnlyList<string> selectedItems,
        IEnumerable<string> successfulToolNames)
    {
        // Only the extracted request segment is tested, not the whole message.
        if (!UnproductiveTaskRetry.IsMemorizeStoreRequest(
                UnproductiveTaskRetry.ExtractUserRequestSegment(userMessage)))
            return false;

        // With nothing selected there is nothing to memorize, so no correction.
        if (selectedItems is null || selectedItems.Count == 0)
            return false;

        foreach (var name in successfulToolNames)
        {
            // Names match case-insensitively, and any one successful memorize_file call is enough
            // to skip the correction.
            if (string.Equals(name, MemorizeToolName, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>The user-facing acknowledgment for a set of memorize_file outcomes.</summary>
    public static string BuildReport(IReadOnlyList<MemorizeOutcome> outcomes)
    {
        if (outcomes is null || outcomes.Count == 0)
            return "";

        if (outcomes.Count == 1)
        {
            var outcome = outcomes[0];
            var name = DisplayName(outcome.Path);
            // Any status other than Succeeded is reported as a failure; a missing Error reads
            // "unknown error".
            return outcome.Status switch
            {
                MemorizeStatus.Succeeded => $"Memorized `{name}`.",
                _ => $"I couldn't memorize `{name}`: {outcome.Error ?? "unknown error"}.",
            };
        }

        var memorized = 0;
        var failures = new List<MemorizeOutcome>();
        foreach (var outcome in outcomes)
        {
            if (outcome.Status == MemorizeStatus.Succeeded)
                memorized++;
            else
                failures.Add(outcome);
        }

        var builder = new System.Text.StringBuilder();
        // Example: three outcomes with one failure on "a.txt" give "Memorized 2 of 3 files.
        // Failed: `a.txt` (denied)."
        builder.Append(CultureInfo.InvariantCulture, $"Memorized {memorized} of {outcomes.Count} files");
        builder.Append('.');
        if (failures.Count > 0)
        {
            builder.Append(" Failed: ");
            builder.Append(string.Join(", ", failures.Select(f =>
                $"`{DisplayName(f.Path)}` ({f.Error ?? "unknown error"})")));
            builder.Append('.');
        }

        return builder.ToString();
    }

    private static string DisplayName(string path)
    {
        // A blank path is shown unchanged.
        if (string.IsNullOrWhiteSpace(path))
            return path;

        // Trailing separators are trimmed so "docs/notes/" shows as "notes". When no name remains,
        // as for "/", the full path is shown.
        var fileName = Path.GetFileName(path.TrimEnd('/', '\\'));
        return !string.IsNullOrEmpty(fileName) ? fileName : path;
    }
}
