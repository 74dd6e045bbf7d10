// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using System.Text;

namespace FluxIndex.Core.Application.Services.KeywordSearch;

/// <summary>Splits text the way the keyword index does: lower-case runs of letters and digits.</summary>
public static class KeywordTokenizer
{
    public static IEnumerable<string> Tokenize(string text)
    {
        var token = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                token.Append(char.ToLowerInvariant(c));
            }
            else if (token.Length > 0)
            {
                yield return token.ToString();
                token.Clear();
            }
        }
        if (token.Length > 0)
        {
            yield return token.ToString();
        }
    }
}
