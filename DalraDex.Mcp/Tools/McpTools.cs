/*
 * The get_status result: a knowledge-base status record plus a Success flag.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DalraDex.Mcp.Status;
using DalraDex.Rag;
using DalraDex.Security;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Combined result type for get_status tool.
/// </summary>
public sealed record StatusResult : KnowledgeBaseStatus
{
    public bool Success { get; init; }

    /// <summary>
    /// Kept because declaring the copying constructor removes the implicit parameterless one.
    /// </summary>
    public StatusResult()
    {
    }

    /// <summary>
    /// Copies the fields of status through the base record's copy constructor, and Success stays
    /// false unless it is set.
    /// </summary>
    public StatusResult(KnowledgeBaseStatus status) : base(status)
    {
    }
}
