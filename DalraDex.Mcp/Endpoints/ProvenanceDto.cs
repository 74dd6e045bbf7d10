/*
 * Request and reply shapes for the provenance route; Excluded is "system" or "secret".
 */
namespace DalraDex.Mcp.Endpoints;

public sealed class ProvenanceRequest
{
    public List<string>? Paths { get; init; }
}

public sealed class ProvenanceFacts
{
    public string? Excluded { get; init; }
}
