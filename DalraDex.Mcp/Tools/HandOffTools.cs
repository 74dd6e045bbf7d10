using System.ComponentModel;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.Delegation;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Sending a file to another folder's AI — for a file that came into the wrong folder (a
/// receipt in an invoices folder). Only possible in a folder's own run, and only to a folder
/// this folder's instructions name; that folder's AI decides what to do with it there.
/// </summary>
[McpServerToolType]
public sealed class HandOffTools(
    HandOffOffers offers,
    ISessionScopeProvider sessionScope,
    AgentProcessManager processManager)
{
    private readonly HandOffOffers _offers = offers;
    private readonly ISessionScopeProvider _sessionScope = sessionScope;
    private readonly AgentProcessManager _processManager = processManager;

    [McpServerTool(Name = "hand_off")]
    [McpMeta("ironhive.retrieval.aliases", "hand over, pass to, send to folder, give to folder, belongs in another folder")]
    [Description("Hand one file to another Filer folder that this folder's instructions name (for example \"receipts go to the Finance folder\"). Filer moves the file there and that folder's AI takes it from there. Use it for a file that belongs to that folder; you cannot move a file into another folder yourself. Call it once per file.")]
    public HandOffResult HandOff(
        [Description("Path of the file to hand off (full, or relative to this folder)")] string path,
        [Description("Which folder to hand it to, as the instructions name it — only needed when this folder hands files to more than one")] string? to = null)
    {
        // With no session id, or an id the process manager does not know, session is null and the
        // call is refused with the same message.
        var session = _sessionScope.SessionId is { } id ? _processManager.Get(id) : null;
        if (session is null || !session.IsWorkingAgent || string.IsNullOrWhiteSpace(session.FolderPath))
            return new HandOffResult { Success = false, Path = path, Error = "Handing a file to another folder is only possible in a folder's own run." };

        // The path is checked against this session's folder before any move is attempted.
        var refusal = ToolPathRefusal.For(path, session.FolderPath);
        if (refusal is not null)
            return new HandOffResult { Success = false, Path = path, Error = refusal };

        // The path is passed on exactly as given, relative or full, and so is "to", which may be
        // null. Choosing among several target folders is left to HandOffOffers.
        var outcome = _offers.HandOff(session.FolderPath, path, to);
        // On failure, the error text comes from the outcome unchanged, and the result still
        // reports the path as given.
        return outcome.Success
            ? new HandOffResult { Success = true, Path = path, HandedTo = outcome.HandedTo, NewPath = outcome.NewPath }
            : new HandOffResult { Success = false, Path = path, Error = outcome.Error };
    }
}

public sealed class HandOffResult
{
    public bool Success { get; init; }
    public string Path { get; init; } = "";
    public string? HandedTo { get; init; }
    public string? NewPath { get; init; }
    public string? Error { get; init; }
}
