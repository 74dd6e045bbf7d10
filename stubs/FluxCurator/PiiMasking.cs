// A small replacement of the FluxCurator package, which no registry here serves: only the members Filer uses, masking with regexes.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FluxCurator.Core.Domain;

namespace FluxCurator.Core.Domain
{
    /// <summary>Kinds of personal data the masker looks for.</summary>
    [Flags]
    public enum PIIType
    {
        None = 0,
        Email = 1,
        Phone = 2,
        SSN = 4,
        CreditCard = 8,
    }

    /// <summary>How a found entity is written over.</summary>
    public enum MaskingStrategy
    {
        /// <summary>The entity becomes its type tag, e.g. <c>[EMAIL]</c>.</summary>
        Replace,
        TypeReplacement = Replace,
        FullMask,
        PartialMask,
        Hash,
        Redaction,
    }

    public sealed class PIIMaskingOptions
    {
        /// <summary>Languages whose national formats are looked for besides the international ones (null: all known).</summary>
        public List<string>? LanguageCodes { get; set; }

        public MaskingStrategy Strategy { get; set; } = MaskingStrategy.Replace;

        /// <summary>Entities found with less confidence than this are left as they are.</summary>
        public float MinConfidence { get; set; }

        public PIIType TypesToMask { get; set; } = PIIType.Email | PIIType.Phone | PIIType.SSN | PIIType.CreditCard;
    }
}

namespace FluxCurator.Core.Core
{
    /// <summary>Writes over the personal data found in a text.</summary>
    public interface IPIIMasker
    {
        string Mask(string text);
    }
}

namespace FluxCurator.Core.Infrastructure.PII
{
    public sealed partial class PIIMasker : FluxCurator.Core.Core.IPIIMasker
    {
        private readonly PIIMaskingOptions _options;

        public PIIMasker(PIIMaskingOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public string Mask(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            var korean = _options.LanguageCodes is null or { Count: 0 }
                || _options.LanguageCodes.Any(l => l.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
            var s = text;
            s = Apply(s, PIIType.Email, Email(), _ => 0.95f);
            s = Apply(s, PIIType.CreditCard, CardNumber(), m => Luhn(m.Value) ? 0.95f : 0.3f);
            s = Apply(s, PIIType.SSN, UsSsn(), _ => 0.85f);
            if (korean)
            {
                s = Apply(s, PIIType.SSN, KoreanRrn(), _ => 0.9f);
                s = Apply(s, PIIType.Phone, KoreanPhone(), _ => 0.9f);
            }
            s = Apply(s, PIIType.Phone, InternationalPhone(), _ => 0.75f);
            return s;
        }

        private string Apply(string text, PIIType type, Regex pattern, Func<Match, float> confidence)
            => (_options.TypesToMask & type) == 0
                ? text
                : pattern.Replace(text, m => confidence(m) >= _options.MinConfidence ? Cover(type, m.Value) : m.Value);

        private string Cover(PIIType type, string value)
        {
            var tag = type switch
            {
                PIIType.Email => "EMAIL",
                PIIType.Phone => "PHONE",
                PIIType.SSN => "SSN",
                _ => "CREDIT_CARD",
            };
            return _options.Strategy switch
            {
                MaskingStrategy.FullMask => new string('*', value.Length),
                MaskingStrategy.PartialMask => PartialMask(value),
                MaskingStrategy.Hash => $"[{tag}:{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..8]}]",
                MaskingStrategy.Redaction => "[REDACTED]",
                _ => $"[{tag}]",
            };
        }

        // Keeps the last four letters or digits; every other letter or digit becomes '*'.
        private static string PartialMask(string value)
        {
            var chars = value.ToCharArray();
            var keep = 4;
            for (var i = chars.Length - 1; i >= 0; i--)
            {
                if (char.IsLetterOrDigit(chars[i]) && keep-- <= 0)
                {
                    chars[i] = '*';
                }
            }
            return new string(chars);
        }

        private static bool Luhn(string value)
        {
            var digits = value.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
            {
                var d = digits[digits.Length - 1 - i];
                if (i % 2 == 1)
                {
                    d *= 2;
                    if (d > 9)
                    {
                        d -= 9;
                    }
                }
                sum += d;
            }
            return digits.Length is >= 13 and <= 19 && sum % 10 == 0;
        }

        [GeneratedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b")]
        private static partial Regex Email();

        [GeneratedRegex(@"\b(?:\d[ -]?){12,18}\d\b")]
        private static partial Regex CardNumber();

        [GeneratedRegex(@"\b\d{3}-\d{2}-\d{4}\b")]
        private static partial Regex UsSsn();

        [GeneratedRegex(@"\b\d{6}-[1-8]\d{6}\b")]
        private static partial Regex KoreanRrn();

        [GeneratedRegex(@"\b01[016789][- .]?\d{3,4}[- .]?\d{4}\b")]
        private static partial Regex KoreanPhone();

        [GeneratedRegex(@"(?<![\w+])\+?\d{1,3}[ .-]?\(?\d{2,4}\)?[ .-]\d{3,4}[ .-]\d{3,4}\b")]
        private static partial Regex InternationalPhone();
    }
}
