/*
 * Declares the provider probe request, where only Endpoint is required and every other field
 * defaults to null.
 */
namespace DalraDex.Mcp.Endpoints;

public sealed record ProviderProbeBody(
    string Endpoint,
    string? ApiKey = null,
    Dictionary<string, string>? Headers = null,
    string? ProviderName = null,
    string? SecretSection = null,
    string? Model = null);
