/*
 * Builds the user-facing status text for a local model: a download message, with a rounded
 * percentage when one is known, a loading message while warming or loading, or null when neither
 * applies.
 */
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// User-facing text for a local model that is still downloading or loading.
/// </summary>
internal static class LocalModelWarmupMessage
{
    internal static string? Describe(LocalModelState state, bool isWarming, double? downloadPercent)
    {
        // Downloading is checked first, so a model that is also warming gets the download text.
        if (state == LocalModelState.Downloading)
        {
            if (downloadPercent is not { } percent)
            {
                return "The local AI model is downloading. This happens once on first use — try again in a moment.";
            }

            // F0 rounds to a whole number, so 99.6 shows as "100%".
            return $"The local AI model is downloading ({percent:F0}%). This happens once on first use — try again in a moment.";
        }

        if (isWarming || state == LocalModelState.Loading)
        {
            return "The local AI model is still loading. Try again in a moment.";
        }

        return null;
    }
}
