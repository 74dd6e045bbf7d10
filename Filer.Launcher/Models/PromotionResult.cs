namespace Filer.Launcher.Models;

/// <summary>
/// Helpers for JSON ids that stand alone, independent of any parsed document.
/// </summary>
public static class PipeIds
{
    /// <summary>
    /// The id as a detached JSON number element.
    /// </summary>
    public static System.Text.Json.JsonElement Of(int id)
    {
        // Invariant culture keeps the output a plain ASCII JSON number; some cultures format the
        // minus sign differently, and Parse would reject that.
        using var doc = System.Text.Json.JsonDocument.Parse(
            id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Clone is required because the document is disposed on return, which would invalidate its
        // RootElement.
        return doc.RootElement.Clone();
    }
}

/// <summary>
/// A promotion pass's result. <see cref="Nothing"/> is the inert case.
/// </summary>
public sealed record PromotionResult(
    IReadOnlyList<PromotedComponent> Promoted, PromotionFailure? Failure)
{
    /// <summary>True when at least one component was promoted.</summary>
    public bool Applied => Promoted.Count > 0;

    /// <summary>
    /// How long the update this pass acted on had been staged; null when there was none.
    /// </summary>
    public TimeSpan? StagedFor { get; init; }

    /// <summary>The inert pass: nothing promoted and no failure.</summary>
    public static PromotionResult Nothing { get; } = new([], null);
}

/// <summary>One component whose staged target was swapped over the live one.</summary>
public sealed record PromotedComponent(string Component, string FromVersion, string ToVersion);

/// <summary>
/// A swap that was due but did not complete.
/// </summary>
public sealed record PromotionFailure(
    string Component, string? Version, string? ExceptionType);
