using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using FluxFeed.Domain.Enums;
using FluxFeed.Interfaces;
using FluxIndex.Core.Application.Interfaces;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

public static class CollectionEndpoints
{
    public static void MapCollectionEndpoints(this WebApplication app)
    {
        app.MapGet("/api/collections", HandleListCollections);
        // The int constraint means a non-numeric segment does not match this route.
        app.MapDelete("/api/collections/{dimension:int}", HandleDeleteCollection);
    }

    /// <summary>
    /// Collapses a physical collection list into one row per embedding
    /// dimension. Several names can share a dimension, so the switcher keys on
    /// dimension and the purge targets the dimension, which reaches all of them.
    /// </summary>
    public static IReadOnlyList<CollectionInfo> AggregateByDimension(
        IEnumerable<FluxIndex.Core.Application.Models.CollectionInfo> collections,
        int currentDimension)
    {
        ArgumentNullException.ThrowIfNull(collections);
        // Entry counts are summed across the names of one dimension, rows are ordered by
        // dimension, and empty input gives an empty list. E.g. a(384,10), b(384,5), c(768,3) with
        // current 768 gives 384/15/inactive and 768/3/active.
        return collections
            .GroupBy(c => c.Dimension)
            .Select(g => new CollectionInfo
            {
                Dimension = g.Key,
                EntryCount = g.Sum(c => c.EntryCount),
                Active = g.Key == currentDimension,
            })
            .OrderBy(c => c.Dimension)
            .ToArray();
    }

    /// <summary>The physical collection names behind one dimension — what a purge is really of.</summary>
    public static IReadOnlyList<string> CollectionNamesForDimension(
        IEnumerable<FluxIndex.Core.Application.Models.CollectionInfo> collections,
        int dimension)
    {
        ArgumentNullException.ThrowIfNull(collections);
        return collections.Where(c => c.Dimension == dimension).Select(c => c.Name).ToArray();
    }

    private static async Task<IResult> HandleListCollections(
        IVectorStoreManager vectorStoreManager,
        IVault vault,
        IOptions<FilerRagOptions> ragOptions,
        CancellationToken ct)
    {
        try
        {
            var currentDimension = ragOptions.Value.VectorDimension;
            var collections = AggregateByDimension(
                await vectorStoreManager.ListCollectionsAsync(ct), currentDimension);
            var vaultEntries = await vault.ListAsync(ct: ct);

            foreach (var col in collections)
            {
                // Counts vault entries recorded as embedded at this dimension, separately from the
                // store's EntryCount. Entries with no dimension are never counted.
                col.VaultEntryCount = vaultEntries.Count(
                    e => e.EmbeddedDimension.HasValue && e.EmbeddedDimension.Value == col.Dimension);
            }

            return Results.Ok(new { collections });
        }
        catch (Exception ex)
        {
            return Results.Problem(ex.Message, statusCode: 500, title: "Failed to list collections");
        }
    }

    private static async Task<IResult> HandleDeleteCollection(
        int dimension,
        IVectorStoreManager vectorStoreManager,
        IVault vault,
        IOptions<FilerRagOptions> ragOptions,
        CancellationToken ct)
    {
        try
        {
            var currentDimension = ragOptions.Value.VectorDimension;
            // Checked before any lookup, so the active dimension gets 400 even when no collection
            // exists for it.
            if (dimension == currentDimension)
            {
                return Results.BadRequest(new { error = "Cannot delete the active collection", code = "collection_active" });
            }

            // By dimension, never by one collection's name: several names can
            // serve a dimension, and all of them are purged.
            var collections = await vectorStoreManager.ListCollectionsAsync(ct);
            var names = CollectionNamesForDimension(collections, dimension);
            if (names.Count == 0)
            {
                return Results.NotFound(new { error = $"Collection {dimension}d not found", code = "collection_not_found" });
            }

            // Names are deleted one at a time. If one delete throws, names already deleted stay
            // deleted, no entry is marked stale, and the caller gets 500.
            foreach (var name in names)
            {
                await vectorStoreManager.DeleteCollectionAsync(name, ct);
            }

            // Entries embedded at the purged dimension are marked stale and their metadata saved
            // one by one.
            var affectedEntries = await vault.ListAsync(ct: ct);
            foreach (var entry in affectedEntries)
            {
                if (entry.EmbeddedDimension.HasValue && entry.EmbeddedDimension.Value == dimension)
                {
                    entry.MarkStale();
                    entry.SaveMetadata();
                }
            }

            return Results.NoContent();
        }
        catch (Exception ex)
        {
            return Results.Problem(ex.Message, statusCode: 500, title: "Failed to delete collection");
        }
    }
}

public sealed class CollectionInfo
{
    /// <summary>
    /// A vector space, not a collection: one dimension can be served by
    /// several names, and the switcher's unit is the dimension either way.
    /// </summary>
    public int Dimension { get; init; }
    public int EntryCount { get; set; }
    public int VaultEntryCount { get; set; }
    public bool Active { get; init; }
}
