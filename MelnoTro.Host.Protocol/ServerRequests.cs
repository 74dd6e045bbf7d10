/*
 * Request records for listing sessions, optionally filtered by project path, and for reading one
 * session by its id, each paged by optional Cursor and Limit values.
 */
using System.Text.Json.Serialization;

namespace MelnoTro.Host.Protocol;

public record ListSessionsRequest(
    string? Id = null, string? ProjectPath = null, int? Limit = null, string? Cursor = null)
    : ServerRequest;

public record ReadSessionRequest(
    string SessionId, string? Id = null, string? Cursor = null, int? Limit = null)
    : ServerRequest;
