// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
namespace FluxIndex.Core.Application.Models;

/// <summary>One vector table: its name, vector dimension and row count.</summary>
public sealed class CollectionInfo
{
    public string Name { get; init; } = "";

    public int Dimension { get; init; }

    public int EntryCount { get; init; }
}
