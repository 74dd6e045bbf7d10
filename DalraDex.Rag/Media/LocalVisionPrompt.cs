/*
 * Builds a single text prompt that puts each image's caption and recognised text ahead of the
 * user's question, so a model without image input can answer from them. An empty image list
 * returns the prompt untouched; otherwise a header with the count and the OnlyWhatIsObserved
 * instruction comes first, then one numbered block per image, then a separator and the original
 * prompt.
 */
using System.Text;

namespace DalraDex.Rag.Media;

/// <summary>
/// Folds locally described images into a prompt as quoted observations, so a
/// text-only model can answer about them.
/// </summary>
public static class LocalVisionPrompt
{
    internal const string OnlyWhatIsObserved =
        "Describe only what these observations state. "
        + "Do not add objects, colours, materials, lighting, or states (such as fresh, cozy or ready to eat) "
        + "that they do not mention; if something is not stated, leave it out.";

    public static string Compose(string prompt, IReadOnlyList<LocalVisionDescription> images)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(images);
        // No images means no preamble at all, not an empty header.
        if (images.Count == 0)
        {
            return prompt;
        }

        var context = new StringBuilder();
        // Two images yields "The user attached 2 images."; one yields the singular.
        context.Append("The user attached ")
            .Append(images.Count)
            .Append(images.Count == 1 ? " image" : " images")
            .AppendLine(". A local image model examined each one; treat these observations as the image content.");
        context.AppendLine(OnlyWhatIsObserved);
        context.AppendLine();

        for (var i = 0; i < images.Count; i++)
        {
            var image = images[i];
            // Blocks are numbered from 1, matching how a user would refer to them.
            context.Append("[Image ").Append(i + 1).AppendLine("]");
            if (!string.IsNullOrWhiteSpace(image.Caption))
            {
                context.Append("Caption (automatic, may be imprecise): ").AppendLine(image.Caption.Trim());
            }

            if (!string.IsNullOrWhiteSpace(image.OcrText))
            {
                context.AppendLine("Text in image:");
                context.AppendLine(image.OcrText.Trim());
            }
            else if (string.IsNullOrWhiteSpace(image.Caption))
            {
                context.AppendLine("(no caption and no readable text)");
            }

            context.AppendLine();
        }

        // The separator keeps the user's own words last and distinct from the observations.
        context.AppendLine("---");
        context.Append(prompt);
        return context.ToString();
    }
}
