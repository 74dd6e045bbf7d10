using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Rag.Services;

/// <summary>
/// The host's view of what is memorized.
///
/// The vault service is scoped, so each call enters a scope of its own, reads the
/// entries, and disposes the scope. Only fully qualified source paths are returned.
/// </summary>
public sealed class KnowledgeBaseFiles : IKnowledgeBaseFiles
{
    private readonly IServiceScopeFactory _scopeFactory;

    public KnowledgeBaseFiles(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<IReadOnlyList<string>> ListFilePathsAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();

        // This resolves the concrete FilerVaultService, so the scope must be able to supply that
        // type.
        var vault = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var entries = await vault.ListAllEntriesAsync(ct);

        // Null, empty and relative paths are dropped, so the list can be shorter than the vault's
        // entry count.
        return entries
            .Select(e => e.SourcePath)
            .Where(p => !string.IsNullOrEmpty(p) && Path.IsPathFullyQualified(p))
            .ToList();
    }
}
