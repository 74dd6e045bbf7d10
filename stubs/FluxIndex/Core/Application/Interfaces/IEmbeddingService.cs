// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Domain.ValueObjects;

namespace FluxIndex.Core.Application.Interfaces;

/// <summary>Turns text into a vector; the host registers its own implementation.</summary>
public interface IEmbeddingService
{
    /// <summary>The provider/model/dimension/revision every vector from this service is stamped with.</summary>
    EmbeddingIdentity GetIdentity();

    string GetModelName();

    Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default);
}
