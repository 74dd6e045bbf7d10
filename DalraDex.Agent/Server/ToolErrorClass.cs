namespace DalraDex.Agent.Server;

/// <summary>
/// The machine-readable failure class the client branches on — a fixed,
/// contract-stable vocabulary, mapped from the open set of runtime exception
/// types. Clients must treat unrecognised values as "unknown"; add new classes
/// only by appending constants.
/// </summary>
public static class ToolErrorClass
{
    /// <summary>The tool ran and reported failure — its error text is in the result.</summary>
    public const string Reported = "reported";
    /// <summary>The protocol surfaced a failed call for which no finer class applies.</summary>
    public const string CallFailed = "call_failed";
    /// <summary>The client stopped the call.</summary>
    public const string Cancelled = "cancelled";
    /// <summary>A step deadline expired.</summary>
    public const string Timeout = "timeout";
    /// <summary>A missing file or directory.</summary>
    public const string NotFound = "not_found";
    /// <summary>A filesystem or I/O failure.</summary>
    public const string Io = "io";
    /// <summary>A transient provider/network failure; retrying later may succeed.</summary>
    public const string Unavailable = "unavailable";
    /// <summary>A server-side failure with no narrower class.</summary>
    public const string Internal = "internal";

    /// <summary>Classify a tool-step exception into the wire vocabulary.</summary>
    public static string Of(Exception ex) => ex switch
    {
        OperationCanceledException or TimeoutException => Timeout,
        FileNotFoundException or DirectoryNotFoundException => NotFound,
        UnauthorizedAccessException or IOException => Io,
        HttpRequestException or System.Net.Sockets.SocketException => Unavailable,
        // The MCP SDK exception family, matched by name.
        _ when ex.GetType().Name is
            "McpException" or "McpProtocolException" or "McpTransportException"
            => Unavailable,
        _ => Internal,
    };
}
