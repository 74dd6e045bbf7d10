// A small replacement of the LMSupply package, which no registry here serves: the word handling its stand-in models share.
using System.Text.RegularExpressions;

namespace LMSupply;

internal static partial class TextUnits
{
    /// <summary>Lower-cased words (letters and digits), the unit the embedder and reranker work on.</summary>
    public static IEnumerable<string> Words(string text)
        => Word().Matches(text).Select(m => m.Value.ToLowerInvariant());

    /// <summary>A word, or one punctuation mark: the stand-in generator's token.</summary>
    public static MatchCollection Tokens(string text) => Token().Matches(text);

    public static ulong Hash(string word)
    {
        var hash = 14695981039346656037UL;
        foreach (var c in word)
        {
            hash = (hash ^ c) * 1099511628211UL;
        }
        return hash;
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    [GeneratedRegex(@"[\p{L}\p{N}]+|[^\s\p{L}\p{N}]")]
    private static partial Regex Token();
}

/// <summary>Format and pixel size read from an image's header.</summary>
internal static class ImageFacts
{
    public static string Describe(byte[] data)
    {
        var (format, width, height) = Read(data);
        var size = width is { } w && height is { } h ? $"{w}×{h} " : string.Empty;
        return $"a {size}{format} image of {data.Length:N0} bytes";
    }

    public static (string Format, int? Width, int? Height) Read(byte[] d)
    {
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
        {
            return ("PNG", BigEndian(d, 16), BigEndian(d, 20));
        }
        if (d.Length >= 10 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F')
        {
            return ("GIF", d[6] | (d[7] << 8), d[8] | (d[9] << 8));
        }
        if (d.Length >= 26 && d[0] == (byte)'B' && d[1] == (byte)'M')
        {
            return ("BMP", BitConverter.ToInt32(d, 18), Math.Abs(BitConverter.ToInt32(d, 22)));
        }
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            for (var i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF)
                {
                    break;
                }
                var marker = d[i + 1];
                var length = (d[i + 2] << 8) | d[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    return ("JPEG", (d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6]);
                }
                i += 2 + length;
            }
            return ("JPEG", null, null);
        }
        if (d.Length >= 12 && d[0] == (byte)'R' && d[8] == (byte)'W' && d[9] == (byte)'E' && d[10] == (byte)'B')
        {
            return ("WebP", null, null);
        }
        return ("unrecognised", null, null);
    }

    private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
}
