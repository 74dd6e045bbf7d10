using FluxFeed.Interfaces;

namespace DalraDex.Rag.Services;

/// <summary>
/// Power-user knowledge-base status. Vault health says whether canonical documents are
/// readable; audit states say whether keyword and vector structures exist.
/// </summary>
public sealed record FilerVaultStatus(
    VaultStatus Vault,
    VaultIndexAudit Index,
    long StorageSizeBytes);
