// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace FluxIndex.Core.Domain.ValueObjects;

/// <summary>
/// What a vector was embedded with. <see cref="Fingerprint"/> (eight lower-case hex digits over
/// provider, model, dimension and revision) names the vector table the vectors live in;
/// <see cref="VectorSpaceRevision"/> is stamped on each stored vector.
/// </summary>
public sealed record EmbeddingIdentity
{
    public string Provider { get; init; } = "";

    public string Model { get; init; } = "";

    public int Dimension { get; init; }

    public string? Revision { get; init; }

    public string? VectorSpaceRevision { get; init; }

    [JsonIgnore]
    public string Fingerprint
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Provider}|{Model}|{Dimension}|{Revision}"));
            return Convert.ToHexStringLower(hash, 0, 4);
        }
    }
}
