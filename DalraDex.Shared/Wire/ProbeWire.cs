namespace DalraDex.Wire;

/// <summary>
/// The command-line flag and error classes of the agent's probe mode.
/// </summary>
public static class ProbeWire
{
    /// <summary>
    /// Must match the command-line argument exactly, including the double dash.
    /// </summary>
    public const string Flag = "--probe";

    /// <summary>
    /// Only the string values are carried. The constant names can change, but the values cannot.
    /// </summary>
    public static class ErrorClass
    {
        public const string Unauthorized = "unauthorized";
        public const string HttpError = "http_error";
        public const string Timeout = "timeout";
        public const string Refused = "refused";
        public const string Dns = "dns";
        public const string Unreachable = "unreachable";
        public const string Network = "network";
        public const string Invalid = "invalid";
        public const string Error = "error";
    }
}
