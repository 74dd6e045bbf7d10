namespace DalraDex.Rag.Media;

/// <summary>
/// Decodes a base64 <c>data:</c> image URL into bytes for the OCR and captioner stages.
/// </summary>
public static class DataUrlImage
{
    /// <summary>
    /// The most decoded bytes accepted from an inline image (20 MB).
    /// </summary>
    public const int MaxImageBytes = 20 * 1024 * 1024;

    /// <summary>
    /// The most inline images one request may carry.
    /// </summary>
    public const int MaxImagesPerRequest = 8;

    /// <summary>
    /// Decodes a base64 inline image URL.
    /// </summary>
    /// <param name="url">The value of an <c>image_url</c> content part.</param>
    /// <param name="bytes">The decoded image on success.</param>
    /// <returns>Why the value produced no bytes; <see cref="ParseError.None"/> on success.</returns>
    public static ParseError TryParse(string? url, out byte[] bytes)
    {
        // bytes is the empty array on every failure return, so callers never see null.
        bytes = [];
        if (string.IsNullOrWhiteSpace(url))
        {
            return ParseError.NotAnInlineImage;
        }
        if (!url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return ParseError.NotAnInlineImage;
        }

        // Base64 is the only encoding accepted; an unencoded data URI is not decoded.
        var comma = url.IndexOf(',');
        if (comma < 0)
        {
            return ParseError.NotAnInlineImage;
        }
        // The header before the comma must end in ";base64", as in "data:image/png;base64,...".
        if (!url.AsSpan(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return ParseError.NotAnInlineImage;
        }

        var payload = url.AsSpan(comma + 1);

        // The decoded size follows from the encoded length, so an oversized body is rejected
        // before a byte of it is decoded rather than after.
        var padding = payload.EndsWith("==", StringComparison.Ordinal) ? 2
            : payload.EndsWith("=", StringComparison.Ordinal) ? 1
            : 0;
        // Worked in long. Example: an 8-character payload ending "==" gives 8 / 4 * 3 - 2 = 4
        // bytes.
        if ((long)payload.Length / 4 * 3 - padding > MaxImageBytes)
        {
            return ParseError.TooLarge;
        }

        // Three spare bytes over the length / 4 * 3 estimate. Only the first written bytes are
        // kept.
        var decoded = new byte[payload.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64Chars(payload, decoded, out var written))
        {
            return ParseError.InvalidBase64;
        }
        // An empty payload such as "data:image/png;base64," is refused rather than returned as a
        // zero-byte image.
        if (written == 0)
        {
            return ParseError.InvalidBase64;
        }
        if (written > MaxImageBytes)
        {
            return ParseError.TooLarge;
        }

        bytes = decoded[..written];
        return ParseError.None;
    }

    /// <summary>
    /// What TryParse reports. Only None comes with bytes.
    /// </summary>
    public enum ParseError
    {
        /// <summary>The bytes were decoded.</summary>
        None,
        /// <summary>The URL is not a base64 inline image at all.</summary>
        NotAnInlineImage,
        /// <summary>An image URL whose payload is not valid base64 — refused outright.</summary>
        InvalidBase64,
        /// <summary>Decodes to more than <see cref="MaxImageBytes"/>.</summary>
        TooLarge,
    }
}
