namespace DalraDex.Rag.Processes;

/// <summary>The JSON-RPC 2.0 reserved error codes this side raises.</summary>
public static class JsonRpcError
{
    /// <summary>
    /// The worker's own -32010 and -32011 sit in JSON-RPC's server-error range, -32000 to -32099.
    /// </summary>
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
}
